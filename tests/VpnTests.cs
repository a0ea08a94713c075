/*
 * Tests for VPN enrolment and the local VPN client. The provisioning tests run a local HTTPS
 * server with a freshly generated certificate and pin the service to that certificate's
 * fingerprint. They check the request body the service sends, and how a 401 refusal, a 409 refusal
 * and a pin mismatch each become a VpnException message. The client tests stand in for the helper
 * with a one-shot named pipe server that answers a single connection with a fixed JSON line and
 * returns the line it received. They also share the profile file at ProfilePath, which the
 * constructor clears before each test.
 */
using System.IO.Pipes;
using System.Net.Http.Json;
using System.Text;
using DormeTec.Models;
using DormeTec.Services;
using Microsoft.AspNetCore.Http;

namespace DormeTec.Tests;

public sealed class VpnProvisioningTests
{
    /// <summary>
    /// Canned profile the fake server returns for every enrolment; after enrolling, only its
    /// Address is compared.
    /// </summary>
    private static readonly VpnEnrollmentResponse Enrolled = new(
        "ObvaVexRP", "10.66.0.2/32", Convert.ToBase64String(new byte[32]), "127.0.0.1:51820", ["10.66.0.1"], ["10.66.0.0/24"], 25);

    /// <summary>
    /// Points the service at the given server URL and pins the SHA-256 fingerprint that the
    /// server's certificate must match.
    /// </summary>
    private static VpnConfiguration Configuration(string url, string fingerprint) =>
        new() { ProvisioningApiUrl = url, CertificateSha256 = fingerprint };

    [Fact]
    public async Task EnrolmentSendsTheCodeAndReturnsTheProfile()
    {
        using var certificate = TestSupport.CreateCertificate();
        VpnEnrollmentRequest? received = null;
        await using var server = await LocalServer.StartAsync(async context =>
        {
            // The body is captured only for the enrolment path, so a request to any other path
            // leaves received null and fails the equality check below.
            received = context.Request.Path == "/v1/enroll" ? await context.Request.ReadFromJsonAsync<VpnEnrollmentRequest>() : null;
            await context.Response.WriteAsJsonAsync(Enrolled);
        }, certificate);
        using var service = new VpnProvisioningService(Configuration(server.Url, TestSupport.Fingerprint(certificate)));
        var installationId = Guid.NewGuid();

        var response = await service.EnrollAsync(installationId, "public-key", "CODE-1", CancellationToken.None);

        // The installation id must be sent in the hyphenated "D" format; the request record is
        // compared by value, so all three fields must match.
        Assert.Equal(new VpnEnrollmentRequest(installationId.ToString("D"), "public-key", "CODE-1"), received);
        Assert.Equal(Enrolled.Address, response.Address);
    }

    [Fact]
    public async Task RefusalsGiveTheirMessages()
    {
        using var certificate = TestSupport.CreateCertificate();
        using var other = TestSupport.CreateCertificate();
        await using var server = await LocalServer.StartAsync(async context =>
        {
            // The server reads the code from the body and answers "USED-ELSEWHERE" with 409 and
            // any other code with 401, sending the same error body both times.
            var conflict = (await context.Request.ReadFromJsonAsync<VpnEnrollmentRequest>())!.EnrollmentCode == "USED-ELSEWHERE";
            context.Response.StatusCode = conflict ? 409 : 401;
            await context.Response.WriteAsJsonAsync(new VpnApiError("conflict", "Уже привязан к другому ключу."));
        }, certificate);
        using var service = new VpnProvisioningService(Configuration(server.Url, TestSupport.Fingerprint(certificate)));
        // This service pins a different certificate's fingerprint, so its connection to the server
        // is expected to fail the pin check.
        using var unpinned = new VpnProvisioningService(Configuration(server.Url, TestSupport.Fingerprint(other)));

        var wrongCode = await Assert.ThrowsAsync<VpnException>(() => service.EnrollAsync(Guid.NewGuid(), "k", "WRONG", CancellationToken.None));
        var conflict = await Assert.ThrowsAsync<VpnException>(() => service.EnrollAsync(Guid.NewGuid(), "k", "USED-ELSEWHERE", CancellationToken.None));
        var insecure = await Assert.ThrowsAsync<VpnException>(() => unpinned.EnrollAsync(Guid.NewGuid(), "k", "CODE", CancellationToken.None));

        // For 401 the expected text is fixed and ignores the server's message, while for 409 the
        // server's message is expected to pass through unchanged.
        Assert.Equal("Код активации неверный, уже использован или истёк.", wrongCode.Message);
        Assert.Equal("Уже привязан к другому ключу.", conflict.Message);
        Assert.StartsWith("Не удалось установить защищённое соединение", insecure.Message);
        // A malformed fingerprint is expected to be rejected by the constructor itself, before any
        // request is made.
        Assert.Throws<VpnException>(() => new VpnProvisioningService(Configuration(server.Url, "AB:CD")));
    }
}

public sealed class VpnClientTests
{
    private readonly VpnProfileService profileService = new();
    private readonly VpnClientService client = new();

    public VpnClientTests()
    {
        // File.Delete does nothing for a missing file but throws for a missing directory, so the
        // directory is created first.
        Directory.CreateDirectory(Path.GetDirectoryName(profileService.ProfilePath)!);
        File.Delete(profileService.ProfilePath);
    }

    /// <summary>
    /// Answers one connection on a new pipe with the given line and returns the request line.
    /// </summary>
    private static (string PipeName, Task<string?> Request) StartHelper(string reply)
    {
        var pipeName = "dormetec-test-" + Guid.NewGuid().ToString("N");
        // The pipe is created before the name is returned, so a client can connect as soon as the
        // caller has the name; at most one instance is allowed.
        var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        return (pipeName, Task.Run(async () =>
        {
            await using (pipe)
            {
                await pipe.WaitForConnectionAsync();
                // The outer await using owns the pipe, so leaveOpen stops the reader from closing
                // it as well.
                using var reader = new StreamReader(pipe, Encoding.UTF8, false, leaveOpen: true);
                var request = await reader.ReadLineAsync();
                // The reply ends with a newline so the client can read it as one line.
                await pipe.WriteAsync(Encoding.UTF8.GetBytes(reply + "\n"));
                return request;
            }
        }));
    }

    [Fact]
    public async Task HelperIsAvailableOnlyWhenItAnswers()
    {
        var (pipeName, _) = StartHelper("""{"Success":true,"State":"disconnected"}""");

        Assert.True(await client.IsHelperAvailableAsync(new VpnConfiguration { HelperPipeName = pipeName }, CancellationToken.None));
        // No server listens on this name, so availability must be false when nothing answers.
        Assert.False(await client.IsHelperAvailableAsync(new VpnConfiguration { HelperPipeName = pipeName + "-none" }, CancellationToken.None));
    }

    [Fact]
    public async Task ConnectSendsTunnelAndConfigurationAndFailuresThrow()
    {
        var helper = new VpnHelperClient();
        var (pipeName, request) = StartHelper("""{"Success":true,"State":"connected"}""");
        // A successful connect must not throw when the helper replies with Success true.
        await helper.ConnectAsync(new VpnConfiguration { HelperPipeName = pipeName, TunnelName = "Tunnel" }, "[Interface]", CancellationToken.None);
        var (refusedPipe, _) = StartHelper("""{"Success":false,"Error":"Нет ключа."}""");
        var (silentPipe, _) = StartHelper("""{"Success":false}""");

        // The connect request must be exactly this JSON, with properties in the order Action,
        // TunnelName, Configuration.
        Assert.Equal("""{"Action":"connect","TunnelName":"Tunnel","Configuration":"[Interface]"}""", await request);
        var refused = await Assert.ThrowsAsync<VpnException>(() => helper.DisconnectAsync(new VpnConfiguration { HelperPipeName = refusedPipe }, CancellationToken.None));
        var silent = await Assert.ThrowsAsync<VpnException>(() => helper.DisconnectAsync(new VpnConfiguration { HelperPipeName = silentPipe }, CancellationToken.None));
        Assert.Equal("Нет ключа.", refused.Message);
        // A failure reply that carries no Error falls back to a fixed message; one that carries
        // Error passes it through.
        Assert.Equal("Служба VPN не выполнила команду.", silent.Message);
    }

    [Fact]
    public async Task StoredProfileCountsOnlyWithTheConfiguredServerKey()
    {
        var serverKey = Convert.ToBase64String(new byte[32]);
        await profileService.SaveAsync(new VpnProfile
        {
            InstallationId = Guid.NewGuid(), ProtectedPrivateKey = "protected", Address = "10.66.0.2/32",
            ServerPublicKey = serverKey, Endpoint = "127.0.0.1:51820", AllowedIps = ["10.66.0.0/24"]
        });

        Assert.True(await client.IsProvisionedAsync(new VpnConfiguration { ServerPublicKey = serverKey }, CancellationToken.None));
        // The profile counts as provisioned only when its stored server key equals the configured
        // key.
        Assert.False(await client.IsProvisionedAsync(new VpnConfiguration { ServerPublicKey = "other" }, CancellationToken.None));
    }

    /// <summary>
    /// Each case puts a line break followed by an extra setting line into one field of the profile.
    /// </summary>
    [Theory]
    [InlineData("10.66.0.2/32\nPostUp = cmd", "10.66.0.1")]
    [InlineData("10.66.0.2/32", "10.66.0.1\nPostUp = cmd")]
    public async Task ProfileWithALineBreakInAddressOrDnsIsRefusedBeforeConnecting(string address, string dnsServer)
    {
        await profileService.SaveAsync(new VpnProfile
        {
            InstallationId = Guid.NewGuid(), ProtectedPrivateKey = "protected", Address = address, DnsServers = [dnsServer],
            ServerPublicKey = Convert.ToBase64String(new byte[32]), Endpoint = "127.0.0.1:51820", AllowedIps = ["10.66.0.0/24"]
        });

        // Connect must refuse the profile with the damaged-profile message before any helper is
        // contacted.
        var exception = await Assert.ThrowsAsync<VpnException>(() => client.ConnectAsync(new VpnConfiguration(), CancellationToken.None));
        Assert.Equal("VPN-профиль повреждён или содержит неверные параметры.", exception.Message);
    }

    [Fact]
    public async Task ProvisioningWithoutWireGuardIsRefused()
    {
        // The test expects a machine without WireGuard installed, and provisioning is refused
        // before the code is used.
        var exception = await Assert.ThrowsAsync<VpnException>(() =>
            client.ProvisionAsync(new VpnConfiguration(), "CODE", CancellationToken.None));

        Assert.StartsWith("WireGuard не установлен.", exception.Message);
    }
}
