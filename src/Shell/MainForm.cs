using Microsoft.Web.WebView2.WinForms;

namespace FenriVia.Shell;

/// <summary>
/// The app's window: one WebView2 showing the local page. It is created once and only hidden when the
/// user closes it, so the browser process is not started again on every opening; TrayHost disposes it.
/// </summary>
public sealed class MainForm : Form
{
    private readonly string _baseUrl;
    private readonly WebView2 _web = new() { Dock = DockStyle.Fill };

    public MainForm(string baseUrl, Icon icon)
    {
        _baseUrl = baseUrl;
        Icon = icon;
        Text = "FenriVia";
        ClientSize = new Size(1100, 760);
        MinimumSize = new Size(640, 480);
        StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(_web);
    }

    /// <summary>Brings the window up on one section of the page ("devices", "activity", "settings", "about").</summary>
    public async Task ShowPageAsync(string page)
    {
        // The window is shown first: WebView2 finishes its start only once its control has a window handle.
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();

        // The page shows the section that the hash names.
        var url = $"{_baseUrl}/#{page}";
        if (_web.CoreWebView2 is null)
            await WebViewFactory.InitializeAsync(_web, url);
        else
            _web.CoreWebView2.Navigate(url);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // A close by the user only hides the window; Exit in the tray and Dispose end it for real.
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            return;
        }

        base.OnFormClosing(e);
    }
}
