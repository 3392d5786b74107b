/*
 * Immutable record of a release: version, installer URL, SHA-256, size, notes.
 */
namespace DockLite;

public sealed record DockRelease(string Version, string InstallerUrl, string Sha256, long Size, string Notes);
