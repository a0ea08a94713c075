/*
 * Checks a remote JSON manifest for a newer launcher build, downloads the installer into a
 * per-user folder, verifies its SHA-256 and starts it with elevation. The constructor builds one
 * HttpClient with redirects off and optional certificate pinning. CheckAsync and DownloadAsync
 * share that client and the manifest URI, so an installer can only come from the manifest's
 * scheme, host and port. The expected order is: CheckAsync returns a manifest only when it is
 * newer, DownloadAsync turns it into a verified file path, and StartInstaller runs that path.
 * Dispose releases the client.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using DormeTec.Models;

namespace DormeTec.Services;

public sealed class LauncherUpdateService : IDisposable
{
    private readonly UpdateConfiguration configuration;
    private readonly HttpClient httpClient;
    private readonly Uri manifestUri;

    public LauncherUpdateService(UpdateConfiguration configuration)
    {
        this.configuration = configuration;
        // Throws UriFormatException when ManifestUrl is not absolute, so a bad configuration fails
        // at construction.
        manifestUri = new Uri(configuration.ManifestUrl, UriKind.Absolute);
        // With redirects off, a 3xx response is not followed, and EnsureSuccessStatusCode then
        // throws because the status is not 2xx.
        HttpClientHandler handler = new()
        {
            AllowAutoRedirect = false
        };

        // When a fingerprint is configured, the callback's result alone decides whether the server
        // certificate is accepted: the SHA-256 of its raw bytes must equal the configured value.
        if (!string.IsNullOrWhiteSpace(configuration.CertificateSha256))
        {
            // Parsed once here, so a malformed fingerprint throws in the constructor rather than
            // on the first request.
            byte[] expectedFingerprint = ParseFingerprint(configuration.CertificateSha256);
            handler.ServerCertificateCustomValidationCallback = (_, certificate, _, _) =>
            {
                if (certificate is null)
                {
                    return false;
                }

                byte[] actualFingerprint = SHA256.HashData(certificate.RawData);
                // FixedTimeEquals also returns false when the lengths differ.
                return CryptographicOperations.FixedTimeEquals(expectedFingerprint, actualFingerprint);
            };
        }

        // The infinite client timeout replaces the 100-second default. CheckAsync applies its own
        // deadline through a token, and a large installer download runs until the caller cancels
        // it.
        httpClient = new HttpClient(handler)
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
    }

    public static Version CurrentVersion =>
        System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0, 0);

    public async Task<LauncherUpdateManifest?> CheckAsync(CancellationToken cancellationToken)
    {
        using CancellationTokenSource timeoutCancellation =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The linked source cancels when either the caller cancels or the timeout elapses, and it
        // covers both the request and the JSON body read.
        timeoutCancellation.CancelAfter(TimeSpan.FromSeconds(configuration.CheckTimeoutSeconds));
        using HttpResponseMessage response = await httpClient.GetAsync(manifestUri, timeoutCancellation.Token);
        response.EnsureSuccessStatusCode();

        LauncherUpdateManifest manifest = await response.Content
            .ReadFromJsonAsync<LauncherUpdateManifest>(timeoutCancellation.Token)
            ?? throw new InvalidDataException("Сервер обновлений вернул пустой ответ.");

        ValidateManifest(manifest);
        return ParseVersion(manifest.Version) > CurrentVersion ? manifest : null;
    }

    public async Task<string> DownloadAsync(
        LauncherUpdateManifest manifest,
        IProgress<double> progress,
        CancellationToken cancellationToken)
    {
        // Validation runs again because the caller may pass a manifest that did not come from
        // CheckAsync.
        ValidateManifest(manifest);
        Uri downloadUri = new(manifest.DownloadUrl, UriKind.Absolute);
        // ValidateManifest requires https for the download, so this origin check also needs the
        // manifest URI to use https on the same host and port.
        if (!HasSameOrigin(manifestUri, downloadUri))
        {
            throw new InvalidDataException("Адрес установщика не совпадает с сервером обновлений.");
        }

        string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObvaVexRP", "Updates");
        Directory.CreateDirectory(appData);

        // The file name is built from the parsed version, never from the raw string, so it cannot
        // carry path characters; "v1.2.3-beta" gives "1.2.3".
        string safeVersion = string.Join('.', ParseVersion(manifest.Version).ToString().Split('.').Take(3));
        string installerPath = Path.Combine(appData, $"ObvaVexRP-Launcher-Setup-{safeVersion}.exe");
        // The download goes to a ".part" file, and the final name is written only after the
        // checksum passes.
        string temporaryPath = installerPath + ".part";

        try
        {
            // A leftover part file from an interrupted run is removed first, because
            // FileMode.CreateNew below throws when the file already exists.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }

            using HttpResponseMessage response = await httpClient.GetAsync(
                downloadUri,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            // A non-2xx status throws here, and the catch block below cleans up.
            response.EnsureSuccessStatusCode();

            // ContentLength is null when the server sends no length, and then only the final
            // report of 1 is made.
            long? totalBytes = response.Content.Headers.ContentLength;
            await using Stream source = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using (FileStream destination = new(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 128 * 1024,
                options: FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                byte[] buffer = new byte[128 * 1024];
                long downloadedBytes = 0;
                int bytesRead;

                while ((bytesRead = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await destination.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                    downloadedBytes += bytesRead;

                    // Example: after 3 MiB of 12 MiB the report is 0.25. Clamping keeps the value
                    // at 1 if the server sends more bytes than it announced.
                    if (totalBytes is > 0)
                    {
                        progress.Report(Math.Clamp(downloadedBytes / (double)totalBytes.Value, 0, 1));
                    }
                }
            }

            // Reported once the file is closed, before verification, so the progress value reaches
            // 1 even without a known length.
            progress.Report(1);

            // The hash is computed after the write stream has been disposed, so every written byte
            // is on disk.
            await VerifyChecksumAsync(temporaryPath, manifest.Sha256, cancellationToken);
            // Overwrite replaces an installer of the same version left by an earlier download.
            File.Move(temporaryPath, installerPath, overwrite: true);
            return installerPath;
        }
        catch
        {
            // Every failure, including cancellation and a checksum mismatch, deletes the partial
            // file and then rethrows the original exception.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }

            throw;
        }
    }

    /// <summary>
    /// UseShellExecute with the "runas" verb asks Windows for elevation, and "/S" and "/UPDATE" are
    /// passed to the installer as separate arguments.
    /// </summary>
    public static void StartInstaller(string installerPath)
    {
        if (!File.Exists(installerPath))
        {
            throw new FileNotFoundException("Загруженный установщик не найден.", installerPath);
        }

        ProcessStartInfo startInfo = new()
        {
            FileName = installerPath,
            UseShellExecute = true,
            Verb = "runas"
        };
        startInfo.ArgumentList.Add("/S");
        startInfo.ArgumentList.Add("/UPDATE");

        // Process.Start may return null without starting a new process, and that case is treated
        // as a failure.
        if (Process.Start(startInfo) is null)
        {
            throw new InvalidOperationException("Не удалось запустить установщик обновления.");
        }
    }

    public void Dispose() => httpClient.Dispose();

    /// <summary>
    /// Hashes the whole file and compares the result with the manifest's hex checksum. The
    /// exception thrown on a mismatch reaches DownloadAsync's catch, which deletes the file.
    /// </summary>
    private static async Task VerifyChecksumAsync(
        string filePath,
        string expectedChecksum,
        CancellationToken cancellationToken)
    {
        await using FileStream stream = new(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            128 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        byte[] actual = await SHA256.HashDataAsync(stream, cancellationToken);
        byte[] expected = Convert.FromHexString(NormalizeFingerprint(expectedChecksum));

        if (!CryptographicOperations.FixedTimeEquals(actual, expected))
        {
            throw new InvalidDataException("Контрольная сумма обновления не совпала. Файл удалён.");
        }
    }

    /// <summary>
    /// Throws InvalidDataException for an unparsable version or a download URL that is not absolute
    /// https. The checksum conversion result is discarded; the call only makes a malformed checksum
    /// throw.
    /// </summary>
    private static void ValidateManifest(LauncherUpdateManifest manifest)
    {
        ParseVersion(manifest.Version);
        if (!Uri.TryCreate(manifest.DownloadUrl, UriKind.Absolute, out Uri? downloadUri) ||
            downloadUri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidDataException("Сервер обновлений вернул небезопасный адрес установщика.");
        }

        Convert.FromHexString(NormalizeFingerprint(manifest.Sha256));
    }

    /// <summary>
    /// Strips a leading v/V and any "-" or "+" suffix; for example, " V2.0.1+build7" becomes
    /// "2.0.1". Version.TryParse needs two to four parts, so "2" alone throws.
    /// </summary>
    private static Version ParseVersion(string value)
    {
        string normalized = value.Trim().TrimStart('v', 'V');
        int suffixStart = normalized.IndexOfAny(['-', '+']);
        if (suffixStart >= 0)
        {
            normalized = normalized[..suffixStart];
        }

        return Version.TryParse(normalized, out Version? version)
            ? version
            : throw new InvalidDataException("Сервер обновлений вернул некорректную версию.");
    }

    private static bool HasSameOrigin(Uri first, Uri second) =>
        first.Scheme.Equals(second.Scheme, StringComparison.OrdinalIgnoreCase) &&
        first.Host.Equals(second.Host, StringComparison.OrdinalIgnoreCase) &&
        first.Port == second.Port;

    private static byte[] ParseFingerprint(string value) => Convert.FromHexString(NormalizeFingerprint(value));

    /// <summary>
    /// Keeps only hex digits, so "AB:CD:…" and spaced forms are accepted. The result must be
    /// exactly 64 characters (32 bytes) or it throws.
    /// </summary>
    private static string NormalizeFingerprint(string value)
    {
        string normalized = new(value.Where(Uri.IsHexDigit).ToArray());
        if (normalized.Length != 64)
        {
            throw new InvalidDataException("В конфигурации указан неверный SHA-256 отпечаток.");
        }

        return normalized;
    }
}
