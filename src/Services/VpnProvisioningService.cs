/*
 * Enrolls this installation with the VPN provisioning API over HTTPS, accepting only a server
 * certificate whose SHA-256 matches the configured fingerprint. The constructor parses the
 * fingerprint and builds one HttpClient that is reused for every enrollment. EnrollAsync posts the
 * installation id, public key and code as JSON. It then maps 401, 409 and other failure codes to
 * VpnException messages, preferring the server's own error text where one is given. Disposing the
 * service disposes the client and its handler.
 */
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using DormeTec.Models;
using System.Security.Cryptography;
using System.Text.Json;

namespace DormeTec.Services;

public sealed class VpnProvisioningService : IDisposable
{
    private readonly HttpClient httpClient;

    public VpnProvisioningService(VpnConfiguration configuration)
    {
        // Parsing here makes a malformed fingerprint fail at construction, before any request is
        // sent.
        var expectedFingerprint = ParseFingerprint(configuration.CertificateSha256);
        var handler = new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, certificate, _, _) =>
            {
                if (certificate is null) return false;
                var actualFingerprint = SHA256.HashData(certificate.RawData);
                return CryptographicOperations.FixedTimeEquals(expectedFingerprint, actualFingerprint);
            }
        };
        // The 12-second timeout is fixed here and is not read from the configuration.
        httpClient = new(handler)
        {
            BaseAddress = new Uri(configuration.ProvisioningApiUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(12)
        };
    }

    public async Task<VpnEnrollmentResponse> EnrollAsync(Guid installationId, string publicKey, string enrollmentCode, CancellationToken cancellationToken)
    {
        // The "D" format gives the hyphenated 36-character form of the id.
        var request = new VpnEnrollmentRequest(installationId.ToString("D"), publicKey, enrollmentCode);
        HttpResponseMessage response;
        // A rejected certificate or a network failure surfaces as HttpRequestException and is
        // wrapped. A timeout is raised as a cancellation and passes through unwrapped.
        try { response = await httpClient.PostAsJsonAsync("v1/enroll", request, cancellationToken); }
        catch (HttpRequestException exception)
        { throw new VpnException("Не удалось установить защищённое соединение с сервером активации. Обновите launcher или обратитесь к администрации.", exception); }
        using (response)
        {
            // A 401 always gets a fixed message and ignores any server text.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                throw new VpnException("Код активации неверный, уже использован или истёк.");
            if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
                throw new VpnException(await ReadErrorMessageAsync(response, cancellationToken) ?? "Этот VPN-профиль уже привязан к другому устройству.");
            // For other failures the status number is used when the body has no message, for
            // example "…ошибку 500.".
            if (!response.IsSuccessStatusCode)
                throw new VpnException(await ReadErrorMessageAsync(response, cancellationToken) ?? $"Сервер активации вернул ошибку {(int)response.StatusCode}.");
            // A JSON body of null is treated as an empty response.
            return await response.Content.ReadFromJsonAsync<VpnEnrollmentResponse>(cancellationToken)
                ?? throw new VpnException("Сервер активации вернул пустой ответ.");
        }
    }

    public void Dispose() => httpClient.Dispose();

    /// <summary>
    /// The server's own error message, or null when the body is empty or not JSON.
    /// </summary>
    private static async Task<string?> ReadErrorMessageAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try { return (await response.Content.ReadFromJsonAsync<VpnApiError>(cancellationToken))?.Message; }
        catch (JsonException) { return null; }
    }

    private static byte[] ParseFingerprint(string value)
    {
        // Keeps only hex digits, so "AB:CD:…" with 32 colon-separated pairs becomes 64 digits,
        // which decode to 32 bytes, the length of SHA-256.
        var normalized = new string(value.Where(Uri.IsHexDigit).ToArray());
        if (normalized.Length != 64)
            throw new VpnException("В конфигурации указан неверный отпечаток VPN-сертификата.");
        return Convert.FromHexString(normalized);
    }
}
