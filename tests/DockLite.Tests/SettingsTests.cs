/*
 * xUnit tests for the dock's settings model: clock formatting and hand angles, clock name
 * normalisation, custom and built-in colour palettes, and saving and loading DockSettings. Each
 * test instance gets its own temporary folder from the field initialiser. Dispose deletes that
 * folder recursively, so file-based tests never see each other's files.
 */
using System.Globalization;
using Xunit;

namespace DockLite.Tests;

public sealed class SettingsTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("docklite-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    [Fact]
    public void ClockFormatsTimeAndDateAsChosen()
    {
        // Formatting depends on the current culture, so the test pins it to the invariant culture
        // and restores it in finally, even when an assertion fails.
        var previous = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            var time = new DateTime(2026, 3, 6, 14, 5, 9);
            var clock = new ClockOptions();
            Assert.Equal("14:05", clock.FormatTime(time));
            Assert.Equal("Fri, Mar 6", clock.FormatDate(time));
            clock.Use24Hour = false;
            clock.ShowSeconds = true;
            clock.DateFormat = "ISO date";
            // With 12-hour time and seconds on, 14:05:09 becomes 2:05:09. It has no leading zero
            // and no AM/PM marker.
            Assert.Equal("2:05:09", clock.FormatTime(time));
            Assert.Equal("2026-03-06", clock.FormatDate(time));
            clock.DateFormat = "Short date";
            Assert.Equal("03/06/2026", clock.FormatDate(time));
        }
        finally { CultureInfo.CurrentCulture = previous; }
    }

    [Fact]
    public void ClockHandsCreepWithTheTime()
    {
        // At 15:30 the hour hand sits at 3 × 30 + 30 × 0.5 = 105 degrees and the minute hand at 30
        // × 6 = 180. Zero seconds give 0.
        Assert.Equal((105.0, 180.0, 0.0), ClockOptions.HandAngles(new DateTime(2026, 1, 1, 15, 30, 0)));
        // The second hand moves only on whole seconds, the others creep.
        var (hour, minute, second) = ClockOptions.HandAngles(new DateTime(2026, 1, 1, 0, 0, 59, 900));
        // At 59.9 s past midnight the expected values ignore the milliseconds: 59 × 6 = 354 for
        // the second hand, 59 × 0.1 = 5.9 for the minute hand, and 59 / 120 for the hour hand.
        Assert.Equal(354, second);
        Assert.Equal(5.9, minute, 6);
        Assert.Equal(59 / 120.0, hour, 6);
    }

    [Fact]
    public void NormalizeResetsOnlyUnknownNames()
    {
        var clock = new ClockOptions { Style = "digital", Background = "Retro sunset", DateFormat = "Julian" };
        clock.Normalize();
        // "digital" comes out as "Digital", a listed background is kept unchanged, and the unknown
        // date format becomes "Friendly".
        Assert.Equal(("Digital", "Retro sunset", "Friendly"), (clock.Style, clock.Background, clock.DateFormat));
        Assert.Contains("Fireworks", ClockOptions.Backgrounds);
        Assert.Equal(30, ClockOptions.Backgrounds.Count);
    }

    /// <summary>
    /// Surrounding space and a leading '#' are dropped and the digits are upper-cased. On failure
    /// the out value is the input unchanged, or empty for null.
    /// </summary>
    [Theory]
    [InlineData(" #6dd7f5", true, "6DD7F5")]
    [InlineData("6DD", false, "6DD")]
    [InlineData("GGGGGG", false, "GGGGGG")]
    [InlineData(null, false, "")]
    public void CustomColorsAcceptOnlySixHexDigits(string? value, bool valid, string normalized)
    {
        // The ! only silences the nullable warning; the null case still reaches TryColor.
        Assert.Equal(valid, CustomPalette.TryColor(value!, out var result));
        Assert.Equal(normalized, result);
    }

    [Fact]
    public void CustomPaletteResetsABadColourToItsDefault()
    {
        // The '#'-prefixed accent is normalised to FF0000, and the invalid Glow falls back to its
        // default 55C6E1. That happens both in the returned palette and on the CustomPalette
        // itself.
        var custom = new CustomPalette { Accent = "#ff0000", Glow = "nope" };
        var palette = custom.Palette();
        Assert.Equal(new ThemePalette("Custom", "182D39", "081218", "10232D", "466B7B", "0A151B", "F5FAFC", "55C6E1", "FF0000"), palette);
        Assert.Equal("55C6E1", custom.Glow);
    }

    [Fact]
    public void BuiltInPalettesAreDistinctAndStartWithTheDefaultColours()
    {
        // Swapping in only the name ties the first built-in palette to CustomPalette's defaults,
        // so changing either one breaks this test.
        Assert.Equal(new CustomPalette().Palette() with { Name = ThemePalette.BuiltIn[0].Name }, ThemePalette.BuiltIn[0]);
        var names = ThemePalette.BuiltIn.Select(p => p.Name).ToList();
        Assert.Equal(names.Count, names.Distinct().Count());
        Assert.DoesNotContain("Custom", names);
        // Every built-in colour must already be in normalised form, because TryColor has to hand
        // it back unchanged.
        Assert.All(ThemePalette.BuiltIn.SelectMany(p => new[] { p.DockTop, p.DockMiddle, p.DockBottom, p.TileTop, p.TileBottom, p.Text, p.Glow, p.Accent }),
            hex => Assert.True(CustomPalette.TryColor(hex, out var same) && same == hex));
    }

    [Fact]
    public void SettingsSurviveASaveAndLoad()
    {
        // The Profiles subfolder doesn't exist yet, so Save has to create the directory for this
        // path to work.
        string path = Path.Combine(folder, "Profiles", "work.json");
        var settings = new DockSettings
        {
            DockScale = 1.5, VerticalLayout = true, DockWidth = 160, Material = "Metal", Shape = "Crown", DockBackground = "Aurora",
            AutoHide = true, AutoHideStyle = "Dim", AutoHideDelay = 2, Theme = "Custom", CustomColors = new() { Accent = "FF0000" },
            Clock = new() { Style = "Modern analog", ShowSeconds = true }, Items = [@"C:\Tools\app.exe", @"D:\"]
        };
        settings.Save(path);
        var loaded = DockSettings.Load(path);
        // Comparing the serialised JSON checks every property at once, including the nested clock,
        // custom colours and item list.
        Assert.Equal(System.Text.Json.JsonSerializer.Serialize(settings), System.Text.Json.JsonSerializer.Serialize(loaded));
        // After a successful save, no '.tmp' sibling of the target may remain.
        Assert.False(File.Exists(path + ".tmp"));
    }

    [Theory]
    [InlineData("{ not json")]
    [InlineData("null")]
    [InlineData("{\"Items\": null, \"Clock\": null}")]
    public void AnUnreadableSettingsFileGivesTheDefaults(string text)
    {
        string path = Path.Combine(folder, "settings.json");
        File.WriteAllText(path, text);
        var loaded = DockSettings.Load(path);
        // Malformed JSON, a JSON null and explicit null collections must all load as exactly the
        // defaults, without an exception and without null members.
        Assert.Equal(System.Text.Json.JsonSerializer.Serialize(new DockSettings()), System.Text.Json.JsonSerializer.Serialize(loaded));
    }

    [Fact]
    public void LoadingNormalizesTheClock()
    {
        string path = Path.Combine(folder, "settings.json");
        // Load resets the unknown clock style to Digital and keeps the valid background.
        File.WriteAllText(path, "{\"Clock\": {\"Style\": \"Sundial\", \"Background\": \"Aurora\"}}");
        var loaded = DockSettings.Load(path);
        Assert.Equal(("Digital", "Aurora"), (loaded.Clock.Style, loaded.Clock.Background));
        // A file that doesn't exist also loads as the defaults, whose Shape is "Rounded".
        Assert.Equal("Rounded", DockSettings.Load(Path.Combine(folder, "missing.json")).Shape);
    }
}
