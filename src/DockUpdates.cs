/*
 * Fetches a small JSON release manifest, checks every field against fixed rules, and streams the
 * matching MSI into a fresh per-attempt folder while hashing it. The file is kept only when its
 * length and SHA-256 match the manifest. Before install it is hashed again and handed to msiexec
 * with an elevation verb, either directly or through UpdateRestart. UpdateController runs these
 * steps one at a time behind a Busy flag and keeps the release and installer path between calls,
 * so a download needs a prior check and an install needs a prior download. Its Changed event fires
 * after state changes so a view can refresh.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;

namespace DockLite;

public sealed class DockUpdates : IDockUpdateSource
{
    public const string Origin = "https://www.garvarex.example";
    public const string ManifestUrl = Origin + ProductIdentity.Manifest;
    /// <summary>
    /// Redirects are not followed, so a 3xx reply fails EnsureSuccessStatusCode instead of fetching
    /// from another location. The built-in timeout is disabled because each call sets its own
    /// linked time limit.
    /// </summary>
    static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };
    readonly HttpClient client;
    readonly string? directory;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    static extern int SHGetKnownFolderPath(ref Guid id, uint flags, nint token, out nint path);

    /// <summary>
    /// Major.Minor.Build of the running assembly, the same three-part form Validate demands, so the
    /// comparison in IsNewer lines up part by part.
    /// </summary>
    public static string CurrentVersion => typeof(DockUpdates).Assembly.GetName().Version!.ToString(3);

    /// <summary>
    /// A null client falls back to the shared one. A null directory makes DownloadAsync resolve
    /// DownloadDirectory on each call.
    /// </summary>
    public DockUpdates(HttpClient? client = null, string? directory = null)
    {
        this.client = client ?? Client;
        this.directory = directory;
    }

    public static string DownloadDirectory
    {
        get
        {
            var downloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");
            // The returned string is allocated by the COM task allocator, so the finally frees it
            // whether or not the lookup succeeded; freeing a zero pointer does nothing.
            var result = SHGetKnownFolderPath(ref downloads, 0, nint.Zero, out var path);
            try
            {
                if (result != 0 || path == nint.Zero) throw new IOException("Windows could not locate your Downloads folder.");
                return Path.Combine(Marshal.PtrToStringUni(path)!, "DockLite Updates");
            }
            finally { Marshal.FreeCoTaskMem(path); }
        }
    }

    /// <summary>
    /// Rejects the whole release unless every field passes, and returns the same instance so calls
    /// can be chained, as in IsNewer.
    /// </summary>
    public static DockRelease Validate(DockRelease release)
    {
        var version = release.Version ?? "";
        // \A and \z anchor the whole string, so a trailing newline also fails. Example: "2.4.10"
        // passes, while "2.4" and "300.0.0" fail (300 > 255).
        if (!Regex.IsMatch(version, @"\A\d{1,5}\.\d{1,5}\.\d{1,5}\z") || !Version.TryParse(release.Version, out var parsed) || parsed.Major > 255 || parsed.Minor > 255 || parsed.Build > 65535)
            throw new IOException("The website returned an invalid DockLite version.");
        // The URL must equal this string exactly, so the manifest cannot move the download to
        // another path or host.
        var asset = $"{Origin}/downloads/DockLite-{release.Version}-x64.msi";
        // Size must be 1 byte to 512 MiB. Null notes count as int.MaxValue, so notes must be
        // present and at most 16000 characters.
        if (release.InstallerUrl != asset || !Regex.IsMatch(release.Sha256 ?? "", @"\A[a-fA-F0-9]{64}\z") || release.Size is < 1 or > 512 * 1024 * 1024 || (release.Notes?.Length ?? int.MaxValue) > 16000)
            throw new IOException("The website returned invalid DockLite update information.");
        return release;
    }

    /// <summary>
    /// An invalid release throws instead of comparing. Example: "1.3.0" against installed "1.2.9"
    /// gives true; equal versions give false.
    /// </summary>
    public static bool IsNewer(DockRelease release, string? installed = null) => Version.Parse(Validate(release).Version) > Version.Parse(installed ?? CurrentVersion);

    public async Task<DockRelease> CheckAsync(CancellationToken cancellation = default)
    {
        // The 20-second limit is linked to the caller's token, so either one cancels the request.
        // RunAsync tells them apart by whether its own source was canceled.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        using var request = new HttpRequestMessage(HttpMethod.Get, ManifestUrl);
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        // Only headers are awaited here, so the body can be read below under a size cap.
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        response.EnsureSuccessStatusCode();
        await using var input = await response.Content.ReadAsStreamAsync(timeout.Token);
        using var body = new MemoryStream();
        var buffer = new byte[4096];
        int count;
        while ((count = await input.ReadAsync(buffer, timeout.Token)) > 0)
        {
            // The check runs before each write. Example: 30720 bytes held plus a 4096-byte read is
            // 34816 > 32768, so it throws.
            if (body.Length + count > 32 * 1024) throw new IOException("Update information is too large.");
            body.Write(buffer, 0, count);
        }
        // A JSON body of null deserializes to null and is rejected here rather than reaching
        // Validate.
        return Validate(JsonSerializer.Deserialize<DockRelease>(body.ToArray(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new IOException("Update information was empty."));
    }

    public async Task<string> DownloadAsync(DockRelease release, IProgress<double>? progress, CancellationToken cancellation = default)
    {
        Validate(release);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromMinutes(15));
        // The 15-minute limit covers the whole transfer, including the streaming inside
        // SaveVerifiedAsync.
        using var response = await client.GetAsync(release.InstallerUrl, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        response.EnsureSuccessStatusCode();
        // This check runs only when the server sends Content-Length. Without it, SaveVerifiedAsync
        // enforces the size while streaming.
        if (response.Content.Headers.ContentLength is { } known && known != release.Size) throw new IOException("The download size does not match the published release.");
        await using var input = await response.Content.ReadAsStreamAsync(timeout.Token);
        return await SaveVerifiedAsync(input, release, directory ?? DownloadDirectory, progress, timeout.Token);
    }

    public static async Task<string> SaveVerifiedAsync(Stream input, DockRelease release, string directory, IProgress<double>? progress = null, CancellationToken cancellation = default)
    {
        Validate(release);
        // The folder is created first so the reparse-point walk can read its attributes.
        Directory.CreateDirectory(directory);
        RejectReparsePoints(directory);
        // Each call writes into a new GUID-named subfolder, so attempts never share files.
        // CreateNew below also fails if the part file somehow exists.
        var attempt = Path.Combine(directory, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(attempt);
        var temporary = Path.Combine(attempt, "download.part");
        var destination = Path.Combine(attempt, "DockLite-" + release.Version + "-x64.msi");
        try
        {
            long total = 0;
            var buffer = new byte[81920];
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
            {
                int count;
                while ((count = await input.ReadAsync(buffer, cancellation)) > 0)
                {
                    total += count;
                    // Stops as soon as the byte count passes the published size, so an oversized
                    // stream is not written out in full.
                    if (total > release.Size) throw new IOException("The download is larger than the published release.");
                    hash.AppendData(buffer, 0, count);
                    await output.WriteAsync(buffer.AsMemory(0, count), cancellation);
                    // Percent of the published size. Example: 5242880 of 10485760 bytes reports
                    // 50.
                    progress?.Report(100.0 * total / release.Size);
                }
                await output.FlushAsync(cancellation);
                // Flush(true) asks the OS to write through to disk before the file is verified and
                // renamed.
                output.Flush(true);
            }
            // A cancellation that arrives after the last read still keeps the file from being
            // accepted.
            cancellation.ThrowIfCancellationRequested();
            // ToHexString yields uppercase, so the manifest hash is compared ignoring case.
            if (total != release.Size || !string.Equals(Convert.ToHexString(hash.GetHashAndReset()), release.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new IOException("The download failed its size or SHA-256 check. Nothing will be installed.");
            // Only a fully verified file receives the .msi name; until then it stays as the part
            // file.
            File.Move(temporary, destination);
            return destination;
        }
        finally
        {
            // On any failure the part file is removed. Non-recursive Directory.Delete then removes
            // the attempt folder, which succeeds only while it is empty; on success the MSI keeps
            // the folder.
            if (File.Exists(temporary)) File.Delete(temporary);
            if (!File.Exists(destination)) Directory.Delete(attempt);
        }
    }

    public static void RejectReparsePoints(string path)
    {
        // Walks from the full path up to the root and throws at the first directory with the
        // reparse-point attribute.
        for (var directory = new DirectoryInfo(Path.GetFullPath(path)); directory is not null; directory = directory.Parent)
            if ((directory.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("The update folder cannot be a redirected folder or symbolic link.");
    }

    /// <summary>
    /// Repeats the checks on the stored file just before launch: the name must match the version,
    /// neither the folder chain nor the file may be a reparse point, and length and SHA-256 must
    /// equal the manifest.
    /// </summary>
    public static async Task VerifyInstallerAsync(string path, DockRelease release, CancellationToken cancellation)
    {
        Validate(release);
        if (Path.GetFileName(path) != "DockLite-" + release.Version + "-x64.msi") throw new IOException("Unexpected installer filename.");
        RejectReparsePoints(Path.GetDirectoryName(path)!);
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("The installer cannot be a symbolic link.");
        // FileShare.Read lets others read but not write while the file is hashed.
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
        if (input.Length != release.Size || !string.Equals(Convert.ToHexString(await SHA256.HashDataAsync(input, cancellation)), release.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new IOException("The installer changed after download. Download a fresh copy before installing.");
    }

    /// <summary>
    /// msiexec is taken from the system directory by full path. /i installs, /qb shows basic UI,
    /// /norestart suppresses reboot, and "runas" with shell execute requests elevation. The path is
    /// quoted so spaces survive.
    /// </summary>
    public static ProcessStartInfo InstallerCommand(string path) => new(Path.Combine(Environment.SystemDirectory, "msiexec.exe"))
    {
        Arguments = "/i \"" + Path.GetFullPath(path) + "\" /qb /norestart",
        UseShellExecute = true,
        Verb = "runas"
    };
}

public sealed class UpdateController : IDisposable
{
    readonly IDockUpdateSource source;
    readonly Action<ProcessStartInfo>? launchInstaller;
    /// <summary>
    /// Token source of the running RunAsync call, or null when idle; Cancel acts on it.
    /// </summary>
    CancellationTokenSource? operation;
    bool disposed;
    public DockRelease? Release { get; private set; }
    public string? InstallerPath { get; private set; }
    public bool Busy { get; private set; }
    public bool Installing { get; private set; }
    public double Progress { get; private set; }
    /// <summary>
    /// Validates and compares on every read, and throws if Release fails validation.
    /// </summary>
    public bool UpdateAvailable => Release is not null && DockUpdates.IsNewer(Release);
    public string Status { get; private set; } = "Ready to check for updates.";
    public event Action? Changed;

    public UpdateController(IDockUpdateSource? source = null, Action<ProcessStartInfo>? launchInstaller = null)
    {
        this.source = source ?? new DockUpdates();
        this.launchInstaller = launchInstaller;
    }

    public Task CheckAsync() => RunAsync(async cancellation =>
    {
        // Previous results are cleared first, so a failed check leaves nothing to download or
        // install.
        Release = null;
        InstallerPath = null;
        Status = "Checking garvarex.example…";
        Notify();
        Release = DockUpdates.Validate(await source.CheckAsync(cancellation));
        Status = UpdateAvailable ? "DockLite " + Release.Version + " is available." : "DockLite " + DockUpdates.CurrentVersion + " is up to date.";
    });

    public async Task DownloadAsync()
    {
        // Returns at once when no newer release is held. Release is captured so the closure uses
        // this release even if a later check replaces it.
        if (!UpdateAvailable) return;
        var release = Release!;
        await RunAsync(async cancellation =>
        {
            InstallerPath = null;
            Status = "Downloading verified update…";
            Notify();
            // Progress<T> posts reports through the captured context, so they may arrive after the
            // download ended. The guard drops any report unless this same operation is still
            // running and the controller is not disposed.
            var progress = new Progress<double>(value => { if (!disposed && Busy && operation is { } current && current.Token == cancellation) { Progress = value; Notify(); } });
            InstallerPath = await source.DownloadAsync(release, progress, cancellation);
            // Set explicitly because the last report may have been dropped or may fall short of
            // 100.
            Progress = 100;
            Status = "Download verified. Ready to install when you choose.";
        });
    }

    public async Task<bool> InstallAsync()
    {
        // Returns false without doing work when there is no newer release or no download, or when
        // busy or disposed.
        if (!UpdateAvailable || InstallerPath is null || Busy || disposed) return false;
        var launched = false;
        var release = Release!;
        var path = InstallerPath;
        // Installing is set outside RunAsync and cleared in the finally, so it resets even when
        // RunAsync rejects the call or an exception escapes.
        Installing = true;
        try
        {
            await RunAsync(async cancellation =>
            {
                Status = "Verifying installer again…";
                Notify();
                await DockUpdates.VerifyInstallerAsync(path, release, cancellation);
                cancellation.ThrowIfCancellationRequested();
                // A supplied launcher receives the msiexec command; otherwise UpdateRestart starts
                // the installer.
                if (launchInstaller is not null) launchInstaller(DockUpdates.InstallerCommand(path));
                else await UpdateRestart.LaunchAsync(path, release);
                // Reached only after launch returns. An exception caught by RunAsync leaves
                // launched false.
                launched = true;
                Status = "Windows Installer opened. DockLite will close and reopen after a successful update.";
            });
        }
        finally
        {
            Installing = false;
            Notify();
        }
        return launched;
    }

    /// <summary>
    /// Runs one action at a time. A call while busy or after disposal is ignored without any status
    /// change. Listed exception types become Status messages; any other exception propagates to the
    /// caller.
    /// </summary>
    async Task RunAsync(Func<CancellationToken, Task> action)
    {
        if (Busy || disposed) return;
        Busy = true;
        Progress = 0;
        using var cancellation = new CancellationTokenSource();
        operation = cancellation;
        Notify();
        try { await action(cancellation.Token); }
        catch (OperationCanceledException) { Status = cancellation.IsCancellationRequested ? "Update operation canceled." : "The update request timed out. Try again when connected."; }
        catch (Win32Exception error) when (error.NativeErrorCode == 1223) { Status = "Installation canceled. DockLite is still running."; }
        catch (Exception error) when (error is IOException or HttpRequestException or JsonException or UnauthorizedAccessException or System.Security.SecurityException or Win32Exception)
        { Status = "Update unavailable: " + error.Message + " You can retry; DockLite will keep working."; }
        finally
        {
            // operation is cleared here, before the using disposes the source at method exit.
            operation = null;
            Busy = false;
            Notify();
        }
    }

    /// <summary>
    /// Changed is never raised after Dispose.
    /// </summary>
    void Notify() { if (!disposed) Changed?.Invoke(); }
    public void Cancel() => operation?.Cancel();
    /// <summary>
    /// disposed is set before canceling, so the running operation's final updates raise no event.
    /// </summary>
    public void Dispose() { disposed = true; Cancel(); }
}
