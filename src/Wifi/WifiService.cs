using FenriVia.Adb;
using FenriVia.Config;

namespace FenriVia.Wifi;

/// <summary>
/// Moves a phone from the cable to Wi-Fi and connects to phones by IP address. The last address that
/// connected is stored, so the app can reconnect to it at start.
/// </summary>
public sealed class WifiService
{
    /// <summary>The port adb's TCP mode listens on unless told otherwise.</summary>
    private const int AdbPort = 5555;

    /// <summary>adb needs a moment after <c>tcpip</c> before the phone takes a connection.</summary>
    private const int ConnectAttempts = 5;

    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(1);

    private readonly AdbRunner _adb;
    private readonly PhoneService _phone;
    private readonly SettingsStore _settings;

    public WifiService(AdbRunner adb, PhoneService phone, SettingsStore settings)
    {
        _adb = adb;
        _phone = phone;
        _settings = settings;
    }

    /// <summary>Puts a cabled phone in TCP mode and connects to it over Wi-Fi. Returns the address.</summary>
    public async Task<string> SwitchToWifiAsync(string serial, CancellationToken ct)
    {
        var ip = await _phone.WifiIpAsync(serial, ct) ?? throw new AdbException(
            "The phone has no Wi-Fi address. Join the phone to a Wi-Fi network first.");

        var result = await _adb.RunAsync(["-s", serial, "tcpip", AdbPort.ToString()], ct);
        if (!result.Ok) throw new AdbException(result.Message);

        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return await ConnectAsync($"{ip}:{AdbPort}", ct);
            }
            catch (AdbException) when (attempt < ConnectAttempts)
            {
                await Task.Delay(RetryDelay, ct);
            }
        }
    }

    /// <summary>Connects to a phone by "ip" or "ip:port". Returns the serial adb gives it.</summary>
    public async Task<string> ConnectAsync(string address, CancellationToken ct)
    {
        address = address.Trim();
        if (address.Length == 0)
            throw new AdbException("Enter the phone's IP address, as shown under Settings > About phone > Status on the phone.");
        if (!address.Contains(':')) address += $":{AdbPort}";

        // adb's exit code does not always tell a failed connect, so its text decides. "connected to" also
        // stands in "already connected to"; "failed to connect to" and "unable to connect to" do not hold it.
        var result = await _adb.RunAsync(["connect", address], ct);
        if (!result.Message.Contains("connected to", StringComparison.Ordinal))
            throw new AdbException(result.Message);

        _settings.Update(s => s with { Wifi = s.Wifi with { LastAddress = address } });
        return address;
    }
}
