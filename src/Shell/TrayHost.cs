/*
 * Runs the app's notification-area presence: a tray icon with a context menu that is rebuilt from
 * the device tracker's current list on every opening, a balloon-tip notifier, and a lazily created
 * main window for the pages. Menu items and the double-click call OpenPage or the device actions
 * (live screen, Wi-Fi switch, copy serial), and each action reports its outcome or error through
 * Notify. The constructor captures the UI thread's synchronization context, fills the UiBridge
 * delegates and subscribes to tracker changes, and every callback that may arrive from another
 * thread is posted through that context. The constructor must therefore run on the UI thread.
 */
using System.Drawing;
using FenriVia.Adb;
using FenriVia.Config;
using FenriVia.Live;
using FenriVia.Wifi;

namespace FenriVia.Shell;

/// <summary>
/// Owns the tray icon and its menu. It holds the single MainForm, which is
/// shown on demand and then stays alive (hidden) between openings, so the
/// WebView2 browser process is created once and not on every open.
///
/// All tray work happens on the UI thread. ADB work from the menu is dispatched
/// to the thread pool and the results are marshalled back.
/// </summary>
public sealed class TrayHost : IDisposable
{
    /// <summary>
    /// Captured in the constructor; the bridge delegates, tracker updates and the folder picker all
    /// reach the UI thread only by posting through it.
    /// </summary>
    private readonly SynchronizationContext _ui;
    private readonly DeviceTracker _tracker;
    private readonly SettingsStore _settings;
    private readonly ScrcpyLauncher _scrcpy;
    private readonly WifiService _wifi;
    private readonly PhoneService _phone;
    private readonly string _baseUrl;
    private readonly Icon _icon;

    private readonly NotifyIcon _tray;
    private readonly ContextMenuStrip _menu;
    /// <summary>
    /// Null until the first OpenPage call, then kept for the object's lifetime and disposed in
    /// Dispose.
    /// </summary>
    private MainForm? _main;

    // Prebuilt once — rebuilding a bitmap per menu item on every open adds up.
    private readonly Bitmap _green = ModernMenuRenderer.Dot(Color.FromArgb(0x34, 0xC7, 0x7B));
    private readonly Bitmap _amber = ModernMenuRenderer.Dot(Color.FromArgb(0xF0, 0xB4, 0x3C));
    private readonly Bitmap _red = ModernMenuRenderer.Dot(Color.FromArgb(0xE6, 0x50, 0x50));
    private readonly Font _titleFont = new("Segoe UI Semibold", 10f);
    private readonly Bitmap _titleImage;

    /// <summary>
    /// Raised only by the Exit menu item; this class does not end the application itself, so a
    /// subscriber must do that.
    /// </summary>
    public event Action? ExitRequested;

    public TrayHost(UiBridge bridge, DeviceTracker tracker, SettingsStore settings,
                    ScrcpyLauncher scrcpy, WifiService wifi, PhoneService phone, string baseUrl)
    {
        // Without a context, none of the later posts would have a UI thread to land on, so
        // construction fails immediately instead.
        _ui = SynchronizationContext.Current
              ?? throw new InvalidOperationException("TrayHost must be created on the UI thread.");
        _tracker = tracker;
        _settings = settings;
        _scrcpy = scrcpy;
        _wifi = wifi;
        _phone = phone;
        _baseUrl = baseUrl;
        _icon = LoadIcon();
        _titleImage = _icon.ToBitmap();

        _menu = new ContextMenuStrip
        {
            Renderer = new ModernMenuRenderer(),
            Font = new Font("Segoe UI", 9.75f),
            ShowImageMargin = true,
            Padding = new Padding(0, 6, 0, 6),
        };
        // Rebuild every time it opens, so the list of devices is always live
        // even if a device connects while the menu is closed.
        _menu.Opening += (_, _) => BuildMenu();

        _tray = new NotifyIcon
        {
            Icon = _icon,
            Text = "FenriVia",
            Visible = true,
            ContextMenuStrip = _menu
        };
        _tray.DoubleClick += (_, _) => OpenPage("devices");

        // Post returns at once, so the page's call does not wait for the window to appear.
        bridge.OpenPage = page =>
        {
            // The bridge can be called from a WebView callback; marshal to the UI thread.
            _ui.Post(_ => OpenPage(page), null);
        };

        // The returned task can complete with null when the dialog is cancelled, because the inner
        // completion source is typed string?.
        bridge.PickFolder = target => PickFolderAsync(target);

        // Changed may fire off the UI thread, so the tooltip update is posted; the direct call
        // below sets the text before any change arrives.
        tracker.Changed += devices => _ui.Post(_ => UpdateTooltip(devices), null);
        UpdateTooltip(tracker.Current);
    }

    public Icon AppIcon => _icon;

    private Task<string> PickFolderAsync(string initial)
    {
        var tcs = new TaskCompletionSource<string?>();

        // The dialog runs modally on the UI thread, and the returned task completes only when it
        // closes, with either the result or the exception.
        _ui.Post(_ =>
        {
            try
            {
                using var dialog = new FolderBrowserDialog
                {
                    Description = "Choose the folder for files copied from the phone",
                    UseDescriptionForTitle = true,
                    ShowNewFolderButton = true
                };
                // A blank or missing folder is ignored and the dialog opens at its own default
                // location.
                if (!string.IsNullOrWhiteSpace(initial) && Directory.Exists(initial))
                {
                    dialog.InitialDirectory = initial;
                }

                // The hidden main window is not used as the owner, so the dialog has no owner
                // unless the window is showing.
                IWin32Window? owner = _main is { Visible: true } ? _main : null;
                tcs.SetResult(dialog.ShowDialog(owner) == DialogResult.OK ? dialog.SelectedPath : null);
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        }, null);

        return tcs.Task!;
    }

    // ---------------------------------------------------------------- menu
    private void BuildMenu()
    {
        // Clear does not dispose the items, so the previous opening's items and their drop-downs are disposed here.
        foreach (var old in _menu.Items.Cast<ToolStripItem>().ToArray()) old.Dispose();
        _menu.Items.Clear();

        // Header — names the app and states the version it is running at, so a
        // stale tray process or an updated install is visible at a glance.
        _menu.Items.Add(new ToolStripMenuItem($"FenriVia   v{AppInfo.Version}", _titleImage)
        {
            Tag = "title",
            Font = _titleFont,
            Padding = new Padding(0, 4, 0, 4),
        }.Also(i => i.Click += (_, _) => OpenPage("devices")));

        _menu.Items.Add(new ToolStripSeparator());

        // A snapshot read at the moment the menu opens; devices that change while it is open
        // appear at the next opening.
        var devices = _tracker.Current;
        if (devices.Count == 0)
        {
            _menu.Items.Add(new ToolStripMenuItem("No phone connected") { Enabled = false });
        }

        foreach (var d in devices)
        {
            // State "device" gives green, "unauthorized" or "authorizing" gives amber, and any
            // other state gives red.
            var dot = d.State == "device" ? _green : d.State is "unauthorized" or "authorizing" ? _amber : _red;

            var item = new ToolStripMenuItem(
                $"{d.DisplayName}  ·  {d.Connection}", dot);

            item.DropDown.Renderer = _menu.Renderer;
            item.DropDown.Font = _menu.Font;

            item.DropDownItems.Add(new ToolStripMenuItem(d.StateText) { Enabled = false, Tag = "muted" });
            if (d.Android != null)
            {
                item.DropDownItems.Add(new ToolStripMenuItem($"Android {d.Android}  ·  {d.Resolution}") { Enabled = false, Tag = "muted" });
            }
            item.DropDownItems.Add(new ToolStripSeparator());

            // The click handlers capture these two strings rather than the whole device view.
            var serial = d.Serial;
            var model = d.Model;

            item.DropDownItems.Add(new ToolStripMenuItem("Live screen", null, (_, _) => Live(serial, model))
            {
                Enabled = d.Ready
            });

            // Only USB-connected devices get the Wi-Fi switch item, and it is enabled only when
            // the device is ready.
            if (d.Connection == "USB")
            {
                item.DropDownItems.Add(new ToolStripMenuItem("Switch to Wi-Fi", null, (_, _) => SwitchToWifi(serial))
                {
                    Enabled = d.Ready
                });
            }

            item.DropDownItems.Add(new ToolStripMenuItem("Copy serial", null, (_, _) => Clipboard.SetText(serial)));

            _menu.Items.Add(item);
        }

        _menu.Items.Add(new ToolStripMenuItem("Connect by IP…", null, (_, _) => OpenPage("devices")));

        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(new ToolStripMenuItem("Phones", null, (_, _) => OpenPage("devices")));
        _menu.Items.Add(new ToolStripMenuItem("Activity", null, (_, _) => OpenPage("activity")));
        _menu.Items.Add(new ToolStripMenuItem("Settings", null, (_, _) => OpenPage("settings")));
        _menu.Items.Add(new ToolStripMenuItem("About", null, (_, _) => OpenPage("about")));

        _menu.Items.Add(new ToolStripSeparator());

        // The address is read from the current settings on each build, so a changed port shows up
        // the next time the menu opens.
        var url = Api.ApiEndpoints.McpUrl(_settings.Get().McpPort);
        _menu.Items.Add(new ToolStripMenuItem("Copy MCP address", null, (_, _) =>
        {
            Clipboard.SetText(url);
            Notify("MCP address copied", url);
        }));

        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add(new ToolStripMenuItem("Exit", null, (_, _) => ExitRequested?.Invoke()));

        _menu.PerformLayout();
    }

    private void UpdateTooltip(IReadOnlyList<DeviceView> devices)
    {
        // Example: two devices with none ready gives "waiting for the phone"; three ready gives "3
        // phones"; exactly one ready shows its display name.
        var ready = devices.Count(d => d.Ready);

        var tip = ready switch
        {
            0 when devices.Count > 0 => "FenriVia — waiting for the phone",
            0 => "FenriVia — no phone",
            1 => $"FenriVia — {devices.First(d => d.Ready).DisplayName}",
            _ => $"FenriVia — {ready} phones"
        };

        // NotifyIcon.Text is limited to 63 characters.
        _tray.Text = tip.Length > 63 ? tip[..63] : tip;
    }

    // ------------------------------------------------------------- actions
    public void OpenPage(string page)
    {
        // The form is created once and then reused; the page task is not awaited here, and
        // ShowPageAsync catches its own failures.
        _main ??= new MainForm(_baseUrl, _icon);
        _ = ShowPageAsync(page);
    }

    private async Task ShowPageAsync(string page)
    {
        try
        {
            await _main!.ShowPageAsync(page);
        }
        catch (Exception ex)
        {
            // A failure here must not vanish silently.
            Notify("The window could not open", ex.Message, error: true);
        }
    }

    private void Live(string serial, string model)
    {
        try
        {
            // A false result is treated as "already open"; exceptions from Open become an error
            // balloon.
            if (!_scrcpy.Open(serial, model))
            {
                Notify("Live screen", "The live screen is already open.");
            }
        }
        catch (Exception ex)
        {
            Notify("Live screen", ex.Message, error: true);
        }
    }

    /// <summary>
    /// Declared async void as a menu handler, so every exception must be caught inside; the awaits
    /// resume on the UI thread, where Notify runs.
    /// </summary>
    private async void SwitchToWifi(string serial)
    {
        Notify("Switching to Wi-Fi", "Keep the cable connected for a few seconds…");
        try
        {
            // CancellationToken.None means the switch cannot be cancelled from the menu once
            // started.
            var addr = await Task.Run(() => _wifi.SwitchToWifiAsync(serial, CancellationToken.None));
            Notify("Connected over Wi-Fi", $"{addr} — you can unplug the cable.");
        }
        catch (Exception ex)
        {
            Notify("Wi-Fi", ex.Message, error: true);
        }
    }

    public void Notify(string title, string text, bool error = false)
    {
        _tray.BalloonTipTitle = title;
        // ShowBalloonTip rejects empty text, so a blank message becomes a single space.
        _tray.BalloonTipText = string.IsNullOrWhiteSpace(text) ? " " : text;
        _tray.BalloonTipIcon = error ? ToolTipIcon.Error : ToolTipIcon.Info;
        // The 4000 ms value is the requested display time in milliseconds.
        _tray.ShowBalloonTip(4000);
    }

    private static Icon LoadIcon()
    {
        using var s = typeof(TrayHost).Assembly.GetManifestResourceStream("FenriVia.app.ico");
        // Falls back to the stock application icon when the embedded resource is absent.
        return s is null ? SystemIcons.Application : new Icon(s);
    }

    public void Dispose()
    {
        // Hidden before disposal so the icon is removed from the notification area.
        _tray.Visible = false;
        _tray.Dispose();
        _main?.Dispose();
        _menu.Dispose();
        _green.Dispose();
        _amber.Dispose();
        _red.Dispose();
        _titleFont.Dispose();
        _titleImage.Dispose();
    }
}

internal static class ObjectExtensions
{
    /// <summary>
    /// Runs the action on the value and returns the same value, which lets the header item
    /// subscribe its Click handler inside the Add expression.
    /// </summary>
    public static T Also<T>(this T value, Action<T> action)
    {
        action(value);
        return value;
    }
}
