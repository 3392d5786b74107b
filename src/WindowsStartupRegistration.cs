using Microsoft.Win32;

namespace DockLite;

public static class StartupTask
{
    /// <summary>Passed when Windows starts the dock at sign-in or an update reopens it; App treats it as a normal start.</summary>
    public const string LaunchArgument = "--startup";
}

/// <summary>
/// "Start with Windows" through the Run key, honouring Task Manager's StartupApproved switch.
/// </summary>
public sealed class WindowsStartupRegistration(string executable, string runKey, string approvedKey, RegistryKey? root)
{
    // StartupApproved entries are 12 bytes; the first is 2 when on and 3 when the user turned it off.
    const byte Approved = 2, TurnedOff = 3;

    RegistryKey Root => root ?? Registry.CurrentUser;

    /// <summary>This executable under the current user's own Run and StartupApproved keys.</summary>
    public static WindowsStartupRegistration ForCurrentUser() => new(Environment.ProcessPath ?? string.Empty,
        "Software\\Microsoft\\Windows\\CurrentVersion\\Run", "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\StartupApproved\\Run", null);

    public bool IsEnabled
    {
        get
        {
            using RegistryKey? run = Root.OpenSubKey(runKey);
            if (run?.GetValue(ProductIdentity.Key) is null) return false;
            using RegistryKey? approved = Root.OpenSubKey(approvedKey);
            return !(approved?.GetValue(ProductIdentity.Key) is byte[] { Length: > 0 } state && state[0] == TurnedOff);
        }
    }

    public void SetEnabled(bool enabled)
    {
        if (enabled)
        {
            using RegistryKey run = Root.CreateSubKey(runKey);
            run.SetValue(ProductIdentity.Key, $"\"{executable}\" {StartupTask.LaunchArgument}");
            using RegistryKey approved = Root.CreateSubKey(approvedKey);
            var state = new byte[12];
            state[0] = Approved;
            approved.SetValue(ProductIdentity.Key, state, RegistryValueKind.Binary);
            return;
        }
        using (RegistryKey? run = Root.OpenSubKey(runKey, true)) run?.DeleteValue(ProductIdentity.Key, false);
        using (RegistryKey? approved = Root.OpenSubKey(approvedKey, true)) approved?.DeleteValue(ProductIdentity.Key, false);
    }
}
