/*
 * Puts one ASI plugin into a plugins directory, taken from either a ZIP package or a bare file,
 * and reports whether it is present or outdated. InstallAsync copies the plugin to a sibling
 * '.download' file, checks that the copy starts with the MZ signature and hashes it. Only then is
 * the copy moved over the target name, and any failure deletes it. For the mod whose Id matches
 * SirenSettingModId, the package must match the 2.0.5 hash, and an existing file is replaced only
 * when it matches the 2.0.4 hash.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using DormeTec.Models;

namespace DormeTec.Services;

/// <summary>
/// Устанавливает готовые ASI-плагины в официальную папку plugins выбранной сборки.
/// </summary>
public sealed class ModInstallationService
{
    /// <summary>
    /// Size limit of 64 × 1024 × 1024 = 67,108,864 bytes; a size of zero or anything above this is
    /// rejected, for ZIP entries and bare files alike.
    /// </summary>
    private const long MaximumPluginSize = 64L * 1024L * 1024L;
    public const string SirenSettingModId = "siren-setting-limit-adjuster";
    private const string SirenSetting205Sha256 =
        "27F4F336316EE822684D69440DB8A4B8474AE2373DD636D5CE37CD6E65AF4A0E";
    /// <summary>
    /// Hash of the older installed build; this is the only installed file NeedsUpdate reports and
    /// InstallAsync will overwrite.
    /// </summary>
    private const string SirenSetting204Sha256 =
        "0FD3388ADFE7A9E72F98FC2B166E08356FB2EBD1B438B12F9E31B6DA5B5FC5FE";

    /// <summary>Проверяет только наличие ASI-файла.</summary>
    public bool IsInstalled(ModConfiguration mod, string pluginsDirectory)
    {
        // A blank directory means there is no install location, so the method answers false
        // instead of testing a path relative to the working directory.
        if (string.IsNullOrWhiteSpace(pluginsDirectory)) return false;
        return File.Exists(GetTargetPath(mod, pluginsDirectory));
    }

    /// <summary>Старая SirenSetting 2.0.4 проверяется по известному SHA-256; новые версии оставляем пользователю.</summary>
    public bool NeedsUpdate(ModConfiguration mod, string pluginsDirectory)
    {
        if (!mod.Id.Equals(SirenSettingModId, StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(pluginsDirectory))
        {
            return false;
        }

        var target = GetTargetPath(mod, pluginsDirectory);
        if (!File.Exists(target)) return false;
        try
        {
            using var stream = File.OpenRead(target);
            // Convert.ToHexString gives uppercase hex, which is compared ignoring case; any other
            // hash, whether newer or modified, yields false.
            var installedHash = Convert.ToHexString(SHA256.HashData(stream));
            return installedHash.Equals(SirenSetting204Sha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Returns the target path and the uppercase hex SHA-256 of the installed file; on failure it
    /// throws FileNotFoundException, InvalidDataException or InvalidOperationException.
    /// </summary>
    public async Task<ModInstallResult> InstallAsync(
        ModConfiguration mod,
        string downloadedPath,
        string pluginsDirectory,
        CancellationToken cancellationToken = default)
    {
        if (!File.Exists(downloadedPath)) throw new FileNotFoundException("Загруженный файл мода не найден.", downloadedPath);
        Directory.CreateDirectory(pluginsDirectory);

        var targetPath = GetTargetPath(mod, pluginsDirectory);
        // The plugin is staged under a sibling name so the target is never half-written; for
        // example, plugins\x.asi is staged as plugins\x.asi.download.
        var temporaryPath = targetPath + ".download";
        try
        {
            // The block closes the stream before validation and hashing reopen the file, since
            // FileShare.None would otherwise block those reads.
            await using (var destination = new FileStream(
                temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None,
                bufferSize: 81920, FileOptions.SequentialScan | FileOptions.Asynchronous))
            {
                // Detection goes by the leading bytes, not the extension, so both package forms
                // arrive through the same download path.
                if (await IsZipArchiveAsync(downloadedPath, cancellationToken))
                {
                    using var archive = ZipFile.OpenRead(downloadedPath);
                    var entry = FindPluginEntry(archive, mod.PackageFilePattern) ??
                                throw new InvalidDataException("В архиве не найден файл " + mod.PackageFilePattern + ".");
                    // The check uses the uncompressed length that the archive declares for the
                    // entry.
                    if (entry.Length <= 0 || entry.Length > MaximumPluginSize)
                        throw new InvalidDataException("Размер ASI-плагина недопустим.");
                    await using var source = entry.Open();
                    await source.CopyToAsync(destination, cancellationToken);
                }
                else
                {
                    var sourceInfo = new FileInfo(downloadedPath);
                    if (sourceInfo.Length <= 0 || sourceInfo.Length > MaximumPluginSize)
                        throw new InvalidDataException("Размер ASI-плагина недопустим.");
                    await using var source = new FileStream(
                        downloadedPath, FileMode.Open, FileAccess.Read, FileShare.Read,
                        bufferSize: 81920, FileOptions.SequentialScan | FileOptions.Asynchronous);
                    await source.CopyToAsync(destination, cancellationToken);
                }
                await destination.FlushAsync(cancellationToken);
            }

            // The MZ check runs on the staged copy, so content that is not an executable fails
            // here before the target is touched.
            await ValidatePortableExecutableAsync(temporaryPath, cancellationToken);
            var sha256 = await CalculateSha256Async(temporaryPath, cancellationToken);

            if (mod.Id.Equals(SirenSettingModId, StringComparison.OrdinalIgnoreCase))
            {
                // Замена SirenSetting запрещена, если пакет отличается от проверенной версии.
                // Это закрывает подмену страницы/пакета и предотвращает удаление более новых файлов.
                if (!sha256.Equals(SirenSetting205Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Пакет SirenSetting Limit Adjuster не совпал с проверенной версией 2.0.5 для FiveM build 3889.");

                if (File.Exists(targetPath))
                {
                    var installedHash = await CalculateSha256Async(targetPath, cancellationToken);
                    // An identical installed file counts as success; the staged copy is removed
                    // and the target is left untouched.
                    if (installedHash.Equals(sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        TryDelete(temporaryPath);
                        return new ModInstallResult(targetPath, installedHash);
                    }
                    // Only a file with the known older hash may be overwritten; otherwise the
                    // install fails and the catch removes the staged copy.
                    if (!installedHash.Equals(SirenSetting204Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException(
                            "Установленная версия SirenSetting Limit Adjuster отличается от известной старой версии. " +
                            "Файл сохранён, чтобы не заменить более новую или изменённую сборку.");
                }
            }

            // This runs only after every check has passed; overwrite: true replaces any existing
            // target.
            File.Move(temporaryPath, targetPath, overwrite: true);
            return new ModInstallResult(targetPath, sha256);
        }
        catch
        {
            // Every failure, cancellation included, removes the staged copy before the original
            // exception is rethrown.
            TryDelete(temporaryPath);
            throw;
        }
    }

    /// <summary>
    /// A missing file is not an error, but a bad configured name still throws from GetTargetPath.
    /// </summary>
    public void Uninstall(ModConfiguration mod, string pluginsDirectory)
    {
        var target = GetTargetPath(mod, pluginsDirectory);
        if (File.Exists(target)) File.Delete(target);
    }

    private static string GetTargetPath(ModConfiguration mod, string pluginsDirectory)
    {
        // Path.GetFileName strips any directory part, so 'a/b.asi' becomes 'b.asi'; because that
        // differs from the original name, it is rejected, as is any name not ending in .asi.
        var safeFileName = Path.GetFileName(mod.InstalledFileName);
        if (!safeFileName.Equals(mod.InstalledFileName, StringComparison.Ordinal) ||
            !safeFileName.EndsWith(".asi", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Некорректное имя устанавливаемого ASI-плагина.");
        }
        return Path.Combine(pluginsDirectory, safeFileName);
    }

    private static ZipArchiveEntry? FindPluginEntry(ZipArchive archive, string filePattern)
    {
        // Turns a wildcard pattern into an anchored regex in which * becomes .* and ? becomes one
        // character; for example, 'Siren*.asi' becomes ^Siren.*\.asi$.
        var expression = "^" + Regex.Escape(filePattern)
                                  .Replace(@"\*", ".*", StringComparison.Ordinal)
                                  .Replace(@"\?", ".", StringComparison.Ordinal) + "$";
        // Only the entry's file name is matched, and the full name must also end in .asi; the
        // shallowest path wins, then the shortest, so a root-level copy beats one in a subfolder.
        return archive.Entries
                      .Where(entry => Regex.IsMatch(
                          Path.GetFileName(entry.FullName),
                          expression,
                          RegexOptions.CultureInvariant | RegexOptions.IgnoreCase))
                      .Where(entry => entry.FullName.EndsWith(".asi", StringComparison.OrdinalIgnoreCase))
                      .OrderBy(entry => entry.FullName.Count(character => character is '/' or '\\'))
                      .ThenBy(entry => entry.FullName.Length)
                      .FirstOrDefault();
    }

    private static async Task<bool> IsZipArchiveAsync(string path, CancellationToken cancellationToken)
    {
        var signature = new byte[4];
        await using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: signature.Length, FileOptions.SequentialScan | FileOptions.Asynchronous);
        var read = await stream.ReadAsync(signature, cancellationToken);
        // Requires 'PK' followed by one of the listed third bytes and one of the listed fourth
        // bytes; a file shorter than four bytes is not treated as a ZIP.
        return read == signature.Length && signature[0] == 0x50 && signature[1] == 0x4B &&
               signature[2] is 0x03 or 0x05 or 0x07 &&
               signature[3] is 0x04 or 0x06 or 0x08;
    }

    /// <summary>
    /// Throws when the file is shorter than two bytes or does not start with 'MZ'; nothing further
    /// is checked.
    /// </summary>
    private static async Task ValidatePortableExecutableAsync(string path, CancellationToken cancellationToken)
    {
        var signature = new byte[2];
        await using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: signature.Length, FileOptions.SequentialScan | FileOptions.Asynchronous);
        if (await stream.ReadAsync(signature, cancellationToken) != signature.Length ||
            signature[0] != (byte)'M' || signature[1] != (byte)'Z')
        {
            throw new InvalidDataException("Сайт вернул не ASI-плагин. Установка отменена.");
        }
    }

    /// <summary>
    /// Returns 64 uppercase hex characters, the form every hash comparison in this class expects.
    /// </summary>
    private static async Task<string> CalculateSha256Async(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 81920, FileOptions.SequentialScan | FileOptions.Asynchronous);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        return Convert.ToHexString(hash);
    }

    /// <summary>
    /// Swallows IO and access errors so that cleanup never replaces the exception or result already
    /// in flight.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

public sealed record ModInstallResult(string InstalledPath, string Sha256);
