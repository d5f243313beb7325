using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Diagnostics;

namespace FenriVia.Shell;

/// <summary>
/// Builds the WebView2 browser and locks down what is not needed:
/// no context menu, no status bar, no zoom, no new windows.
/// </summary>
internal static class WebViewFactory
{
    /// <summary>
    /// The environment is created once and shared by every WebView — creating
    /// one per window is slow and wasteful.
    /// </summary>
    private static Task<CoreWebView2Environment>? _env;

    public static async Task InitializeAsync(WebView2 web, string url)
    {
        // The task is cached rather than its result, so concurrent first calls share one creation.
        // A failed creation stays cached and is rethrown on every later call.
        _env ??= CreateEnvironmentAsync(AppPaths.WebViewData);
        await web.EnsureCoreWebView2Async(await _env);

        var core = web.CoreWebView2;
        core.Settings.AreDefaultContextMenusEnabled = false;   // the browser's own right-click menu
        core.Settings.IsStatusBarEnabled = false;              // "Opening https://..." at the bottom-left
        core.Settings.AreDevToolsEnabled = true;
        core.Settings.IsZoomControlEnabled = false;

        core.NewWindowRequested += (_, e) =>
        {
            e.Handled = true;                                 // never open a popup window
            OpenExternally(e.Uri);
        };
        core.NavigationStarting += (_, e) =>
        {
            // Only loopback hosts and about:, data: and blob: URIs stay in the view. Every other
            // navigation is cancelled.
            if (!IsLocal(e.Uri))
            {
                e.Cancel = true;                              // links out open in the browser instead
                OpenExternally(e.Uri);
            }
        };

        core.Navigate(url);
    }

    private static bool IsLocal(string uri)
        => Uri.TryCreate(uri, UriKind.Absolute, out var u)
           && (u.IsLoopback || u.Scheme is "about" or "data" or "blob");

    private static void OpenExternally(string uri)
    {
        // Only http and https leave the app. Other schemes are dropped silently.
        if (!Uri.TryCreate(uri, UriKind.Absolute, out var u)
            || u.Scheme is not ("http" or "https"))
        {
            return;
        }
        try
        {
            // UseShellExecute makes the shell open the URL in the default browser.
            Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true });
        }
        catch { }
    }

    internal static async Task<CoreWebView2Environment> CreateEnvironmentAsync(string folder)
    {
        Directory.CreateDirectory(folder);
        return await CoreWebView2Environment.CreateAsync(userDataFolder: folder);
    }

}
