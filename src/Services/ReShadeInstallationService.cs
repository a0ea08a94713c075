using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace DormeTec.Services;

/// <summary>
/// Percentage is the progress value shown alongside Status.
/// </summary>
public sealed record ReShadeInstallProgress(string Status, double Percentage);

/// <summary>Результат установки ReShade: SHA-256 библиотеки среды выполнения и количество установленных файлов.</summary>
public sealed record ReShadeInstallResult(string RuntimeSha256, int InstalledFileCount);

/// <summary>
/// Shared helpers of the ReShade installs: verified downloads from allowed hosts and ReShade.ini
/// edits. Owns its HttpClient and must be disposed.
/// </summary>
public sealed class ReShadeInstallationService : IDisposable
{
    /// <summary>
    /// No client-wide timeout: the caller's token bounds each download.
    /// </summary>
    private readonly HttpClient httpClient = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// Returns the key's value, or null when the file, the section or the key is missing; section
    /// and key names are compared ignoring case.
    /// </summary>
    public static (bool Found, string? Value) ReadIniValue(string path, string section, string key)
    {
        var (lines, _, _, line) = Locate(path, section, key);
        return line < 0 ? (false, null) : (true, lines[line][(lines[line].IndexOf('=') + 1)..].Trim());
    }

    /// <summary>
    /// Creates the file or the section when missing, replaces the key's line or removes it when
    /// value is null; every other line stays as it is.
    /// </summary>
    public static void WriteIniValue(string path, string section, string key, string? value)
    {
        var (lines, start, end, line) = Locate(path, section, key);
        if (value is null)
        {
            if (line < 0) return;
            lines.RemoveAt(line);
        }
        else if (line >= 0)
        {
            lines[line] = key + "=" + value;
        }
        else if (start < 0)
        {
            if (lines.Count > 0 && !string.IsNullOrWhiteSpace(lines[^1])) lines.Add(string.Empty);
            lines.Add("[" + section + "]");
            lines.Add(key + "=" + value);
        }
        else
        {
            // A new key goes after the section's last non-blank line, before the blank line that
            // separates it from the next section.
            while (end > start + 1 && string.IsNullOrWhiteSpace(lines[end - 1])) end--;
            lines.Insert(end, key + "=" + value);
        }
        File.WriteAllLines(path, lines);
    }

    /// <summary>
    /// Downloads over HTTPS from the allowed hosts only, the final address after redirects
    /// included; never reads more than the expected size, and the file takes the target name only
    /// once its size and SHA-256 match. Progress gets the bytes received and the expected total.
    /// </summary>
    public async Task DownloadVerifiedAsync(Uri uri, string targetPath, string sha256, long bytes,
        IReadOnlySet<string> allowedHosts, Action<long, long> progress, CancellationToken token)
    {
        EnsureAllowed(uri, allowedHosts);
        var temporaryPath = targetPath + ".download";
        try
        {
            using var response = await httpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            EnsureAllowed(response.RequestMessage?.RequestUri, allowedHosts);
            if (response.Content.Headers.ContentLength > bytes)
                throw new InvalidDataException("Файл ReShade больше ожидаемого размера.");
            await using (var source = await response.Content.ReadAsStreamAsync(token))
            await using (var destination = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write,
                FileShare.None, 81920, FileOptions.Asynchronous))
            {
                var buffer = new byte[81920];
                long received = 0;
                int read;
                // At most one byte past the expected size is asked for, enough to tell an oversized
                // file.
                while ((read = await source.ReadAsync(
                    buffer.AsMemory(0, (int)Math.Min(buffer.Length, bytes + 1 - received)), token)) > 0)
                {
                    received += read;
                    if (received > bytes)
                        throw new InvalidDataException("Файл ReShade больше ожидаемого размера.");
                    await destination.WriteAsync(buffer.AsMemory(0, read), token);
                    progress(received, bytes);
                }
                if (received != bytes)
                    throw new InvalidDataException("Файл ReShade загружен не полностью.");
            }

            await using (var written = File.OpenRead(temporaryPath))
            {
                if (!Convert.ToHexString(await SHA256.HashDataAsync(written, token))
                        .Equals(sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Контрольная сумма файла ReShade не совпала.");
            }
            File.Move(temporaryPath, targetPath, true);
        }
        catch
        {
            File.Delete(temporaryPath);
            throw;
        }
    }

    public void Dispose() => httpClient.Dispose();

    private static void EnsureAllowed(Uri? uri, IReadOnlySet<string> allowedHosts)
    {
        if (uri is null || uri.Scheme != Uri.UriSchemeHttps || !allowedHosts.Contains(uri.Host))
            throw new InvalidDataException("Файл ReShade запрошен с недоверенного адреса.");
    }

    /// <summary>
    /// Reads the file's lines (none when it is missing) and finds the section's header, the line
    /// that ends it and the key's line; -1 stands for what is not there.
    /// </summary>
    private static (List<string> Lines, int Start, int End, int Line) Locate(string path, string section, string key)
    {
        var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : [];
        var start = lines.FindIndex(line => line.Trim().Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase));
        if (start < 0) return (lines, -1, -1, -1);
        var end = lines.FindIndex(start + 1, line => line.TrimStart().StartsWith('['));
        if (end < 0) end = lines.Count;
        var found = lines.FindIndex(start + 1, end - start - 1, line =>
            line.Contains('=') && line[..line.IndexOf('=')].Trim().Equals(key, StringComparison.OrdinalIgnoreCase));
        return (lines, start, end, found);
    }
}
