/*
 * Builds an appearance editor on top of the XAML layout. The constructor loads current
 * DockSettings values into the controls, adds dimension sliders and a chrome checkbox in code just
 * above the overall size slider, and generates radio groups for material, shape and dock
 * background. Every edit writes straight into the shared settings object and then calls the
 * changed callback, so the caller sees each change live. The ready flag stays false while controls
 * are being filled or reset, and handlers return early in that state so values set by code are not
 * saved back.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Input;

namespace DockLite;

/// <summary>Visual appearance controls: material, shape, thickness, and background.</summary>
public partial class AppearanceWindow : Window
{
    private readonly DockSettings settings;
    private readonly Action changed;
    /// <summary>
    /// False until the constructor has filled every control, and briefly false again inside
    /// Direction_Changed.
    /// </summary>
    private bool ready;
    private Slider? widthSlider, heightSlider;

    public AppearanceWindow(ResourceDictionary resources, DockSettings settings, Action changed)
    {
        this.settings = settings;
        this.changed = changed;
        InitializeComponent();
        Resources.MergedDictionaries.Add(resources);
        // Shrinks the designed size so the window fits the work area with 24 pixels to spare in
        // each direction.
        Width = Math.Min(Width, SystemParameters.WorkArea.Width - 24);
        Height = Math.Min(Height, SystemParameters.WorkArea.Height - 24);
        SizeSlider.Value = settings.DockScale * 100;
        var dimensions = new StackPanel { Margin = new Thickness(0, 12, 0, 12) };
        ((StackPanel)SizeSlider.Parent).Children.Insert(((StackPanel)SizeSlider.Parent).Children.IndexOf(SizeSlider), dimensions);
        // A stored width of 0 or less means no saved size, so the slider starts at the layout
        // default: 150 for vertical, 1100 for horizontal.
        widthSlider = DimensionSlider("Dock width", settings.VerticalLayout ? 138 : 650, SystemParameters.WorkArea.Width,
            settings.DockWidth > 0 ? settings.DockWidth : settings.VerticalLayout ? 150 : 1100, v => settings.DockWidth = v);
        heightSlider = DimensionSlider("Dock height", settings.VerticalLayout ? 500 : 108, SystemParameters.WorkArea.Height,
            settings.DockHeight > 0 ? settings.DockHeight : settings.VerticalLayout ? 800 : 108, v => settings.DockHeight = v);
        // Shown only when media is supported; the value is stored as a fraction, so 120 on the
        // slider saves 1.2.
        if (ProductIdentity.HasMedia)
            DimensionSlider("Mini-screen size (%)", 75, 150, settings.MediaPreviewScale * 100, v => settings.MediaPreviewScale = v / 100);
        DimensionSlider("Background speed (%)", 10, 400, settings.BackgroundSpeed * 100, v => settings.BackgroundSpeed = v / 100);
        var chrome = new CheckBox { Content = "Chrome trim", IsChecked = settings.ChromeTrim, Foreground = (System.Windows.Media.Brush)Resources["MenuText"] };
        chrome.Click += (_, _) => { settings.ChromeTrim = chrome.IsChecked == true; changed(); };
        dimensions.Children.Add(chrome);
        ContrastSlider.Value = Math.Clamp(settings.BackgroundContrast * 100, 0, 200);
        ContrastLabel.Text = $"Background contrast · {ContrastSlider.Value:0}%";
        HorizontalLayout.IsChecked = !settings.VerticalLayout; VerticalLayout.IsChecked = settings.VerticalLayout;
        SizeLabel.Text = $"Overall dock size · {SizeSlider.Value:0}%";
        foreach (var material in MainWindow.Materials)
        {
            var option = Choice(material, "Materials", settings.Material == material);
            option.Checked += (_, _) => { if (ready) { settings.Material = material; changed(); } };
            MaterialChoices.Children.Add(option);
        }
        foreach (var shape in MainWindow.Shapes)
        {
            var option = Choice(shape, "Shapes", settings.Shape == shape);
            option.Checked += (_, _) => { if (ready) { settings.Shape = shape; changed(); } };
            ShapeChoices.Children.Add(option);
        }
        // "Off" is listed first, ahead of the shared clock background names.
        foreach (var background in new[] { "Off" }.Concat(ClockOptions.Backgrounds))
        {
            var option = Choice(background, "DockBackgrounds", settings.DockBackground == background);
            option.Checked += (_, _) => { if (ready) { settings.DockBackground = background; changed(); } };
            BackgroundChoices.Children.Add(option);
        }
        ready = true;

        // Local helper that appends a labelled slider to the dimensions panel and saves through
        // the given callback. If min exceeds max, as when the work area is narrower than 650 in
        // horizontal layout, min is lowered to max so the range stays valid. The initial value is
        // clamped into range, so 1100 on a 1000-wide work area starts at 1000.
        Slider DimensionSlider(string title, double min, double max, double initial, Action<double> save)
        {
            min = Math.Min(min, max);
            var label = new TextBlock { Text = title, Foreground = (System.Windows.Media.Brush)Resources["MenuText"] };
            dimensions.Children.Add(label);
            // Snapping to ticks moves the value in steps of 10.
            var slider = new Slider { Minimum = min, Maximum = max, Value = Math.Clamp(initial, min, max), TickFrequency = 10, IsSnapToTickEnabled = true, ToolTip = title };
            AutomationProperties.SetName(slider, title);
            slider.ValueChanged += (_, _) =>
            {
                if (!ready) return;
                save(slider.Value);
                // The label shows only the title until the first change, then the title with the
                // rounded value.
                label.Text = $"{title} · {slider.Value:0}";
                changed();
            };
            dimensions.Children.Add(slider);
            return slider;
        }
    }

    private RadioButton Choice(string value, string group, bool selected) => new()
    {
        Content = value,
        Tag = value,
        GroupName = group,
        IsChecked = selected,
        Style = (Style)Resources["Choice"]
    };

    private void Size_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!ready) return;
        // The slider shows a percentage and DockScale is a factor, so 125 saves 1.25.
        settings.DockScale = SizeSlider.Value / 100;
        SizeLabel.Text = $"Overall dock size · {SizeSlider.Value:0}%";
        changed();
    }
    /// <summary>
    /// Only moves the slider; saving is left to the value-change path.
    /// </summary>
    private void Reset_Click(object sender, RoutedEventArgs e) => SizeSlider.Value = 100;
    private void BackgroundContrast_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!ready) return;
        settings.BackgroundContrast = ContrastSlider.Value / 100;
        ContrastLabel.Text = $"Background contrast · {ContrastSlider.Value:0}%";
        changed();
    }
    private void ResetContrast_Click(object sender, RoutedEventArgs e) => ContrastSlider.Value = 100;

    private void Direction_Changed(object sender, RoutedEventArgs e)
    {
        if (!ready) return;
        settings.VerticalLayout = VerticalLayout.IsChecked == true;
        // Zero means use the layout default, matching the constructor's fallback.
        settings.DockWidth = settings.DockHeight = 0;
        // Suspends the slider handlers so moving the sliders to their defaults below does not
        // write those numbers over the zeros just stored.
        ready = false;
        // Minimum is capped at Maximum as in DimensionSlider; switching to vertical gives a width
        // range from 138 up to the work-area width, with value 150.
        if (widthSlider is not null) { widthSlider.Minimum = Math.Min(widthSlider.Maximum, settings.VerticalLayout ? 138 : 650); widthSlider.Value = settings.VerticalLayout ? 150 : 1100; }
        if (heightSlider is not null) { heightSlider.Minimum = Math.Min(heightSlider.Maximum, settings.VerticalLayout ? 500 : 108); heightSlider.Value = settings.VerticalLayout ? 800 : 108; }
        ready = true;
        changed();
    }
    private void Done_Click(object sender, RoutedEventArgs e) => Close();
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { e.Handled = true; Close(); }
    }
    private void Header_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }
}
