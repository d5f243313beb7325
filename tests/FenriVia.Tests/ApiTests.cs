/*
 * Drives the running app through its HTTP client and checks the /api routes, the rules and
 * persistence of settings, the about and licence routes, the window routes and the host check on
 * incoming requests. Some tests start a second instance on its own data folder to see what
 * survives a restart or stops a start. Every settings PUT here also sends pullFolder beside the
 * field under test.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FenriVia.Tests;

/// <summary>The /api routes the page calls, the page itself, and who may call them.</summary>
[Collection("app")]
public sealed class ApiTests(AppFixture app) : AppTest(app)
{
    [Fact]
    public async Task State_gives_the_mcp_address_the_tool_count_and_the_phones()
    {
        // The phone list fills in asynchronously, so the state is polled until one device shows
        // before its fields are read.
        var state = await AppFixture.WaitForAsync(() => app.Client.GetFromJsonAsync<JsonElement>("/api/state"),
            s => s.GetProperty("devices").GetArrayLength() == 1);
        Assert.Equal("http://127.0.0.1:5992/mcp", state.GetProperty("mcpUrl").GetString());
        // 15 is the full tool count with every permission on, the same number McpTests expects
        // from tools/list.
        Assert.Equal(15, state.GetProperty("mcpTools").GetInt32());
        Assert.Equal(AppFixture.Usb, state.GetProperty("devices")[0].GetProperty("serial").GetString());
    }

    [Theory]
    [InlineData("mcpPort", 80, "The port must be between 1024 and 65535.")]
    [InlineData("bitRateMbps", 0, "The bit rate must be between 1 and 100 Mbps.")]
    [InlineData("maxSize", -1, "The size cannot be negative.")]
    public async Task Settings_refuse_what_is_out_of_range(string field, int value, string message)
    {
        var body = new JsonObject { ["pullFolder"] = app.PullDir };
        // mcpPort sits at the top level of the settings, while bitRateMbps and maxSize sit under
        // live. For example, maxSize -1 is sent as {"live":{"maxSize":-1}} and must come back as
        // 400 with the message under error.
        if (field == "mcpPort") body[field] = value;
        else body["live"] = new JsonObject { [field] = value };

        var response = await app.Client.PutAsJsonAsync("/api/settings", body);
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal(message, (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
    }

    [Fact]
    public async Task Saved_settings_ask_a_restart_only_for_the_port_keep_the_last_address_and_outlive_a_restart()
    {
        // The stored Wi-Fi address is read first because the PUT below sends a different one.
        var stored = (await app.Client.GetFromJsonAsync<JsonElement>("/api/settings")).GetProperty("wifi").GetProperty("lastAddress").ToString();
        // No port changes here, so restart must be false. defaultDevice is saved as sent, but the
        // lastAddress in the body is ignored and the stored one comes back.
        var same = await app.Client.PutAsJsonAsync("/api/settings", new JsonObject
        {
            ["pullFolder"] = app.PullDir, ["defaultDevice"] = "ABC", ["wifi"] = new JsonObject { ["lastAddress"] = "10.9.9.9:5555" },
        });
        var answer = await same.Content.ReadFromJsonAsync<JsonElement>();
        Assert.False(answer.GetProperty("restart").GetBoolean());
        Assert.Equal("ABC", answer.GetProperty("settings").GetProperty("defaultDevice").GetString());
        Assert.Equal(stored, answer.GetProperty("settings").GetProperty("wifi").GetProperty("lastAddress").ToString());

        // Saving raises a settings event that carries the saved settings; NextEventAsync runs the
        // PUT and returns that payload.
        var saved = await app.NextEventAsync("settings", async () =>
        {
            // Changing mcpPort is the change that asks for a restart.
            var moved = await app.Client.PutAsJsonAsync("/api/settings", new JsonObject { ["pullFolder"] = app.PullDir, ["mcpPort"] = 6001 });
            Assert.True((await moved.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("restart").GetBoolean());
        });
        Assert.Equal(6001, saved.GetProperty("mcpPort").GetInt32());

        // A new instance reads the saved file, so its MCP address ends in port 6001.
        var (factory, client) = AppFixture.Start();
        using (factory)
        using (client)
        {
            var state = await client.GetFromJsonAsync<JsonElement>("/api/state");
            Assert.Equal("http://127.0.0.1:6001/mcp", state.GetProperty("mcpUrl").GetString());
        }
    }

    [Fact]
    public void A_settings_file_that_cannot_be_read_stops_the_start_and_is_kept()
    {
        var data = Path.Combine(app.Root, "data-broken");
        var file = Path.Combine(data, "FenriVia", "settings.json");
        // A trailing comma and a missing final brace make this text invalid JSON.
        const string broken = "{ \"permissions\": { \"touch\": false, }";

        // The start must fail with a message that names the file, and the file must keep exactly
        // the text written rather than be replaced.
        var error = Assert.ThrowsAny<Exception>(() => app.StartOn(data, broken));
        Assert.Contains($"The settings file {file} could not be read", error.ToString());
        Assert.Equal(broken, File.ReadAllText(file));
    }

    [Fact]
    public async Task About_lists_the_licences_whose_text_is_served()
    {
        var about = await app.Client.GetFromJsonAsync<JsonElement>("/api/about");
        Assert.Equal("1.0.0", about.GetProperty("version").GetString());
        Assert.NotEqual(0, about.GetProperty("changelog").GetArrayLength());
        var ids = about.GetProperty("licenses").EnumerateArray().Select(l => l.GetProperty("id").GetString()).ToList();
        // The order is scrcpy then adb. Each listed id has its text served under /api/licenses/,
        // and an id not in the list gives 404.
        Assert.Equal(["scrcpy", "adb"], ids);

        Assert.Contains("Apache License", await app.Client.GetStringAsync("/api/licenses/adb"));
        Assert.Equal(HttpStatusCode.NotFound, (await app.Client.GetAsync("/api/licenses/gpl")).StatusCode);
    }

    [Fact]
    public async Task Window_routes_answer_without_a_tray()
    {
        // With no tray in the test host, the folder picker answers 400 with an error, while
        // restart and opening a page still answer 202.
        var pick = await app.Client.PostAsync("/api/settings/pick-folder", null);
        Assert.Equal(HttpStatusCode.BadRequest, pick.StatusCode);
        Assert.Equal("The folder picker is not available.",
            (await pick.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.Accepted, (await app.Client.PostAsync("/api/app/restart", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Accepted, (await app.Client.PostAsync("/api/ui/open?page=settings", null)).StatusCode);
    }

    [Theory]
    [InlineData("evil.example", null, HttpStatusCode.Forbidden)]
    [InlineData("localhost", "http://evil.example", HttpStatusCode.Forbidden)]
    [InlineData("127.0.0.1:5992", "http://127.0.0.1:5992", HttpStatusCode.OK)]
    [InlineData("localhost", null, HttpStatusCode.OK)]
    public async Task Only_this_computer_may_call(string host, string? origin, HttpStatusCode expected)
    {
        // GET /mcp is the probe because it answers 200 when a request is let through. A host other
        // than this computer gets 403, and so does a loopback host with a foreign Origin; a
        // loopback host with no Origin or a matching one passes.
        var request = new HttpRequestMessage(HttpMethod.Get, "/mcp");
        request.Headers.Host = host;
        if (origin is not null) request.Headers.Add("Origin", origin);
        Assert.Equal(expected, (await app.Client.SendAsync(request)).StatusCode);
    }

    [Fact]
    public async Task The_page_is_served_with_its_four_sections()
    {
        // Each tab needs a section element whose exact id markup is in the page.
        var page = await app.Client.GetStringAsync("/");
        foreach (var section in new[] { "devices", "activity", "settings", "about" })
            Assert.Contains($"<section id=\"{section}\">", page);
    }
}
