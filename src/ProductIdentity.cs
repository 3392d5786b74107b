/*
 * Fixed product name, key, installer prefix, release manifest path and tagline. The executable
 * name is derived from Name, giving "DockLite.exe".
 */
namespace DockLite;

public static class ProductIdentity
{
    public const string Name = "DockLite";
    public const string Key = "DockLite";
    public const string InstallerPrefix = "DockLite";
    public const string Manifest = "/docklite-release.json";
    public const string Tagline = "A small, fast Windows dock. Big shortcut energy.";
    public const string Executable = Name + ".exe";

    public static bool HasMedia => false;
}
