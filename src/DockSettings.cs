using System.IO;
using System.Text.Json;

namespace DockLite;

/// <summary>Everything the dock and its windows remember, kept as JSON.</summary>
public sealed class DockSettings
{
    public double DockScale { get; set; } = 1;
    public bool VerticalLayout { get; set; }
    /// <summary>0 means the orientation's default size.</summary>
    public double DockWidth { get; set; }
    public double DockHeight { get; set; }
    public double MediaPreviewScale { get; set; } = 1;
    public double BackgroundSpeed { get; set; } = 1;
    public double BackgroundContrast { get; set; } = 1;
    public bool ChromeTrim { get; set; }
    public string Material { get; set; } = "Glass";
    public string Shape { get; set; } = "Rounded";
    /// <summary>"Off" or one of ClockOptions.Backgrounds.</summary>
    public string DockBackground { get; set; } = "Off";
    public bool AutoHide { get; set; }
    public string AutoHideStyle { get; set; } = "Drawer";
    /// <summary>Seconds the pointer must stay away before the dock hides.</summary>
    public double AutoHideDelay { get; set; } = 0.85;
    public CustomPalette? CustomColors { get; set; }
    /// <summary>A built-in palette name, or "Custom" for CustomColors.</summary>
    public string Theme { get; set; } = ThemePalette.BuiltIn[0].Name;
    public ClockOptions Clock { get; set; } = new();
    /// <summary>Full paths of the dock's shortcuts, in order.</summary>
    public List<string> Items { get; set; } = [];

    /// <summary>A missing, unreadable or malformed file gives the defaults.</summary>
    public static DockSettings Load(string path)
    {
        DockSettings settings = new();
        try { if (File.Exists(path)) settings = JsonSerializer.Deserialize<DockSettings>(File.ReadAllText(path)) ?? new(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        // JSON may hold null for either, which the dock and its windows would not survive.
        settings.Clock ??= new();
        settings.Items ??= [];
        settings.Clock.Normalize();
        return settings;
    }

    /// <summary>Writes a temporary file and moves it over, so an interrupted save keeps the old file.</summary>
    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        string temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, path, true);
    }
}
