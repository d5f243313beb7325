using FenriVia.Activity;
using FenriVia.Adb;
using FenriVia.Api;
using FenriVia.Config;
using FenriVia.Events;
using FenriVia.Live;
using FenriVia.Mcp;
using FenriVia.Shell;
using FenriVia.Wifi;
#if WINDOWS
using Microsoft.Win32;
#endif

namespace FenriVia;

/// <summary>
/// Starts the local server (MCP at /mcp, the page and its /api routes) and, on Windows, the tray.
/// </summary>
internal static class Program
{
    /// <summary>WinForms needs a single-threaded apartment, which top-level statements cannot declare.</summary>
    [STAThread]
    private static void Main(string[] args)
    {
        Directory.CreateDirectory(AppPaths.DataDir);
        var settings = new SettingsStore(AppPaths.SettingsFile);
        var baseUrl = $"http://127.0.0.1:{settings.Get().McpPort}";

        // The content root is the install folder, so the page and the licences are found however the exe is started
        // (Windows starts it at sign-in from its own folder, not the app's).
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppPaths.InstallDir,
        });
        builder.WebHost.UseUrls(baseUrl);

        builder.Services.AddSingleton(settings);
        builder.Services.AddSingleton<EventHub>();
        builder.Services.AddSingleton<ActivityLog>();
        builder.Services.AddSingleton<AdbRunner>();
        builder.Services.AddSingleton<PhoneService>();
        builder.Services.AddSingleton<DeviceTracker>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<DeviceTracker>());
        builder.Services.AddSingleton<ScrcpyLauncher>();
        builder.Services.AddSingleton<WifiService>();
        builder.Services.AddSingleton<McpServer>();
        builder.Services.AddSingleton<UiBridge>();

        var app = builder.Build();

        app.UseMiddleware<LocalOnlyMiddleware>();
        app.UseDefaultFiles();
        app.UseStaticFiles();
        app.MapApi();
        app.MapMcp();

        ReconnectWifi(app);

#if WINDOWS
        app.Start();

        ApplicationConfiguration.Initialize();
        // TrayHost posts its work to the UI thread through this context.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var ui = SynchronizationContext.Current!;
        var services = app.Services;
        var bridge = services.GetRequiredService<UiBridge>();

        var tray = new TrayHost(bridge, services.GetRequiredService<DeviceTracker>(), settings,
            services.GetRequiredService<ScrcpyLauncher>(), services.GetRequiredService<WifiService>(),
            services.GetRequiredService<PhoneService>(), baseUrl);
        tray.ExitRequested += Application.Exit;

        // The server is stopped first, so the new instance finds the port free.
        bridge.Restart = () => ui.Post(async _ =>
        {
            await app.StopAsync();
            Application.Restart();
        }, null);

        ApplyStartWithWindows(settings.Get().StartWithWindows);
        settings.Changed += s => ApplyStartWithWindows(s.StartWithWindows);

        Application.Run();

        app.StopAsync().GetAwaiter().GetResult();
        tray.Dispose();
#else
        app.Run();
#endif
    }

    /// <summary>Reconnects to the last Wi-Fi phone in the background, when the settings ask for it.</summary>
    private static void ReconnectWifi(WebApplication app)
    {
        var wifi = app.Services.GetRequiredService<SettingsStore>().Get().Wifi;
        if (!wifi.ReconnectAtStartup || string.IsNullOrWhiteSpace(wifi.LastAddress)) return;

        var service = app.Services.GetRequiredService<WifiService>();
        var log = app.Services.GetRequiredService<ILogger<WifiService>>();
        _ = Task.Run(async () =>
        {
            try
            {
                await service.ConnectAsync(wifi.LastAddress, app.Lifetime.ApplicationStopping);
            }
            catch (Exception ex) when (ex is AdbException or OperationCanceledException)
            {
                // The phone may be off or on another network; the user can connect again from the page.
                log.LogWarning("Reconnecting to {Address} failed: {Message}", wifi.LastAddress, ex.Message);
            }
        });
    }

#if WINDOWS
    /// <summary>Adds or removes the app from the programs Windows starts at sign-in.</summary>
    private static void ApplyStartWithWindows(bool on)
    {
        using var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        if (on)
            run.SetValue("FenriVia", $"\"{Environment.ProcessPath}\"");
        else
            run.DeleteValue("FenriVia", throwOnMissingValue: false);
    }
#endif
}
