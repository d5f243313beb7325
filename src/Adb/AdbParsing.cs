using System.Text.RegularExpressions;

namespace FenriVia.Adb;

/// <summary>One line of <c>adb devices -l</c>.</summary>
/// <param name="State">adb's word for it: device (ready), unauthorized, authorizing, offline, ...</param>
/// <param name="Model">The model adb reports, underscores read as spaces; null when it reports none.</param>
public sealed record AdbDeviceLine(string Serial, string State, string? Model);

/// <summary>Reads what adb prints about the connected phones.</summary>
public static partial class AdbParsing
{
    /// <summary>
    /// Example: "R58M123  device usb:1-1 product:p model:Pixel_7 device:p transport_id:1" gives serial R58M123,
    /// state device and model "Pixel 7". The header, blank lines and the server's "* daemon" lines are skipped.
    /// </summary>
    public static List<AdbDeviceLine> ParseDevices(string output)
    {
        var devices = new List<AdbDeviceLine>();
        foreach (var raw in output.Replace("\r", "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("List of devices attached", StringComparison.Ordinal)
                || line.StartsWith("* daemon", StringComparison.Ordinal))
                continue;

            var parts = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2) continue;

            var model = parts.Skip(2).FirstOrDefault(p => p.StartsWith("model:", StringComparison.Ordinal));
            devices.Add(new AdbDeviceLine(parts[0], parts[1], model?["model:".Length..].Replace('_', ' ')));
        }

        return devices;
    }

    /// <summary>A host:port serial is what <c>adb connect</c> makes; every other serial is a cable.</summary>
    public static string ConnectionOf(string serial) => HostPortRegex().IsMatch(serial) ? "Wi-Fi" : "USB";

    [GeneratedRegex(@"^[^\s:]+:\d+$")]
    private static partial Regex HostPortRegex();
}
