/*
 * Shows a dock of shortcut tiles and a clock, reading its settings from a per-user JSON file or a
 * named profile and writing every change back unless it is a preview. Edits made in the child
 * windows return through callbacks that reapply the theme and layout and then save; adding or
 * removing shortcuts rebuilds the tiles and saves. ApplyLayout works out a home position on the
 * work area. Auto-hide moves the dock away from that position with short animations and brings it
 * back, driven by a timer that mouse and menu events stop and restart. Child windows are tracked
 * by type, and the update menu mirrors an optional UpdateController.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace DockLite;

/// <summary>The dock: shortcut tiles and a clock on a themed shape, with its menu and windows.</summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// ApplyTheme gives "Matte" and "Metal" their own brushes; any other value, "Glass" included,
    /// falls through to the translucent gradient.
    /// </summary>
    public static IReadOnlyList<string> Materials { get; } = ["Glass", "Matte", "Metal"];
    /// <summary>
    /// Only "Pill", "Square" and "Soft square" get their own corner radius in ApplyLayout; every
    /// other name gets 22, and the name itself also goes to DockBorder.Design and the DockShape
    /// resource.
    /// </summary>
    public static IReadOnlyList<string> Shapes { get; } =
    [
        "Rounded", "Pill", "Square", "Soft square", "Chamfer", "Hex capsule", "Crystal cut", "Arrow right", "Arrow left",
        "Shield", "Crown", "Lightning", "Ticket", "Robot", "Circuit", "Batwing", "Sawtooth", "Space pod", "Ribbon",
        "Diamond bevel", "Leaf", "Reverse leaf", "Dome", "Bowl", "Pebble", "Droplet"
    ];
    /// <summary>
    /// Conceal matches "Dim" and "Fade out"; any other value, "Drawer" included, slides the dock
    /// off its edge.
    /// </summary>
    public static IReadOnlyList<string> HideStyles { get; } = ["Drawer", "Dim", "Fade out"];

    /// <summary>What stays on screen of a drawer-hidden dock, in pixels.</summary>
    const double TabSize = 8;

    readonly WindowsStartupRegistration startup;
    readonly UpdateController? updates;
    readonly bool saveSettings;
    readonly string settingsPath;
    readonly DockSettings settings;
    /// <summary>
    /// Open windows keyed by their type, so there is at most one of each kind; an entry is removed
    /// when its window closes.
    /// </summary>
    readonly Dictionary<Type, Window> windows = [];
    readonly DispatcherTimer clockTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Its interval is set from AutoHideDelay each time ScheduleHide starts it, so a changed delay
    /// takes effect on the next countdown.
    /// </summary>
    readonly DispatcherTimer hideTimer = new();
    /// <summary>
    /// Belongs to the current set of tiles; BuildTiles replaces it so that icon loads for discarded
    /// tiles stop.
    /// </summary>
    CancellationTokenSource images = new();
    /// <summary>
    /// The shown position computed by ApplyLayout; Reveal slides back to it, and the drawer style
    /// hides by offsetting from it.
    /// </summary>
    double homeLeft, homeTop;
    /// <summary>
    /// concealed is true from Conceal until Reveal; menuOpen holds off hiding while the context
    /// menu is up; saveFailed limits the save warning to one per window.
    /// </summary>
    bool concealed, menuOpen, saveFailed;

    /// <summary>
    /// Uses the current user's startup registration and a live update controller, saves changes,
    /// and reads the default settings file.
    /// </summary>
    public MainWindow()
        : this(WindowsStartupRegistration.ForCurrentUser(), new UpdateController(), true, null)
    {
    }

    /// <summary>A profile reads Profiles/NAME.json; without saveSettings (a preview) nothing is written.</summary>
    public MainWindow(WindowsStartupRegistration startup, UpdateController? updates, bool saveSettings, string? profile)
    {
        this.startup = startup;
        this.updates = updates;
        this.saveSettings = saveSettings;
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DockLite");
        // For example, the profile "Work" reads DockLite\Profiles\Work.json under the user's
        // application data folder.
        settingsPath = profile is null ? Path.Combine(folder, "settings.json") : Path.Combine(folder, "Profiles", profile + ".json");
        settings = DockSettings.Load(settingsPath);
        InitializeComponent();
        // Without a controller, as in a preview, every update entry is hidden; otherwise the menu
        // follows each Changed event.
        if (updates is null)
            foreach (Control item in new Control[] { UpdateStatus, CheckUpdates, DownloadUpdate, InstallUpdate, CancelUpdate, UpdateSeparator })
                item.Visibility = Visibility.Collapsed;
        else
            updates.Changed += RefreshUpdates;
        // Filled once here so the menu is correct before the controller reports anything.
        RefreshUpdates();
        ApplyTheme();
        ApplyLayout();
        BuildTiles();
        UpdateClock();
        clockTimer.Tick += (_, _) => UpdateClock();
        clockTimer.Start();
        // The tick checks the pointer and the menu again, because either may have changed since
        // the countdown started.
        hideTimer.Tick += (_, _) =>
        {
            hideTimer.Stop();
            if (!IsMouseOver && !menuOpen) Conceal();
        };
        Loaded += (_, _) => ScheduleHide();
        // The dock disposes the controller it was given, including the one the default constructor
        // creates.
        Closed += (_, _) =>
        {
            clockTimer.Stop();
            hideTimer.Stop();
            images.Cancel();
            updates?.Dispose();
        };
    }

    void Save()
    {
        // A preview window never writes, so trying settings there leaves the file untouched.
        if (!saveSettings) return;
        try { settings.Save(settingsPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Reported once, so a slider drag does not stack up message boxes.
            if (saveFailed) return;
            saveFailed = true;
            MessageBox.Show("DockLite could not save its settings.\n\n" + ex.Message, "DockLite", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>After any window's edit: theme, layout and hiding follow the settings at once.</summary>
    void Changed()
    {
        ApplyTheme();
        ApplyLayout();
        Save();
    }

    /// <summary>
    /// "Custom" creates an empty CustomPalette if none is stored and keeps it in the settings, so
    /// the next save writes it out; an unknown name falls back to the first built-in palette.
    /// </summary>
    ThemePalette Palette() => settings.Theme == "Custom"
        ? (settings.CustomColors ??= new()).Palette()
        : ThemePalette.BuiltIn.FirstOrDefault(p => p.Name == settings.Theme) ?? ThemePalette.BuiltIn[0];

    /// <summary>
    /// Takes hex digits without a leading '#'; the alpha argument replaces any alpha in the string,
    /// so "FF8800" with 0xA0 gives A0 FF 88 00.
    /// </summary>
    static Color ColorOf(string hex, byte alpha = 255)
    {
        var color = (Color)ColorConverter.ConvertFromString("#" + hex);
        color.A = alpha;
        return color;
    }

    static Brush Solid(string hex, byte alpha = 255) => new SolidColorBrush(ColorOf(hex, alpha));

    /// <summary>Fills the shared resources that the dock, the clock and every opened window look up.</summary>
    void ApplyTheme()
    {
        ThemePalette palette = Palette();
        Resources["MenuText"] = Solid(palette.Text);
        Resources["MenuMuted"] = Solid(palette.Text, 0xA0);
        Resources["MenuSurface"] = Solid(palette.DockMiddle);
        Resources["Accent"] = Solid(palette.Accent);
        Resources["Glow"] = Solid(palette.Glow);
        // An angle of 90 runs the gradient from top to bottom.
        Resources["TileFill"] = new LinearGradientBrush(ColorOf(palette.TileTop), ColorOf(palette.TileBottom), 90);
        Resources["DockShape"] = settings.Shape;
        Resources["BackgroundContrast"] = settings.BackgroundContrast;
        Resources["BackgroundSpeed"] = settings.BackgroundSpeed;
        Resources["ChromeTrim"] = settings.ChromeTrim;
        // Always fully opaque for the dock.
        Resources["ClockBackgroundOpacity"] = 1.0;
        Color top = ColorOf(palette.DockTop), middle = ColorOf(palette.DockMiddle), bottom = ColorOf(palette.DockBottom);
        // In Metal, the stop at 0.42 sits halfway between the top colour and white on each
        // channel: a top red of 64 becomes (64 + 255) / 2 = 159. Glass uses the three dock colours
        // at alpha 0xCC.
        DockBorder.Background = settings.Material switch
        {
            "Matte" => new SolidColorBrush(middle),
            "Metal" => new LinearGradientBrush(new GradientStopCollection
            {
                new(top, 0), new(Color.FromRgb((byte)((top.R + 255) / 2), (byte)((top.G + 255) / 2), (byte)((top.B + 255) / 2)), .42),
                new(middle, .5), new(bottom, 1)
            }, 90),
            _ => new LinearGradientBrush(new GradientStopCollection
            {
                new(ColorOf(palette.DockTop, 0xCC), 0), new(ColorOf(palette.DockMiddle, 0xCC), .5), new(ColorOf(palette.DockBottom, 0xCC), 1)
            }, 90)
        };
        DockBorder.BorderBrush = Solid(palette.Glow);
    }

    /// <summary>Shape, direction and size, then the place at the bottom centre or left middle of the work area.</summary>
    void ApplyLayout()
    {
        bool vertical = settings.VerticalLayout;
        // A width or height of 0 or less picks the default for the orientation: 150 by 800 when
        // vertical, 1100 by 108 when horizontal.
        double width = settings.DockWidth > 0 ? settings.DockWidth : vertical ? 150 : 1100;
        double height = settings.DockHeight > 0 ? settings.DockHeight : vertical ? 800 : 108;
        // The content is laid out at the unscaled size and scaled as a whole.
        Root.LayoutTransform = new ScaleTransform(settings.DockScale, settings.DockScale);
        // At scale 1.5 the default horizontal dock becomes 1650 by 162 pixels on screen.
        Width = width * settings.DockScale;
        Height = height * settings.DockScale;
        DockBorder.Design = settings.Shape;
        // Pill uses half the shorter unscaled side as its radius, for example 108 / 2 = 54 on the
        // default horizontal dock.
        DockBorder.CornerRadius = new CornerRadius(settings.Shape switch
        {
            "Pill" => Math.Min(width, height) / 2,
            "Square" => 0,
            "Soft square" => 10,
            _ => 22
        });
        DockBorder.EffectName = settings.DockBackground;
        Bar.Orientation = Tiles.Orientation = vertical ? Orientation.Vertical : Orientation.Horizontal;
        Clock.CompactLayout = vertical;
        Clock.ApplyShapeLayout();
        // The reveal tab is a thin strip on the edge the dock sits against: 120 by 6 centred at
        // the bottom, or 6 by 120 centred on the left.
        RevealTab.HorizontalAlignment = vertical ? HorizontalAlignment.Left : HorizontalAlignment.Center;
        RevealTab.VerticalAlignment = vertical ? VerticalAlignment.Center : VerticalAlignment.Bottom;
        RevealTab.Width = vertical ? 6 : 120;
        RevealTab.Height = vertical ? 120 : 6;
        Rect area = SystemParameters.WorkArea;
        // On a work area 1920 wide that starts at 0, a 1100-wide dock gets left (1920 - 1100) / 2
        // = 410; a horizontal dock's top is the work area's bottom minus its height.
        homeLeft = vertical ? area.Left : area.Left + (area.Width - Width) / 2;
        homeTop = vertical ? area.Top + (area.Height - Height) / 2 : area.Bottom - Height;
        // A running slide would hold the old place over a plain assignment.
        BeginAnimation(LeftProperty, null);
        BeginAnimation(TopProperty, null);
        Left = homeLeft;
        Top = homeTop;
        // A layout change always shows the dock, even if it was hidden, and then restarts the hide
        // countdown.
        Reveal();
        ScheduleHide();
    }

    void UpdateClock()
    {
        DateTime now = DateTime.Now;
        // The item count is passed along with the time; the personalization window's previews get
        // the same values whenever that window is open.
        Clock.Update(settings.Clock, now, settings.Items.Count);
        if (windows.TryGetValue(typeof(PersonalizationWindow), out var personalize))
            ((PersonalizationWindow)personalize).UpdatePreviews(now, settings.Items.Count);
    }

    // ---- Shortcuts ----

    void BuildTiles()
    {
        // Cancels icon loads still running for the old tiles before the token source is disposed
        // and replaced.
        images.Cancel();
        images.Dispose();
        images = new();
        Tiles.Children.Clear();
        foreach (string path in settings.Items)
        {
            var icon = new Image { Width = 40, Height = 40 };
            var content = new StackPanel();
            content.Children.Add(icon);
            content.Children.Add(new TextBlock { Text = ShortcutName(path), FontSize = 10, TextTrimming = TextTrimming.CharacterEllipsis, TextAlignment = TextAlignment.Center });
            var tile = new Button { Content = content, ToolTip = path, Style = (Style)Resources["Tile"] };
            tile.Click += (_, _) => OpenShortcut(path);
            var remove = new MenuItem { Header = "Remove from dock" };
            // Removing an item rebuilds every tile, updates the clock and saves, through
            // ItemsChanged.
            remove.Click += (_, _) => { settings.Items.Remove(path); ItemsChanged(); };
            tile.ContextMenu = new ContextMenu { Items = { remove } };
            Tiles.Children.Add(tile);
            // Not awaited; each icon fills in when its load finishes, and a cancelled load leaves
            // its image empty.
            _ = LoadIconAsync(icon, path, images.Token);
        }
    }

    /// <summary>A file's name without its extension, a folder's name, or a drive's full path.</summary>
    static string ShortcutName(string path)
    {
        // "D:\Games\" is a folder and gives "Games"; "C:\Tools\app.exe" gives "app"; "C:\" trims
        // to "C:", whose file name is empty, so the full path is returned.
        string trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        string name = Directory.Exists(path) ? Path.GetFileName(trimmed) : Path.GetFileNameWithoutExtension(trimmed);
        return name.Length > 0 ? name : path;
    }

    static async Task LoadIconAsync(Image icon, string path, CancellationToken token)
    {
        // Only cancellation is caught here.
        try { icon.Source = await ExplorerImages.LoadAsync(path, token); }
        catch (OperationCanceledException) { }
    }

    static void OpenShortcut(string path)
    {
        // Shell execution lets documents, folders and programs all open with whatever Windows
        // associates with them; any failure is shown as a warning.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show("Could not open " + path + "\n\n" + ex.Message, "DockLite", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    void ItemsChanged()
    {
        BuildTiles();
        UpdateClock();
        Save();
    }

    void Dock_DragOver(object sender, DragEventArgs e)
    {
        // Only file drops are accepted, as copies; anything else shows the no-drop cursor.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    void Dock_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
        foreach (string path in paths)
            if (!settings.Items.Contains(path, StringComparer.OrdinalIgnoreCase)) settings.Items.Add(path);
        ItemsChanged();
    }

    // ---- Auto-hide ----

    void ScheduleHide()
    {
        // Stopping first means every call restarts the full countdown. Nothing starts if auto-hide
        // is off, the dock is already hidden, the pointer is over it, or the menu is open.
        hideTimer.Stop();
        if (!settings.AutoHide || concealed || IsMouseOver || menuOpen) return;
        hideTimer.Interval = TimeSpan.FromSeconds(settings.AutoHideDelay);
        hideTimer.Start();
    }

    /// <summary>
    /// Dim fades the whole window to 15%. Fade out fades only the border and shows the reveal tab
    /// so there is something left to hover. The drawer slides away until TabSize pixels remain:
    /// with a height of 108, a horizontal dock moves 100 pixels below home.
    /// </summary>
    void Conceal()
    {
        concealed = true;
        Clock.SetMotionPaused(true);
        switch (settings.AutoHideStyle)
        {
            case "Dim": Slide(this, OpacityProperty, .15); break;
            case "Fade out": Slide(DockBorder, OpacityProperty, 0); RevealTab.Visibility = Visibility.Visible; break;
            default:
                if (settings.VerticalLayout) Slide(this, LeftProperty, homeLeft - Width + TabSize);
                else Slide(this, TopProperty, homeTop + Height - TabSize);
                break;
        }
    }

    void Reveal()
    {
        concealed = false;
        Clock.SetMotionPaused(false);
        RevealTab.Visibility = Visibility.Collapsed;
        // All four properties are restored whatever style hid the dock, so changing the style
        // while hidden still brings it fully back.
        Slide(this, OpacityProperty, 1);
        Slide(DockBorder, OpacityProperty, 1);
        Slide(this, LeftProperty, homeLeft);
        Slide(this, TopProperty, homeTop);
    }

    static void Slide(UIElement target, DependencyProperty property, double to)
        => target.BeginAnimation(property, new DoubleAnimation(to, TimeSpan.FromMilliseconds(200)));

    void Dock_MouseEnter(object sender, MouseEventArgs e)
    {
        hideTimer.Stop();
        if (concealed) Reveal();
    }

    void Dock_MouseLeave(object sender, MouseEventArgs e) => ScheduleHide();

    void Menu_Opening(object sender, ContextMenuEventArgs e)
    {
        menuOpen = true;
        hideTimer.Stop();
    }

    void Menu_Closing(object sender, ContextMenuEventArgs e)
    {
        menuOpen = false;
        ScheduleHide();
    }

    // ---- Windows ----

    /// <summary>Each window is owned by the dock and open at most once; asked again, it comes to the front.</summary>
    T Open<T>(Func<T> create) where T : Window
    {
        if (windows.TryGetValue(typeof(T), out var open))
        {
            open.Activate();
            return (T)open;
        }
        T window = create();
        window.Owner = this;
        window.Closed += (_, _) => windows.Remove(typeof(T));
        windows[typeof(T)] = window;
        window.Show();
        return window;
    }

    /// <summary>The Appearance and Auto-hide windows set no background of their own.</summary>
    static T OnSurface<T>(T window) where T : Window
    {
        // A resource reference rather than a copied brush, so a theme change recolours these
        // windows while they are open.
        window.SetResourceReference(BackgroundProperty, "MenuSurface");
        return window;
    }

    /// <summary>
    /// ShowPage runs on new and already open windows alike, so each menu item switches to its page.
    /// </summary>
    void OpenPersonalize(bool clock) => Open(() => new PersonalizationWindow(Resources, settings, ThemePalette.BuiltIn,
        theme => { settings.Theme = theme; ApplyTheme(); Save(); },
        () => { UpdateClock(); Save(); })).ShowPage(clock);

    void Colors_Click(object sender, RoutedEventArgs e) => OpenPersonalize(false);
    void ClockPage_Click(object sender, RoutedEventArgs e) => OpenPersonalize(true);
    void Clock_Click(object sender, MouseButtonEventArgs e) => OpenPersonalize(true);
    void Appearance_Click(object sender, RoutedEventArgs e) => Open(() => OnSurface(new AppearanceWindow(Resources, settings, Changed)));
    void AutoHide_Click(object sender, RoutedEventArgs e) => Open(() => OnSurface(new AutoHideWindow(Resources, settings, Changed)));
    void Explorer_Click(object sender, RoutedEventArgs e) => Open(() => new FileExplorerWindow(Resources));
    void Exit_Click(object sender, RoutedEventArgs e) => Close();

    // ---- Updates and startup ----

    void RefreshUpdates()
    {
        if (updates is null) return;
        // While busy with progress 42.6, the header shows the status followed by " (43%)", because
        // the format rounds.
        UpdateStatus.Header = updates.Status + (updates.Busy && updates.Progress > 0 ? $" ({updates.Progress:0}%)" : "");
        CheckUpdates.IsEnabled = !updates.Busy;
        DownloadUpdate.IsEnabled = updates.UpdateAvailable && !updates.Busy;
        InstallUpdate.IsEnabled = updates.InstallerPath is not null && !updates.Busy;
        CancelUpdate.Visibility = updates.Busy ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Not awaited; results arrive through the controller's Changed event, which refreshes the
    /// menu.
    /// </summary>
    void CheckUpdates_Click(object sender, RoutedEventArgs e) => _ = updates?.CheckAsync();
    void DownloadUpdate_Click(object sender, RoutedEventArgs e) => _ = updates?.DownloadAsync();
    void CancelUpdate_Click(object sender, RoutedEventArgs e) => updates?.Cancel();

    /// <summary>The restart helper waits for this process to exit before it runs setup.</summary>
    async void InstallUpdate_Click(object sender, RoutedEventArgs e)
    {
        // The app shuts down only when InstallAsync reports true.
        if (updates is not null && await updates.InstallAsync()) Application.Current.Shutdown();
    }

    void Menu_Opened(object sender, RoutedEventArgs e)
    {
        // Read every time the menu opens; if it cannot be read, the entry shows as unchecked.
        try { StartWithWindows.IsChecked = startup.IsEnabled; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { StartWithWindows.IsChecked = false; }
    }

    void StartWithWindows_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // SetEnabled gets the checked state the click left behind; the box is then reread from
            // the registration, and on failure it is flipped back.
            startup.SetEnabled(StartWithWindows.IsChecked);
            StartWithWindows.IsChecked = startup.IsEnabled;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            StartWithWindows.IsChecked = !StartWithWindows.IsChecked;
            MessageBox.Show("DockLite could not change Start with Windows.\n\n" + ex.Message, "DockLite", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
