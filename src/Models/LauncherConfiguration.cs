/*
 * Holds the launcher's configuration tree, with one section class each for updates, project
 * branding, connection, VPN, links and content. VpnProvisioningService reads the VPN section to
 * build its pinned HTTPS client, and VpnHelperClient reads it for the pipe and tunnel names.
 * String settings default to empty and nested sections to new instances, so a fresh object has no
 * null branches.
 */
namespace DormeTec.Models;

public sealed class LauncherConfiguration
{
    public int ConfigVersion { get; set; }
    public string RemoteConfigUrl { get; set; } = string.Empty;
    public UpdateConfiguration Updates { get; set; } = new();
    public ProjectConfiguration Project { get; set; } = new();
    public ConnectionConfiguration Connection { get; set; } = new();
    public VpnConfiguration Vpn { get; set; } = new();
    public LinkConfiguration Links { get; set; } = new();
    public ContentConfiguration Content { get; set; } = new();
}

public sealed class UpdateConfiguration
{
    public bool Enabled { get; set; }
    public string ManifestUrl { get; set; } = string.Empty;
    /// <summary>
    /// Expected SHA-256 fingerprint of the update server certificate, as hex text.
    /// </summary>
    public string CertificateSha256 { get; set; } = string.Empty;
    /// <summary>
    /// Default of 12 seconds applies when no value is set.
    /// </summary>
    public int CheckTimeoutSeconds { get; set; } = 12;
}

public sealed class VpnConfiguration
{
    public bool Enabled { get; set; }
    public string ProvisioningApiUrl { get; set; } = string.Empty;
    public string ServerPublicKey { get; set; } = string.Empty;
    /// <summary>
    /// Parsed by VpnProvisioningService, which keeps only hex digits and requires exactly 64 of
    /// them, so colon-separated fingerprints are accepted. Any other count throws when the service
    /// is constructed.
    /// </summary>
    public string CertificateSha256 { get; set; } = string.Empty;
    /// <summary>
    /// Local named pipe that VpnHelperClient opens for each helper request.
    /// </summary>
    public string HelperPipeName { get; set; } = "ObvaVexRP.VpnHelper";
    /// <summary>
    /// Sent as the tunnel name in both connect and disconnect requests to the helper.
    /// </summary>
    public string TunnelName { get; set; } = "ObvaVexRP";
    public int BootstrapTimeoutSeconds { get; set; } = 120;
    public int BootstrapStabilizationSeconds { get; set; } = 15;
}

public sealed class ProjectConfiguration
{
    public string Name { get; set; } = string.Empty;
    public string BrandPrimary { get; set; } = string.Empty;
    public string BrandSecondary { get; set; } = string.Empty;
    public string HeroLineOne { get; set; } = string.Empty;
    public string HeroLineTwoPrefix { get; set; } = string.Empty;
    public string HeroLineTwoAccent { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Slogan { get; set; } = string.Empty;
}

public sealed class ConnectionConfiguration
{
    public string ConnectTarget { get; set; } = string.Empty;
    public string StatusEndpoint { get; set; } = string.Empty;
}

public sealed class LinkConfiguration
{
    public string Website { get; set; } = string.Empty;
    public string Discord { get; set; } = string.Empty;
}
