/*
 * Installs and removes a set of up to three CoreFX RPF packages in the mods folder that sits
 * beside the given plugins folder. InstallAsync checks a zip against an expected SHA-256 and its
 * exact entry list. InstallFilesAsync then copies each package into a fresh stage folder,
 * validates its size and header, and moves only packages not already present into mods along with
 * a JSON manifest of names and hashes. Uninstall reads that manifest and refuses to act if any
 * recorded file's hash changed. Otherwise it moves the files and the manifest into a stage folder,
 * which is then deleted.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DormeTec.Services;

public sealed class CoreFxRpfInstallationService
{
    /// <summary>
    /// Kind suffixes: GetKind maps a file name to whichever of these it ends with, so a prefix such
    /// as "A_" or "O_" still counts as the same package.
    /// </summary>
    private const string MainPackage = "corefxPack.rpf";
    private const string VisualPackage = "corefxVisualsettings.rpf";
    private const string WeatherPackage = "corefxWeatherXML.rpf";
    /// <summary>
    /// Its presence in mods is what marks the packages as installed by this service.
    /// </summary>
    private const string Manifest = ".obvavex-corefx-rpf.json";
    /// <summary>
    /// 1 GiB (1073741824 bytes), the upper bound for each unpacked package.
    /// </summary>
    private const long MaximumPackageSize = 1024 * 1024 * 1024;

    private static readonly string[] PackageNames =
    [
        "A_corefxPack.rpf",
        "O_corefxVisualsettings.rpf",
        "O_corefxWeatherXML.rpf"
    ];

    private static readonly string[] PackageSuffixes =
    [
        MainPackage,
        VisualPackage,
        WeatherPackage
    ];

    /// <summary>
    /// Allows only letters, digits, underscore and hyphen before ".rpf", so a name with a path
    /// separator, space or extra dot never gets a kind.
    /// </summary>
    private static readonly Regex SafeName = new("^[a-zA-Z0-9_-]+\\.rpf$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// True when mods holds any .rpf of the main kind, whether or not this service put it there;
    /// IsManaged checks only for the manifest.
    /// </summary>
    public bool IsInstalled(string pluginsDirectory) => Scan(pluginsDirectory, MainPackage);

    public bool IsManaged(string pluginsDirectory) => Scan(pluginsDirectory, Manifest);

    public async Task<int> InstallAsync(string packagePath, string expectedSha256, string pluginsDirectory, CancellationToken token)
    {
        // The stream is hashed whole, then rewound and reused for the zip, so the archive that is
        // read is the same bytes that matched expectedSha256.
        await using var input = File.OpenRead(packagePath);
        if (!Convert.ToHexString(await SHA256.HashDataAsync(input, token)).Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Контрольная сумма пакета CoreFX не совпала.");
        }

        input.Position = 0;
        using var archive = new ZipArchive(input, ZipArchiveMode.Read);
        // Both lists are sorted ordinally and compared element by element, so a missing, extra,
        // renamed or duplicated entry fails.
        if (!archive.Entries.Select(entry => entry.FullName).Order(StringComparer.Ordinal).SequenceEqual(PackageNames.Order(StringComparer.Ordinal)))
        {
            throw new InvalidDataException("Состав встроенного пакета CoreFX не совпадает с ожидаемым.");
        }

        // Each Source keeps entry.Open rather than an open stream, so entries are decompressed one
        // at a time later; the null-forgiving kind holds because every name was just matched
        // against PackageNames.
        return await InstallFilesAsync(archive.Entries.Select(entry => new Source(entry.Name, GetKind(entry.Name)!, entry.Length, entry.Open)).ToArray(), pluginsDirectory, token);
    }

    public void Uninstall(string pluginsDirectory)
    {
        var mods = ModsDirectory(pluginsDirectory);
        var manifest = Path.Combine(mods, Manifest);
        InstalledFile[]? installed;
        try
        {
            installed = JsonSerializer.Deserialize<InstalledFile[]>(File.ReadAllText(manifest));
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("Список установленных файлов CoreFX повреждён.", exception);
        }

        // Accepts 1 to 3 entries with valid names and distinct kinds, which is what
        // InstallFilesAsync can write; a null result or null entry also counts as corrupt.
        if (installed is null || installed.Length is < 1 or > 3 ||
            installed.Any(file => file?.Name is null || GetKind(file.Name) is null) ||
            installed.Select(file => GetKind(file.Name)).Distinct().Count() != installed.Length)
        {
            throw new InvalidDataException("Список установленных файлов CoreFX повреждён.");
        }

        // Files already removed by hand are skipped; only those still present are hashed and
        // moved.
        var existing = installed.Where(file => File.Exists(Path.Combine(mods, file.Name))).ToArray();
        foreach (var file in existing)
        {
            using var input = File.OpenRead(Path.Combine(mods, file.Name));
            // Any mismatch aborts before anything is moved, so a modified package stays where it
            // is.
            if (!Convert.ToHexString(SHA256.HashData(input)).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Файлы CoreFX были изменены после импорта. Их текущая версия сохранена.");
            }
        }

        var stage = CreateStage(mods);
        var moved = new List<string>();
        try
        {
            // The manifest is moved last, so IsManaged stays true until every package file has
            // left mods.
            foreach (var name in existing.Select(file => file.Name).Append(Manifest))
            {
                File.Move(Path.Combine(mods, name), Path.Combine(stage, name));
                moved.Add(name);
            }
        }
        catch
        {
            foreach (var name in moved)
            {
                File.Move(Path.Combine(stage, name), Path.Combine(mods, name));
            }

            // Every moved file is back in mods, so nothing in the stage is still needed.
            Directory.Delete(stage, recursive: true);
            throw;
        }

        Directory.Delete(stage, recursive: true);
    }

    private static async Task<int> InstallFilesAsync(Source[] sources, string pluginsDirectory, CancellationToken token)
    {
        // First rejects a set without the main package, then any set with two sources of one kind,
        // e.g. two names both ending in corefxPack.rpf.
        if (!sources.Any(source => source.Kind == MainPackage))
        {
            throw new InvalidDataException("В пакете не найден основной RPF CoreFX для FiveM Legacy.");
        }

        if (sources.GroupBy(source => source.Kind).Any(group => group.Count() != 1))
        {
            throw new InvalidDataException("В пакете несколько вариантов одного RPF. Выберите нужный файл из папки с одним комплектом CoreFX.");
        }

        var mods = ModsDirectory(pluginsDirectory);
        Directory.CreateDirectory(mods);
        var stage = CreateStage(mods);
        var manifest = Path.Combine(mods, Manifest);
        var newlyInstalled = new List<InstalledFile>();
        var committed = new List<InstalledFile>();
        try
        {
            // Checked inside the try so the finally still removes the stage just created.
            if (File.Exists(manifest))
            {
                throw new InvalidDataException("Пакет CoreFX уже установлен через лаунчер.");
            }

            var current = Directory.GetFiles(mods, "*.rpf");
            foreach (var source in sources)
            {
                if (source.Size is < 16 or > MaximumPackageSize)
                {
                    throw new InvalidDataException("Недопустимый размер архива CoreFX.");
                }

                var existing = current
                    .Where(file => GetKind(Path.GetFileName(file)) == source.Kind)
                    .ToArray();
                if (existing.Length > 1)
                {
                    throw new InvalidDataException("В FiveM уже находятся несколько вариантов одного пакета CoreFX.");
                }

                // The first four bytes must equal "7FPR". They are already consumed from the
                // stream, so they are written to the candidate before the rest is copied.
                using (var input = source.Open())
                {
                    var header = new byte[4];
                    await input.ReadExactlyAsync(header, token);
                    if (!header.AsSpan().SequenceEqual("7FPR"u8))
                    {
                        throw new InvalidDataException(source.Name + " не является архивом RPF7.");
                    }

                    var candidate = Path.Combine(stage, source.Name);
                    await using (var output = File.Create(candidate))
                    {
                        await output.WriteAsync(header, token);
                        await input.CopyToAsync(output, token);
                        if (output.Length != source.Size)
                        {
                            throw new InvalidDataException("Размер распакованного файла CoreFX изменился.");
                        }
                    }

                    await using var packed = File.OpenRead(candidate);
                    var hash = Convert.ToHexString(await SHA256.HashDataAsync(packed, token));
                    // A same-kind file already in mods is accepted only if its length and SHA-256
                    // equal the staged copy; it is then left untouched, kept out of the manifest
                    // and not counted.
                    if (existing.Length == 1)
                    {
                        await using var installed = File.OpenRead(existing[0]);
                        if (installed.Length != source.Size || !Convert.ToHexString(await SHA256.HashDataAsync(installed, token)).Equals(hash, StringComparison.Ordinal))
                        {
                            throw new InvalidDataException("В FiveM уже установлен другой вариант " + source.Kind + ". Файл сохранён.");
                        }

                        continue;
                    }

                    newlyInstalled.Add(new InstalledFile(source.Name, hash));
                }
            }

            // When every package was already present, nothing is moved and no manifest is written,
            // so the result 0 leaves the folder unmanaged.
            if (newlyInstalled.Count == 0)
            {
                return 0;
            }

            var stagedManifest = Path.Combine(stage, Manifest);
            // The manifest is written in full in the stage and moved into mods only after every
            // listed file, so it appears only once they are all in place.
            await File.WriteAllTextAsync(stagedManifest, JsonSerializer.Serialize(newlyInstalled), token);
            token.ThrowIfCancellationRequested();
            foreach (var file in newlyInstalled)
            {
                File.Move(Path.Combine(stage, file.Name), Path.Combine(mods, file.Name));
                committed.Add(file);
            }

            File.Move(stagedManifest, manifest);
            return newlyInstalled.Count;
        }
        catch
        {
            // Only files already moved into mods are deleted; files still in the stage go with it
            // in the finally block.
            foreach (var file in committed)
            {
                File.Delete(Path.Combine(mods, file.Name));
            }

            throw;
        }
        finally
        {
            Directory.Delete(stage, recursive: true);
        }
    }

    private static string? GetKind(string name)
    {
        // Returns the matching suffix, or null when the name fails SafeName or ends with none;
        // e.g. "O_corefxWeatherXML.rpf" gives WeatherPackage, while "corefx pack.rpf" gives null.
        return SafeName.IsMatch(name) ? PackageSuffixes.FirstOrDefault(suffix =>
            name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) : null;
    }

    /// <summary>
    /// Takes the parent of the plugins folder: "game\plugins\" is trimmed to "game\plugins", whose
    /// parent yields "game\mods".
    /// </summary>
    private static string ModsDirectory(string pluginsDirectory) => Path.Combine(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(pluginsDirectory))!, "mods");

    private static string CreateStage(string mods)
    {
        // The stage is a uniquely named sibling of mods, not a child, so its .rpf files never show
        // up in scans of mods.
        var stage = Path.Combine(Path.GetDirectoryName(mods)!, ".obvavex-corefx-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        return stage;
    }

    private static bool Scan(string pluginsDirectory, string suffix)
    {
        if (string.IsNullOrWhiteSpace(pluginsDirectory))
        {
            return false;
        }

        // IO and permission errors while probing make the result false instead of propagating.
        try
        {
            var mods = ModsDirectory(pluginsDirectory);
            // The manifest is a plain existence check; any other suffix looks for a .rpf in mods
            // whose kind equals it.
            return suffix == Manifest
                ? File.Exists(Path.Combine(mods, Manifest))
                : Directory.Exists(mods) && Directory.EnumerateFiles(mods, "*.rpf").Any(file => GetKind(Path.GetFileName(file)) == suffix);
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

    private sealed record Source(string Name, string Kind, long Size, Func<Stream> Open);
    /// <summary>
    /// Sha256 holds uppercase hex from Convert.ToHexString and is compared case-insensitively on
    /// removal.
    /// </summary>
    private sealed record InstalledFile(string Name, string Sha256);
}
