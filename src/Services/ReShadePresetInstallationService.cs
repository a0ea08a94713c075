/*
 * Installs, checks and removes a fixed set of ReShade preset files and a shader and texture
 * library, taken from a checksummed zip package, inside a plugins directory. InstallAsync verifies
 * the package hash and reads the dependencies.json manifest. It builds everything in a staging
 * folder by copying local entries from the zip and downloading or reusing remote ones, then moves
 * the staged folders into place and moves them back if any step fails. Marker files in both
 * folders record the package hash and the manifest, and IsInstalled, CheckOwnership, OwnsLibrary
 * and Uninstall use them to tell launcher-managed folders from user folders. ReShade.ini search
 * paths and the active preset are always edited on a copy that then replaces the real file.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using DormeTec.Models;

namespace DormeTec.Services;

public sealed class ReShadePresetInstallationService
{
    /// <summary>
    /// Allowed hosts passed to DownloadVerifiedAsync for remote dependency URLs; host comparison
    /// ignores case.
    /// </summary>
    private static readonly HashSet<string> ShaderSourceHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "raw.githubusercontent.com"
    };
    private const string Folder = "StateProtocolPresets";
    private const string Marker = ".state-protocol-presets";
    private const string LibraryMarker = ".state-protocol-library";
    private const string General = "GENERAL";
    private const string DefaultPreset = "03 - Cinematic.ini";
    /// <summary>
    /// Exact values appended to EffectSearchPaths and TexturePath lists; HasSearchPath and
    /// UpdateSearchPath compare against them after turning the platform separator into '/'.
    /// </summary>
    private const string EffectPath = "./reshade-shaders/StateProtocolPresets/Shaders/**";
    private const string TexturePath = "./reshade-shaders/StateProtocolPresets/Textures/**";
    private static readonly string[] PresetFiles =
    [
        "01 - Blooming.ini", "02 - Night Overcast.ini", "03 - Cinematic.ini",
        "04 - Photorealistic Cold.ini", "05 - Photorealistic Warm.ini", "06 - REXY.ini"
    ];

    /// <summary>
    /// True when any one of four known ReShade loader file names exists in the plugins directory;
    /// presets without a loader are not counted as installed.
    /// </summary>
    public static bool HasRuntime(string pluginsDirectory) =>
        File.Exists(Path.Combine(pluginsDirectory, "dxgi.dll")) ||
        File.Exists(Path.Combine(pluginsDirectory, "dxgi.asi")) ||
        File.Exists(Path.Combine(pluginsDirectory, "ReShade.asi")) ||
        File.Exists(Path.Combine(pluginsDirectory, "ReShade64.asi"));

    /// <summary>
    /// The presence of the marker file is what marks the presets folder as launcher-owned rather
    /// than user-created.
    /// </summary>
    public static bool HasPresetInstallation(string pluginsDirectory) => !string.IsNullOrWhiteSpace(pluginsDirectory) &&
        File.Exists(Path.Combine(pluginsDirectory, Folder, Marker));

    public bool IsInstalled(ModConfiguration mod, string pluginsDirectory)
    {
        // Cheap existence checks run first so the file reads below happen only for a plausible
        // installation.
        if (string.IsNullOrWhiteSpace(pluginsDirectory) || !HasPresetInstallation(pluginsDirectory) ||
            !HasRuntime(pluginsDirectory))
            return false;
        try
        {
            var presets = Path.Combine(pluginsDirectory, Folder);
            var library = LibraryPath(pluginsDirectory);
            var ini = Path.Combine(pluginsDirectory, "ReShade.ini");
            // Every condition must hold: the presets marker content equals the expected package
            // hash, the library marker exists, all six presets exist, and both search paths are
            // present in ReShade.ini.
            if (!File.ReadAllText(Path.Combine(presets, Marker)).Trim()
                    .Equals(mod.DownloadSha256, StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(Path.Combine(library, LibraryMarker)) ||
                !PresetFiles.All(file => File.Exists(Path.Combine(presets, file))) ||
                !HasSearchPath(ini, "EffectSearchPaths", EffectPath) ||
                !HasSearchPath(ini, "TextureSearchPaths", TexturePath))
                return false;
            // The library marker holds the serialized manifest written at install time, so this
            // re-reads the exact dependency list that was installed.
            var dependencies = JsonSerializer.Deserialize<Dependency[]>(
                File.ReadAllText(Path.Combine(library, LibraryMarker))) ?? [];
            // An empty manifest counts as not installed; each file is checked only by size against
            // the manifest, not by hash, and a missing file throws FileNotFoundException, which
            // the IOException filter turns into false.
            return dependencies.Length > 0 &&
                dependencies.All(file => IsSafeDependency(file) &&
                    new FileInfo(Path.Combine(library, file.Path)).Length == file.Bytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// The caller must supply an archive whose SHA-256 equals mod.DownloadSha256; on any failure
    /// the previous presets and library folders are moved back and the exception propagates.
    /// </summary>
    public async Task InstallAsync(ModConfiguration mod, string archivePath, string pluginsDirectory,
        ReShadeInstallationService reShade, IProgress<ReShadeInstallProgress>? progress,
        CancellationToken token)
    {
        var presets = Path.Combine(pluginsDirectory, Folder);
        var library = LibraryPath(pluginsDirectory);
        // Refuses to replace an existing presets or library folder that has no marker, so
        // user-made folders are never moved aside.
        CheckOwnership(presets, Marker);
        CheckOwnership(library, LibraryMarker);
        await using var package = File.OpenRead(archivePath);
        var hash = Convert.ToHexString(await SHA256.HashDataAsync(package, token));
        if (!hash.Equals(mod.DownloadSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Контрольная сумма пакета пресетов ReShade не совпала.");
        package.Position = 0;
        // Hashing read the stream to its end, so the position is reset before the zip reader opens
        // it.
        using var zip = new ZipArchive(package, ZipArchiveMode.Read);
        var manifestEntry = zip.GetEntry("dependencies.json");
        // The manifest must exist and declare between 1 and 131072 bytes before it is parsed.
        if (manifestEntry is null || manifestEntry.Length <= 0 || manifestEntry.Length > 131072)
            throw new InvalidDataException("В пакете отсутствует список зависимостей ReShade.");
        await using var manifest = manifestEntry.Open();
        var files = await JsonSerializer.DeserializeAsync<Dependency[]>(manifest, cancellationToken: token) ?? [];
        // Rejects an empty or oversized list, any unsafe entry, and duplicate paths compared
        // case-insensitively, because duplicates would collide on the Windows file system.
        if (files.Length is 0 or > 200 || files.Any(file => !IsSafeDependency(file)) ||
            files.Select(file => file.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != files.Length)
            throw new InvalidDataException("Список зависимостей ReShade повреждён.");

        var id = Guid.NewGuid().ToString("N");
        // The random suffix gives every install attempt its own staging folder, so a leftover
        // stage never collides with a new one.
        var stage = Directory.CreateDirectory(Path.Combine(pluginsDirectory, ".sp-preset-stage-" + id)).FullName;
        var newPresets = Directory.CreateDirectory(Path.Combine(stage, "presets")).FullName;
        var newLibrary = Directory.CreateDirectory(Path.Combine(stage, "library")).FullName;
        var preparedIni = Path.Combine(stage, "ReShade.ini");
        // The presets backup sits next to the live folder, outside the stage, so deleting the
        // stage does not remove it.
        var previousPresets = presets + "-backup-" + id[..8];
        // The old library is kept inside the stage, so a failed rollback that keeps the stage also
        // keeps this copy.
        var previousLibrary = Path.Combine(stage, "previous-library");
        var ini = Path.Combine(pluginsDirectory, "ReShade.ini");
        var installedPresets = false;
        var installedLibrary = false;
        // Set while rollback runs; if a rollback move throws, it stays true and the finally block
        // leaves the stage on disk.
        var keepStaging = false;
        try
        {
            // Each of the six presets must be present in the zip under presets/ and declare no
            // more than 1048576 bytes.
            foreach (var file in PresetFiles)
                await CopyEntryAsync(
                    zip.GetEntry("presets/" + file),
                    Path.Combine(newPresets, file), 1048576, token);
            // Локальные файлы переменного размера тоже проходят жёсткую проверку.
            foreach (var file in files.Where(file => file.Url is null))
            {
                // Entries with no URL are read from library/ in the zip, with the manifest size as
                // the copy limit, and then hash-checked.
                var target = Path.Combine(newLibrary, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                await CopyEntryAsync(
                    zip.GetEntry("library/" + file.Path), target, file.Bytes, token);
                if (!await MatchesAsync(target, file, token))
                    throw new InvalidDataException("Повреждён файл ReShade " + file.Path + ".");
            }
            // done starts at the count of local files, so progress resumes from them; with 10
            // files of which 4 are local, the first finished download gives 10 + 85 × 5 / 10 =
            // 52.5.
            var remoteFiles = files.Where(file => file.Url is not null).ToArray();
            var done = files.Length - remoteFiles.Length;
            progress?.Report(new ReShadeInstallProgress("Загрузка шейдеров и текстур", 10));
            // The linked source cancels on either the caller's token or two minutes of
            // downloading, whichever comes first.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromMinutes(2));
            try
            {
                // At most six remote files are fetched at once; the first exception cancels the
                // rest and surfaces from ForEachAsync.
                await Parallel.ForEachAsync(remoteFiles,
                    new ParallelOptions { MaxDegreeOfParallelism = 6, CancellationToken = timeout.Token },
                    async (file, cancellation) =>
                    {
                // Remote-only: локальные статические файлы берутся из пакета.
                var target = Path.Combine(newLibrary, file.Path);
                // Manifest paths may contain subfolders, so each target's parent directory is
                // created before writing.
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // A file already in the live library is copied instead of downloaded when its size
                // and hash still match the manifest.
                var existing = Path.Combine(library, file.Path);
                if (File.Exists(existing) && await MatchesAsync(existing, file, cancellation))
                    File.Copy(existing, target);
                else
                    await reShade.DownloadVerifiedAsync(new Uri(file.Url!), target, file.Sha256,
                        file.Bytes, ShaderSourceHosts, (_, _) => { }, cancellation);
                // Every staged file, copied or downloaded, is verified again before it can be
                // installed.
                if (!await MatchesAsync(target, file, cancellation))
                    throw new InvalidDataException("Повреждён файл ReShade " + file.Path + ".");
                // The lock serializes the shared counter increment and the Report calls from the
                // parallel workers.
                lock (remoteFiles) progress?.Report(new ReShadeInstallProgress(
                    "Шейдеры и текстуры · " + (++done) + " из " + files.Length,
                    10 + 85d * done / files.Length));
                    });
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested && timeout.IsCancellationRequested)
            {
                // Only a cancellation caused by the two-minute limit becomes an IOException; a
                // cancellation the caller requests passes through unchanged.
                throw new IOException("Шейдеры не загрузились вовремя. Попробуйте ещё раз.");
            }
            // The markers are written last, so a staged folder carries a marker only once all of
            // its files have been verified.
            await File.WriteAllTextAsync(Path.Combine(newPresets, Marker), hash, token);
            await File.WriteAllTextAsync(Path.Combine(newLibrary, LibraryMarker),
                JsonSerializer.Serialize(files), token);
            // With no existing ReShade.ini, the prepared file starts empty and UpdateSearchPath
            // seeds the default ReShade search paths.
            if (File.Exists(ini)) File.Copy(ini, preparedIni);
            UpdateSearchPath(preparedIni, "EffectSearchPaths", EffectPath, true);
            UpdateSearchPath(preparedIni, "TextureSearchPaths", TexturePath, true);
            // PresetPath is replaced with the Cinematic preset only when the current value does
            // not resolve to a usable preset file.
            var active = ReShadeInstallationService.ReadIniValue(preparedIni, General, "PresetPath").Value;
            if (!HasActivePreset(pluginsDirectory, active))
                ReShadeInstallationService.WriteIniValue(
                    preparedIni, General, "PresetPath", "./" + Folder + "/" + DefaultPreset);
            Directory.CreateDirectory(Path.GetDirectoryName(library)!);
            // This is the last point where cancellation is honoured; after it the folder swap runs
            // without checking the token.
            token.ThrowIfCancellationRequested();

            // Swap order: old folders move aside, the staged folders move in, and the prepared ini
            // replaces the real one; each flag records a completed move for the rollback.
            if (Directory.Exists(presets)) Directory.Move(presets, previousPresets);
            if (Directory.Exists(library)) Directory.Move(library, previousLibrary);
            Directory.Move(newPresets, presets);
            installedPresets = true;
            Directory.Move(newLibrary, library);
            installedLibrary = true;
            File.Move(preparedIni, ini, true);
        }
        catch
        {
            // Rollback moves the new folders back into the stage, then restores the previous
            // folders to their live paths.
            keepStaging = true;
            if (installedPresets) Directory.Move(presets, newPresets);
            if (installedLibrary) Directory.Move(library, newLibrary);
            if (Directory.Exists(previousPresets)) Directory.Move(previousPresets, presets);
            if (Directory.Exists(previousLibrary)) Directory.Move(previousLibrary, library);
            keepStaging = false;
            throw;
        }
        finally
        {
            // After success or a completed rollback the stage is deleted; a failed delete is
            // ignored so the original result or exception is not masked.
            if (!keepStaging)
                try { Directory.Delete(stage, true); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Throws when the presets marker is missing, so a presets folder the user created by hand is
    /// never removed.
    /// </summary>
    public void Uninstall(string pluginsDirectory)
    {
        if (!HasPresetInstallation(pluginsDirectory))
            throw new InvalidOperationException("Папка пресетов была создана вручную.");
        var presets = Path.Combine(pluginsDirectory, Folder);
        var library = LibraryPath(pluginsDirectory);
        var ini = Path.Combine(pluginsDirectory, "ReShade.ini");
        var id = Guid.NewGuid().ToString("N")[..8];
        var backup = presets + "-backup-" + id;
        // The library backup is placed inside the presets backup, so one directory holds both for
        // rollback and is deleted once the uninstall has succeeded.
        var libraryBackup = Path.Combine(backup, "shader-library");
        var tempIni = ini + "." + id + ".tmp";
        try
        {
            if (File.Exists(ini))
            {
                // All ini edits go to a temporary copy, so the real ReShade.ini changes only in a
                // single move after the folders are out of the way.
                File.Copy(ini, tempIni);
                UpdateSearchPath(tempIni, "EffectSearchPaths", EffectPath, false);
                UpdateSearchPath(tempIni, "TextureSearchPaths", TexturePath, false);
                // PresetPath is cleared only when it resolves to a file inside the presets folder;
                // the trailing separator stops a sibling folder with a longer name from matching.
                var active = ResolvePresetPath(pluginsDirectory,
                    ReShadeInstallationService.ReadIniValue(tempIni, General, "PresetPath").Value);
                if (active?.StartsWith(presets + Path.DirectorySeparatorChar,
                        StringComparison.OrdinalIgnoreCase) == true)
                    ReShadeInstallationService.WriteIniValue(tempIni, General, "PresetPath", null);
            }
            // If this first move fails there is nothing to restore, and the finally block still
            // removes the temporary ini.
            Directory.Move(presets, backup);
            try
            {
                // The library folder is moved only when it carries the launcher's marker, so a
                // user library at that path is left in place.
                if (File.Exists(Path.Combine(library, LibraryMarker)))
                    Directory.Move(library, libraryBackup);
                if (File.Exists(tempIni)) File.Move(tempIni, ini, true);
            }
            catch
            {
                // Rollback reverses the moves in opposite order, restoring the library before the
                // presets backup that contains it.
                if (Directory.Exists(libraryBackup)) Directory.Move(libraryBackup, library);
                Directory.Move(backup, presets);
                throw;
            }
            // A failed delete of the backup is ignored because the uninstall itself has already
            // succeeded.
            try { Directory.Delete(backup, true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        finally
        {
            // File.Delete does not throw when the file is absent, so this also works after the
            // temporary ini has been moved over ReShade.ini.
            File.Delete(tempIni);
        }
    }

    /// <summary>
    /// Accepts only paths under Shaders/ or Textures/ (ordinal, so case-sensitive) made of
    /// non-empty segments with letters, digits, '.', '-', '_' or space; "Shaders/Sub/a.fxh" passes,
    /// while "Shaders/../x" and backslash paths fail.
    /// </summary>
    private static bool IsSafeDependency(Dependency file) => // SHA-256 и диапазон размера проверяются до I/O
        file is not null && file.Path is not null && file.Sha256 is { Length: 64 } &&
        file.Sha256.All(Uri.IsHexDigit) && file.Bytes is > 0 and <= 26214400 &&
        (file.Path.StartsWith("Shaders/", StringComparison.Ordinal) ||
         file.Path.StartsWith("Textures/", StringComparison.Ordinal)) &&
        file.Path.Split('/').All(part => { // Ни сегмент, ни destination не выходят за пределы папки
            return part.Length > 0 && part is not ("." or "..") &&
                part.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_' or ' ');
        });

    /// <summary>
    /// A missing folder passes; an existing folder passes only when it contains the given marker
    /// file.
    /// </summary>
    private static void CheckOwnership(string path, string marker)
    {
        if (Directory.Exists(path) && !File.Exists(Path.Combine(path, marker)))
            throw new IOException("Лаунчер не может заменить пользовательскую папку " + path + ".");
    }

    /// <summary>
    /// Ownership requires both the expected folder name and the library marker inside it.
    /// </summary>
    internal static bool OwnsLibrary(string path) =>
        Path.GetFileName(path).Equals(Folder, StringComparison.OrdinalIgnoreCase) &&
        File.Exists(Path.Combine(path, LibraryMarker));

    private static string LibraryPath(string pluginsDirectory) =>
        Path.Combine(pluginsDirectory, "reshade-shaders", Folder);

    /// <summary>
    /// Relative values resolve against the full plugins path, for example
    /// "./StateProtocolPresets/03 - Cinematic.ini" becomes that file under the plugins directory; a
    /// value that cannot be resolved yields null.
    /// </summary>
    private static string? ResolvePresetPath(string pluginsDirectory, string? active)
    {
        if (string.IsNullOrWhiteSpace(active)) return null;
        try { return Path.GetFullPath(active, Path.GetFullPath(pluginsDirectory)); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException)
        {
            return null; // Повреждённый PresetPath не должен прерывать удаление
        }
    }

    /// <summary>
    /// File.Exists returns false for null, so an empty or unresolvable PresetPath counts as no
    /// active preset.
    /// </summary>
    private static bool HasActivePreset(string pluginsDirectory, string? active)
    {
        var resolved = ResolvePresetPath(pluginsDirectory, active);
        if (!File.Exists(resolved)) return false;
        var name = Path.GetFileName(resolved);
        // Any existing file counts as active, except the two listed names, which count only with a
        // non-empty Techniques= line.
        return name is not ("StateProtocolRP.ini" or "ReShadePreset.ini") ||
            File.ReadLines(resolved).Any(line => line.StartsWith("Techniques=", StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(line["Techniques=".Length..]));
    }

    /// <summary>
    /// Reads a comma-separated ini value, trimming items and dropping empty ones; a missing key
    /// gives an empty array.
    /// </summary>
    private static string[] SearchPaths(string ini, string key) =>
        ReShadeInstallationService.ReadIniValue(ini, General, key).Value?
            .Split([','], StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries) ?? [];

    /// <summary>
    /// Only the left value is normalised, so the right argument must already use '/'; on Windows
    /// ".\reshade-shaders\StateProtocolPresets\Shaders\**" matches EffectPath.
    /// </summary>
    private static bool SameSearchPath(string left, string right) =>
        left.Replace(Path.DirectorySeparatorChar, '/').Equals(right, StringComparison.OrdinalIgnoreCase);

    private static bool HasSearchPath(string ini, string key, string path) =>
        SearchPaths(ini, key).Any(value => SameSearchPath(value, path));

    /// <summary>
    /// Adding is a no-op when the path is already present; removing writes back the remaining
    /// values, for example "a,EffectPath" becomes "a".
    /// </summary>
    private static void UpdateSearchPath(string ini, string key, string path, bool add)
    {
        var values = SearchPaths(ini, key);
        if (add)
        {
            if (values.All(value => !SameSearchPath(value, path)))
            {
                // Пустой список после удаления должен стать обычной схемой ReShade.
                if (values.Length == 0)
                    values = [".", key == "EffectSearchPaths" ? "./reshade-shaders/Shaders/**" : "./reshade-shaders/Textures/**"];
                ReShadeInstallationService.WriteIniValue(
                    ini, General, key, string.Join(',', values.Append(path)));
            }
            return;
        }
        if (values.Any(value => SameSearchPath(value, path)))
            ReShadeInstallationService.WriteIniValue(ini, General, key,
                string.Join(',', values.Where(value => !SameSearchPath(value, path))));
    }

    private static async Task<bool> MatchesAsync(string path, Dependency file, CancellationToken token)
    {
        await using var input = File.OpenRead(path);
        // Size is compared before hashing, so a wrong-sized file fails without reading its
        // contents.
        return input.Length == file.Bytes &&
            Convert.ToHexString(await SHA256.HashDataAsync(input, token))
                .Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Shape of each dependencies.json entry and of the library marker; a null Url marks a file
    /// shipped inside the zip.
    /// </summary>
    private sealed record Dependency(string Path, string Sha256, long Bytes, string? Url);

    private static async Task CopyEntryAsync(
        ZipArchiveEntry? entry, string destination, long sizeLimit, CancellationToken token)
    {
        // The declared entry length is checked against the caller's limit before any bytes are
        // copied.
        if (entry is null || entry.Length <= 0 || entry.Length > sizeLimit)
            throw new InvalidDataException("Файл в пакете пресетов ReShade отсутствует или повреждён.");
        await using var input = entry.Open();
        // CreateNew: даже при гонке потоков не перезапишет уже установленный файл
        await using var output = new FileStream(
            destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true);
        // Copies the entry's decompressed stream into the newly created file, honouring the
        // cancellation token.
        await input.CopyToAsync(output, token);
    }
}
