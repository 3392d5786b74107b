/*
 * Holds clock display preferences and turns a DateTime into time text, date text and analog hand
 * angles.
 */
using System.Globalization;
using System.Linq;

namespace DockLite;

/// <summary>Preferences shared by clock faces, digital clocks, and backgrounds.</summary>
public sealed class ClockOptions
{
    public string Style { get; set; } = "Digital";
    public bool Use24Hour { get; set; } = true;
    public bool ShowDate { get; set; } = true;
    public bool ShowShortcutCount { get; set; } = true;
    public bool ShowStarfield { get; set; } = true;
    public string Background { get; set; } = "Space stars";
    public string DateFormat { get; set; } = "Friendly";

    public static IReadOnlyList<string> Styles { get; } =
    [
        "Digital", "Minimal digital", "Neon digital", "Classic analog", "Modern analog"
    ];

    public static IReadOnlyList<string> DateFormats { get; } = ["Friendly", "Short date", "ISO date"];

    public static IReadOnlyList<string> Backgrounds { get; } =
    [
        "Space stars", "Meteor shower", "Aurora", "Nebula",
        "Matrix rain", "Fireflies", "Snowfall", "Bubbles", "Ember sparks", "Ocean drift",
        .. BackdropEffects.Extra
    ];

    public void Normalize()
    {
        // Any value not in its list falls back to the default; the match is exact and
        // case-sensitive.
        if (!Styles.Contains(Style)) Style = "Digital";
        if (!Backgrounds.Contains(Background)) Background = "Space stars";
        if (!DateFormats.Contains(DateFormat)) DateFormat = "Friendly";
    }

    /// <summary>
    /// The 12-hour formats use h with no AM/PM marker, so 14:05:09 with seconds shows as 2:05:09.
    /// </summary>
    public string FormatTime(DateTime time)
        => time.ToString(
            Use24Hour ? (ShowSeconds ? "HH:mm:ss" : "HH:mm") : (ShowSeconds ? "h:mm:ss" : "h:mm"),
            CultureInfo.CurrentCulture);
    /// <summary>Whether digital times show seconds.</summary>
    public bool ShowSeconds { get; set; }

    /// <summary>
    /// An unknown format falls through to the weekday, abbreviated month and day; "d" uses the
    /// culture's own short date pattern.
    /// </summary>
    public string FormatDate(DateTime time) => time.ToString(DateFormat switch
    {
        "Short date" => "d",
        "ISO date" => "yyyy-MM-dd",
        _ => "ddd, MMM d"
    }, CultureInfo.CurrentCulture);

    /// <summary>
    /// Degrees clockwise from twelve: the hour hand moves 30 per hour plus fractions, the minute
    /// hand 6 per minute plus fractions, and the second hand 6 per whole second. At 3:30:00 this
    /// gives 105, 180 and 0.
    /// </summary>
    public static (double hour, double minute, double second) HandAngles(DateTime time) =>
        ((time.Hour % 12 + time.Minute / 60.0 + time.Second / 3600.0) * 30,
         (time.Minute + time.Second / 60.0) * 6,
         time.Second * 6);
}
