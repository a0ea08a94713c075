/*
 * Builds the mod list by merging configured mods with the *.asi files found in the "mods" folder
 * under the application base directory, and resolves package and preview paths for each mod. A
 * configured entry matching a file by InstalledFileName (case-insensitive) only gets a default
 * LocalPackagePath, while an unmatched file becomes a generated entry. Disk lookups go through
 * ResolveCatalogFile, which returns a path only for an existing file inside the mods folder.
 * Embedded packages are copied to uniquely named files in per-user local application data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DormeTec.Models;

namespace DormeTec.Services;

public sealed class ModCatalogService
{
    public string CatalogDirectory => Path.Combine(AppContext.BaseDirectory, "mods");

    public IReadOnlyList<ModConfiguration> Load(IEnumerable<ModConfiguration> configuredMods)
    {
        List<ModConfiguration> result = configuredMods.ToList();
        // Without a mods folder, the configured list is returned unchanged.
        if (!Directory.Exists(CatalogDirectory))
        {
            return result;
        }

        // Seeded with the configured file names; Add below returns false for a name already
        // present, so each file yields at most one generated entry.
        HashSet<string> knownFiles = new(result.Select(mod => mod.InstalledFileName), StringComparer.OrdinalIgnoreCase);
        foreach (string path in Directory.EnumerateFiles(CatalogDirectory, "*.asi", SearchOption.TopDirectoryOnly))
        {
            string fileName = Path.GetFileName(path);
            ModConfiguration? existing = result.FirstOrDefault(mod =>
                mod.InstalledFileName.Equals(fileName, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
            {
                // A configured LocalPackagePath is kept; only an empty one is replaced with the
                // path of the found file.
                if (string.IsNullOrWhiteSpace(existing.LocalPackagePath))
                {
                    existing.LocalPackagePath = Path.Combine("mods", fileName);
                }
                continue;
            }
            if (!knownFiles.Add(fileName))
            {
                continue;
            }

            // Example: "fast_reload.asi" gives the name "fast reload" and, through CreateId, the
            // Id "fast-reload".
            string name = Path.GetFileNameWithoutExtension(fileName).Replace('_', ' ');
            result.Add(new ModConfiguration
            {
                Id = CreateId(name),
                Name = name,
                Version = "Локальная",
                Author = "ObvaVex RP",
                Category = "Скрипты",
                Description = "Клиентский ASI-плагин из локального каталога ObvaVex RP.",
                LocalPackagePath = Path.Combine("mods", fileName),
                PreviewImagePath = FindMatchingImage(fileName),
                PackageFilePattern = fileName,
                InstalledFileName = fileName,
                SizeText = FormatBytes(new FileInfo(path).Length),
                Compatibility = "FiveM Legacy"
            });
        }

        return result;
    }

    /// <summary>
    /// When LocalPackagePath is empty, falls back to "mods/" plus InstalledFileName.
    /// </summary>
    public string? ResolvePackagePath(ModConfiguration mod) =>
        ResolveCatalogFile(mod.LocalPackagePath, mod.InstalledFileName);

    /// <summary>
    /// Returns null when the mod has no embedded resource name, and throws when the name is set but
    /// the resource is missing from the assembly.
    /// </summary>
    public async Task<string?> MaterializeBundledPackageAsync(ModConfiguration mod, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(mod.BundledResourceName))
        {
            return null;
        }

        await using Stream? resourceStream = typeof(ModCatalogService).Assembly.GetManifestResourceStream(mod.BundledResourceName);
        if (resourceStream is null)
        {
            throw new InvalidDataException($"Встроенный пакет мода {mod.Name} не найден в launcher.");
        }

        // Any resource name not ending in ".zip" is written with an ".asi" extension.
        string extension = mod.BundledResourceName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? ".zip" : ".asi";
        string temporaryDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ObvaVexRP",
            "ModPackages");
        Directory.CreateDirectory(temporaryDirectory);

        // The Guid makes every name unique, so FileMode.CreateNew does not collide with earlier
        // copies. CreateId keeps the Id safe for a file name.
        string packagePath = Path.Combine(temporaryDirectory, $"{CreateId(mod.Id)}-{Guid.NewGuid():N}{extension}");
        try
        {
            // Disposal at the end of the try block closes the file before the caller receives the
            // path. This method does not delete the file when the copy succeeds.
            await using FileStream packageStream = new(
                packagePath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 80 * 1024,
                FileOptions.Asynchronous);
            await resourceStream.CopyToAsync(packageStream, cancellationToken);
            return packagePath;
        }
        catch
        {
            // Delete failures are ignored so that the original copy exception is the one rethrown.
            try
            {
                File.Delete(packagePath);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            throw;
        }
    }

    public string? ResolvePreviewImagePath(ModConfiguration mod)
    {
        string? local = ResolveCatalogFile(mod.PreviewImagePath, null);
        if (local is not null)
        {
            return local;
        }

        string bundled = mod.PreviewImagePath.Replace('\\', '/').TrimStart('/');
        return bundled.StartsWith("mods/images/", StringComparison.OrdinalIgnoreCase) &&
               (bundled.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
                bundled.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) ||
                bundled.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            ? "pack://application:,,,/" + bundled
            : null;
    }

    /// <summary>
    /// GetFullPath collapses ".." segments, and the trailing separator keeps a sibling folder such
    /// as "mods2" from passing the prefix test. For example, "mods/../x.asi" resolves outside the
    /// catalog and returns null.
    /// </summary>
    private string? ResolveCatalogFile(string configuredPath, string? fallbackFileName)
    {
        string relative = configuredPath;
        if (string.IsNullOrWhiteSpace(relative) && !string.IsNullOrWhiteSpace(fallbackFileName))
        {
            relative = Path.Combine("mods", fallbackFileName);
        }
        if (string.IsNullOrWhiteSpace(relative))
        {
            return null;
        }

        string full = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, relative));
        string catalog = Path.GetFullPath(CatalogDirectory) + Path.DirectorySeparatorChar;
        return full.StartsWith(catalog, StringComparison.OrdinalIgnoreCase) && File.Exists(full) ? full : null;
    }

    /// <summary>
    /// Looks for a .jpg, then .jpeg, then .png image with the package's base name under
    /// mods/images. Returns the relative path, or an empty string when none exists.
    /// </summary>
    private string FindMatchingImage(string packageFileName)
    {
        string baseName = Path.GetFileNameWithoutExtension(packageFileName);
        foreach (string extension in new[] { ".jpg", ".jpeg", ".png" })
        {
            string relative = Path.Combine("mods", "images", baseName + extension);
            if (ResolveCatalogFile(relative, null) is not null)
            {
                return relative;
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Lowercases the value, turns every non-letter, non-digit character into "-" and trims dashes
    /// from the ends; "My Mod v2.0" becomes "my-mod-v2-0". Runs of dashes inside the value are not
    /// merged.
    /// </summary>
    private static string CreateId(string value)
    {
        string normalized = new(value.ToLowerInvariant().Select(character =>
            char.IsLetterOrDigit(character) ? character : '-').ToArray());
        return normalized.Trim('-');
    }

    /// <summary>
    /// Uses binary units and the current culture's number format; for example, 1,572,864 bytes
    /// gives "1.5 МБ". Anything under 1 MiB shows as whole kilobytes with a minimum of 1, so 0 or
    /// 300 bytes shows as "1 КБ".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes >= 1_073_741_824)
        {
            return $"{bytes / 1_073_741_824d:0.##} ГБ";
        }
        if (bytes >= 1_048_576)
        {
            return $"{bytes / 1_048_576d:0.##} МБ";
        }

        return $"{Math.Max(1, bytes / 1024d):0} КБ";
    }
}
