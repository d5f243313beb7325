using System.Text.Json;

namespace FenriVia.Config;

/// <summary>Ayar dosyasını okur/yazar; kayıt geçici dosya üzerinden yapılır.</summary>
public sealed class SettingsStore
{
    private readonly string _file;
    private readonly object _lock = new();
    private AppSettings _current;

    public event Action<AppSettings>? Changed;

    public SettingsStore(string file)
    {
        _file = file;
        _current = Load(file);
    }

    /// <summary>
    /// The returned record is a snapshot, and changes go only through Update.
    /// </summary>
    public AppSettings Get() { lock (_lock) return _current; }

    public AppSettings Update(Func<AppSettings, AppSettings> change)
    {
        AppSettings next;
        lock (_lock)
        {
            // The change function receives the current settings and returns a new record, usually
            // built with a `with` expression.
            next = change(_current);
            // Saving before assigning means a failed write throws to the caller and leaves the
            // in-memory settings as they were.
            Save(next);
            _current = next;
        }
        // Raised after the lock is released, so handlers do not run while other readers and
        // writers are blocked.
        Changed?.Invoke(next);
        return next;
    }

    private static AppSettings Load(string file)
    {
        try
        {
            // A file holding only null also falls back to defaults. Properties missing from the
            // JSON keep their initializer values.
            if (File.Exists(file)) return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(file), Json.Options) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            // An unreadable file stops the start: falling back to defaults would turn every permission back on and
            // write them over the user's file on the next save.
            throw new IOException($"The settings file {file} could not be read: {ex.Message} Fix or remove it, then start FenriVia again.", ex);
        }
        return new AppSettings();
    }

    private void Save(AppSettings settings)
    {
        // The settings are written to a temporary file and then moved over the target. An
        // interrupted write leaves the previous file intact, and a leftover .tmp is overwritten on
        // the next save.
        var tmp = _file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(settings, Json.Indented));
        File.Move(tmp, _file, overwrite: true);
    }
}

public sealed record AppSettings
{
    /// <summary>MCP ucu bu portta dinler. Varsayılan 5992.</summary>
    public int McpPort { get; init; } = 5992;
    /// <summary>İzin katmanı.</summary>
    public Permissions Permissions { get; init; } = new();
    /// <summary>Varsayılan cihaz.</summary>
    public string DefaultDevice { get; init; }
    /// <summary>
    /// Derived from the current user's Videos folder each time an instance is created without a
    /// value.
    /// </summary>
    public string PullFolder { get; init; } = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
    public LiveScreenSettings Live { get; init; } = new();
    public WifiSettings Wifi { get; init; } = new();
    /// <summary>Windows oturumu açılınca otomatik başlat.</summary>
    public bool StartWithWindows { get; init; } = true;
}

/// <summary>Özellik izinleri.</summary>
public sealed record Permissions
{
    /// <summary>
    /// Every feature is allowed unless the settings file turns it off.
    /// </summary>
    public bool DeviceInfo { get; init; } = true;
    public bool ScreenCapture { get; init; } = true;
    public bool ReadScreen { get; init; } = true;
    public bool Touch { get; init; } = true;
    public bool TypeText { get; init; } = true;
    public bool Keys { get; init; } = true;
    public bool Apps { get; init; } = true;
    public bool Volume { get; init; } = true;
    public bool PullFiles { get; init; } = true;
    public bool PushFiles { get; init; } = true;
    public bool LiveScreen { get; init; } = true;
}

/// <summary>scrcpy argümanları.</summary>
public sealed record LiveScreenSettings
{
    /// <summary>En uzun kenar (px), 0 = kaynak çözünürlük.</summary>
    public int MaxSize { get; init; } = 0;
    /// <summary>Video bit hızı, megabit.</summary>
    public int BitRateMbps { get; init; } = 8;
    public bool Audio { get; init; } = true;
    public bool TurnScreenOff { get; init; } = false;
    public bool StayAwake { get; init; } = false;
}

public sealed record WifiSettings
{
    /// <summary>Uygulama açılınca son kablosuz adrese yeniden bağlan.</summary>
    public bool ReconnectAtStartup { get; init; } = true;
    public string LastAddress { get; init; }
}
