/*
 * Draws animated backdrops by name into a DrawingContext, scaled to any bounds and dimmed or
 * strengthened by a contrast value. Draw picks one or two Scene primitives with fixed parameters
 * for each name; an unknown name, including "Off", draws nothing. Scene carries the context, the
 * bounds, the time and the strength, scales particle counts to the area, and passes every colour
 * through the strength before building a frozen brush. Positions, speeds and phases come from
 * hashing each particle's index with a salt, so the parsed colour cache is the only state kept
 * between frames.
 */
using System.Windows;
using System.Windows.Media;

namespace DockLite;

/// <summary>
/// Draws the named backdrops. Every frame is a pure function of bounds, name and time: positions
/// come from the time and each particle's index, so nothing is kept between frames.
/// </summary>
internal static class ScenicEffects
{
    /// <summary>
    /// Picks how Particles draws each particle.
    /// </summary>
    enum Shape { Dot, Soft, Ring, Shard }

    public static void Draw(DrawingContext dc, Rect bounds, string name, double time, double contrast)
    {
        // Empty bounds and zero or negative contrast both draw nothing.
        if (contrast <= 0 || bounds.Width <= 0 || bounds.Height <= 0) return;
        // Strength multiplies every alpha, so 2 is at most twice as strong and 0 is nothing.
        double k = Math.Min(contrast, 2);
        var s = new Scene(dc, bounds, time, k);
        switch (name)
        {
            // Particles takes count, colours, size, x and y velocity in px/s, and alpha; here 40
            // small dots drift left at 4 px/s and twinkle.
            case "Space stars": s.Particles(40, "FFFFFF CFE6FF FFF1C9", 1.2, -4, 0, .8, twinkle: true); break;
            // Streaks takes count, colours, length, x and y velocity, thickness and alpha.
            case "Meteor shower": s.Particles(25, "FFFFFF", 1, -2, 0, .5, twinkle: true); s.Streaks(5, "FFFFFF FFE9B0", 60, 160, 90, 1.5, .9); break;
            // Bands takes count, colours, speed, alpha and each band's share of the height.
            case "Aurora": s.Bands(3, "3DFFA8 39D5FF B46BFF", .35, .45, .25); break;
            case "Nebula": s.Particles(8, "B45CFF FF5CB0 4C7BFF", 26, 3, 1, .25, Shape.Soft); s.Particles(30, "FFFFFF", 1, -2, 0, .7, twinkle: true); break;
            case "Matrix rain": s.Streaks(22, "38FF6A 9BFFB0", 28, 0, 70, 1.5, .8); break;
            case "Fireflies": s.Particles(18, "D8FF5C FFE85C", 4, 6, -3, .8, Shape.Soft, twinkle: true, wobble: 8); break;
            case "Snowfall": s.Particles(45, "FFFFFF E6F2FF", 1.8, 0, 18, .85, wobble: 6); break;
            case "Bubbles": s.Particles(16, "A8E6FF FFFFFF", 5, 0, -16, .6, Shape.Ring, wobble: 5); break;
            case "Ember sparks": s.Particles(30, "FF7A1A FFB13D FF3D1A", 1.6, 3, -24, .9, twinkle: true, wobble: 4); break;
            case "Ocean drift": s.Bands(4, "1E6FD9 2BB3E0 0E3F8C 6FE3FF", .5, .7, .3); break;
            case "Neon lasers": s.Streaks(7, "FF2BD6 2BF0FF B33DFF", 120, 420, 0, 2, .9); break;
            // Warp takes count, colours, speed and thickness.
            case "Rainbow warp": s.Warp(36, "FF3B3B FF9F1C FFE93B 3BFF6E 3BC4FF 8A5CFF", .35, 1.6); break;
            case "Electric storm": s.Bands(3, "3A2A7A 25407A 51308F", .25, .55, .35); s.Bolts(2, "E6F0FF B8A6FF"); break;
            case "Plasma waves": s.Bands(5, "FF3DD0 8A3DFF 3D7BFF FF6A3D", 1.2, .5, .25); break;
            case "Lava flow": s.Bands(4, "FF3D00 FF8A00 C41E00 FFC400", .2, .6, .4); s.Particles(8, "FFB000 FF5A00", 9, 2, -6, .35, Shape.Soft, wobble: 6); break;
            // Swirl takes count, colours, speed and dot size.
            case "Deep galaxy": s.Particles(30, "FFFFFF", .9, -1, 0, .6, twinkle: true); s.Swirl(70, "CFE0FF 9C8CFF FFFFFF", .12, 1.2); break;
            // Grid takes a colour, a horizon as a fraction of the height, line spacing and speed;
            // a horizon of 0 lets the grid fill the whole height.
            case "Cyber grid": s.Grid("2BF0FF", 0, 18, 14); break;
            case "Prism shards": s.Particles(16, "FF5C5C FFD25C 5CFF9D 5CC8FF C45CFF", 7, 8, -5, .55, Shape.Shard, twinkle: true, wobble: 4); break;
            case "Confetti": s.Particles(40, "FF4D6D FFD23F 3FD2FF 7CFF4D C77DFF", 3, 0, 22, .9, Shape.Shard, wobble: 7); break;
            case "Candy swirl": s.Swirl(60, "FF7AC8 FFFFFF 7AFFD8 FFB3E0", .3, 2.6); break;
            case "Golden dust": s.Particles(55, "FFD66B FFE9A8 E8B93A", .9, 5, -2, .8, twinkle: true, wobble: 3); break;
            case "Toxic mist": s.Bands(4, "8CFF3D 3DFF7A C8FF3D", .3, .7, .25); s.Particles(10, "A6FF4D", 6, 0, -8, .35, Shape.Soft, wobble: 5); break;
            case "Ice crystals": s.Particles(24, "DFF6FF A8E4FF FFFFFF", 3, -2, 6, .8, Shape.Shard, twinkle: true, wobble: 2); break;
            case "Comet trails": s.Particles(20, "FFFFFF", 1, -1, 0, .5, twinkle: true); s.Streaks(3, "BFE8FF FFFFFF", 140, 70, 25, 2.5, 1); break;
            case "Digital circuit": s.Traces(12, "2BFF9C 2BD5FF"); break;
            // Sun takes its centre as fractions of the bounds, colours and size; this one sits on
            // the middle of the left edge.
            case "Solar flare": s.Sun(0, .5, "FFF3B0 FF9A1F FF4500", .45); s.Bands(3, "FF8A1F FFC83D FF4D1A", .6, .5, .3); break;
            case "Fireworks": s.Bursts(4, "FF4D6D FFD23F 3FD2FF 7CFF4D C77DFF"); break;
            case "Hyperspace": s.Warp(45, "FFFFFF BFD9FF 8FB8FF", .6, 1.2); break;
            case "Jellyfish glow": s.Particles(9, "FF7AE6 7AE0FF C48CFF", 10, 2, -7, .45, Shape.Soft, twinkle: true, wobble: 10); break;
            // The grid's horizon sits at the sun's centre height, so the sun appears to rise from
            // it.
            case "Retro sunset": s.Sun(.5, .62, "FFE25C FF7A3D FF2E88", .32); s.Grid("FF3DC8", .62, 14, 10); break;
        }
    }

    /// <summary>A stable number in [0, 1) for a particle index and a salt.</summary>
    static double Hash(int index, int salt)
    {
        // The same index and salt always give the same value, so each particle keeps its place,
        // speed and phase from frame to frame; different salts give unrelated values for the
        // different properties.
        double v = Math.Sin(index * 12.9898 + salt * 78.233) * 43758.5453;
        return v - Math.Floor(v);
    }

    /// <summary>
    /// A modulo that stays in [0, range) for negative values too: Wrap(-5, 100) = -5 - (-1 × 100) =
    /// 95, so leftward motion wraps to the right edge.
    /// </summary>
    static double Wrap(double value, double range) => value - Math.Floor(value / range) * range;

    /// <summary>
    /// Keyed by the whole space-separated list exactly as written.
    /// </summary>
    static readonly Dictionary<string, Color[]> Parsed = [];

    /// <summary>Parsed once per colour list, since every frame asks again; drawing runs on the UI thread only.</summary>
    static Color[] Colors(string hex)
    {
        if (!Parsed.TryGetValue(hex, out var colors))
            Parsed[hex] = colors = hex.Split(' ').Select(h => (Color)ColorConverter.ConvertFromString("#" + h)).ToArray();
        return colors;
    }

    /// <summary>
    /// T is the time in seconds that the px/s speeds assume; K is the strength, already clamped to
    /// at most 2.
    /// </summary>
    readonly record struct Scene(DrawingContext Dc, Rect B, double T, double K)
    {
        double W => B.Width;
        double H => B.Height;
        /// <summary>A dock, wide or tall, gets more particles than a clock, up to five times as many.</summary>
        int Scaled(int count) => (int)(count * Math.Clamp((W + H) / 200, 1, 5));

        /// <summary>The colour at alpha times the strength; an alpha of 0 gives its transparent form.</summary>
        Color Faded(Color c, double alpha) => Color.FromArgb((byte)(255 * Math.Clamp(alpha * K, 0, 1)), c.R, c.G, c.B);

        Brush Fill(Color c, double alpha)
        {
            var brush = new SolidColorBrush(Faded(c, alpha));
            brush.Freeze();
            return brush;
        }

        /// <summary>Particles moving one way (px/s), wrapping at the edges, with optional sway and twinkle.</summary>
        public void Particles(int count, string hex, double size, double vx, double vy, double alpha,
            Shape shape = Shape.Dot, bool twinkle = false, double wobble = 0)
        {
            var colors = Colors(hex);
            // The wrap range is widened by a margin on each side, so a particle leaves the bounds
            // completely before reappearing opposite instead of popping at the edge.
            double margin = size * 2 + wobble;
            for (int i = 0, n = Scaled(count); i < n; i++)
            {
                // Speed is 0.5 to 1.5 times the given velocity; phase offsets sway and twinkle so
                // particles do not move in step.
                double speed = .5 + Hash(i, 3), phase = Hash(i, 5) * Math.Tau;
                double x = Wrap(Hash(i, 1) * W + vx * speed * T + wobble * Math.Sin(T * .8 + phase), W + 2 * margin) - margin;
                double y = Wrap(Hash(i, 2) * H + vy * speed * T + wobble * .5 * Math.Cos(T * .6 + phase), H + 2 * margin) - margin;
                // Twinkle varies alpha between 0.1 and 1.0 of its value; radius ranges from 0.6 to
                // 1.4 times size; colours cycle by index.
                double a = alpha * (twinkle ? .55 + .45 * Math.Sin(T * (1 + 2 * Hash(i, 4)) + phase) : 1);
                double r = size * (.6 + .8 * Hash(i, 6));
                Point p = new(B.X + x, B.Y + y);
                Color c = colors[i % colors.Length];
                switch (shape)
                {
                    case Shape.Soft:
                        // Full colour at the centre, fading to transparent at the rim.
                        var soft = new RadialGradientBrush(Faded(c, a), Faded(c, 0));
                        soft.Freeze();
                        Dc.DrawEllipse(soft, null, p, r, r);
                        break;
                    case Shape.Ring:
                        Dc.DrawEllipse(null, new Pen(Fill(c, a), 1), p, r, r);
                        break;
                    case Shape.Shard:
                        // A triangle with corners at angles turn, turn + 2.3 and turn + 3.9
                        // radians and radii r, 0.7r and 0.9r, spinning at 1 to 2 radians per
                        // second.
                        double turn = T * (1 + Hash(i, 7)) + phase;
                        var shard = new StreamGeometry();
                        using (var g = shard.Open())
                        {
                            g.BeginFigure(p + Polar(turn, r), true, true);
                            g.LineTo(p + Polar(turn + 2.3, r * .7), true, false);
                            g.LineTo(p + Polar(turn + 3.9, r * .9), true, false);
                        }
                        Dc.DrawGeometry(Fill(c, a), null, shard);
                        break;
                    default:
                        Dc.DrawEllipse(Fill(c, a), null, p, r, r);
                        break;
                }
            }
        }

        static Vector Polar(double angle, double radius) => new(Math.Cos(angle) * radius, Math.Sin(angle) * radius);

        /// <summary>Lines with a fading tail, moving along (vx, vy) px/s and wrapping.</summary>
        public void Streaks(int count, string hex, double length, double vx, double vy, double thickness, double alpha)
        {
            var colors = Colors(hex);
            Vector direction = new(vx, vy);
            // The tail is drawn against the direction of motion; for Matrix rain, (0, 70) becomes
            // (0, 1), so the tail trails above the head.
            direction.Normalize();
            for (int i = 0, n = Scaled(count); i < n; i++)
            {
                // The tail is 0.6 to 1.4 times length and doubles as the wrap margin, so the whole
                // streak leaves before it wraps.
                double speed = .6 + .8 * Hash(i, 3), tail = length * (.6 + .8 * Hash(i, 4));
                double x = Wrap(Hash(i, 1) * W + vx * speed * T, W + 2 * tail) - tail;
                double y = Wrap(Hash(i, 2) * H + vy * speed * T, H + 2 * tail) - tail;
                Point head = new(B.X + x, B.Y + y), end = head - direction * tail;
                Line(end, head, colors[i % colors.Length], thickness, alpha);
            }
        }

        void Line(Point from, Point to, Color c, double thickness, double alpha)
        {
            // Absolute mapping ties the gradient to the two end points: transparent at from, full
            // alpha at to, which makes the head the bright end.
            var brush = new LinearGradientBrush(Faded(c, 0), Faded(c, alpha), from, to)
            { MappingMode = BrushMappingMode.Absolute };
            brush.Freeze();
            Dc.DrawLine(new Pen(brush, thickness) { EndLineCap = PenLineCap.Round }, from, to);
        }

        /// <summary>Streaks flying out from the centre, faster as they near the edge.</summary>
        public void Warp(int count, string hex, double speed, double thickness)
        {
            var colors = Colors(hex);
            Point centre = new(B.X + W / 2, B.Y + H / 2);
            // Half the diagonal, so rays can reach the corners.
            double reach = Math.Sqrt(W * W + H * H) / 2;
            for (int i = 0, n = Scaled(count); i < n; i++)
            {
                // d in [0, 1) is how far along its ray a streak is. Both ends use d squared, so
                // streaks speed up outward, and alpha equals d, so they brighten: at d = 0.5 the
                // segment runs from 0.15 to 0.25 of reach at alpha 0.5.
                double d = Wrap(T * speed * (.5 + Hash(i, 2)) + Hash(i, 3), 1);
                Vector direction = Polar(Hash(i, 1) * Math.Tau, reach);
                Line(centre + direction * d * d * .6, centre + direction * d * d, colors[i % colors.Length], thickness, d);
            }
        }

        /// <summary>Soft wavy bands drifting sideways; height is each band's share of the bounds.</summary>
        public void Bands(int count, string hex, double speed, double alpha, double height)
        {
            var colors = Colors(hex);
            const int steps = 24;
            for (int j = 0; j < count; j++)
            {
                // Band middles are evenly spaced: three bands on a height of 108 centre at 18, 54
                // and 90. The waves swing 15% of the height, and later bands move faster by 0.3
                // per index.
                double middle = H * (j + .5) / count, amplitude = H * .15, thick = H * height, phase = Hash(j, 1) * Math.Tau;
                // Gives 1.5 to 3.5 full waves across the width.
                double frequency = (1.5 + Hash(j, 2) * 2) * Math.Tau / W;
                var band = new StreamGeometry();
                using (var g = band.Open())
                {
                    // Each band is one closed polygon: the upper edge runs left to right over 25
                    // points at minus half the thickness, then the lower edge runs back right to
                    // left at plus half.
                    for (int side = 0; side < 2; side++)
                        for (int step = 0; step <= steps; step++)
                        {
                            double x = W * (side == 0 ? step : steps - step) / steps;
                            double y = middle + amplitude * Math.Sin(x * frequency + T * speed * (1 + j * .3) + phase) + (side == 0 ? -thick : thick) / 2;
                            Point p = new(B.X + x, B.Y + y);
                            if (side == 0 && step == 0) g.BeginFigure(p, true, true);
                            else g.LineTo(p, true, true);
                        }
                }
                Color c = colors[j % colors.Length];
                Color clear = Faded(c, 0);
                // Transparent at the top and bottom of the band, with a peak in the middle that
                // pulses between 0.5 and 1 times alpha.
                var brush = new LinearGradientBrush(new GradientStopCollection
                {
                    new(clear, 0), new(Faded(c, alpha * (.75 + .25 * Math.Sin(T * .7 + phase))), .5), new(clear, 1)
                }, 90);
                brush.Freeze();
                Dc.DrawGeometry(brush, null, band);
            }
        }

        /// <summary>A grid below the horizon (a fraction of the height), rolling toward the viewer.</summary>
        public void Grid(string hex, double horizon, double spacing, double speed)
        {
            // Only the first colour is used.
            Color c = Colors(hex)[0];
            var pen = new Pen(Fill(c, .5), 1);
            double top = B.Y + H * horizon, depth = B.Bottom - top;
            // Nothing is drawn when the horizon is at or below the bottom.
            if (depth <= 0) return;
            Point vanish = new(B.X + W / 2, top);
            // Lines fan out from the vanishing point every two spacings; starting at -W and ending
            // at 2W lets the slanted lines still cover the bottom corners.
            for (double x = -W; x <= 2 * W; x += spacing * 2)
                Dc.DrawLine(pen, vanish, new Point(B.X + x, B.Bottom));
            // Rows start at the horizon and spread out as they come closer, squared for perspective.
            for (int row = 0; row < 12; row++)
            {
                double d = Wrap(row / 12.0 + T * speed / depth / 4, 1);
                // Squaring bunches rows near the horizon: a row at d = 0.5 sits a quarter of the
                // depth below it, and alpha grows from 0.2 to 0.7 toward the viewer.
                double y = top + depth * d * d;
                Dc.DrawLine(new Pen(Fill(c, .2 + .5 * d), 1), new Point(B.X, y), new Point(B.Right, y));
            }
        }

        /// <summary>Circuit traces, each an L of two segments, with a pulse running along it.</summary>
        public void Traces(int count, string hex)
        {
            var colors = Colors(hex);
            for (int i = 0, n = Scaled(count); i < n; i++)
            {
                Color c = colors[i % colors.Length];
                // Each trace is fixed by its index, with a horizontal leg to the corner and then a
                // vertical leg; only the pulse moves.
                Point a = new(B.X + Hash(i, 1) * W, B.Y + Hash(i, 2) * H), corner = new(B.X + Hash(i, 3) * W, a.Y), b = new(corner.X, B.Y + Hash(i, 4) * H);
                var pen = new Pen(Fill(c, .35), 1);
                Dc.DrawLine(pen, a, corner);
                Dc.DrawLine(pen, corner, b);
                Dc.DrawEllipse(Fill(c, .6), null, a, 1.8, 1.8);
                Dc.DrawEllipse(Fill(c, .6), null, b, 1.8, 1.8);
                double first = (corner - a).Length, total = first + (b - corner).Length;
                // The pulse travels 20 to 60 px/s and wraps over the total length; the Math.Max(1,
                // …) guards keep the divisions away from zero when a leg has no length.
                double along = Wrap(T * 40 * (.5 + Hash(i, 5)) + Hash(i, 6) * total, Math.Max(1, total));
                Point pulse = along < first ? a + (corner - a) * (along / Math.Max(1, first)) : corner + (b - corner) * ((along - first) / Math.Max(1, total - first));
                Dc.DrawEllipse(Fill(c, 1), null, pulse, 2, 2);
            }
        }

        /// <summary>Fireworks: each burst opens, fades and sags, then opens again somewhere else.</summary>
        public void Bursts(int count, string hex)
        {
            var colors = Colors(hex);
            const double period = 2.4;
            // The count is not scaled to the bounds.
            for (int i = 0; i < count; i++)
            {
                // Each burst runs on a 2.4 s cycle offset by its hash. round counts completed
                // cycles and is mixed into the hash, so every cycle opens at a new centre with the
                // next colour.
                double cycle = T / period + Hash(i, 1);
                int round = (int)Math.Floor(cycle);
                // The radius grows with the square root of age up to 45% of the shorter side, the
                // sparks sag 6·age² pixels, and alpha falls from 1 to 0.
                double age = cycle - round, radius = Math.Min(W, H) * .45 * Math.Sqrt(age);
                Point centre = new(B.X + W * (.1 + .8 * Hash(i * 97 + round, 2)), B.Y + H * (.2 + .5 * Hash(i * 97 + round, 3)));
                Color c = colors[(i + round) % colors.Length];
                for (int ray = 0; ray < 14; ray++)
                {
                    Vector direction = Polar(ray * Math.Tau / 14, 1);
                    Point spark = centre + direction * radius + new Vector(0, 6 * age * age);
                    Line(spark - direction * radius * .35, spark, c, 1.5, 1 - age);
                }
            }
        }

        /// <summary>Jagged lightning that flashes briefly once per cycle.</summary>
        public void Bolts(int count, string hex)
        {
            var colors = Colors(hex);
            const int segments = 7;
            for (int i = 0; i < count; i++)
            {
                // Each bolt has its own period of 2.5 to 3.5 s.
                double cycle = T / (2.5 + Hash(i, 1)) + Hash(i, 2);
                int round = (int)Math.Floor(cycle);
                double age = cycle - round;
                // A bolt is visible only in the first 0.18 of its cycle, fading out over that
                // time.
                if (age > .18) continue;
                var pen = new Pen(Fill(colors[i % colors.Length], 1 - age / .18), 1.6);
                Point from = new(B.X + W * Hash(i * 53 + round, 3), B.Y);
                for (int step = 1; step <= segments; step++)
                {
                    // Starts on the top edge at a hashed x and reaches the bottom in seven steps,
                    // each shifting sideways by up to a quarter of the height either way; the path
                    // stays the same within a round and changes with the next one.
                    Point to = new(from.X + (Hash(i * 53 + round, step + 10) - .5) * H * .5, B.Y + H * step / segments);
                    Dc.DrawLine(pen, from, to);
                    from = to;
                }
            }
        }

        /// <summary>Dots on three spiral arms turning around the centre, inner ones faster.</summary>
        public void Swirl(int count, string hex, double speed, double size)
        {
            var colors = Colors(hex);
            Point centre = new(B.X + W / 2, B.Y + H / 2);
            for (int i = 0, n = Scaled(count); i < n; i++)
            {
                // The square root spreads dots evenly over the area instead of bunching them at
                // the centre. i % 3 picks one of three arms, each arm winds 4 radians from centre
                // to rim, and angular speed is speed / (0.3 + d): 3.3 times at the centre, 0.77
                // times at the rim.
                double d = Math.Sqrt(Hash(i, 1)), angle = (i % 3) * Math.Tau / 3 + d * 4 + T * speed / (.3 + d) + (Hash(i, 2) - .5) * .5;
                // Flattened to the bounds' own proportions, so a wide dock gets a wide spiral.
                Point p = new(centre.X + Math.Cos(angle) * W * .55 * d, centre.Y + Math.Sin(angle) * H * .55 * d);
                double r = size * (.5 + Hash(i, 3));
                // Alpha falls from 0.9 at the centre to 0.4 at the rim.
                Dc.DrawEllipse(Fill(colors[i % colors.Length], .9 - .5 * d), null, p, r, r);
            }
        }

        /// <summary>A glowing sun (centre as fractions of the bounds) that slowly pulses.</summary>
        public void Sun(double x, double y, string hex, double size)
        {
            var colors = Colors(hex);
            // The radius is the shorter side times size, pulsing by ±5%.
            double r = Math.Min(W, H) * size * (1 + .05 * Math.Sin(T * 1.5));
            var stops = new GradientStopCollection();
            for (int i = 0; i < colors.Length; i++)
                stops.Add(new GradientStop(Faded(colors[i], 1 - .3 * i / colors.Length), .6 * i / Math.Max(1, colors.Length - 1)));
            stops.Add(new GradientStop(Faded(colors[^1], 0), 1));
            var brush = new RadialGradientBrush(stops);
            brush.Freeze();
            // The glow is drawn at 1.6 times the radius.
            Dc.DrawEllipse(brush, null, new Point(B.X + W * x, B.Y + H * y), r * 1.6, r * 1.6);
        }
    }
}
