using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using FenriVia.Mcp;
using Microsoft.AspNetCore.Mvc.Testing;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenriVia.Tests;

/// <summary>
/// The program as Program.Main wires it, started once for the tests, with its own data folder
/// (XDG_DATA_HOME) and its own stand-in phone (PHONE_DIR).
/// </summary>
public sealed class AppFixture : IDisposable
{
    public const string Usb = "R58M40ABCDE";

    public string Root { get; } = Directory.CreateTempSubdirectory("fenrivia-").FullName;
    public string PhoneDir => Path.Combine(Root, "phone");
    public string PullDir => Path.Combine(Root, "pulled");
    public WebApplicationFactory<McpServer> Factory { get; }
    public HttpClient Client { get; }

    public AppFixture()
    {
        Environment.SetEnvironmentVariable("PHONE_DIR", PhoneDir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Directory.CreateDirectory(PullDir);
        Directory.CreateDirectory(PhoneDir);
        (Factory, Client) = Start();
    }

    /// <summary>A fresh start of the program on the current data folder.</summary>
    public static (WebApplicationFactory<McpServer>, HttpClient) Start()
    {
        var factory = new WebApplicationFactory<McpServer>();
        return (factory, factory.CreateClient());
    }

    /// <summary>A start on a data folder of its own whose settings file holds <paramref name="settings"/>; the
    /// tests' data folder is set again afterwards, whether or not the start succeeded.</summary>
    public (WebApplicationFactory<McpServer>, HttpClient) StartOn(string data, string settings)
    {
        Directory.CreateDirectory(Path.Combine(data, "FenriVia"));
        File.WriteAllText(Path.Combine(data, "FenriVia", "settings.json"), settings);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        try { return Start(); }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data")); }
    }

    /// <summary>Puts back the one ready USB phone of a first start and the test's settings.</summary>
    public async Task ResetAsync()
    {
        // The files go before state.json: a stand-in run in between seeds both again.
        if (Directory.Exists(Path.Combine(PhoneDir, "storage")))
            Directory.Delete(Path.Combine(PhoneDir, "storage"), recursive: true);
        foreach (var name in new[] { "input.log", "scrcpy.log", "state.json" })
            File.Delete(Path.Combine(PhoneDir, name));
        var defaults = new JsonObject { ["pullFolder"] = PullDir };
        (await Client.PutAsJsonAsync("/api/settings", defaults)).EnsureSuccessStatusCode();
    }

    /// <summary>Changes the stand-in phone's state, as plugging a phone in or out would.</summary>
    public void EditPhones(Action<JsonObject> change)
    {
        var file = Path.Combine(PhoneDir, "state.json");
        if (!File.Exists(file)) Adb("devices");
        var state = JsonNode.Parse(File.ReadAllText(file))!.AsObject();
        change(state);
        File.WriteAllText(file + ".test", state.ToJsonString());
        File.Move(file + ".test", file, overwrite: true);
    }

    /// <summary>A copy of the first phone under another serial and state.</summary>
    public static JsonNode Phone(JsonObject state, string serial, string status = "device")
    {
        var phone = state["phones"]![0]!.DeepClone();
        phone["serial"] = serial;
        phone["state"] = status;
        return phone;
    }

    public string Log(string name)
    {
        var file = Path.Combine(PhoneDir, name);
        return File.Exists(file) ? File.ReadAllText(file) : "";
    }

    /// <summary>Runs the stand-in adb directly, for setting the phone up.</summary>
    public void Adb(params string[] args)
    {
        var psi = new System.Diagnostics.ProcessStartInfo(AppPaths.AdbExe);
        foreach (var a in args) psi.ArgumentList.Add(a);
        System.Diagnostics.Process.Start(psi)!.WaitForExit();
    }

    public async Task<JsonElement> McpAsync(object message)
    {
        var response = await Client.PostAsJsonAsync("/mcp", message);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>A tools/call; returns whether it failed and the text of its last text part.</summary>
    public async Task<(bool IsError, string Text, JsonElement Content)> ToolAsync(string name, object? args = null)
    {
        var answer = await McpAsync(new
        {
            jsonrpc = "2.0", id = 1, method = "tools/call",
            @params = new { name, arguments = args ?? new { } },
        });
        var result = answer.GetProperty("result");
        var content = result.GetProperty("content");
        return (result.GetProperty("isError").GetBoolean(), content[content.GetArrayLength() - 1].GetProperty("text").GetString()!, content);
    }

    /// <summary>Listens on /api/events, runs <paramref name="trigger"/>, and returns the data of the first event of
    /// that type that <paramref name="match"/> takes.</summary>
    public async Task<JsonElement> NextEventAsync(string type, Func<Task> trigger, Func<JsonElement, bool>? match = null)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        using var response = await Client.GetAsync("/api/events", HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(timeout.Token));
        await reader.ReadLineAsync(timeout.Token);   // ": connected" is sent once the subscription stands
        await trigger();
        while (await reader.ReadLineAsync(timeout.Token) is { } line)
        {
            if (!line.StartsWith("data: ")) continue;
            var e = JsonDocument.Parse(line["data: ".Length..]).RootElement;
            if (e.GetProperty("type").GetString() == type && (match is null || match(e.GetProperty("data"))))
                return e.GetProperty("data");
        }

        throw new InvalidOperationException("The event stream ended.");
    }

    /// <summary>Polls until the condition holds, for what DeviceTracker finds on its two-second rounds.</summary>
    public static async Task<T> WaitForAsync<T>(Func<Task<T>> read, Func<T, bool> done)
    {
        for (var i = 0; ; i++)
        {
            var value = await read();
            if (done(value) || i == 50) return value;
            await Task.Delay(200);
        }
    }

    public void Dispose()
    {
        Client.Dispose();
        Factory.Dispose();
    }
}

/// <summary>Each test starts from the one ready USB phone and the test's settings.</summary>
public abstract class AppTest(AppFixture app) : IAsyncLifetime
{
    public Task InitializeAsync() => app.ResetAsync();
    public Task DisposeAsync() => Task.CompletedTask;
}

[CollectionDefinition("app")]
public sealed class AppCollection : ICollectionFixture<AppFixture>;
