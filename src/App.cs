/*
 * Starts the app either as an update-restart helper or as the normal dock window. When the first
 * argument is the helper marker, it runs the helper and exits with the code it returns. Otherwise
 * it clears leftover helpers and shows the main window. Any startup failure is logged, reported in
 * a dialog, and ends with exit code 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace DockLite;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (e.Args.FirstOrDefault() == UpdateRestart.HelperArgument)
        {
            // The helper opens no window, so the app ends only through the explicit Shutdown calls
            // below.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try
            {
                Shutdown(await UpdateRestart.RunHelperAsync(e.Args));
            }
            catch (Exception ex)
            {
                MessageBox.Show("DockLite could not complete the automatic restart. You can reopen it from the desktop shortcut.\n\n" + ex.GetBaseException().Message, "DockLite update", MessageBoxButton.OK, MessageBoxImage.Warning);
                Shutdown(1);
            }
            return;
        }

        try
        {
            UpdateRestart.CleanupHelpers();
            // Only exactly two arguments with "--preview-profile" first pass the second as the
            // profile to preview.
            MainWindow = e.Args.Length == 2 && e.Args[0] == "--preview-profile"
                ? new MainWindow(WindowsStartupRegistration.ForCurrentUser(), null, false, e.Args[1])
                : new MainWindow();
            MainWindow.Show();
        }
        catch (Exception ex)
        {
            string message = ex.GetBaseException().Message;
            // Logging is best effort: if the folder or file can't be written, the dialog shows
            // only the exception message.
            try
            {
                string logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DockLite", "Logs");
                Directory.CreateDirectory(logFolder);
                string logPath = Path.Combine(logFolder, "startup-error.log");
                // Each failure appends a timestamped entry with the full exception, so earlier
                // entries are kept.
                File.AppendAllText(logPath, $"{DateTimeOffset.Now:O}\n{ex}\n\n");
                message = message + "\n\nDetails saved to:\n" + logPath;
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            MessageBox.Show("DockLite could not start.\n\n" + message, "DockLite startup problem", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }
}
