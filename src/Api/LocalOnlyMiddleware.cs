using System.Net;

namespace FenriVia.Api;

/// <summary>Lets only the machine itself speak to the server.</summary>
/// <remarks>A request whose Host is not a loopback name is turned away. A browser sends an Origin that a web page cannot
/// forge, so a request whose Origin is not a loopback address is turned away too. An MCP client sends no Origin at all
/// and is let through.</remarks>
public sealed class LocalOnlyMiddleware(RequestDelegate next)
{
    public Task InvokeAsync(HttpContext ctx)
    {
        // Host.Host carries no port, so "localhost:5000" is compared as "localhost".
        var host = ctx.Request.Host.Host;
        if (!IsLoopbackHost(host)) 
            return Reject(ctx);

        var origin = ctx.Request.Headers.Origin.ToString();
        // An Origin that is present but not an absolute URI is rejected too.
        if (!string.IsNullOrEmpty(origin) && (!Uri.TryCreate(origin, UriKind.Absolute, out var uri) || !IsLoopbackHost(uri.Host)))
            return Reject(ctx);

        return next(ctx);
    }

    /// <summary>
    /// The brackets are trimmed because IPv6 hosts arrive as "[::1]". Any 127.x address also counts
    /// as loopback.
    /// </summary>
    static bool IsLoopbackHost(string host) => host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
        || (IPAddress.TryParse(host.Trim('[', ']'), out var ip) && IPAddress.IsLoopback(ip));

    static Task Reject(HttpContext ctx)
    {
        ctx.Response.StatusCode = 403;
        return ctx.Response.WriteAsync("Only requests from this computer are accepted.");
    }
}
