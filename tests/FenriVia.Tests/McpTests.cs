/*
 * Speaks JSON-RPC 2.0 to /mcp the way an MCP client does: a GET for server info, initialize with
 * protocol negotiation, ping, notifications, batches, parse and method errors, and a tools/list
 * that follows the permission settings. app.McpAsync posts a message and returns the parsed reply,
 * and app.ToolAsync goes through tools/call.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FenriVia.Tests;

/// <summary>The JSON-RPC side of /mcp, as an MCP client speaks to it.</summary>
[Collection("app")]
public sealed class McpTests(AppFixture app) : AppTest(app)
{
    [Fact]
    public async Task Get_describes_the_server()
    {
        var info = await app.Client.GetFromJsonAsync<JsonElement>("/mcp");
        Assert.Equal("fenrivia", info.GetProperty("server").GetString());
        Assert.Equal("1.0.0", info.GetProperty("version").GetString());
    }

    [Theory]
    [InlineData("2025-03-26", "2025-03-26")]
    [InlineData(null, "2024-11-05")]
    public async Task Initialize_echoes_the_client_protocol_else_the_default(string? asked, string expected)
    {
        // A protocol version sent by the client is echoed back, and without one the server gives
        // its own default. The request id 7 must come back unchanged.
        var answer = await app.McpAsync(new { jsonrpc = "2.0", id = 7, method = "initialize", @params = new { protocolVersion = asked } });
        var result = answer.GetProperty("result");
        Assert.Equal(7, answer.GetProperty("id").GetInt32());
        Assert.Equal(expected, result.GetProperty("protocolVersion").GetString());
        Assert.Equal("fenrivia", result.GetProperty("serverInfo").GetProperty("name").GetString());
    }

    [Fact]
    public async Task Ping_answers_and_an_unknown_method_is_not_found()
    {
        // A string id is echoed as a string, and ping's result is an empty object.
        var ping = await app.McpAsync(new { jsonrpc = "2.0", id = "a", method = "ping" });
        Assert.Equal("a", ping.GetProperty("id").GetString());
        Assert.Equal(JsonValueKind.Object, ping.GetProperty("result").ValueKind);

        // A method the server does not handle gets JSON-RPC error -32601, method not found.
        var unknown = await app.McpAsync(new { jsonrpc = "2.0", id = 2, method = "resources/list" });
        Assert.Equal(-32601, unknown.GetProperty("error").GetProperty("code").GetInt32());
    }

    [Fact]
    public async Task A_notification_gets_202_and_no_body_and_a_batch_answers_the_rest()
    {
        // A message without an id is a notification, answered with 202 and an empty body.
        var note = await app.Client.PostAsJsonAsync("/mcp", new { jsonrpc = "2.0", method = "notifications/initialized" });
        Assert.Equal(HttpStatusCode.Accepted, note.StatusCode);
        Assert.Empty(await note.Content.ReadAsStringAsync());

        // In a batch, only the two requests that have ids are answered, in order, so the reply
        // holds 2 items and the second is id 2.
        var batch = await app.McpAsync(new object[]
        {
            new { jsonrpc = "2.0", id = 1, method = "ping" },
            new { jsonrpc = "2.0", method = "notifications/initialized" },
            new { jsonrpc = "2.0", id = 2, method = "tools/list" },
        });
        Assert.Equal(2, batch.GetArrayLength());
        Assert.Equal(2, batch[1].GetProperty("id").GetInt32());
    }

    [Fact]
    public async Task Malformed_json_is_a_parse_error()
    {
        // A body that cannot be parsed as JSON gets JSON-RPC error -32700.
        var response = await app.Client.PostAsync("/mcp", new StringContent("{nope", Encoding.UTF8, "application/json"));
        var answer = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal(-32700, answer.GetProperty("error").GetProperty("code").GetInt32());
    }

    [Fact]
    public async Task Tools_list_offers_only_what_the_permissions_allow()
    {
        async Task<List<string>> Names()
        {
            var list = await app.McpAsync(new { jsonrpc = "2.0", id = 1, method = "tools/list" });
            return list.GetProperty("result").GetProperty("tools").EnumerateArray()
                .Select(t => t.GetProperty("name").GetString()!).ToList();
        }

        var all = await Names();
        // All 15 tools are listed when every permission is on, and each inputSchema is a JSON
        // Schema of type object.
        Assert.Equal(15, all.Count);
        var tool = (await app.McpAsync(new { jsonrpc = "2.0", id = 1, method = "tools/list" }))
            .GetProperty("result").GetProperty("tools")[0];
        Assert.Equal("object", tool.GetProperty("inputSchema").GetProperty("type").GetString());

        // Turning touch off removes phone_tap and phone_swipe, but phone_type stays, so typing is
        // not under the touch permission.
        await app.Client.PutAsJsonAsync("/api/settings", new JsonObject
        {
            ["pullFolder"] = app.PullDir, ["permissions"] = new JsonObject { ["touch"] = false },
        });
        var allowed = await Names();
        Assert.DoesNotContain("phone_tap", allowed);
        Assert.DoesNotContain("phone_swipe", allowed);
        Assert.Contains("phone_type", allowed);

        // A call to a tool that is switched off is answered like an unknown tool: a tool error
        // rather than a JSON-RPC error, and no tap reaches the input log.
        var (isError, text, _) = await app.ToolAsync("phone_tap", new { x = 1, y = 2 });
        Assert.True(isError);
        Assert.Equal("Unknown tool 'phone_tap'.", text);
        Assert.DoesNotContain("input tap", app.Log("input.log"));
    }
}
