using System.Text.Json;
using Microsoft.AspNetCore.Http.Extensions;
using FenriVia.Activity;
using FenriVia.Adb;
using FenriVia.Config;
using FenriVia.Events;
using FenriVia.Live;
using FenriVia.Mcp;
using FenriVia.Shell;
using FenriVia.Wifi;

namespace FenriVia.Api;

/// <summary>The local HTTP routes the app's page calls.</summary>
public static class ApiEndpoints
{
    /// <summary>The address an MCP client is pointed at.</summary>
    public static string McpUrl(int port) => $"http://127.0.0.1:{port}/mcp";

    /// <summary>Maps the routes the app's page uses.</summary>
    public static void MapApi(this WebApplication app) 
    {
      var api = app.MapGroup("/api");

      // Everything the page needs to paint itself.
      api.MapGet("/state", (DeviceTracker tracker, SettingsStore settings, McpServer mcp) => Results.Json(new
      {
        app = "FenriVia",
        version = AppInfo.Version,
        mcpUrl = McpUrl(settings.Get().McpPort),
        devices = tracker.Current,
        mcpTools = mcp.Catalog().Count,
      }, Json.Options));

      api.MapGet("/devices", (DeviceTracker tracker) => Results.Json(tracker.Current, Json.Options));

      api.MapGet("/events", async (HttpContext ctx, EventHub hub, CancellationToken ct) => 
      {
        // The event-stream type lets the page read the body as a stream of events, and no-cache
        // keeps it from being held back.
        ctx.Response.Headers.ContentType = "text/event-stream"; 
        ctx.Response.Headers.CacheControl = "no-cache";
        // The request token fires when the page disconnects, and the cancellation it causes is
        // caught below and ends the response.
        var reader = hub.Subscribe(ct);
        try 
        {
          // A line starting with a colon is an SSE comment the client ignores. Flushing it sends
          // the headers at once, so the stream opens before the first event.
          await ctx.Response.WriteAsync(": connected\n\n", ct); 
          await ctx.Response.Body.FlushAsync(ct);
          await foreach (var line in reader.ReadAllAsync(ct))  
          {
            // The blank line ends each event, and flushing sends it now rather than when a buffer
            // fills.
            await ctx.Response.WriteAsync($"data: {line}\n\n", ct); 
            await ctx.Response.Body.FlushAsync(ct);
          }
        }
        catch (OperationCanceledException) { }
      });

      api.MapPost("/devices/{serial}/screenshot", async (string serial, PhoneService phone, CancellationToken ct) => 
      {
        try 
        {
          var (png, _, _) = await phone.ScreenshotAsync(serial, ct);
          return Results.File(fileContents: png, contentType: "image/png");
        }
        catch (AdbException ex) { return Problem(message: ex.Message); }
      
      });

      api.MapPost("/devices/{serial}/live", async (string serial, PhoneService phone, ScrcpyLauncher scrcpy, CancellationToken ct) =>
     {
          try
          {
            string? model = null;
            // The model is optional. If adb cannot read it, the live screen still opens without
            // it.
            try { model = (await phone.GetInfoAsync(serial, ct)).Model; } catch (AdbException) {}
            return Results.Json(new { message = scrcpy.Open(serial, model) ? "Live screen opened." : "The live screen is already open." }, Json.Options);
          }
          catch (AdbException ex) { return Problem(ex.Message); }
      });

      api.MapPost("/devices/{serial}/wifi", async (string serial, WifiService wifi, CancellationToken ct) => 
      {
        try 
        {
          var address = await wifi.SwitchToWifiAsync(serial, ct);
          return Results.Json(new { address, message = $"Connected over Wi-Fi at {address}. You can unplug the cable." }, Json.Options);
        }
        catch (AdbException ex) { return Problem(ex.Message); }
      
      });

      // Connect to the phone by its IP address, no cable needed.
      api.MapPost("/wifi/connect", async (ConnectRequest req, WifiService wifi, CancellationToken ct) => 
      {
        try 
        {
          // A body that omits the address leaves it null despite the record's type, so an empty
          // string is passed on.
          var serial = await wifi.ConnectAsync(req.Address ?? "", ct);
          return Results.Json(new { address = serial, message = $"Connected to {serial}." }, Json.Options);
        } catch (AdbException ex) { return Problem(ex.Message); } 
      
      });

      api.MapGet("/settings", (SettingsStore settings) => Results.Json(settings.Get(), Json.Options));

      // A port change only reaches the assistant after a restart, so the answer says whether one is needed.
      api.MapPut("/settings",
          (AppSettings next, SettingsStore settings, EventHub events) =>
      {
        // The checks run in order and only the first failure is reported. The ranges are
        // inclusive, and a size of 0 passes.
        var problem = next.McpPort is < 1024 or > 65535
          ? Problem(message: "The port must be between 1024 and 65535.")
          : next.Live.BitRateMbps is < 1 or > 100
          ? Problem(message: "The bit rate must be between 1 and 100 Mbps.")
          : next.Live.MaxSize < 0
          ? Problem(message: "The size cannot be negative.")
          : null;
        if (problem is not null) return problem;
        var before = settings.Get();
        // The last Wi-Fi address always comes from the stored settings, read under the store's lock so a
        // connection saved meanwhile is kept, and whatever the page sends for it is dropped.
        var saved = settings.Update(current => next with { Wifi = next.Wifi with { LastAddress = current.Wifi.LastAddress } });
        events.Publish("settings", saved);
        // Restart is true only when the port changed, for example from 5037 to 5038.
        return Results.Json(new { settings = saved, restart = saved.McpPort != before.McpPort }, Json.Options);
      });

      // Opens the native folder chooser, starting at the current folder.
      api.MapPost("/settings/pick-folder", async (SettingsStore settings, UiBridge ui) => 
        ui.PickFolder is null
          ? Problem("The folder picker is not available.")
          : Results.Json(new { path = await ui.PickFolder(settings.Get().PullFolder) }, Json.Options));

      // Restarts the app.
      api.MapPost("/app/restart", (UiBridge ui) =>
      {
          // With no restart hook the request is still accepted and nothing happens.
          ui.Restart?.Invoke(); return Results.Accepted();
      });

      // Brings the window up on the requested page, the device list by default.
      api.MapPost("/ui/open", (UiBridge ui, string? page) => 
      {
        ui.OpenPage?.Invoke(page ?? "devices"); return Results.Accepted();
      });

      // The activity log.
      api.MapGet("/activity", (ActivityLog log) => Results.Json(log.List(), Json.Options));

      // The version, the changelog and the open source components with their licenses.
      api.MapGet("/about", () => Results.Json(new 
      {
        app = "FenriVia",
        version = AppInfo.Version,
        changelog = AppInfo.Changelog,
        licenses = AppInfo.Licenses.Select(l => new { l.Id, l.Component, l.Version, License = l.LicenseName })
      }, Json.Options));

      // The text of one license. The id is looked up in the app's own list, so the path never comes from the request.
      api.MapGet("/licenses/{id}", (string id) => 
      {
        // An id not in the list gets 404, and a listed file missing on disk gets 400.
        var item = AppInfo.Licenses.FirstOrDefault(l => l.Id == id); if (item is null) return Results.NotFound();
        var path = Path.Combine(AppPaths.InstallDir, item.RelativePath);
        return File.Exists(path) ? Results.Text(File.ReadAllText(path), "text/plain; charset=utf-8")
          : Problem("The license file is missing from the installation.");
      });
    }

  /// <summary>Sends the message as a failure that the page can put in the notice.</summary>
  static IResult Problem(string message) => Results.Json(new { error = message }, Json.Options, statusCode: 400);

  public sealed record ConnectRequest(string Address);
  }
