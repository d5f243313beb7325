using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace FenriVia.Adb;

/// <summary>One on-screen element worth surfacing to an operator.</summary>
public sealed record UiElement(string Text, string Description, string Id,
                               string Class, bool Clickable, UiBounds Bounds, UiPoint Center);

/// <summary>
/// Parses uiautomator XML into a flat list of meaningful elements.
/// </summary>
public static partial class UiDump
{
    // uiautomator bounds look like "[0,167][1080,254]".
    [GeneratedRegex(@"\[(-?\d+),(-?\d+)\]\[(-?\d+),(-?\d+)\]")]
    private static partial Regex BoundsRegex();

    public static List<UiElement> Parse(string xml)
    {
        // uiautomator pads dumps with a NUL byte and trailing "UI hierchary dumped to" text.
        var end = xml.LastIndexOf("</hierarchy>", StringComparison.Ordinal);
        // Cut everything after the closing tag, because the parser rejects trailing text. If the
        // tag is absent, the string is left whole.
        if (end >= 0) xml = xml[..(end + "</hierarchy>".Length)];
        var start = xml.IndexOf('<');
        // Leading bytes before the first '<' would also make the parse fail.
        if (start > 0) xml = xml[start..];

        var doc = XDocument.Parse(xml);
        var elements = new List<UiElement>();

        foreach (var node in doc.Descendants("node"))
        {
            var text = Attr(node, "text");
            var desc = Attr(node, "content-desc");
            var clickable = (string?)node.Attribute("clickable") == "true";

            // Anything an operator could meaningfully tap or read.
            if (text is null && desc is null && !clickable) continue;

            // A missing bounds attribute matches nothing, so the node is skipped.
            var m = BoundsRegex().Match((string?)node.Attribute("bounds") ?? "");
            if (!m.Success) continue;
            // The pattern allows any digit count, so a value beyond int range throws
            // OverflowException.
            var b = new UiBounds(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value),
                                 int.Parse(m.Groups[3].Value), int.Parse(m.Groups[4].Value));
            if (b.Right <= b.Left || b.Bottom <= b.Top) continue; // zero-size node

            var cls = Attr(node, "class");
            // Keep only the short class name, e.g. "a.b.Button" becomes "Button". Names without a
            // dot stay as they are.
            if (cls is not null && cls.LastIndexOf('.') is var dot and >= 0) cls = cls[(dot + 1)..];

            // Integer midpoint, e.g. [0,167][1080,254] gives (540,210).
            elements.Add(new UiElement(text, desc, Attr(node, "resource-id"), cls, clickable, b,
                                       new UiPoint((b.Left + b.Right) / 2, (b.Top + b.Bottom) / 2)));
        }

        return elements;
    }

    private static string? Attr(XElement e, string name)
    {
        var v = (string?)e.Attribute(name);
        // Whitespace-only values count as absent.
        return string.IsNullOrWhiteSpace(v) ? null : v;
    }
}
