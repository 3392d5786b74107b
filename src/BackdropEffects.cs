using System.Windows;
using System.Windows.Media;

namespace DockLite;

/// <summary>Public API over the scenic backdrop effects, for building your own
/// clock or backdrop.</summary>
public static class BackdropEffects
{
    /// <summary>Draws a named backdrop into a bounds rectangle. <paramref name="time"/> is
    /// whatever continuously advances each frame (e.g. Environment.TickCount64 / 1000.0).</summary>
    public static void Draw(DrawingContext dc, Rect bounds, string name, double time, double contrast = 1)
        => ScenicEffects.Draw(dc, bounds, name, time, contrast);

    /// <summary>The extra scenic backdrop names, also offered in ClockOptions.Backgrounds.</summary>
    public static readonly string[] Extra =
    [
        "Neon lasers", "Rainbow warp", "Electric storm", "Plasma waves", "Lava flow", "Deep galaxy",
        "Cyber grid", "Prism shards", "Confetti", "Candy swirl", "Golden dust", "Toxic mist", "Ice crystals",
        "Comet trails", "Digital circuit", "Solar flare", "Fireworks", "Hyperspace", "Jellyfish glow", "Retro sunset"
    ];
}
