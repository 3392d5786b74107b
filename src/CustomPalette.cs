/*
 * Holds eight editable colour strings, each with a default, and builds a ThemePalette from them.
 * TryColor trims whitespace and a leading '#', uppercases, and accepts only six hex digits.
 * Palette first replaces each invalid value with its default.
 */
using System.Linq;

namespace DockLite;

public sealed class CustomPalette
{
    public static bool TryColor(string value, out string normalized)
    {
        normalized = (value ?? "").Trim().TrimStart('#').ToUpperInvariant();
        return normalized.Length == 6
            && normalized.All(c => char.IsAsciiHexDigit(c) && (c is >= '0' and <= '9' || c is >= 'A' and <= 'F'));
    }
    public string DockTop { get; set; } = "182D39";
    public string DockMiddle { get; set; } = "081218";
    public string DockBottom { get; set; } = "10232D";
    public string TileTop { get; set; } = "466B7B";
    public string TileBottom { get; set; } = "0A151B";
    public string Accent { get; set; } = "6DD7F5";
    public string Text { get; set; } = "F5FAFC";
    public string Glow { get; set; } = "55C6E1";

    public ThemePalette Palette()
    {
        CustomPalette defaults = new();
        // This rewrites this instance in place. A valid " #ff0000" is stored back as "FF0000", and
        // an invalid value takes the matching property of a fresh default instance.
        foreach (var property in typeof(CustomPalette).GetProperties())
            property.SetValue(this, TryColor((string)property.GetValue(this)!, out var value) ? value : (string)property.GetValue(defaults)!);

        // The argument order puts Text, Glow and then Accent, which is not the order in which they
        // are declared.
        return new("Custom", DockTop, DockMiddle, DockBottom, TileTop, TileBottom, Text, Glow, Accent);
    }
}
