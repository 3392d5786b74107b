namespace DockLite;

/// <summary>A named colour scheme; colours are six hex digits without a leading '#'.</summary>
public sealed record ThemePalette(string Name, string DockTop, string DockMiddle, string DockBottom,
    string TileTop, string TileBottom, string Text, string Glow, string Accent)
{
    /// <summary>The built-in palettes; the first uses CustomPalette's default colours.</summary>
    public static IReadOnlyList<ThemePalette> BuiltIn { get; } =
    [
        new("Midnight", "182D39", "081218", "10232D", "466B7B", "0A151B", "F5FAFC", "55C6E1", "6DD7F5"),
        new("Graphite", "3A3D42", "1C1E21", "2A2C30", "5B6068", "202226", "F2F2F2", "9AA3AE", "C8CED6"),
        new("Ember", "4A2418", "1E0D08", "351A11", "8A4A2E", "24110A", "FFF4EC", "FF8A4C", "FFB36B"),
        new("Forest", "1F3B2A", "0B1A11", "163021", "4C7A5A", "0D1C12", "F1FAF3", "6FD48E", "9BE8A9"),
        new("Violet", "33204A", "130A1E", "261739", "6B4C91", "170D24", "F8F2FF", "B07CFF", "D1A8FF"),
        new("Daylight", "E8EEF3", "C9D4DD", "DCE4EA", "FFFFFF", "B9C7D2", "14202A", "3A8DDE", "1F6FC0"),
    ];
}
