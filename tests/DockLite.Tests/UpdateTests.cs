/*
 * xUnit tests for the update path: reading the release manifest, downloading and verifying the
 * installer, the UpdateController that drives check, download and install, and the restart
 * helper's pipe handshake. Web traffic goes through a fake HttpMessageHandler, so no real site is
 * contacted. The installer is a fixed ASCII buffer, and its SHA-256 and length form the test
 * release. File tests share a per-instance temporary folder that Dispose deletes.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace DockLite.Tests;

public sealed class UpdateTests : IDisposable
{
    static readonly byte[] Installer = Encoding.ASCII.GetBytes("installer bytes made by the test");
    /// <summary>
    /// The installer URL is built on DockUpdates.Origin, since a manifest pointing at another host
    /// is refused. Convert.ToHexString gives the hash as upper-case hex.
    /// </summary>
    static readonly DockRelease Release = new("2.0.0", DockUpdates.Origin + "/downloads/DockLite-2.0.0-x64.msi",
        Convert.ToHexString(SHA256.HashData(Installer)), Installer.Length, "Fixes.");
    readonly string folder = Directory.CreateTempSubdirectory("docklite-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>Answers every request from what the test hands it, as the update website would.</summary>
    sealed class Site(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Each request is answered at once from the test's delegate, which also lets a test see
        /// what was asked, such as the URL.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            => Task.FromResult(answer(request));
    }

    /// <summary>
    /// A null folder is enough for tests that only read the manifest.
    /// </summary>
    static DockUpdates Updates(string? folder, Func<HttpRequestMessage, HttpResponseMessage> answer)
        => new(new HttpClient(new Site(answer)), folder);

    static HttpResponseMessage Manifest(string json) => new(HttpStatusCode.OK) { Content = new StringContent(json) };

    static string Json(DockRelease release) => System.Text.Json.JsonSerializer.Serialize(release);

    [Fact]
    public async Task CheckReadsTheManifestFromTheWebsite()
    {
        string? asked = null;
        var release = await Updates(null, request => { asked = request.RequestUri!.ToString(); return Manifest(Json(Release)); }).CheckAsync();
        Assert.Equal(DockUpdates.ManifestUrl, asked);
        Assert.Equal(Release, release);
        // 1.9.9 is older than the release, so an update is offered. An equal version is not newer.
        Assert.True(DockUpdates.IsNewer(release, "1.9.9"));
        Assert.False(DockUpdates.IsNewer(release, "2.0.0"));
    }

    /// <summary>
    /// Each body breaks one rule: a body padded past 32 KiB, an installer host other than the
    /// origin, the version 2.0.70000, a malformed hash, a zero size, and a JSON null.
    /// </summary>
    public static TheoryData<string> BadManifests => new()
    {
        Json(Release) + new string(' ', 32 * 1024),
        Json(Release with { InstallerUrl = "https://elsewhere.example/DockLite-2.0.0-x64.msi" }),
        Json(Release with { Version = "2.0.70000" }),
        Json(Release with { Sha256 = "not a hash" }),
        Json(Release with { Size = 0 }),
        "null",
    };

    /// <summary>
    /// All of these are rejected with IOException, distinct from the HttpRequestException of a bad
    /// status.
    /// </summary>
    [Theory, MemberData(nameof(BadManifests))]
    public async Task CheckRefusesAManifestItCannotTrust(string body)
        => await Assert.ThrowsAsync<IOException>(() => Updates(null, _ => Manifest(body)).CheckAsync());

    /// <summary>
    /// The fake handler does no redirect handling, so the 302 reaches DockUpdates as is and must
    /// fail as an HTTP error.
    /// </summary>
    [Fact]
    public async Task CheckFailsOnAnErrorStatus()
        => await Assert.ThrowsAsync<HttpRequestException>(() => Updates(null, _ => new HttpResponseMessage(HttpStatusCode.Found)).CheckAsync());

    [Fact]
    public async Task DownloadKeepsTheVerifiedInstallerUnderItsVersionedName()
    {
        // SynchronousProgress is used because Progress<T> posts its reports asynchronously. The
        // final value might otherwise not be recorded by the time the assertion runs.
        var progress = new List<double>();
        string path = await Updates(folder, _ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Installer) })
            .DownloadAsync(Release, new SynchronousProgress(progress.Add));
        // The saved file takes the versioned name that also ends the release URL.
        Assert.Equal("DockLite-2.0.0-x64.msi", Path.GetFileName(path));
        Assert.Equal(Installer, File.ReadAllBytes(path));
        Assert.Equal(100, progress[^1]);
        // Verifying the kept file again must pass without throwing.
        await DockUpdates.VerifyInstallerAsync(path, Release, default);
    }

    sealed class SynchronousProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }

    /// <summary>
    /// Same length with the last byte changed, one extra byte, and one byte short: each must fail
    /// the size or hash check.
    /// </summary>
    public static TheoryData<byte[]> BadDownloads => new()
    {
        Encoding.ASCII.GetBytes("installer bytes made by the tesT"),
        Installer.Append((byte)0).ToArray(),
        Installer[..^1],
    };

    [Theory, MemberData(nameof(BadDownloads))]
    public async Task AFailedDownloadLeavesNothingBehind(byte[] served)
    {
        await Assert.ThrowsAsync<IOException>(() => DockUpdates.SaveVerifiedAsync(new MemoryStream(served), Release, folder));
        // A rejected download must remove whatever it wrote, leaving the folder empty.
        Assert.Empty(Directory.EnumerateFileSystemEntries(folder));
    }

    [Fact]
    public async Task DownloadRefusesAContentLengthOtherThanThePublishedSize()
    {
        // The body is one byte longer than Release.Size, so the Content-Length that
        // ByteArrayContent reports disagrees with the published size.
        var updates = Updates(folder, _ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent([.. Installer, 1]) });
        await Assert.ThrowsAsync<IOException>(() => updates.DownloadAsync(Release, null));
    }

    [Fact]
    public async Task InstallRefusesAnInstallerChangedAfterDownload()
    {
        string path = await DockUpdates.SaveVerifiedAsync(new MemoryStream(Installer), Release, folder);
        byte[] changed = [.. Installer];
        // Flipping the low bit of the first byte keeps the size but changes the hash.
        changed[0] ^= 1;
        File.WriteAllBytes(path, changed);
        await Assert.ThrowsAsync<IOException>(() => DockUpdates.VerifyInstallerAsync(path, Release, default));
        // A file under a name that doesn't match the release is refused as well.
        File.Move(path, Path.Combine(folder, "DockLite-2.0.1-x64.msi"));
        await Assert.ThrowsAsync<IOException>(() => DockUpdates.VerifyInstallerAsync(Path.Combine(folder, "DockLite-2.0.1-x64.msi"), Release, default));
    }

    /// <summary>Serves the test's release and saves the test's installer bytes, or fails when told to.</summary>
    sealed class FakeSource(string folder, Exception? failure = null) : IDockUpdateSource
    {
        /// <summary>
        /// A check either returns the test release or faults with the given exception. A download
        /// saves the fixed bytes through the real SaveVerifiedAsync, so its verification still
        /// runs.
        /// </summary>
        public Task<DockRelease> CheckAsync(CancellationToken cancellation)
            => failure is null ? Task.FromResult(Release) : Task.FromException<DockRelease>(failure);

        public Task<string> DownloadAsync(DockRelease release, IProgress<double>? progress, CancellationToken cancellation)
            => DockUpdates.SaveVerifiedAsync(new MemoryStream(Installer), release, folder, progress, cancellation);
    }

    [Fact]
    public async Task ControllerChecksDownloadsAndLaunchesTheVerifiedInstaller()
    {
        ProcessStartInfo? launched = null;
        // The launcher delegate only records the ProcessStartInfo, so no process starts.
        // Installing before any check must return false.
        using var controller = new UpdateController(new FakeSource(folder), command => launched = command);
        Assert.False(await controller.InstallAsync());

        await controller.CheckAsync();
        Assert.True(controller.UpdateAvailable);
        Assert.Equal("DockLite 2.0.0 is available.", controller.Status);

        await controller.DownloadAsync();
        Assert.NotNull(controller.InstallerPath);
        Assert.Equal(100, controller.Progress);

        Assert.True(await controller.InstallAsync());
        Assert.EndsWith("msiexec.exe", launched!.FileName);
        // The expected command runs msiexec on the verified path with a basic UI and no automatic
        // restart, elevated through the runas verb.
        Assert.Equal("/i \"" + controller.InstallerPath + "\" /qb /norestart", launched.Arguments);
        Assert.Equal("runas", launched.Verb);
        Assert.False(controller.Busy);
    }

    [Fact]
    public async Task ControllerReportsAFailingSourceAndStaysUsable()
    {
        // The launcher throws, so any install that reached it would fail this test.
        using var controller = new UpdateController(new FakeSource(folder, new HttpRequestException("offline")), _ => throw new InvalidOperationException());
        await controller.CheckAsync();
        // The exception's message is carried into Status, and the controller ends up not busy and
        // without a release.
        Assert.StartsWith("Update unavailable: offline", controller.Status);
        Assert.False(controller.Busy);
        Assert.Null(controller.Release);
        Assert.False(await controller.InstallAsync());
    }

    [Fact]
    public async Task ControllerIsNotFooledByAnInstallerChangedBeforeInstall()
    {
        bool launched = false;
        using var controller = new UpdateController(new FakeSource(folder), _ => launched = true);
        await controller.CheckAsync();
        await controller.DownloadAsync();
        // Appending a byte after the download changes both size and hash. Install must verify
        // again and refuse without calling the launcher.
        File.AppendAllText(controller.InstallerPath!, "!");
        Assert.False(await controller.InstallAsync());
        Assert.False(launched);
        Assert.StartsWith("Update unavailable:", controller.Status);
    }

    [Fact]
    public async Task RestartHelperHandshakesThenRefusesAnUnsignedInstaller()
    {
        string installer = await DockUpdates.SaveVerifiedAsync(new MemoryStream(Installer), Release, folder);
        // A dotnet process that has already exited supplies a process ID the helper can be given.
        using var gone = Process.Start(new ProcessStartInfo("dotnet", "--version") { RedirectStandardOutput = true })!;
        await gone.WaitForExitAsync();
        string pipeName = "DockLite-test-" + Guid.NewGuid().ToString("N");
        // A unique pipe name per run keeps parallel tests apart. The test acts as the server that
        // the helper connects to.
        using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        Task<int> helper = UpdateRestart.RunHelperAsync(
            [UpdateRestart.HelperArgument, pipeName, gone.Id.ToString(), installer, Release.Version, Release.Sha256, Release.Size.ToString()]);
        await pipe.WaitForConnectionAsync();
        using var reader = new StreamReader(pipe, leaveOpen: true);
        using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
        // The helper opens the handshake with READY and then waits for the test's reply.
        Assert.Equal("READY", await reader.ReadLineAsync());
        await writer.WriteLineAsync("ACK");
        // After a completed handshake, the helper returns 3 for these unsigned bytes and leaves
        // the installer file in place. The 30-second limit stops a hung helper from stalling the
        // run.
        Assert.Equal(3, await helper.WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.True(File.Exists(installer));
    }

    [Fact]
    public async Task RestartHelperReportsAMissingAcknowledgement()
    {
        string pipeName = "DockLite-test-" + Guid.NewGuid().ToString("N");
        using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        Task<int> helper = UpdateRestart.RunHelperAsync(
            [UpdateRestart.HelperArgument, pipeName, "1", Path.Combine(folder, "setup.exe"), Release.Version, Release.Sha256, Release.Size.ToString()]);
        await pipe.WaitForConnectionAsync();
        using var reader = new StreamReader(pipe, leaveOpen: true);
        using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
        Assert.Equal("READY", await reader.ReadLineAsync());
        // Replying NO instead of ACK makes the helper send an ERROR: line back on the pipe and
        // exit with code 1.
        await writer.WriteLineAsync("NO");
        Assert.Equal("ERROR:DockLite did not acknowledge update readiness.", await reader.ReadLineAsync());
        Assert.Equal(1, await helper.WaitAsync(TimeSpan.FromSeconds(30)));
    }
}
