/*
 * Checks LauncherUpdateService against a local HTTPS server that serves a manifest and a fixed
 * installer. The tests cover finding a newer version, downloading and verifying the installer,
 * refusing a wrong checksum or a download from another origin, rejecting an unexpected
 * certificate, and clamping download percentages. Each test makes its own self-signed certificate
 * and hands the service that certificate's SHA-256 fingerprint as the configured one. That way
 * only the server started in the same test is expected to be accepted.
 */
using System.Security.Cryptography;
using System.Text.Json;
using DormeTec.Models;
using DormeTec.Services;
using Microsoft.AspNetCore.Http;

namespace DormeTec.Tests;

public sealed class LauncherUpdateServiceTests
{
    private static readonly byte[] Installer = "MZ launcher installer"u8.ToArray();

    /// <summary>
    /// The folder the tests expect downloads to land in, under the data directory that TestSupport
    /// moves to a temporary folder before any test runs.
    /// </summary>
    private static readonly string UpdatesDirectory = Path.Combine(TestSupport.DataDirectory, "Updates");

    /// <summary>
    /// Serves the manifest at /manifest.json and the installer at /setup.exe over HTTPS.
    /// </summary>
    private static Task<LocalServer> StartUpdateServerAsync(
        System.Security.Cryptography.X509Certificates.X509Certificate2 certificate,
        Func<string, LauncherUpdateManifest> manifest) =>
        LocalServer.StartAsync(context => context.Request.Path.Value == "/setup.exe"
            ? context.Response.Body.WriteAsync(Installer).AsTask()
            : context.Response.WriteAsync(JsonSerializer.Serialize(
                manifest($"https://{context.Request.Host}"))), certificate);

    /// <summary>
    /// With no hash given, the manifest carries the true upper-case hex SHA-256 of Installer, so
    /// the download verifies. Tests pass their own hash only to force a mismatch.
    /// </summary>
    private static LauncherUpdateManifest Manifest(string version, string downloadUrl, string? sha256 = null) =>
        new(version, downloadUrl, sha256 ?? Convert.ToHexString(SHA256.HashData(Installer)), ["Исправления"]);

    /// <summary>
    /// The manifest URL is built from the server's origin, so a download URL made from the same
    /// origin counts as same-origin. The fingerprint decides which server certificate the service
    /// accepts.
    /// </summary>
    private static LauncherUpdateService Service(string origin, string fingerprint) =>
        new(new UpdateConfiguration { ManifestUrl = origin + "/manifest.json", CertificateSha256 = fingerprint });

    /// <summary>
    /// "v99.1.0-beta" is expected to name the file 99.1.0, with the leading v and the part after
    /// the hyphen dropped, while "99.2" stays as it is. Both lie above the running version, so
    /// CheckAsync should return a manifest.
    /// </summary>
    [Theory]
    [InlineData("v99.1.0-beta", "99.1.0")]
    [InlineData("99.2", "99.2")]
    public async Task NewerManifestIsDownloadedVerifiedUnderItsVersionName(string version, string fileVersion)
    {
        using var certificate = TestSupport.CreateCertificate();
        await using var server = await StartUpdateServerAsync(certificate, origin => Manifest(version, origin + "/setup.exe"));
        using var service = Service(server.Url, TestSupport.Fingerprint(certificate));
        var progress = new List<double>();

        var manifest = await service.CheckAsync(CancellationToken.None);
        var path = await service.DownloadAsync(manifest!, new Recorder<double>(progress), CancellationToken.None);

        Assert.Equal(Path.Combine(UpdatesDirectory, $"ObvaVexRP-Launcher-Setup-{fileVersion}.exe"), path);
        Assert.Equal(Installer, await File.ReadAllBytesAsync(path));
        // The last report must be exactly 1, so progress is a fraction that ends at complete.
        // Recorder stores each report at once, so the list is full when DownloadAsync returns.
        Assert.Equal(1, progress[^1]);
    }

    [Fact]
    public async Task EqualVersionGivesNoUpdate()
    {
        using var certificate = TestSupport.CreateCertificate();
        await using var server = await StartUpdateServerAsync(certificate,
            origin => Manifest(LauncherUpdateService.CurrentVersion.ToString(), origin + "/setup.exe"));
        using var service = Service(server.Url, TestSupport.Fingerprint(certificate));

        Assert.Null(await service.CheckAsync(CancellationToken.None));
    }

    [Fact]
    public async Task WrongChecksumOrAnotherOriginIsRefusedLeavingNoFile()
    {
        using var certificate = TestSupport.CreateCertificate();
        await using var server = await StartUpdateServerAsync(certificate, origin => Manifest("98.0.0", origin + "/setup.exe"));
        using var service = Service(server.Url, TestSupport.Fingerprint(certificate));

        // Sixty-four 'A's form a well-formed hex SHA-256 that does not match, so only the hash
        // comparison can refuse this download.
        await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadAsync(
            Manifest("98.0.0", server.Url + "/setup.exe", new string('A', 64)), new Recorder<double>([]), CancellationToken.None));
        // Here the hash is correct, but the host and port differ from the manifest URL's origin,
        // and that alone must cause the refusal.
        await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadAsync(
            Manifest("98.0.0", "https://127.0.0.2:1/setup.exe"), new Recorder<double>([]), CancellationToken.None));

        // Neither refusal may leave a file with 98.0.0 in its name in the updates folder.
        Assert.False(Directory.Exists(UpdatesDirectory) && Directory.EnumerateFiles(UpdatesDirectory, "*98.0.0*").Any());
    }

    [Fact]
    public async Task CertificateOtherThanTheConfiguredOneIsRefused()
    {
        using var certificate = TestSupport.CreateCertificate();
        using var other = TestSupport.CreateCertificate();
        await using var server = await StartUpdateServerAsync(certificate, origin => Manifest("99.0.0", origin + "/setup.exe"));
        // The service is given the other certificate's fingerprint, so the server's real
        // certificate must be rejected, and that surfaces as an HttpRequestException.
        using var service = Service(server.Url, TestSupport.Fingerprint(other));

        await Assert.ThrowsAsync<HttpRequestException>(() => service.CheckAsync(CancellationToken.None));
    }

    /// <summary>
    /// Percentage is received divided by total, times 100. For example, 50 of 200 gives 25. With no
    /// total it is 0. 300 of 200 would give 150 but is clamped to 100.
    /// </summary>
    [Theory]
    [InlineData(50, 200L, 25)]
    [InlineData(50, null, 0)]
    [InlineData(300, 200L, 100)]
    public void DownloadPercentageIsZeroWithoutLengthAndClamped(long received, long? total, double percentage) =>
        Assert.Equal(percentage, new FiveMDownloadProgress(received, total).Percentage);
}
