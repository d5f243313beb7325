namespace FenriVia;

/// <summary>Where the app finds what it ships and keeps what it writes.</summary>
/// <remarks>Each path is computed on every read, so a change of the user's data folder (a test sets XDG_DATA_HOME on
/// Linux) is seen without a restart.</remarks>
public static class AppPaths
{
    public static string InstallDir => AppContext.BaseDirectory;

    /// <summary>scrcpy's Windows release, unpacked beside the exe; it ships adb too.</summary>
    public static string ScrcpyDir => Path.Combine(InstallDir, "scrcpy");

    public static string ScrcpyExe => Path.Combine(ScrcpyDir, "scrcpy.exe");

    /// <summary>The adb that comes with scrcpy, so scrcpy and the app talk to the same adb server.</summary>
    public static string AdbExe => Path.Combine(ScrcpyDir, "adb.exe");

    /// <summary>DoNotVerify gives the folder's path even before it exists; Program creates it.</summary>
    public static string DataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "FenriVia");

    public static string SettingsFile => Path.Combine(DataDir, "settings.json");

    /// <summary>WebView2's profile: cookies, cache and local storage of the window.</summary>
    public static string WebViewData => Path.Combine(DataDir, "WebView2");
}
