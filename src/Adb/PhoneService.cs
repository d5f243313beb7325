using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using FenriVia.Config;

namespace FenriVia.Adb;

/// <param name="X">Horizontal position, pixels.</param>
/// <param name="Y">Vertical position, pixels.</param>
public sealed record UiPoint(int X, int Y);

/// <param name="Left">Left edge, pixels.</param>
/// <param name="Top">Top edge, pixels.</param>
/// <param name="Right">Right edge, pixels.</param>
/// <param name="Bottom">Bottom edge, pixels.</param>
public sealed record UiBounds(int Left, int Top, int Right, int Bottom);

/// <summary>
/// Works against the phone itself. Device facts that never change while
/// the phone stays plugged in are read once and cached; everything else
/// goes to the phone on each call.
/// </summary>
public sealed partial class PhoneService
{
    /// <summary>Stream names a person says, and the index Android's media
    /// session service uses internally.</summary>
    public static readonly IReadOnlyDictionary<string, int> Streams = new Dictionary<string, int>(
        StringComparer.OrdinalIgnoreCase)
    {
        ["media"] = 3,
        ["ring"] = 2,
        ["notification"] = 5,
    };

    /// <summary>Everyday keys, by the name the assistant uses.</summary>
    public static readonly IReadOnlyDictionary<string, int> KeyCodes = new Dictionary<string, int>(
        StringComparer.OrdinalIgnoreCase)
    {
        ["home"] = 3,
        ["back"] = 4,
        ["recents"] = 187,
        ["power"] = 26,
        ["volume_up"] = 24,
        ["volume_down"] = 25,
        ["enter"] = 66,
        ["delete"] = 67,
    };

    private readonly AdbRunner _adb;
    private readonly SettingsStore _settings;
    private readonly ConcurrentDictionary<string, DeviceInfo> _info = new();

    public PhoneService(AdbRunner adb, SettingsStore settings)
    {
        _adb = adb;
        _settings = settings;
    }

    // --- Discovery ---------------------------------------------------

    public async Task<List<DeviceView>> ListAsync(CancellationToken ct)
    {
        var output = await _adb.RunCheckedAsync(["devices", "-l"], ct);
        return await ToViewsAsync(AdbParsing.ParseDevices(output), ct);
    }

    /// <summary>Turn parsed device lines into views the assistant can act
    /// on.</summary>
    public async Task<List<DeviceView>> ToViewsAsync(
        IEnumerable<AdbDeviceLine> lines, CancellationToken ct)
    {
        var views = new List<DeviceView>();
        foreach (var device in lines)
        {
            DeviceInfo? info = null;
            if (device.State == "device")
            {
                // Only AdbException is absorbed here. Cancellation and other errors still
                // propagate.
                try { info = await GetInfoAsync(device.Serial, ct); }
                catch (AdbException)
                {
                    // A phone that answers adb devices but refuses
                    // getprop is busy or being switched off. Keep it
                    // listed with what adb already knows.
                }
            }
            else
            {
                // A phone that is no longer ready loses its cached facts, so they are read again
                // once it comes back.
                _info.TryRemove(device.Serial, out _);
            }

            // The model falls back to what adb devices -l reported. The resolution is given only
            // when wm size produced a match.
            views.Add(new DeviceView(
                device.Serial,
                device.State,
                AdbParsing.ConnectionOf(device.Serial),
                info?.Manufacturer,
                info?.Model ?? device.Model,
                info?.Android,
                info is not null && info.Width > 0 ? $"{info.Width}x{info.Height}" : null));
        }

        return views;
    }

    public void Forget(string serial) => _info.TryRemove(serial, out _);

    public async Task<DeviceInfo> GetInfoAsync(string serial, CancellationToken ct)
    {
        // Cached facts stay until Forget is called or the phone is listed in a state other than
        // "device".
        if (_info.TryGetValue(serial, out var cached))
        {
            return cached;
        }

        // One shell round trip for everything cost-sensitive.
        var output = await Shell(serial,
            "getprop ro.product.manufacturer; getprop ro.product.model; "
          + "getprop ro.build.version.release; wm size",
            ct);

        var lines = output.Replace("\r", "").Split('\n');
        static string? At(int i, string[] l)
            => i < l.Length && !string.IsNullOrWhiteSpace(l[i]) ? l[i].Trim() : null;

        var (width, height) = (0, 0);
        foreach (var line in lines)
        {
            var m = SizeRegex().Match(line);
            if (!m.Success)
            {
                continue;
            }

            int w = int.Parse(m.Groups[2].Value), h = int.Parse(m.Groups[3].Value);

            // An Override size always wins over Physical, whichever line comes first. A Physical
            // size is taken only while nothing is set yet. For example, "Physical size: 1080x2400"
            // followed by "Override size: 720x1600" gives 720x1600.
            if (m.Groups[1].Value == "Override" || width == 0)
            {
                (width, height) = (w, h);
            }
        }

        // The first three lines come from the three getprop calls, in order. An empty getprop
        // still takes up its line, so the positions hold, and a blank value becomes null.
        var info = new DeviceInfo(At(0, lines), At(1, lines), At(2, lines), width, height);
        _info[serial] = info;
        return info;
    }

    [GeneratedRegex(@"(Physical|Override) size:\s*(\d+)x(\d+)")]
    private static partial Regex SizeRegex();

    internal static bool TrimmedEquals(string? a, string b)
        => a is not null && string.Equals(a.Trim(), b, StringComparison.OrdinalIgnoreCase);

    internal static bool ContainsIgnoreCase(string? a, string b)
        => a is not null && a.Contains(b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Pick the phone a call refers to. Explicit serial wins, then the
    /// chosen default, then the only phone connected — otherwise the
    /// assistant has to be told exactly which one.
    /// </summary>
    public async Task<string> ResolveSerialAsync(string? serial, CancellationToken ct)
    {
        var lines = AdbParsing.ParseDevices(await _adb.RunCheckedAsync(["devices", "-l"], ct));
        // Only phones in the "device" state can take commands.
        var ready = lines.Where(d => d.State == "device").ToList();

        if (!string.IsNullOrWhiteSpace(serial))
        {
            // The serial is matched exactly against every listed phone, ready or not. That lets
            // the error tell "not connected" apart from "not ready".
            var match = lines.FirstOrDefault(d => d.Serial == serial) ?? throw new AdbException(
                    $"Phone '{serial}' is not connected. Use phone_list to see connected phones.");

            return match.State == "device" ? match.Serial :
                    throw new AdbException($"Phone '{serial}' is not ready: {StateMessage(match.State)}");
        }

        var preferred = _settings.Get().DefaultDevice;
        // A default phone that is absent or not ready is passed over without an error, and
        // selection moves on to the single-phone rule.
        if (!string.IsNullOrWhiteSpace(preferred)
            && ready.Any(d => d.Serial == preferred))
        {
            return preferred;
        }

        if (ready.Count == 1)
        {
            return ready[0].Serial;
        }

        if (ready.Count == 0)
        {
            // A connected-but-unready phone is far more likely the cause
            // than the cable: nobody plugs in a phone and forgets it.
            if (lines.FirstOrDefault(d => d.State is "unauthorized" or "authorizing") is not null)
            {
                throw new AdbException("The phone is connected but USB debugging is not allowed yet. "
                                     + "Unlock the phone and tap Allow on the \"Allow USB debugging?\" prompt.");
            }

            throw new AdbException(
                "No phone is connected. Connect a phone with USB debugging on, or connect one over Wi-Fi.");
        }

        // Each ready phone is listed by model and serial, or by serial alone when no model is
        // known, so the caller can pick one.
        var names = string.Join(", ", ready.Select(d => d.Model is null ? d.Serial : $"{d.Model} ({d.Serial})"));
        throw new AdbException($"Several phones are connected: {names}. Pass 'serial' to choose one.");
    }

    private static string StateMessage(string state) => state switch
    {
        "unauthorized" or "authorizing" =>
            "tap Allow on the \"Allow USB debugging?\" prompt on the phone.",
        "offline" =>
            "the phone is offline; reconnect the cable.",
        _ => state,
    };

    // --- Seeing and acting on the screen ------------------------------

    /// <summary>Take a screenshot and return the raw PNG plus its size.
    /// exec-out pipes the image straight back without touching storage.</summary>
    public async Task<(byte[] Png, int Width, int Height)> ScreenshotAsync(
        string serial, CancellationToken ct)
    {
        var result = await _adb.RunRawAsync(["-s", serial, "exec-out", "screencap", "-p"], ct);
        var png = result.Stdout;
        // A screenshot needs at least 24 bytes so that width (bytes 16–19) and height (bytes
        // 20–23) can be read. The first two bytes are compared against the start of the PNG
        // signature.
        if (result.ExitCode != 0 || png.Length < 24 || png[0] != 0x89 || png[1] != 0x50)
        {
            throw new AdbException(string.IsNullOrWhiteSpace(result.Stderr)
                ? "The phone did not return a screenshot."
                : result.Stderr.Trim());
        }

        // width, height: 32-bit big-endian values in the image header
        int width = (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19];
        int height = (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23];
        return (png, width, height);
    }

    /// <summary>Dump the current screen's element tree and return every
    /// element that reacts to a touch.</summary>
    public async Task<List<UiElement>> UiDumpAsync(string serial, CancellationToken ct)
    {
        // The dump's own status line goes to /dev/null so stdout carries only the XML. cat runs
        // only if the dump succeeded, while rm runs either way, so the file on the phone is
        // removed even after a failed dump.
        var result = await _adb.RunRawAsync(["-s", serial, "exec-out", "uiautomator dump /sdcard/jaltetia_ui.xml >/dev/null && cat /sdcard/jaltetia_ui.xml; rm -f /sdcard/jaltetia_ui.xml"], ct);

        var xml = Encoding.UTF8.GetString(result.Stdout);
        if (!xml.Contains("<hierarchy", StringComparison.Ordinal))
        {
            // Both stdout and stderr are included in the message, because either one may hold the
            // reason the dump failed.
            var reason = (xml + " " + result.Stderr).Trim();
            throw new AdbException(string.IsNullOrWhiteSpace(reason)
                ? "The screen elements could not be read."
                : "The screen elements could not be read: " + reason);
        }

        return UiDump.Parse(xml);
    }

    /// <summary>Tap a spot in the display's own pixel space.</summary>
    public Task TapAsync(string serial, int x, int y, CancellationToken ct)
        => ShellChecked(serial, $"input tap {x} {y}", ct);

    /// <summary>Long-press: a held swipe where start and end are the same point.</summary>
    public Task LongPressAsync(string serial, int x, int y, int ms, CancellationToken ct)
        => ShellChecked(serial, $"input swipe {x} {y} {x} {y} {ms}", ct);

    public Task SwipeAsync(string serial, int x1, int y1, int x2, int y2, int ms, CancellationToken ct)
        => ShellChecked(serial, $"input swipe {x1} {y1} {x2} {y2} {ms}", ct);

    /// <summary>
    /// Tap the element whose text or description is exactly <paramref name="text"/>
    /// (letter case ignored). With exactly one match the tap is sent and
    /// that element is returned; otherwise nothing is tapped and every
    /// candidate is returned so the assistant, or the person behind it,
    /// can work out which is wanted.
    /// </summary>
    public async Task<(UiElement? Tapped, List<UiElement> Matches)> TapTextAsync(
        string serial, string text, CancellationToken ct)
    {
        var elements = await UiDumpAsync(serial, ct);
        var needle = text.Trim();
        // Both the needle and the element text are trimmed and compared ignoring case.
        var matches = elements.Where(e => TrimmedEquals(e.Text, needle) || TrimmedEquals(e.Description, needle)).ToList();
        if (matches.Count == 0)
        {
            // A looser pass only runs when nothing matched exactly, so
            // 'Send' never collides with 'Send draft'.
            matches = elements.Where(e => ContainsIgnoreCase(e.Text, needle) || ContainsIgnoreCase(e.Description, needle)).ToList();
        }

        // If there are zero matches or several, nothing is tapped.
        if (matches.Count != 1)
        {
            return (null, matches);
        }

        var target = matches[0];
        await TapAsync(serial, target.Center.X, target.Center.Y, ct);
        return (target, matches);
    }

    /// <summary>
    /// Type plain text into the focused field. `input text` only takes
    /// printable ASCII; spaces are sent as %s, and characters the
    /// phone's shell would treat specially are escaped with a backslash.
    /// A character that `input text` would silently drop or corrupt is
    /// refused with an error instead.
    /// </summary>
    public Task TypeAsync(string serial, string text, CancellationToken ct)
    {
        var bad = text.FirstOrDefault(c => c is < ' ' or > '~');
        if (bad != '\0')
        {
            throw new AdbException(
                $"Only plain ASCII text can be typed (found '{bad}'). Use phone_key with 'enter' for a new line.");
        }

        StringBuilder sb = new();

        foreach (var c in text)
        {
            if (c == ' ')
            {
                // input text reads %s as a space. For example, "hi there" is sent as hi%sthere.
                sb.Append("%s");
            }
            else if ("()<>|;&*\\~\"'`$?[]{}#!".IndexOf(c) >= 0)
            {
                // The text reaches the phone through its shell, so each of these characters is
                // backslash-escaped to arrive as itself.
                sb.Append('\\').Append(c);
            }
            else
            {
                sb.Append(c);
            }
        }

        return ShellChecked(serial, "input text " + sb, ct);
    }

    public Task KeyAsync(string serial, string key, CancellationToken ct)
    {
        // The lookup ignores letter case, so "Home" and "home" both map to key code 3.
        if (!KeyCodes.TryGetValue(key, out var code))
        {
            throw new AdbException(
                $"Unknown key '{key}'. Use one of: {string.Join(", ", KeyCodes.Keys)}.");
        }

        return ShellChecked(serial, $"input keyevent {code}", ct);
    }

    // --- Apps ---------------------------------------------------------

    public async Task<List<string>> AppsAsync(string serial, string? filter, CancellationToken ct)
    {
        // The -3 flag limits the list to third-party packages, so system apps never appear.
        var output = await Shell(serial, "pm list packages -3", ct);
        // Only lines with the "package:" prefix are kept, with the prefix removed. The result is
        // sorted ordinally so it comes out the same on every call.
        return output.Replace("\r", "").Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.StartsWith("package:", StringComparison.Ordinal))
            .Select(l => l["package:".Length..])
            .Where(p => string.IsNullOrWhiteSpace(filter)
                     || p.Contains(filter, StringComparison.OrdinalIgnoreCase))
            .OrderBy(p => p, StringComparer.Ordinal)
            .ToList();
    }

    [GeneratedRegex(@"^[A-Za-z][A-Za-z0-9_]*(\.[A-Za-z0-9_]+)+$")]
    private static partial Regex PackageRegex();
    public async Task LaunchAsync(string serial, string package, CancellationToken ct)
    {
        // The package name is placed into a shell command without quotes, so only letters, digits,
        // underscores and dotted segments get through. For example, "com.example.app" passes,
        // while "app" and "a b.c" are refused.
        if (!PackageRegex().IsMatch(package))
            throw new AdbException($"'{package}' is not a valid package name.");

        // monkey with this one category is what Android itself uses to
        // start an app from a tap; it needs no knowledge of the
        // launcher activity's real class name.
        var output = await Shell(serial, $"monkey -p {package} -c android.intent.category.LAUNCHER 1", ct);
        if (output.Contains("No activities found", StringComparison.OrdinalIgnoreCase)
            || output.Contains("monkey aborted", StringComparison.OrdinalIgnoreCase))
        {
            throw new AdbException(
                $"'{package}' is not installed or has no launcher screen. Use phone_apps_list to find the package name.");
        }
    }

    // --- Sound, files, Wi-Fi ------------------------------------------

    /// <summary>Read or set one of the three audio streams. Returns the
    /// level now in effect so the assistant never has to guess.</summary>
    public async Task<(int Level, int Min, int Max)> VolumeAsync(
        string serial, string stream, int? level, CancellationToken ct)
    {
        if (!Streams.TryGetValue(stream, out var id))
        {
            throw new AdbException($"Unknown stream '{stream}'. Use media, ring or notification.");
        }

        if (level is not null)
        {
            // The allowed range is read from the phone before setting, so an out-of-range level is
            // refused here rather than sent.
            var (_, min, max) = await ReadVolume(serial, id, ct);
            if (level < min || level > max)
            {
                throw new AdbException($"Level must be between {min} and {max} for {stream}.");
            }

            await Shell(serial, $"cmd media_session volume --show --stream {id} --set {level}", ct);
        }

        // Reading again after setting means the returned level is the one the phone reports, not
        // the one that was requested.
        return await ReadVolume(serial, id, ct);
    }

    private async Task<(int Level, int Min, int Max)> ReadVolume(string serial, int stream, CancellationToken ct)
    {
        var output = await Shell(serial, $"cmd media_session volume --stream {stream} --get", ct);
        var match = VolumeRegex().Match(output);
        if (!match.Success)
        {
            throw new AdbException($"The phone did not report its volume: {output.Trim()}");
        }

        return (int.Parse(match.Groups[1].Value), int.Parse(match.Groups[2].Value),
                int.Parse(match.Groups[3].Value));
    }

    /// <summary>
    /// Example: "volume is 7 in range [0..15]" gives level 7, min 0, max 15.
    /// </summary>
    [GeneratedRegex(@"volume is (\d+) in range \[(\d+)\.\.(\d+)\]")]
    private static partial Regex VolumeRegex();

    /// <summary>
    /// Copy a file or folder off the phone. With no destination the
    /// configured download folder is used.
    /// </summary>
    public async Task<string> PullAsync(string serial, string remote, string? local, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(local))
        {
            local = _settings.Get().PullFolder;
            if (string.IsNullOrWhiteSpace(local))
            {
                throw new AdbException(
                    "No destination was given and no default download folder is set in Settings.");
            }
        }

        // Trailing slashes are removed before the last segment is taken, so "/sdcard/DCIM/" yields
        // "DCIM".
        var name = remote.TrimEnd('/').Split('/').Last();
        // If the destination is an existing folder, the copy goes inside it under the remote name.
        // Otherwise the destination is treated as the full target path, and its parent folders are
        // created.
        if (Directory.Exists(local))
        {
            local = Path.Combine(local, name);
        }
        else
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(local))!);
        }

        var result = await _adb.RunAsync(["-s", serial, "pull", remote, local], ct);
        if (!result.Ok)
            throw new AdbException(result.Message);
        // The full path is returned so the assistant can report exactly where the copy landed.
        return Path.GetFullPath(local);
    }

    public async Task PushAsync(string serial, string local, string remote, CancellationToken ct)
    {
        // The local path is checked up front so a missing file gives a plain message instead of
        // adb's output.
        if (!File.Exists(local) && !Directory.Exists(local))
        {
            throw new AdbException($"'{local}' does not exist on this computer.");
        }

        var result = await _adb.RunAsync(["-s", serial, "push", local, remote], ct);
        if (!result.Ok)
            throw new AdbException(result.Message);
    }

    public async Task<string?> WifiIpAsync(string serial, CancellationToken ct)
    {
        var output = await Shell(serial, "ip -f inet addr show wlan0", ct);

        var match = InetRegex().Match(output);
        // Returns null when wlan0 reports no IPv4 address.
        return match.Success ? match.Groups[1].Value : null;
    }

    [GeneratedRegex(@"inet (\d+\.\d+\.\d+\.\d+)/")]
    private static partial Regex InetRegex();

    // --- Plumbing -----------------------------------------------------

    private async Task<string> Shell(string serial, string command, CancellationToken ct)
    {
        var result = await _adb.RunAsync(["-s", serial, "shell", command], ct);
        if (!result.Ok)
        {
            // If adb gave no message, the command itself is named so the failure can still be
            // traced.
            throw new AdbException(string.IsNullOrWhiteSpace(result.Message)
                ? $"The command failed on the phone: {command}"
                : result.Message);
        }

        return result.Stdout;
    }

    private async Task ShellChecked(string serial, string command, CancellationToken ct)
    {
        var output = await Shell(serial, command, ct);
        // A command counts as failed if its output contains "Exception" or starts with "Error",
        // even when Shell itself returned normally.
        if (output.Contains("Exception", StringComparison.Ordinal)
            || output.TrimStart().StartsWith("Error", StringComparison.OrdinalIgnoreCase))
        {
            throw new AdbException(output.Trim());
        }
    }
}
