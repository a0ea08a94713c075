/*
 * Holds a stored VPN tunnel profile, plus the request, response and error records exchanged when
 * enrolling one.
 */
namespace DormeTec.Models;

public sealed class VpnProfile
{
    public int SchemaVersion { get; set; } = 1;

    public Guid InstallationId { get; set; }

    public string ProtectedPrivateKey { get; set; } = string.Empty;

    public string Address { get; set; } = string.Empty;

    public string ServerPublicKey { get; set; } = string.Empty;

    public string Endpoint { get; set; } = string.Empty;

    public string[] DnsServers { get; set; } = Array.Empty<string>();

    public string[] AllowedIps { get; set; } = Array.Empty<string>();

    public int PersistentKeepalive { get; set; } = 25;

    /// <summary>
    /// True only when the installation id is non-empty, the key, address, server key and endpoint
    /// are non-blank, and at least one allowed IP exists; DNS servers and keepalive are not
    /// checked.
    /// </summary>
    public bool IsProvisioned =>
        InstallationId != Guid.Empty &&
        !string.IsNullOrWhiteSpace(ProtectedPrivateKey) &&
        !string.IsNullOrWhiteSpace(Address) &&
        !string.IsNullOrWhiteSpace(ServerPublicKey) &&
        !string.IsNullOrWhiteSpace(Endpoint) &&
        AllowedIps.Length > 0;
}

/// <summary>
/// InstallationId is a string here, unlike the Guid held by the profile.
/// </summary>
public sealed record VpnEnrollmentRequest(
    string InstallationId,
    string PublicKey,
    string EnrollmentCode);

public sealed record VpnEnrollmentResponse(
    string TunnelName,
    string Address,
    string ServerPublicKey,
    string Endpoint,
    string[] DnsServers,
    string[] AllowedIps,
    int PersistentKeepalive);

public sealed record VpnApiError(
    string Code,
    string Message);
