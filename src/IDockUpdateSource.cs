namespace DockLite;

/// <summary>Where UpdateController gets releases and installers; DockUpdates is the real one.</summary>
public interface IDockUpdateSource
{
    Task<DockRelease> CheckAsync(CancellationToken cancellation);
    Task<string> DownloadAsync(DockRelease release, IProgress<double>? progress, CancellationToken cancellation);
}
