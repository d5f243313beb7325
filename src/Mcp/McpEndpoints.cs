using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace FenriVia.Mcp;

/// <summary>
/// The MCP endpoint, mounted on the same local server as the page.
/// POST carries the JSON-RPC messages; GET describes the server for a quick
/// browser check. A notification (which has no id) gets 202 and no body.
/// </summary>
public static class McpEndpoints
{
    public static void MapMcp(this WebApplication app)
    {
        app.MapPost("/mcp", async (HttpContext ctx, McpServer server, CancellationToken ct) =>
        {
            JsonElement request;
            try
            {
                // An unparseable body gets a JSON-RPC parse error (-32700) with a null id, still
                // sent with HTTP 200.
                request = await JsonSerializer.DeserializeAsync<JsonElement>(ctx.Request.Body, cancellationToken: ct);
            }
            catch (JsonException)
            {
                return Results.Json(new
                {
                    jsonrpc = "2.0",
                    id = (object?)null,
                    error = new { code = -32700, message = "Malformed JSON." }
                });
            }

            // JSON-RPC allows a batch — a JSON array of messages.
            if (request.ValueKind == JsonValueKind.Array)
            {
                // Batch items are handled one at a time, in order. Notifications add no answer.
                var answers = new List<object>();
                foreach (var item in request.EnumerateArray())
                {
                    var a = await server.HandleAsync(item, ct);
                    if (a is not null)
                    {
                        answers.Add(a);
                    }
                }
                // A batch of only notifications, or an empty array, gets 202 with no body.
                return answers.Count == 0
                    ? Results.Accepted()
                    : Results.Json(answers, Json.Options);
            }

            var answer = await server.HandleAsync(request, ct);
            // A null answer means the message was a notification.
            return answer is null ? Results.Accepted() : Results.Json(answer, Json.Options);
        });

        app.MapGet("/mcp", () => Results.Json(new
        {
            server = "fenrivia",
            version = AppInfo.Version,
            transport = "streamable-http",
            method = "POST"
        }, Json.Options));
    }
}
