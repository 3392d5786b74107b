/*
 * Lets the user choose whether the dock auto-hides, which hiding style it uses and how long it
 * waits, writing each choice into the shared DockSettings and then calling the changed callback.
 * The constructor builds one radio button per style and per delay, then calls Refresh to check the
 * ones that match the current settings. Refresh raises the refreshing flag so the Checked events
 * its own updates cause are not saved back as user choices.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DockLite;

/// <summary>How the dock hides itself: whether auto-hide is on, which hiding
/// style it uses (Drawer, Dim, or Fade out), and how long it waits first.</summary>
public partial class AutoHideWindow : Window
{
    private readonly DockSettings settings;
    private readonly Action changed;
    /// <summary>
    /// True only while Refresh is setting IsChecked; every handler returns early while it is set.
    /// </summary>
    private bool refreshing;

    public AutoHideWindow(ResourceDictionary resources, DockSettings settings, Action changed)
    {
        this.settings = settings;
        this.changed = changed;
        InitializeComponent();
        Resources.MergedDictionaries.Add(resources);
        Width = Math.Min(Width, SystemParameters.WorkArea.Width - 24);
        Height = Math.Min(Height, SystemParameters.WorkArea.Height - 24);
        foreach (var style in MainWindow.HideStyles)
        {
            // Any style other than Dim or Fade out is described as Drawer.
            var name = style switch
            {
                "Dim" => "Dim · keep a faint ghost of the dock",
                "Fade out" => "Fade out · hide the dock, keep a reveal tab",
                _ => "Drawer · slide closed, hover the tab to open"
            };
            var choice = new RadioButton
            {
                Content = new TextBlock { Text = name, TextWrapping = TextWrapping.Wrap },
                Tag = style,
                GroupName = "HideStyle",
                Style = (Style)Resources["Choice"]
            };
            System.Windows.Automation.AutomationProperties.SetName(choice, name);
            choice.Checked += (_, _) =>
            {
                if (refreshing) return;
                settings.AutoHideStyle = style;
                // Picking a style also turns auto-hide on; Refresh then checks EnabledOption
                // without Enabled_Changed saving again.
                settings.AutoHide = true;
                Refresh();
                changed();
            };
            StyleChoices.Children.Add(choice);
        }
        foreach (var seconds in new[] { 0.5, 0.85, 2.0, 5.0 })
        {
            // The 0.## format drops trailing zeros, so 2.0 shows as "2 sec" and 0.85 as "0.85
            // sec".
            var choice = new RadioButton
            {
                Content = $"{seconds:0.##} sec",
                Tag = seconds,
                GroupName = "HideDelay",
                Style = (Style)Resources["Choice"]
            };
            choice.Checked += (_, _) =>
            {
                if (refreshing) return;
                settings.AutoHideDelay = seconds;
                changed();
            };
            DelayChoices.Children.Add(choice);
        }
        Refresh();
    }

    /// <summary>Checks whichever choices match the current settings.</summary>
    public void Refresh()
    {
        refreshing = true;
        try
        {
            EnabledOption.IsChecked = settings.AutoHide;
            foreach (RadioButton choice in StyleChoices.Children)
                choice.IsChecked = Equals(choice.Tag, settings.AutoHideStyle);
            // Equals compares the boxed Tag with the setting by type and value, so a delay other
            // than the four listed leaves no delay choice checked.
            foreach (RadioButton choice in DelayChoices.Children)
                choice.IsChecked = Equals(choice.Tag, settings.AutoHideDelay);
        }
        finally
        {
            // Cleared in finally so an exception during the update cannot leave every handler
            // switched off.
            refreshing = false;
        }
    }

    private void Enabled_Changed(object sender, RoutedEventArgs e)
    {
        if (refreshing) return;
        settings.AutoHide = EnabledOption.IsChecked == true;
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
