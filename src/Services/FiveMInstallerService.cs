/*
 * Downloads the FiveM installer over HTTPS into a per-user downloads folder and starts it.
 * DownloadAsync streams the response into a temporary file while reporting progress and checks
 * where redirects ended up. Only after the file is complete does it replace any earlier copy.
 * StartInstaller launches the saved file through the shell, and the service owns its HttpClient,
 * which Dispose releases.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;

namespace DormeTec.Services;

public sealed record FiveMDownloadProgress(long BytesReceived, long? TotalBytes)
{
    /// <summary>
    /// Percent of TotalBytes received, clamped to 0–100; e.g. 50 of 200 bytes gives 25, while a
    /// missing or zero length gives 0.
    /// </summary>
    public double Percentage =>
        TotalBytes is > 0
            ? Math.Clamp(BytesReceived * 100.0 / TotalBytes.Value, 0, 100)
            : 0;
}

public sealed class FiveMInstallerService : IDisposable
{
    private static readonly Uri DownloadUri = new("https://runtime.fivem.net/client/FiveM.exe");
    /// <summary>
    /// Hosts the download may finish on after redirects, compared case-insensitively.
    /// </summary>
    private static readonly HashSet<string> AllowedDownloadHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "runtime.fivem.net",
        "content.cfx.re"
    };
    private readonly HttpClient httpClient;
    private readonly string downloadDirectory;

    public FiveMInstallerService()
    {
        httpClient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true })
        {
            // No overall timeout, so a slow large download isn't cut off; the caller's token is
            // how it gets stopped.
            Timeout = Timeout.InfiniteTimeSpan
        };
        downloadDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ObvaVexRP",
            "Downloads");
    }

    public async Task<string> DownloadAsync(IProgress<FiveMDownloadProgress>? progress, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(downloadDirectory);
        var installerPath = Path.Combine(downloadDirectory, "FiveM.exe");
        var temporaryPath = installerPath + ".download";

        try
        {
            // ResponseHeadersRead returns once headers arrive, so the body is streamed rather than
            // buffered in memory.
            using var response = await httpClient.GetAsync(DownloadUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();

            // After redirects this is the address that actually served the response; it must be
            // HTTPS on an allowed host before any bytes are written.
            var finalUri = response.RequestMessage?.RequestUri
                ?? throw new InvalidDataException("Не удалось определить адрес загрузки FiveM.");
            if (finalUri.Scheme != Uri.UriSchemeHttps || !AllowedDownloadHosts.Contains(finalUri.Host))
            {
                throw new InvalidDataException("Сервер FiveM перенаправил загрузку на недоверенный адрес.");
            }
            // May be null when the server sends no length, in which case progress reports 0
            // percent.
            var totalBytes = response.Content.Headers.ContentLength;

            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var destination = new FileStream(
                temporaryPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 81920,
                FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                var buffer = new byte[81920];
                long bytesReceived = 0;
                int bytesRead;
                while ((bytesRead = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await destination.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                    bytesReceived += bytesRead;
                    progress?.Report(new FiveMDownloadProgress(bytesReceived, totalBytes));
                }

                await destination.FlushAsync(cancellationToken);
            }

            // FiveM.exe is replaced only after a complete write, so an interrupted download never
            // leaves a partial installer under that name.
            File.Move(temporaryPath, installerPath, overwrite: true);
            return installerPath;
        }
        catch
        {
            // Removes the partial .download file on any failure or cancellation, then rethrows.
            File.Delete(temporaryPath);
            throw;
        }
    }

    public static Process StartInstaller(string installerPath)
    {
        // Runs through the shell with the download folder as working directory; a null result from
        // Process.Start becomes an exception.
        var startInfo = new ProcessStartInfo(installerPath)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(installerPath)
        };

        return Process.Start(startInfo)
            ?? throw new InvalidOperationException("Не удалось запустить установщик FiveM.");
    }

    public void Dispose()
    {
        httpClient.Dispose();
    }
}
