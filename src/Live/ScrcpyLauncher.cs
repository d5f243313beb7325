/*
 * Starts one scrcpy window per device serial, with arguments built from the current live-screen
 * settings, and tracks each running process in a concurrent map keyed by serial. The map entry
 * blocks a second window for that serial until the process exits.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using FenriVia.Adb;
using FenriVia.Config;

namespace FenriVia.Live;

/// <summary>scrcpy'yi ek pencere olarak, tarayıcı paneliyle eşzamanlı çalıştırır.</summary>
public sealed class ScrcpyLauncher
{
    private readonly SettingsStore _settings;
    private readonly ConcurrentDictionary<string, Process> _open = new();

    public ScrcpyLauncher(SettingsStore settings) => _settings = settings;

    /// <returns>False: bu cihaz için zaten açıksa.</returns>
    public bool Open(string serial, string title)
    {
        // An exited process still in the map does not block; the new one replaces it.
        if (_open.TryGetValue(serial, out var running) && !running.HasExited) return false;
        if (!File.Exists(AppPaths.ScrcpyExe))
            throw new AdbException($"scrcpy.exe was not found at {AppPaths.ScrcpyExe}.");

        // Settings are read per launch, so changes apply only to the next window.
        var live = _settings.Get().Live;
        var psi = new ProcessStartInfo(AppPaths.ScrcpyExe)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = AppPaths.ScrcpyDir
        };
        psi.Environment["ADB"] = AppPaths.AdbExe;
        psi.ArgumentList.Add("--serial"); psi.ArgumentList.Add(serial);
        psi.ArgumentList.Add("--window-title"); psi.ArgumentList.Add("FenriVia · " + (title ?? serial));
        psi.ArgumentList.Add("--video-bit-rate");
        // For example, BitRateMbps 8 gives "8M".
        psi.ArgumentList.Add(live.BitRateMbps.ToString(CultureInfo.InvariantCulture) + "M");
        // MaxSize 0 leaves out the flag, which keeps the source resolution.
        if (live.MaxSize > 0) { psi.ArgumentList.Add("--max-size"); psi.ArgumentList.Add(live.MaxSize.ToString(CultureInfo.InvariantCulture)); }
        if (!live.Audio) psi.ArgumentList.Add("--no-audio");
        if (live.TurnScreenOff) psi.ArgumentList.Add("--turn-screen-off");
        if (live.StayAwake) psi.ArgumentList.Add("--stay-awake");

        var proc = Process.Start(psi) ?? throw new AdbException("scrcpy could not be started.");
        // Without this, Exited never fires and the entry would stay.
        proc.EnableRaisingEvents = true;
        // Removes only the pair holding this process, so a newer process under the same serial
        // stays.
        proc.Exited += (_, _) => _open.TryRemove(new KeyValuePair<string, Process>(serial, proc));
        _open[serial] = proc;
        return true;
    }
}
