namespace DormeTec.Models;

/// <summary>
/// One mod of the catalog; InstallationType picks the service that installs it, empty for an ASI
/// plugin.
/// </summary>
public sealed class ModConfiguration
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string Author { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string LocalPackagePath { get; set; } = string.Empty;
    public string PreviewImagePath { get; set; } = string.Empty;
    public string PackageFilePattern { get; set; } = string.Empty;
    public string InstalledFileName { get; set; } = string.Empty;
    public string SizeText { get; set; } = string.Empty;
    public string Compatibility { get; set; } = string.Empty;
    public string BundledResourceName { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    public string DownloadSha256 { get; set; } = string.Empty;
    public string SecondaryDownloadSha256 { get; set; } = string.Empty;
    public string InstallationType { get; set; } = string.Empty;
}
