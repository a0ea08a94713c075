/*
 * Immutable record of one launcher update, with its download's expected SHA-256 value.
 */
namespace DormeTec.Models;

public sealed record LauncherUpdateManifest(
    string Version,
    string DownloadUrl,
    string Sha256,
    string[] ReleaseNotes);
