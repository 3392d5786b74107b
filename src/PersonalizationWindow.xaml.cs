/*
 * Builds a settings window where the user picks a dock color palette, edits a custom palette, and
 * chooses clock style, date format, background and display toggles, with live clock previews. The
 * constructor creates radio-button choices for each option list through Choice. Each handler
 * writes into the shared DockSettings and then calls the changeTheme or changeClock callback
 * passed in. The ready flag stays false during setup so that setting initial IsChecked values
 * reports nothing. The public UpdatePreviews redraws the preview clocks and resyncs the palette
 * selection.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace DockLite;

public partial class PersonalizationWindow : Window
{
    private readonly DockSettings settings;
    /// <summary>
    /// Each clock style name paired with its preview clock; filled in the constructor and redrawn
    /// by UpdatePreviews.
    /// </summary>
    private readonly List<(string Style, DockClock Clock)> previews = [];
    private readonly Action<string> changeTheme;
    private readonly Action changeClock;
    /// <summary>
    /// False until the constructor finishes. Checked and TextChanged handlers test it so that
    /// selections made by code during setup or resync are not reported as user changes.
    /// </summary>
    private bool ready;

    private void BuildCustomPalette()
    {
        // Creates the custom palette on first use, and Palette() is called on it before any value
        // is read.
        settings.CustomColors ??= new();
        settings.CustomColors.Palette();
        // Selected only when the saved theme name is exactly "Custom".
        var customOption = Choice("Custom", "Palettes", "My custom palette", settings.Theme == "Custom");
        customOption.Checked += (_, _) => { if (ready) changeTheme("Custom"); };
        PaletteChoices.Children.Add(customOption);
        // One shared text block serves as both help text and status line for every color row.
        var error = new TextBlock { Text = "Use #RRGGBB or click a swatch to pick a color. Valid changes preview and save immediately.", TextWrapping = TextWrapping.Wrap, Margin = new(4, 6, 4, 8) };
        error.SetResourceReference(TextBlock.ForegroundProperty, "MenuMuted");
        CustomEditor.Children.Add(error);
        // One row per public property of CustomPalette, found by reflection. Stored values are
        // shown with a '#' prefixed by the field and the swatch.
        foreach (var property in typeof(CustomPalette).GetProperties())
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(4) };
            var label = new TextBlock { Text = property.Name, Width = 110, VerticalAlignment = VerticalAlignment.Center };
            label.SetResourceReference(TextBlock.ForegroundProperty, "MenuText");
            // Tag keeps the property name so the reset handler can look up the matching default.
            // MaxLength 7 fits '#' plus six hex digits.
            var field = new TextBox { Text = "#" + property.GetValue(settings.CustomColors), Width = 100, MaxLength = 7, Margin = new(5), Padding = new(6), Tag = property.Name };
            field.SetResourceReference(Control.BackgroundProperty, "MenuSurface");
            field.SetResourceReference(Control.ForegroundProperty, "MenuText");
            System.Windows.Automation.AutomationProperties.SetName(field, "Custom color " + property.Name);
            var swatch = new Button { Width = 42, Height = 30, ToolTip = "Choose " + property.Name + " color" };
            // Builds the swatch brush from the stored value, not from the text box, so the swatch
            // shows the last accepted color.
            void RefreshSwatch() => swatch.Background = (SolidColorBrush)new BrushConverter().ConvertFromString("#" + property.GetValue(settings.CustomColors));
            RefreshSwatch();
            field.TextChanged += (_, _) =>
            {
                // When TryColor rejects the text, the property is left unchanged and only the
                // message updates, so a half-typed value never reaches the palette.
                if (!CustomPalette.TryColor(field.Text, out var value)) { error.Text = "Invalid color — enter six hexadecimal digits, such as #6DD7F5. Previous color is kept."; return; }
                property.SetValue(settings.CustomColors, value); RefreshSwatch(); error.Text = "Custom palette saved. You can switch presets without losing these colors.";
                // A valid edit also switches the dock to the custom palette and selects its
                // option. Before ready, nothing is applied.
                if (ready) { changeTheme("Custom"); customOption.IsChecked = true; }
            };
            swatch.Click += (_, _) =>
            {
                // Use native Win32 color dialog (compatible with WPF)
                using var dialog = new System.Windows.Forms.ColorDialog();
                // Opens the dialog on the currently stored color.
                dialog.Color = System.Drawing.ColorTranslator.FromHtml("#" + property.GetValue(settings.CustomColors));
                dialog.FullOpen = true;
                // The WPF window handle is wrapped in ColorOwner so that the Windows Forms dialog
                // is owned by this window.
                var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                var result = dialog.ShowDialog(new ColorOwner(hwnd));
                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    // Writing the text box rather than the property sends the picked color through
                    // the same TextChanged validation and save path as typing. For example, R=109,
                    // G=215, B=245 gives "#6DD7F5".
                    field.Text = $"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}";
                }
            };
            row.Children.Add(label); row.Children.Add(field); row.Children.Add(swatch); CustomEditor.Children.Add(row);
        }
        var reset = new Button { Content = "Reset custom colors", Margin = new(4, 10, 4, 8), Padding = new(12, 8, 12, 8), HorizontalAlignment = HorizontalAlignment.Left };
        reset.SetResourceReference(Control.ForegroundProperty, "MenuText");
        reset.SetResourceReference(Control.BackgroundProperty, "MenuSurface");
        // Writes each row's text box from a fresh CustomPalette. Each row therefore goes through
        // its TextChanged handler, which saves the value and applies the Custom theme, just as
        // typing would.
        reset.Click += (_, _) => { var defaults = new CustomPalette(); foreach (StackPanel row in CustomEditor.Children.OfType<StackPanel>()) foreach (TextBox field in row.Children.OfType<TextBox>()) field.Text = "#" + typeof(CustomPalette).GetProperty((string)field.Tag)!.GetValue(defaults); };
        CustomEditor.Children.Add(reset);
    }

    /// <summary>
    /// Minimal IWin32Window so that a raw window handle can own the Windows Forms dialog.
    /// </summary>
    private sealed record ColorOwner(nint Handle) : System.Windows.Forms.IWin32Window;

    public PersonalizationWindow(ResourceDictionary themeResources, DockSettings settings, IEnumerable<ThemePalette> palettes, Action<string> changeTheme, Action changeClock)
    {
        // Theme resources are merged into the window so that resource references such as MenuText
        // and MenuSurface resolve.
        this.settings = settings; this.changeTheme = changeTheme; this.changeClock = changeClock; InitializeComponent(); Resources.MergedDictionaries.Add(themeResources);
        // Shrinks the window only when its designed size would not leave 24 pixels spare in the
        // work area in each dimension.
        Width = Math.Min(Width, SystemParameters.WorkArea.Width - 24); Height = Math.Min(Height, SystemParameters.WorkArea.Height - 24);
        foreach (var palette in palettes)
        {
            var preview = new StackPanel();
            var colors = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 0, 0, 8) };
            // Three swatches per preset: dock top, tile top and accent colors.
            foreach (var hex in new[] { palette.DockTop, palette.TileTop, palette.Accent }) colors.Children.Add(new Ellipse { Width = 20, Height = 20, Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#" + hex)), Margin = new(0, 0, 5, 0) });
            preview.Children.Add(colors); preview.Children.Add(new TextBlock { Text = palette.Name, FontSize = 11 });
            var choice = Choice(palette.Name, "Palettes", preview, settings.Theme == palette.Name); choice.Width = 146;
            choice.Checked += (_, _) => { if (ready) this.changeTheme(palette.Name); };
            PaletteChoices.Children.Add(choice);
        }
        // The custom option is added after the presets, so it appears last in the palette group.
        BuildCustomPalette();
        foreach (var name in ClockOptions.Styles)
        {
            var clock = new DockClock();
            var panel = new StackPanel(); panel.Children.Add(new TextBlock { Text = name, FontSize = 12, Margin = new(0, 0, 0, 8) }); panel.Children.Add(clock);
            var choice = Choice(name, "ClockStyles", panel, settings.Clock.Style == name); choice.Width = 194;
            // Updates settings before notifying, so the callback sees the new style.
            choice.Checked += (_, _) => { if (ready) { settings.Clock.Style = name; this.changeClock(); } };
            ClockChoices.Children.Add(choice);
            previews.Add((name, clock));
        }
        foreach (var format in ClockOptions.DateFormats)
        {
            var choice = Choice(format, "DateFormats", format, settings.Clock.DateFormat == format);
            choice.Checked += (_, _) => { if (ready) { settings.Clock.DateFormat = format; this.changeClock(); } };
            DateChoices.Children.Add(choice);
        }
        // These initial states are set while ready is false, so ClockOption_Changed returns early
        // and writes nothing back.
        Time24.IsChecked = settings.Clock.Use24Hour; Time12.IsChecked = !settings.Clock.Use24Hour; Seconds.IsChecked = settings.Clock.ShowSeconds; Date.IsChecked = settings.Clock.ShowDate; ShortcutCount.IsChecked = settings.Clock.ShowShortcutCount; StarfieldOption.IsChecked = settings.Clock.ShowStarfield;
        foreach (var background in ClockOptions.Backgrounds)
        {
            var choice = Choice(background, "Backgrounds", background, settings.Clock.Background == background);
            choice.Checked += (_, _) => { if (ready) { settings.Clock.Background = background; this.changeClock(); } };
            BackgroundChoices.Children.Add(choice);
        }
        // ready is set only after every choice exists. The window then opens on the colors page
        // with previews drawn.
        ready = true; ShowPage(false); UpdatePreviews(DateTime.Now, settings.Items.Count);
    }

    private RadioButton Choice(string tag, string group, object content, bool selected)
    {
        // Options sharing a GroupName are mutually exclusive. Tag holds the value compared with
        // settings and also becomes the accessible name.
        var choice = new RadioButton { Tag = tag, GroupName = group, Content = content, Style = (Style)Resources["Choice"], IsChecked = selected };
        System.Windows.Automation.AutomationProperties.SetName(choice, tag);
        return choice;
    }

    public void ShowPage(bool clock)
    {
        // Tab buttons and pages are set together so that the checked tab always matches the
        // visible page.
        ClockTab.IsChecked = clock; ColorsTab.IsChecked = !clock; ClockPage.Visibility = clock ? Visibility.Visible : Visibility.Collapsed; ColorsPage.Visibility = clock ? Visibility.Collapsed : Visibility.Visible;
    }

    public void UpdatePreviews(DateTime now, int count)
    {
        // Each preview gets the current clock settings but its own style, so every style is shown
        // with identical options.
        foreach (var item in previews) item.Clock.Update(new ClockOptions { Style = item.Style, Use24Hour = settings.Clock.Use24Hour, ShowSeconds = settings.Clock.ShowSeconds, ShowDate = settings.Clock.ShowDate, ShowShortcutCount = settings.Clock.ShowShortcutCount, ShowStarfield = settings.Clock.ShowStarfield, Background = settings.Clock.Background, DateFormat = settings.Clock.DateFormat }, now, count);
        // Palette checks are synced with settings.Theme while ready is false, so the Checked
        // handlers do not call changeTheme again. The earlier value is then restored rather than
        // forced to true.
        var previously = ready; ready = false;
        foreach (RadioButton option in PaletteChoices.Children) option.IsChecked = Equals(option.Tag, settings.Theme);
        ready = previously;
    }

    private void Page_Checked(object sender, RoutedEventArgs e)
    {
        // Any sender other than ClockTab shows the colors page.
        if (ready) ShowPage(sender == ClockTab);
    }

    private void ClockOption_Changed(object sender, RoutedEventArgs e)
    {
        if (!ready) return;
        // Every toggle change saves all five values at once. Use24Hour is read from Time24 alone,
        // so the 12-hour button needs no read of its own.
        settings.Clock.Use24Hour = Time24.IsChecked == true; settings.Clock.ShowSeconds = Seconds.IsChecked == true; settings.Clock.ShowDate = Date.IsChecked == true; settings.Clock.ShowShortcutCount = ShortcutCount.IsChecked == true; settings.Clock.ShowStarfield = StarfieldOption.IsChecked == true; changeClock();
    }

    private void Header_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Dragging starts only when the press lands on a text block or grid, so buttons in the
        // header keep their clicks.
        if (e.OriginalSource is TextBlock or Grid && e.LeftButton == MouseButtonState.Pressed) DragMove();
    }

    /// <summary>
    /// Escape closes the window and marks the key as handled.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Escape) { Close(); e.Handled = true; } }
    private void Done_Click(object sender, RoutedEventArgs e) => Close();
}
