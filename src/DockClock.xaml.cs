/*
 * A WPF control that shows a digital or analog clock over a background of twelve small animated
 * dots. Update receives the options and the current time. It rebuilds the dots only when the
 * background name changes, then sets the faces, hands, texts, tooltip and automation name, and
 * shrinks the text to fit. The dots animate only while the starfield is enabled, motion is not
 * paused, the control is loaded and visible, and the system allows client-area animation. Size and
 * clip follow the "DockShape" resource and are reapplied on load, on a shape change and on resize.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

#nullable disable
namespace DockLite;
public partial class DockClock : UserControl
{
    /// <summary>
    /// starsRunning records whether animations are attached now, so RefreshStars acts only when the
    /// wanted state differs.
    /// </summary>
    bool starsRunning, motionPaused, pillShape, starsEnabled;
    double timeSize = 22; // the style's text size, which FitClockText only shrinks
    /// <summary>
    /// This starts empty, so the first BuildBackground call always builds the stars.
    /// </summary>
    string background = "";

    public void SetMotionPaused(bool paused) { motionPaused = paused; RefreshStars(); }
    public void SetPillShape(bool enabled)
    {
        pillShape = enabled;
        // A radius of 999 is larger than any side here, so each end rounds fully.
        BackgroundPlate.CornerRadius = new CornerRadius(enabled ? 999 : 5);
        ClockBorder.Padding = new Thickness(6, enabled ? 8 : 7, 6, enabled ? 8 : 7);
        UpdateShapeClip();
    }
    /// <summary>
    /// The clip uses the current actual size, which is why it is rebuilt on every SizeChanged.
    /// </summary>
    void UpdateShapeClip() => ClockBorder.Clip = pillShape
        ? new EllipseGeometry(new Rect(0, 0, Math.Max(0, ActualWidth), Math.Max(0, ActualHeight)))
        : ShapeBorder.Outline(TryFindResource("DockShape") as string ?? "Rounded", new Rect(0, 0, Math.Max(0, ActualWidth), Math.Max(0, ActualHeight)), ClockBorder.CornerRadius.TopLeft);
    void BuildBackground(string requested)
    {
        // An unknown name falls back to "Space stars". An unchanged name returns early, so running
        // animations are not restarted.
        string wanted = ClockOptions.Backgrounds.Contains(requested) ? requested : "Space stars";
        if (wanted == background) return;
        // StopStars detaches animations from the old stars before they are cleared. It also resets
        // starsRunning, so the next RefreshStars starts animation on the new stars.
        StopStars(); background = wanted;
        Starfield.Children.Clear(); ClockBorder.EffectName = wanted; BackgroundPlate.Visibility = Visibility.Collapsed;
        // A fresh set of stars, spread over the plate, for RefreshStars to animate.
        for (int index = 0; index < 12; index++)
        {
            var star = new Ellipse { Width = 2 + index % 2, Height = 2 + index % 2, Fill = Brushes.White };
            // Positions come from modular steps. Index 3 gives left 111%100=11 and top 69%72=69;
            // index 4 gives left 48 and top 92%72=20.
            Canvas.SetLeft(star, index * 37 % 100); Canvas.SetTop(star, index * 23 % 72); Starfield.Children.Add(star);
        }
    }
    void StopStars()
    {
        starsRunning = false; ClockBorder.AnimateEffects = false;
        foreach (UIElement star in Starfield.Children)
        {
            star.BeginAnimation(Canvas.LeftProperty, null); star.BeginAnimation(Canvas.TopProperty, null);
            star.BeginAnimation(UIElement.OpacityProperty, null);
        }
    }
    void RefreshStars()
    {
        bool enabled = starsEnabled && !motionPaused && IsLoaded && IsVisible && SystemParameters.ClientAreaAnimation;
        if (enabled == starsRunning) return;
        // EffectName is updated even when animation ends up disabled.
        StopStars(); starsRunning = enabled; ClockBorder.AnimateEffects = enabled; ClockBorder.EffectName = starsEnabled ? background : "Off"; if (!enabled) return;
        foreach (FrameworkElement star in Starfield.Children)
        {
            int index = Starfield.Children.IndexOf(star);
            bool down = background is "Matrix rain" or "Snowfall" or "Meteor shower";
            bool up = background is "Bubbles" or "Ember sparks";
            bool vertical = down || up;
            // Falling styles move Top from -14 to 78, rising styles move it from 78 to -14, and
            // the rest move Left from 108 to -48. Duration is 9+(index%7)*2 seconds, with 3 as the
            // base for meteors; index 5 gives 19 s, or 13 s for meteors.
            var drift = new DoubleAnimation(down ? -14 : up ? 78 : 108, down ? 78 : up ? -14 : -48, TimeSpan.FromSeconds((background == "Meteor shower" ? 3 : 9) + index % 7 * 2));
            // A negative BeginTime starts each star partway through its cycle. Index 2 begins 3.4
            // s in, so the stars do not move in step.
            drift.RepeatBehavior = RepeatBehavior.Forever; drift.BeginTime = TimeSpan.FromSeconds(-index * 1.7);
            star.BeginAnimation(vertical ? Canvas.TopProperty : Canvas.LeftProperty, drift);
            if (background is "Fireflies" or "Space stars" or "Nebula")
            {
                // Opacity pulses between .2 and .8 over 2 to 4 seconds each way, depending on the
                // index.
                var glow = new DoubleAnimation(.2, .8, TimeSpan.FromSeconds(2 + index % 3)); glow.AutoReverse = true; glow.RepeatBehavior = RepeatBehavior.Forever;
                star.BeginAnimation(OpacityProperty, glow);
            }
        }
    }
    public DockClock()
    {
        InitializeComponent();
        Starfield.SetResourceReference(UIElement.OpacityProperty, "ClockBackgroundOpacity");
        Loaded += (_, _) => ApplyShapeLayout();
        ClockBorder.ShapeChanged += (_, _) => ApplyShapeLayout();
        SizeChanged += (_, _) => { FitClockText(); UpdateShapeClip(); };
        // Leaving the tree stops the animations, and Loaded or a change in visibility decides
        // again whether they should run.
        Loaded += (_, _) => RefreshStars(); Unloaded += (_, _) => StopStars(); IsVisibleChanged += (_, _) => RefreshStars();
        for (int tick = 0; tick < 12; tick++)
        {
            // Twelve marks are rotated in 30° steps about the dial centre (32,32). Each third one,
            // at 0, 90, 180 and 270°, reaches down to 7 rather than 5.
            var mark = new Line { X1 = 32, X2 = 32, Y1 = 3, Y2 = tick % 3 == 0 ? 7 : 5, StrokeThickness = 1, RenderTransform = new RotateTransform(tick * 30, 32, 32) };
            mark.SetResourceReference(Line.StrokeProperty, "MenuMuted"); Ticks.Children.Add(mark);
        }
    }
    public void Update(ClockOptions options, DateTime now, int shortcutCount)
    {
        bool analog = options.Style is "Classic analog" or "Modern analog";
        // Analog styles never show the starfield. The RefreshStars call here then stops or starts
        // the animation to match.
        BuildBackground(options.Background); starsEnabled = options.ShowStarfield && !analog; ClockBorder.EffectName = starsEnabled ? background : "Off"; Starfield.Visibility = starsEnabled ? Visibility.Visible : Visibility.Collapsed; RefreshStars();
        DigitalFace.Visibility = analog ? Visibility.Collapsed : Visibility.Visible;
        AnalogFace.Visibility = analog ? Visibility.Visible : Visibility.Collapsed;
        TimeText.Text = options.FormatTime(now);
        PeriodText.Text = options.Use24Hour ? "" : now.ToString("tt", CultureInfo.CurrentCulture);
        PeriodText.Visibility = options.Use24Hour ? Visibility.Collapsed : Visibility.Visible;
        TimeText.FontFamily = new FontFamily(options.Style == "Neon digital" ? "Consolas" : "Segoe UI");
        TimeText.FontWeight = options.Style == "Minimal digital" ? FontWeights.SemiBold : FontWeights.Bold;
        // timeSize is the preferred size that FitClockText, called at the end, may only reduce.
        timeSize = options.Style == "Minimal digital" ? 28 : 22;
        TimeText.Foreground = Brushes.White;
        TimeText.Effect = null;
        TimeOutline.Text = TimeText.Text;
        TimeOutline.FontFamily = TimeText.FontFamily;
        TimeOutline.FontWeight = TimeText.FontWeight;
        TimeOutline.Foreground = options.Style == "Neon digital" && TryFindResource("Accent") is SolidColorBrush accent
            ? accent
            : Brushes.Black;
        bool modernAnalog = options.Style == "Modern analog";
        DialRim.Visibility = modernAnalog ? Visibility.Visible : Visibility.Collapsed;
        var numerals = modernAnalog ? Visibility.Visible : Visibility.Collapsed;
        Twelve.Visibility = Six.Visibility = numerals;
        // Modern analog keeps only the quarter marks: 30° gives a non-zero remainder and is
        // hidden, while 90° is shown.
        foreach (Line mark in Ticks.Children) mark.Visibility = modernAnalog && ((RotateTransform)mark.RenderTransform).Angle % 90 != 0 ? Visibility.Collapsed : Visibility.Visible;
        var (hour, minute, second) = ClockOptions.HandAngles(now);
        HourRotation.Angle = hour; MinuteRotation.Angle = minute; SecondRotation.Angle = second;
        SecondHand.Visibility = options.ShowSeconds ? Visibility.Visible : Visibility.Collapsed;
        DateText.Text = options.FormatDate(now);
        if (DateText.Parent is FrameworkElement datePill) datePill.Visibility = options.ShowDate ? Visibility.Visible : Visibility.Collapsed;
        // This gives "1 shortcut", but "0 shortcuts" and "3 shortcuts".
        CountText.Text = $"{shortcutCount} shortcut{(shortcutCount == 1 ? "" : "s")}";
        CountText.Visibility = options.ShowShortcutCount ? Visibility.Visible : Visibility.Collapsed;
        FitClockText();
        // The long date alone, as the time follows in the clock's own format.
        ToolTip = now.ToString("D", CultureInfo.CurrentCulture) + " · " + options.FormatTime(now) + (options.Use24Hour ? "" : " " + now.ToString("tt", CultureInfo.CurrentCulture));
        AutomationProperties.SetName(this, "Clock: " + options.FormatTime(now) + (options.Use24Hour ? "" : " " + PeriodText.Text));
    }
    public bool CompactLayout { get; set; }
    public void ApplyShapeLayout()
    {
        bool pill = TryFindResource("DockShape") as string == "Pill";
        // Compact is 76 wide, pill 78 and otherwise 106. A pill's height equals its width, so
        // 76×76 when compact, and the ellipse clip becomes a circle; other shapes are 78 tall.
        Width = CompactLayout ? 76 : (pill ? 78 : 106);
        Height = pill ? Width : 78;
        SetPillShape(pill);
        FitClockText();
    }

    void FitClockText()
    {
        string shape = TryFindResource("DockShape") as string ?? "Rounded";
        // Horizontal room lost to the shape's edges: Pill 34, Rounded, Square and Soft square 16,
        // any other shape 30.
        int inset = shape == "Pill" ? 34 : shape is "Rounded" or "Square" or "Soft square" ? 16 : 30;
        // Before layout ActualWidth is 0, so the set Width is used instead. The result never drops
        // below 1.
        double available = Math.Max(1, (ActualWidth > 0 ? ActualWidth : Width) - inset);

        TimeText.FontSize = FitSize(TimeText, timeSize);
        TimeOutline.FontSize = TimeText.FontSize;
        DateText.FontSize = FitSize(DateText, 9);
        CountText.FontSize = FitSize(CountText, 8);

        double FitSize(TextBlock text, double preferred)
        {
            var formatted = new FormattedText(text.Text ?? "", CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(text.FontFamily, text.FontStyle, text.FontWeight, text.FontStretch), preferred, Brushes.White,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            // The size scales down by available width over measured width and is never raised
            // above preferred. With 22 preferred, 90 measured and 72 available, the result is
            // 22*72/90=17.6.
            return Math.Min(preferred, preferred * available / Math.Max(1, formatted.WidthIncludingTrailingWhitespace));
        }
    }
}
