namespace FenriVia.Shell;

/// <summary>
/// Late-bound delegates the page uses to ask the shell for window-level work.
/// Set once the tray exists.
/// </summary>
public sealed class UiBridge
{
    /// <summary>
    /// Null until TrayHost sets it, so callers must check before invoking.
    /// </summary>
    public Action<string>? OpenPage { get; set; }

    public Func<string, Task<string>>? PickFolder { get; set; }

    /// <summary>Restarts the whole application.</summary>
    public Action? Restart { get; set; }
}
