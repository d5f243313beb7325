namespace FenriVia;

/// <param name="Version">The version the entry describes.</param>
/// <param name="Changes">What that version brought, a few words each.</param>
public sealed record ChangelogEntry(string Version, IReadOnlyList<string> Changes);

/// <param name="Id">The key the page asks for the text by.</param>
/// <param name="Component">The program that is shipped.</param>
/// <param name="Version">The version the app is built and tested against.</param>
/// <param name="LicenseName">The licence's SPDX name.</param>
/// <param name="RelativePath">The licence text, relative to the install folder.</param>
public sealed record LicenseInfo(string Id, string Component, string Version, string LicenseName, string RelativePath);

/// <summary>What the app tells about itself: its version, what changed, and the open-source programs it ships.</summary>
public static class AppInfo
{
    /// <summary>The assembly's version (set in the project file), in three parts.</summary>
    public static string Version { get; } = typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public static IReadOnlyList<ChangelogEntry> Changelog { get; } =
    [
        new("1.0.0",
        [
            "MCP server at /mcp: screenshots, screen elements, taps, swipes, typing, keys, apps, volume, files and the live screen",
            "Per-feature permissions in Settings",
            "Switch a phone to Wi-Fi, connect by IP, reconnect at start",
            "Tray icon with the connected phones and an activity log",
        ]),
    ];

    /// <summary>scrcpy's Windows release carries both programs in the scrcpy folder, under the same licence, whose
    /// text ships once.</summary>
    public static IReadOnlyList<LicenseInfo> Licenses { get; } =
    [
        new("scrcpy", "scrcpy", "3.3.1", "Apache-2.0", "licenses/Apache-2.0.txt"),
        new("adb", "adb (Android SDK Platform-Tools)", "36.0.0", "Apache-2.0", "licenses/Apache-2.0.txt"),
    ];
}
