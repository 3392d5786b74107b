/*
 * Draws a border whose outline is chosen by a shape name, fills it, clips an optional animated
 * effect inside that outline and can stroke a chrome trim over the top. Changes to the effect
 * name, contrast, visibility, load state, the AnimateEffects flag or the system
 * client-area-animation setting all go through RefreshAnimation, which starts or stops a timer and
 * a stopwatch together. Each tick advances a private effect clock scaled by EffectSpeed and
 * requests a redraw, and OnRender passes that clock to BackdropEffects.Draw. The static Outline
 * method builds the frozen geometry used for fill, clip and trim, and Design changes are reported
 * through ShapeChanged.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DockLite;

/// <summary>
/// Border that draws its configured design outline and continuously animates its configured theme effect.
/// </summary>
public sealed class ShapeBorder : Border
{
    /// <summary>
    /// The coerce callback keeps the speed between 0.1 and 4.0 and turns NaN or infinity into 1.0,
    /// so 10 becomes 4.0. There is no change callback, because the speed is only read on the next
    /// tick.
    /// </summary>
    public static readonly DependencyProperty EffectSpeedProperty =
        DependencyProperty.Register(nameof(EffectSpeed), typeof(double), typeof(ShapeBorder),
            new FrameworkPropertyMetadata(1.0, null,
                (_, value) => double.IsFinite((double)value)
                    ? Math.Clamp((double)value, 0.1, 4.0)
                    : 1.0));
    /// <summary>
    /// Bound by the constructor to the "ChromeTrim" resource; AffectsRender redraws the trim as
    /// soon as the value changes.
    /// </summary>
    public static readonly DependencyProperty ChromeTrimProperty =
        DependencyProperty.Register(nameof(ChromeTrim), typeof(bool), typeof(ShapeBorder),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// The default "Off" is the one name that disables the effect, both in RefreshAnimation and in
    /// OnRender.
    /// </summary>
    public static readonly DependencyProperty EffectNameProperty =
        DependencyProperty.Register(nameof(EffectName), typeof(string), typeof(ShapeBorder),
            new FrameworkPropertyMetadata("Off",
                FrameworkPropertyMetadataOptions.AffectsRender,
                (d, _) => ((ShapeBorder)d).RefreshAnimation()));

    /// <summary>
    /// Coerced to the range 0 to 2, with non-finite values becoming 1.0. A value of 0 turns the
    /// effect off just as "Off" does, so the change callback re-evaluates whether the timer should
    /// run.
    /// </summary>
    public static readonly DependencyProperty EffectContrastProperty =
        DependencyProperty.Register(nameof(EffectContrast), typeof(double), typeof(ShapeBorder),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender,
                (d, _) => ((ShapeBorder)d).RefreshAnimation(),
                (_, value) => double.IsFinite((double)value) ? Math.Clamp((double)value, 0.0, 2.0) : 1.0));

    /// <summary>
    /// Besides redrawing, each change raises ShapeChanged so listeners can react to the new
    /// outline.
    /// </summary>
    public static readonly DependencyProperty DesignProperty =
        DependencyProperty.Register(nameof(Design), typeof(string), typeof(ShapeBorder),
            new FrameworkPropertyMetadata("Rounded", FrameworkPropertyMetadataOptions.AffectsRender,
                (d, _) => ((ShapeBorder)d).ShapeChanged?.Invoke(d, EventArgs.Empty)));

    public double EffectSpeed
    {
        get => (double)GetValue(EffectSpeedProperty);
        set => SetValue(EffectSpeedProperty, value);
    }

    public bool ChromeTrim
    {
        get => (bool)GetValue(ChromeTrimProperty);
        set => SetValue(ChromeTrimProperty, value);
    }

    public string EffectName
    {
        get => (string)GetValue(EffectNameProperty);
        set => SetValue(EffectNameProperty, value);
    }
    /// <summary>
    /// Plain field rather than a dependency property, so it cannot be bound or styled; the setter
    /// re-evaluates the timer directly.
    /// </summary>
    public bool AnimateEffects
    {
        get => animateEffects;
        set
        {
            animateEffects = value;
            RefreshAnimation();
        }
    }

    public double EffectContrast
    {
        get => (double)GetValue(EffectContrastProperty);
        set => SetValue(EffectContrastProperty, value);
    }
    /// <summary>
    /// Reports whether the tick timer is running, which follows the conditions checked in
    /// RefreshAnimation.
    /// </summary>
    public bool IsAnimating => animation.IsEnabled;

    /// <summary>
    /// A 33 ms interval gives about 30 redraws per second while an effect is animating.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer animation = new()
    {
        Interval = TimeSpan.FromMilliseconds(33)
    };
    /// <summary>
    /// Paused and resumed alongside the timer, so the time spent stopped never reaches the effect
    /// clock.
    /// </summary>
    private readonly Stopwatch elapsed = new();
    private bool animateEffects = true;

    public ShapeBorder()
    {
        // Resource references let the theme's resources drive contrast, speed and trim; the coerce
        // callbacks still clamp whatever those resources supply.
        SetResourceReference(EffectContrastProperty, "BackgroundContrast");
        SetResourceReference(EffectSpeedProperty, "BackgroundSpeed");
        SetResourceReference(ChromeTrimProperty, "ChromeTrim");
        animation.Tick += (_, _) =>
        {
            // When the system turns off client-area animation, RefreshAnimation's condition fails,
            // which stops the timer from inside its own tick.
            if (!SystemParameters.ClientAreaAnimation)
            {
                RefreshAnimation();
                return;
            }
            // The clock advances by real elapsed seconds times the speed. For example, a 0.033 s
            // gap at speed 2 adds 0.066, so the effect's pace does not depend on how regularly
            // ticks arrive.
            double current = elapsed.Elapsed.TotalSeconds;
            effectTime += (current - lastTime) * EffectSpeed;
            lastTime = current;
            InvalidateVisual();
        };
        // Loading, unloading and visibility changes start or stop the timer, so a hidden or
        // detached border costs no ticks.
        Loaded += (_, _) => RefreshAnimation();
        Unloaded += (_, _) => { animation.Stop(); elapsed.Stop(); };
        IsVisibleChanged += (_, _) => RefreshAnimation();
        // Once the tick has stopped the timer, only the system setting's own change can start it again.
        Loaded += (_, _) => SystemParameters.StaticPropertyChanged += SystemSettingChanged;
        Unloaded += (_, _) => SystemParameters.StaticPropertyChanged -= SystemSettingChanged;
    }

    private void SystemSettingChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Other system parameter changes are ignored; only the animation setting affects whether
        // the timer may run.
        if (e.PropertyName == nameof(SystemParameters.ClientAreaAnimation)) RefreshAnimation();
    }

    /// <summary>
    /// effectTime is the speed-scaled clock given to the effect renderer. lastTime is the stopwatch
    /// reading at the previous tick, and both persist across pauses.
    /// </summary>
    private double effectTime;
    private double lastTime;
    private void RefreshAnimation()
    {
        // All six conditions must hold for the timer to run; failing any one of them stops both
        // the timer and the stopwatch.
        if (IsLoaded && IsVisible && EffectName != "Off" &&
            EffectContrast > 0 && animateEffects && SystemParameters.ClientAreaAnimation)
        {
            elapsed.Start();
            animation.Start();
        }
        else
        {
            animation.Stop();
            elapsed.Stop();
        }
        // Redraws even when stopping, so a change of effect name or contrast still appears, frozen
        // at the current effectTime.
        InvalidateVisual();
    }

    public string Design { get => (string)GetValue(DesignProperty); set => SetValue(DesignProperty, value); }
    public event EventHandler? ShapeChanged;
    protected override void OnRender(DrawingContext dc)
    {
        // The stroke width is the larger of the left and top thicknesses. The outline is inset by
        // half of it so that the centred pen stays inside the element: a 100×40 border of
        // thickness 2 gets the rectangle (1, 1, 98, 38).
        double inset = Math.Max(BorderThickness.Left, BorderThickness.Top);
        Rect bounds = new(inset / 2, inset / 2,
            Math.Max(0, ActualWidth - inset), Math.Max(0, ActualHeight - inset));
        // Only the top-left corner radius is used, and it is applied to every rounded corner.
        Geometry outline = Outline(Design, bounds, CornerRadius.TopLeft);
        // With no border brush or zero thickness no pen is created, so only the fill is drawn.
        dc.DrawGeometry(Background, BorderBrush is null || inset == 0 ? null : new Pen(BorderBrush, inset), outline);
        // The effect is painted after the fill and stroke and clipped to the same outline, so it
        // stays within the shape; Pop removes the clip before the trim.
        if (EffectName != "Off" && EffectContrast > 0)
        {
            dc.PushClip(outline);
            BackdropEffects.Draw(dc, bounds, EffectName, effectTime, EffectContrast);
            dc.Pop();
        }
        if (ChromeTrim)
        {
            // A vertical gradient from top to bottom, rebuilt on every render and stroked 2 units
            // wide over everything else.
            GradientStopCollection chrome = new()
            {
                new GradientStop(Colors.White, 0.00),
                new GradientStop(Colors.SlateGray, 0.22),
                new GradientStop(Colors.White, 0.45),
                new GradientStop(Color.FromRgb(32, 40, 52), 0.52),
                new GradientStop(Colors.Silver, 0.80),
                new GradientStop(Colors.White, 1.00)
            };
            LinearGradientBrush chromeBrush = new(chrome, new Point(0, 0), new Point(0, 1));
            dc.DrawGeometry(null, new Pen(chromeBrush, 2), outline);
        }
    }

    public static Geometry Outline(string design, Rect r, double radius)
    {
        // A zero or negative size yields an empty geometry rather than a degenerate shape.
        if (r.Width <= 0 || r.Height <= 0) return Geometry.Empty;
        double w = r.Width, h = r.Height;
        // The cut size is 16% of the shorter side, capped at 12. A 100×40 rectangle gives min(12,
        // 6.4) = 6.4, and a 200×100 rectangle gives 12.
        double c = Math.Min(12, Math.Min(w, h) * .16);
        Point P(double x, double y) => new(r.X + x, r.Y + y);
        // These four names share a plain rounded rectangle whose corners all use the supplied
        // radius.
        if (design is "Rounded" or "Pill" or "Square" or "Soft square")
            return new RectangleGeometry(r, radius, radius);
        (double x, double y)[] polygon = design switch
        {
            "Chamfer" => [(c,0),(w-c,0),(w,c),(w,h-c),(w-c,h),(c,h),(0,h-c),(0,c)],
            "Hex capsule" => [(c,0),(w-c,0),(w,h/2),(w-c,h),(c,h),(0,h/2)],
            "Crystal cut" => [(2*c,0),(w-c,0),(w,c),(w,h-2*c),(w-2*c,h),(c,h),(0,h-c),(0,2*c)],
            "Arrow right" => [(0,0),(w-c,0),(w,h/2),(w-c,h),(0,h),(c,h/2)],
            "Arrow left" => [(c,0),(w,0),(w-c,h/2),(w,h),(c,h),(0,h/2)],
            "Shield" => [(c,0),(w-c,0),(w,c),(w,h-c),(w/2,h),(0,h-c),(0,c)],
            "Crown" => [(0,0),(w*.25,c),(w*.5,0),(w*.75,c),(w,0),(w,h-c),(w-c,h),(c,h),(0,h-c)],
            "Lightning" => [(c,0),(w,0),(w-c,h*.45),(w,h*.45),(w-c,h),(0,h),(c,h*.55),(0,h*.55)],
            "Ticket" => [(0,0),(w,0),(w,h*.35),(w-c,h*.5),(w,h*.65),(w,h),(0,h),(0,h*.65),(c,h*.5),(0,h*.35)],
            "Robot" => [(c,0),(w-c,0),(w-c,c),(w,c),(w,h-c),(w-c,h-c),(w-c,h),(c,h),(c,h-c),(0,h-c),(0,c),(c,c)],
            "Circuit" => [(0,0),(w*.65,0),(w*.65,c/2),(w-c,c/2),(w,c),(w,h),(w*.35,h),(w*.35,h-c/2),(c,h-c/2),(0,h-c)],
            "Batwing" => [(0,c),(c,0),(w*.35,c/2),(w*.5,0),(w*.65,c/2),(w-c,0),(w,c),(w-c,h/2),(w,h-c),(w-c,h),(w*.5,h-c/2),(c,h),(0,h-c),(c,h/2)],
            "Sawtooth" => [(0,c),(c,0),(w*.25,c/2),(w*.4,0),(w*.6,c/2),(w*.75,0),(w,c),(w,h-c),(w-c,h),(w*.75,h-c/2),(w*.6,h),(w*.4,h-c/2),(w*.25,h),(0,h-c)],
            "Space pod" => [(c,0),(w-c,0),(w,c),(w-c/2,h*.3),(w,h*.5),(w-c/2,h*.7),(w,h-c),(w-c,h),(c,h),(0,h-c),(c/2,h*.7),(0,h*.5),(c/2,h*.3),(0,c)],
            "Ribbon" => [(0,0),(w,0),(w-c,h/2),(w,h),(0,h),(c,h/2)],
            "Diamond bevel" => [(c,c/2),(w/2,0),(w-c,c/2),(w,h/2),(w-c,h-c/2),(w/2,h),(c,h-c/2),(0,h/2)],
            _ => [],
        };
        // Polygon points are relative to the rectangle's origin and are offset by r.X and r.Y. An
        // unmatched name yields an empty array and falls through to the corner table below.
        if (polygon.Length > 0)
        {
            StreamGeometry shape = new();
            using (StreamGeometryContext g = shape.Open())
            {
                // The figure is filled and closed, so the last point joins back to the first
                // without an explicit segment.
                g.BeginFigure(new Point(r.X + polygon[0].x, r.Y + polygon[0].y), true, true);
                foreach ((double x, double y) in polygon.Skip(1))
                    g.LineTo(new Point(r.X + x, r.Y + y), true, false);
            }
            // Freezing makes the geometry unmodifiable, so one instance can serve as fill, clip
            // and trim in the same render.
            shape.Freeze(); return shape;
        }
        // Corner sizes are in top-left, top-right, bottom-right, bottom-left order. Any name not
        // matched here or above, including unknown names, gets the supplied radius on all four
        // corners.
        double[] corners = design switch
        {
            "Leaf" => [2*c,0,2*c,0], "Reverse leaf" => [0,2*c,0,2*c],
            "Dome" => [2*c,2*c,0,0], "Bowl" => [0,0,2*c,2*c],
            "Pebble" => [2*c,c,2*c,c/2], "Droplet" => [0,2*c,2*c,2*c],
            _ => [radius,radius,radius,radius]
        };
        StreamGeometry curve = new();
        using (StreamGeometryContext g = curve.Open())
        {
            (double tl,double tr,double br,double bl)=(corners[0],corners[1],corners[2],corners[3]);
            // The path runs clockwise from the top-left: each straight edge stops short of a
            // corner by that corner's size, and a quadratic curve with the sharp corner as its
            // control point joins the next edge. A size of 0 leaves a square corner.
            g.BeginFigure(P(tl,0),true,true);
            g.LineTo(P(w-tr,0),true,false); g.QuadraticBezierTo(P(w,0),P(w,tr),true,false);
            g.LineTo(P(w,h-br),true,false); g.QuadraticBezierTo(P(w,h),P(w-br,h),true,false);
            g.LineTo(P(bl,h),true,false); g.QuadraticBezierTo(P(0,h),P(0,h-bl),true,false);
            g.LineTo(P(0,tl),true,false); g.QuadraticBezierTo(P(0,0),P(tl,0),true,false);
        }
        curve.Freeze(); return curve;
    }
}
