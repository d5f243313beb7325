using System.Drawing.Drawing2D;

namespace FenriVia.Shell;

/// <summary>
/// Draws the tray menu: the professional renderer's flat look, with grey text for items tagged "muted"
/// (a phone's state and details under its name).
/// </summary>
public sealed class ModernMenuRenderer : ToolStripProfessionalRenderer
{
    /// <summary>A small filled circle of <paramref name="color"/> on a transparent 16×16 image: a phone's status.</summary>
    public static Bitmap Dot(Color color)
    {
        var dot = new Bitmap(16, 16);
        using var g = Graphics.FromImage(dot);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var brush = new SolidBrush(color);
        g.FillEllipse(brush, 4, 4, 8, 8);
        return dot;
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        if (e.Item.Tag is "muted") e.TextColor = Color.Gray;
        base.OnRenderItemText(e);
    }
}
