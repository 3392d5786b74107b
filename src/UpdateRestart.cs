/*
 * Applies a downloaded DockLite update through a copy of the running executable, so the file being
 * replaced is not the one in use. LaunchAsync sweeps old helper copies, writes a fresh copy into a
 * GUID-named folder and starts it with a positional argument list. It then waits for that copy to
 * connect to a current-user-only named pipe, reply "READY" and receive "ACK". RunHelperAsync is
 * the copy's side: after the acknowledgement it waits for the launching process to exit, checks
 * the installer's signature and SHA-256, runs setup, deletes the installer and starts the
 * installed executable. Because the helper waits for its parent, setup runs only after the
 * launcher exits.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Linq;

namespace DockLite;

/// <summary>Copies the exact running executable outside setup's file-lock set and restarts it.</summary>
public static class UpdateRestart
{
    public const string HelperArgument = "--finish-docklite-update";

    /// <summary>
    /// Each helper folder is handled on its own, so one folder whose copy is still running or
    /// locked does not stop the rest of the sweep. Errors reaching the root are swallowed too,
    /// which makes the sweep best-effort.
    /// </summary>
    public static void CleanupHelpers()
    {
        try
        {
            string root = Path.Combine(DockUpdates.DownloadDirectory, "Restart helpers");
            // Reparse points are never followed, neither at the root nor for a folder or helper
            // file below it, so the sweep deletes only real entries inside this folder.
            if (!Directory.Exists(root) || (File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0)
                return;
            foreach (string directory in Directory.EnumerateDirectories(root))
            {
                // Only names in Guid "N" format (32 hex digits without hyphens), the format
                // LaunchAsync creates, are touched.
                if (!Guid.TryParseExact(Path.GetFileName(directory), "N", out _) ||
                    (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                {
                    continue;
                }
                try
                {
                    string helper = Path.Combine(directory, ProductIdentity.Executable);
                    if (File.Exists(helper) && (File.GetAttributes(helper) & FileAttributes.ReparsePoint) == 0)
                        File.Delete(helper);
                    // The folder is removed only once it is empty, so anything else left in it
                    // keeps the folder in place.
                    if (!Directory.EnumerateFileSystemEntries(directory).Any())
                        Directory.Delete(directory);
                }
                catch (IOException) { } // helper still running
                catch (UnauthorizedAccessException) { }
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Windows installers report 3010 when they succeed but need a reboot, so both it and 0 count
    /// as success.
    /// </summary>
    public static bool SuccessfulExit(int code) => code is 0 or 3010;

    public static string InstalledPath =>
        Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.ProgramFiles), "DockLite", ProductIdentity.Executable);

    /// <summary>
    /// On return the helper is connected and acknowledged; it then waits for this process to exit
    /// before installing anything.
    /// </summary>
    public static async Task LaunchAsync(string installer, DockRelease release)
    {
        // A running helper cannot delete its own copy, so sweep stale copies before creating this update's helper.
        CleanupHelpers();
        string source = Environment.ProcessPath
            ?? throw new IOException("DockLite executable could not be located.");
        // A new GUID per launch keeps each helper in its own folder, matching the names
        // CleanupHelpers accepts.
        string folder = Path.Combine(DockUpdates.DownloadDirectory, "Restart helpers", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string helper = Path.Combine(folder, ProductIdentity.Executable);
        // CreateNew fails instead of overwriting if a file with that name already exists.
        await using (FileStream read = File.OpenRead(source))
        await using (FileStream write = new(helper, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
            await read.CopyToAsync(write);
        // The random pipe name is passed to the helper as an argument. A limit of one instance and
        // CurrentUserOnly keep other users' processes from connecting.
        string pipeName = "DockLite-update-" + Guid.NewGuid().ToString("N");
        using NamedPipeServerStream pipe = new(pipeName, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        ProcessStartInfo psi = new(helper)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = folder
        };
        // The helper reads these by position: 0 marker, 1 pipe, 2 parent id, 3 installer, 4
        // version, 5 hash, 6 size. The installer path is made absolute because the helper's
        // working directory is its own folder.
        foreach (string arg in new[]
        {
            HelperArgument, pipeName, Environment.ProcessId.ToString(CultureInfo.InvariantCulture),
            Path.GetFullPath(installer), release.Version, release.Sha256,
            release.Size.ToString(CultureInfo.InvariantCulture)
        })
        {
            psi.ArgumentList.Add(arg);
        }
        using Process process = Process.Start(psi)
            ?? throw new IOException("The update restart helper could not start.");
        // Thirty seconds for the helper to connect. If this runs out, the connection task is the
        // one that completes, and awaiting it throws OperationCanceledException.
        using var helperStarted = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // Race the connection against the helper's exit so a helper that crashes during startup
        // fails at once instead of waiting for the timeout.
        Task connection = pipe.WaitForConnectionAsync(helperStarted.Token);
        Task completed = await Task.WhenAny(connection, process.WaitForExitAsync());
        if (completed != connection)
        {
            throw new IOException("The update restart helper stopped before connecting. DockLite remains open.");
        }
        // Awaiting the finished task surfaces a cancellation or a pipe error as an exception.
        await connection;
        using StreamReader reader = new(pipe, Encoding.UTF8, false, 1024, true);
        using StreamWriter writer = new(pipe, new UTF8Encoding(false), 1024, true) { AutoFlush = true };
        // A null line means the helper closed the pipe without replying.
        string? ready = await reader.ReadLineAsync();
        // A "CANCELED" reply becomes error 1223, the same code the helper returns when the
        // elevation prompt is declined.
        if (ready == "CANCELED")
            throw new Win32Exception(1223);
        if (ready != "READY")
        {
            // The "ERROR:" prefix is stripped, so "ERROR:Access denied" is reported as "Access
            // denied".
            throw new IOException(ready?.StartsWith("ERROR:", StringComparison.Ordinal) == true
                ? ready[6..] : "Update helper disconnected.");
        }
        await writer.WriteLineAsync("ACK");
    }

    /// <summary>
    /// Runs in the copied helper process. Reports readiness over the pipe and applies the installer only after
    /// the launching DockLite process exits, then reopens the installed DockLite.
    /// </summary>
    public static async Task<int> RunHelperAsync(string[] args)
    {
        using NamedPipeClientStream pipe = new(".", args[1], PipeDirection.InOut, PipeOptions.Asynchronous);
        // If no connection arrives within thirty seconds, the helper exits with code 2 without
        // touching the installer.
        using var handshake = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        try
        {
            await pipe.ConnectAsync(handshake.Token);
        }
        catch (OperationCanceledException)
        {
            return 2;
        }
        using StreamReader reader = new(pipe, new UTF8Encoding(false), false, 1024, true);
        using StreamWriter writer = new(pipe, new UTF8Encoding(false), 1024, true) { AutoFlush = true };
        try
        {
            // Parsed with the invariant culture to match how the launcher formatted its process
            // id.
            int parent = int.Parse(args[2], CultureInfo.InvariantCulture);
            string installer = args[3];
            string sha256 = args[5];
            await writer.WriteLineAsync("READY");
            // Anything other than "ACK", including a closed pipe, throws, and the handler below
            // reports it back as an error line.
            if (await reader.ReadLineAsync() != "ACK")
                throw new IOException("DockLite did not acknowledge update readiness.");
            try
            {
                // GetProcessById throws ArgumentException when the process has already exited, and
                // that case is treated as already done.
                using (Process wait = Process.GetProcessById(parent))
                    await wait.WaitForExitAsync();
            }
            catch (ArgumentException)
            {
                // Already exited.
            }
            // Verification happens after the parent exits, and both the signature and the hash
            // must pass; otherwise the helper returns 3 without running setup.
            if (!ShellTrust.TryVerifyAuthenticodeSignature(installer) ||
                !VerifySha256(installer, sha256))
            {
                return 3;
            }
            ProcessStartInfo psi = DockUpdates.InstallerCommand(installer);
            Process setup;
            try
            {
                setup = Process.Start(psi)!;
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                // Replacing Program Files content requires elevation; a declined UAC prompt
                // leaves the installed DockLite unchanged and closed.
                return 1223;
            }
            // The exit code is read before the process is disposed, which would make it unreadable.
            int exitCode;
            using (setup)
            {
                await setup.WaitForExitAsync();
                exitCode = setup.ExitCode;
            }
            // A failing setup code becomes the helper's own exit code, and the installer and
            // relaunch steps are skipped.
            if (!SuccessfulExit(exitCode))
                return exitCode;
            try
            {
                File.Delete(installer);
            }
            catch (IOException)
            {
                // Still in use; it is left in place.
            }
            // Relaunches the installed executable with the startup argument; the handle is
            // disposed right away without waiting for it.
            psi = new ProcessStartInfo(InstalledPath)
            {
                Arguments = StartupTask.LaunchArgument
            };
            using (Process.Start(psi)) { }
            return exitCode;
        }
        catch (Exception ex) when (pipe.IsConnected)
        {
            // Line breaks are flattened because the launcher reads a single line; the report is
            // sent only while the pipe still reports a connection, and otherwise the exception
            // leaves the method.
            string message = ex.Message.ReplaceLineEndings(" ");
            try
            {
                await writer.WriteLineAsync("ERROR:" + message);
            }
            catch (IOException)
            {
            }
            return 1;
        }

        // ToHexString produces uppercase digits, so a case-insensitive comparison lets lowercase
        // expected digests match.
        static bool VerifySha256(string path, string expected)
        {
            using FileStream stream = File.OpenRead(path);
            byte[] hash = SHA256.HashData(stream);
            return Convert.ToHexString(hash).Equals(expected, StringComparison.OrdinalIgnoreCase);
        }
    }
}
