namespace FenriVia.Adb;

/// <summary>Facts about a phone that do not change while it stays connected, read once by PhoneService.</summary>
/// <param name="Width">Screen width in pixels, 0 when wm size gave none.</param>
/// <param name="Height">Screen height in pixels, 0 when wm size gave none.</param>
public sealed record DeviceInfo(string? Manufacturer, string? Model, string? Android, int Width, int Height);

/// <summary>A connected phone as the page, the tray and the assistant see it.</summary>
/// <param name="Connection">"USB" or "Wi-Fi".</param>
/// <param name="Resolution">"WxH" pixels, or null when unknown.</param>
public sealed record DeviceView(string Serial, string State, string Connection, string? Manufacturer,
                                string? Model, string? Android, string? Resolution)
{
    /// <summary>Only a phone in adb's "device" state takes commands.</summary>
    public bool Ready => State == "device";

    public string DisplayName => string.IsNullOrWhiteSpace(Model) ? Serial : Model;

    /// <summary>What the tray shows under the phone's name.</summary>
    public string StateText => State switch
    {
        "device" => "Ready",
        "unauthorized" or "authorizing" => "Waiting for Allow on the phone",
        "offline" => "Offline",
        _ => State,
    };
}
