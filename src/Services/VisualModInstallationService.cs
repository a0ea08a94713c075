/*
 * Installs and removes one visualsettings.dat file under citizen/common/data in the parent of the
 * plugins directory. InstallAsync checks the downloaded zip against DownloadSha256, requires
 * exactly that single entry, extracts it to a temporary file and checks the result against
 * SecondaryDownloadSha256. When it overwrites an existing file it keeps a .obvavex.bak backup.
 * When it creates a new file it writes a .obvavex.new marker holding the hash. Uninstall uses
 * these records to either delete the file or restore the backup.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;

namespace DormeTec.Services
{
    public sealed class VisualModInstallationService
    {
        /// <summary>
        /// The comparison is exact and case-sensitive.
        /// </summary>
        public static bool Manages(Models.ModConfiguration mod)
        {
            return mod.InstallationType == "visualsettings";
        }

        /// <summary>
        /// A file counts as installed only when its hash matches the package hash, and I/O or
        /// permission errors are reported as not installed.
        /// </summary>
        public bool IsInstalled(Models.ModConfiguration mod, string pluginsDirectory)
        {
            if (string.IsNullOrWhiteSpace(pluginsDirectory))
            {
                return false;
            }

            try
            {
                var target = VisualSettingsPath(pluginsDirectory);
                return File.Exists(target) && MatchesHash(target, mod.SecondaryDownloadSha256);
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        public async Task<ModInstallResult> InstallAsync(
            Models.ModConfiguration mod,
            string archivePath,
            string pluginsDirectory,
            CancellationToken token)
        {
            await using var package = File.OpenRead(archivePath);
            // The whole archive is hashed before it is opened as a zip, and the hex comparison
            // ignores letter case.
            var sha = Convert.ToHexString(await SHA256.HashDataAsync(package, token));
            if (!sha.Equals(mod.DownloadSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Контрольная сумма графического пакета не совпала.");
            }

            package.Position = 0;
            // The stream position was reset just before this line because hashing had read the
            // stream to its end.
            using var zip = new ZipArchive(package, ZipArchiveMode.Read);
            // FullName must match exactly, so an entry inside a folder or with different casing is
            // rejected.
            if (zip.Entries.Count != 1 || zip.Entries[0].FullName != "visualsettings.dat")
            {
                throw new InvalidDataException("В графическом пакете обнаружены неожиданные файлы.");
            }

            var target = VisualSettingsPath(pluginsDirectory);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            var backup = target + ".obvavex.bak";
            var marker = target + ".obvavex.new";
            // An already matching target returns early without touching the backup or marker, so
            // the records from the earlier install stay valid.
            if (File.Exists(target) && MatchesHash(target, mod.SecondaryDownloadSha256))
            {
                return new ModInstallResult(target, sha);
            }

            // A GUID name keeps temporary files unique, and placing them in the target's directory
            // keeps the move and replace on one volume.
            var temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await CopyEntryAsync(zip.Entries.Single(), temp, token);
                if (!MatchesHash(temp, mod.SecondaryDownloadSha256))
                {
                    throw new InvalidDataException("Файл visualsettings.dat повреждён.");
                }

                // This is the last cancellation point before the target is modified.
                token.ThrowIfCancellationRequested();
                if (File.Exists(target))
                {
                    // A stale marker is removed because the file existed before this install, so
                    // Uninstall must restore the backup rather than delete the file. File.Replace
                    // moves the old target into the backup path, overwriting any earlier backup.
                    File.Delete(marker);
                    File.Replace(
                        temp,
                        target,
                        backup);
                }
                else
                {
                    // The marker is written before the move so a newly created file is always
                    // recorded, and it is removed again if the move fails.
                    File.WriteAllText(marker, mod.SecondaryDownloadSha256);
                    try
                    {
                        File.Move(temp, target);
                    }
                    catch
                    {
                        File.Delete(marker);
                        throw;
                    }
                }
            }
            finally
            {
                // This cleans up after a failed verification or replace, since after a successful
                // move or replace the temporary file no longer exists.
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
            }

            return new ModInstallResult(target, sha);
        }

        /// <summary>
        /// Refuses to act unless the current file matches the package hash. A marker holding that
        /// hash means the file was created by the launcher and is deleted. Otherwise a backup is
        /// restored. Without either record it throws.
        /// </summary>
        public void Uninstall(Models.ModConfiguration mod, string pluginsDirectory)
        {
            var target = VisualSettingsPath(pluginsDirectory);
            var backup = target + ".obvavex.bak";
            var marker = target + ".obvavex.new";
            if (!File.Exists(target) || !MatchesHash(target, mod.SecondaryDownloadSha256))
            {
                throw new InvalidDataException(
                    "Восстановление доступно только для пакета, установленного этим лаунчером, с сохранённой копией.");
            }

            if (File.Exists(marker) && File.ReadAllText(marker).Equals(
                mod.SecondaryDownloadSha256,
                StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(target);
                File.Delete(marker);
                return;
            }

            if (File.Exists(backup))
            {
                // With a null backup argument, File.Replace moves the backup's contents into the
                // target and the backup file disappears.
                File.Replace(backup, target, null);
                return;
            }

            throw new InvalidDataException("Пакет уже был установлен вручную. Лаунчер не может восстановить предыдущий файл.");
        }

        private static string ApplicationDirectory(string pluginsDirectory)
        {
            // Trimming first makes "X\plugins\" yield "X" rather than "X\plugins".
            return Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(pluginsDirectory))!;
        }

        private static string VisualSettingsPath(string pluginsDirectory)
        {
            var applicationDirectory = ApplicationDirectory(pluginsDirectory);
            return Path.Combine(
                applicationDirectory,
                "citizen",
                "common",
                "data",
                "visualsettings.dat");
        }

        /// <summary>
        /// Hashes the whole file and compares hex in either case, and file errors propagate to the
        /// caller.
        /// </summary>
        private static bool MatchesHash(string file, string expected)
        {
            using var stream = File.OpenRead(file);
            return Convert.ToHexString(SHA256.HashData(stream))
                .Equals(expected, StringComparison.OrdinalIgnoreCase);
        }

        private static async Task CopyEntryAsync(
            ZipArchiveEntry entry,
            string target,
            CancellationToken token)
        {
            // entry.Length is the uncompressed size declared in the archive, and both empty files
            // and files over 1 MiB are rejected.
            if (entry.Length <= 0 || entry.Length > 1_048_576)
            {
                throw new InvalidDataException("Размер файла графического пакета недопустим.");
            }

            await using var source = entry.Open();
            // FileMode.CreateNew makes the copy fail instead of overwriting if something already
            // exists at the temporary path.
            await using var output = new FileStream(
                target,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                81_920,
                FileOptions.Asynchronous);
            await source.CopyToAsync(output, token);
        }
    }
}
