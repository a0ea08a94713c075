/*
 * Exercises the mod services in temporary folders. The catalog merges plugin files found in its
 * folder with configured mods. The plugin installer handles bare and zipped .asi files. Further
 * installers cover a visual settings file, a preset package and a set of archives. Each installer
 * is expected to refuse wrong hashes, wrong contents or paths that leave their folder, and to
 * leave nothing behind when it does. Installers write under a fresh plugins folder from
 * Packages.NewPluginsDirectory, so the mods and citizen folders they use sit beside it inside one
 * temporary root.
 */
using System.Text;
using System.Text.Json;
using DormeTec.Models;
using DormeTec.Services;

namespace DormeTec.Tests;

public sealed class ModCatalogTests
{
    private readonly ModCatalogService service = new();

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts with the catalog folder
    /// emptied and an images subfolder created. Files from an earlier test therefore cannot change
    /// the counts checked below.
    /// </summary>
    public ModCatalogTests()
    {
        if (Directory.Exists(service.CatalogDirectory)) Directory.Delete(service.CatalogDirectory, true);
        Directory.CreateDirectory(Path.Combine(service.CatalogDirectory, "images"));
    }

    [Fact]
    public void LoadMergesCatalogPluginsAndFillsConfiguredPaths()
    {
        // 2048 bytes, which the test expects to be shown as "2 КБ" (2048 / 1024).
        File.WriteAllBytes(Path.Combine(service.CatalogDirectory, "Fast_Run.asi"), new byte[2048]);
        File.WriteAllBytes(Path.Combine(service.CatalogDirectory, "images", "Fast_Run.png"), [1]);
        File.WriteAllBytes(Path.Combine(service.CatalogDirectory, "Known.asi"), [1]);
        // The configured name differs from Known.asi only in case. Load is expected to fill
        // LocalPackagePath with the file's actual name under mods, and not to list that file a
        // second time.
        var configured = new ModConfiguration { Id = "known", InstalledFileName = "known.asi" };

        var mods = service.Load([configured]);

        // Two entries: the configured mod first, then the one built from Fast_Run.asi.
        Assert.Equal(2, mods.Count);
        Assert.Equal(Path.Combine("mods", "Known.asi"), configured.LocalPackagePath);
        var merged = mods[1];
        // From the file name, the id is lower case with the underscore turned into a hyphen, and
        // the display name has the underscore turned into a space.
        Assert.Equal(("fast-run", "Fast Run", "2 КБ"), (merged.Id, merged.Name, merged.SizeText));
        Assert.Equal(Path.Combine(service.CatalogDirectory, "Fast_Run.asi"), service.ResolvePackagePath(merged));
        // The preview is found under images by the same base name with .png.
        Assert.Equal(Path.Combine(service.CatalogDirectory, "images", "Fast_Run.png"), service.ResolvePreviewImagePath(merged));
    }

    [Fact]
    public async Task PathsOutsideTheCatalogAndMissingBundledPackagesAreRefused()
    {
        // A real file exists at the target, so the null below comes from the path leaving the
        // catalog rather than from a missing file.
        File.WriteAllBytes(Path.Combine(AppContext.BaseDirectory, "outside.asi"), [1]);

        Assert.Null(service.ResolvePackagePath(new ModConfiguration { LocalPackagePath = Path.Combine("mods", "..", "outside.asi") }));
        // A bundled resource name that does not exist must raise InvalidDataException rather than
        // yield a path.
        await Assert.ThrowsAsync<InvalidDataException>(() => service.MaterializeBundledPackageAsync(
            new ModConfiguration { Name = "Пакет", BundledResourceName = "missing.zip" }, CancellationToken.None));
    }
}

/// <summary>
/// Each test gets its own plugins and downloads folders, because these fields are set anew for
/// every instance.
/// </summary>
public sealed class ModInstallationTests
{
    private readonly ModInstallationService service = new();
    private readonly string plugins = Packages.NewPluginsDirectory();
    private readonly string downloads = TestSupport.NewDirectory();

    [Fact]
    public async Task BareAndZippedPluginsInstallUnderTheirNameAndUninstall()
    {
        // PackageFilePattern picks the plugin inside a zip: bin/FastRun_v2.asi matches Fast*.asi
        // and readme.txt does not. The installed file always takes InstalledFileName, not the
        // entry's name.
        var mod = new ModConfiguration { Id = "fast-run", InstalledFileName = "FastRun.asi", PackageFilePattern = "Fast*.asi" };
        var bare = Path.Combine(downloads, "download.asi");
        // The content begins with MZ, the executable header the installer is expected to accept.
        File.WriteAllBytes(bare, "MZbare"u8.ToArray());
        var zipped = Packages.Zip(Path.Combine(downloads, "download.zip"),
            ("readme.txt", [1]), ("bin/FastRun_v2.asi", "MZzipped"u8.ToArray()));

        await service.InstallAsync(mod, bare, plugins);
        Assert.Equal("MZbare", File.ReadAllText(Path.Combine(plugins, "FastRun.asi")));
        // The second install goes over the first, and the zipped plugin must replace the bare one
        // under the same name.
        await service.InstallAsync(mod, zipped, plugins);
        Assert.Equal("MZzipped", File.ReadAllText(Path.Combine(plugins, "FastRun.asi")));
        service.Uninstall(mod, plugins);

        Assert.False(service.IsInstalled(mod, plugins));
    }

    [Fact]
    public async Task UnsafePackagesAreRefusedLeavingNothing()
    {
        // The file is named .asi but its content is HTML, so only the content check can refuse it.
        var html = Path.Combine(downloads, "page.asi");
        File.WriteAllText(html, "<html>");
        var plugin = Path.Combine(downloads, "plugin.asi");
        // This file starts with MZ and so passes a header check; the next two refusals rest on the
        // target name and the mod id instead.
        File.WriteAllBytes(plugin, "MZunknown build"u8.ToArray());

        await Assert.ThrowsAsync<InvalidDataException>(() => service.InstallAsync(
            new ModConfiguration { InstalledFileName = "a.asi" }, html, plugins));
        // An InstalledFileName that climbs out of the plugins folder.
        await Assert.ThrowsAsync<InvalidDataException>(() => service.InstallAsync(
            new ModConfiguration { InstalledFileName = Path.Combine("..", "a.asi") }, plugin, plugins));
        // The same MZ file is refused under SirenSettingModId, so that mod id brings a check the
        // plain header does not satisfy.
        await Assert.ThrowsAsync<InvalidDataException>(() => service.InstallAsync(
            new ModConfiguration { Id = ModInstallationService.SirenSettingModId, InstalledFileName = "SirenSetting.asi" }, plugin, plugins));

        // All three refusals must leave the plugins folder completely empty, with no partial or
        // temporary file.
        Assert.Empty(Directory.GetFileSystemEntries(plugins));
    }
}

/// <summary>
/// The visual settings file goes not into plugins but into citizen/common/data/visualsettings.dat
/// beside it.
/// </summary>
public sealed class VisualModInstallationTests
{
    private static readonly byte[] Settings = "visual settings"u8.ToArray();
    private readonly VisualModInstallationService service = new();
    private readonly string plugins = Packages.NewPluginsDirectory();
    private readonly string target;
    private readonly string package;
    private readonly ModConfiguration mod;

    public VisualModInstallationTests()
    {
        target = Path.Combine(plugins, "..", "citizen", "common", "data", "visualsettings.dat");
        package = Packages.Zip(Path.Combine(TestSupport.NewDirectory(), "visual.zip"), ("visualsettings.dat", Settings));
        // DownloadSha256 pins the zip and SecondaryDownloadSha256 pins the extracted settings
        // file, so both the package and its entry are verified.
        mod = new ModConfiguration
        {
            InstallationType = "visualsettings", DownloadSha256 = Packages.Sha256(package), SecondaryDownloadSha256 = Packages.Sha256(Settings)
        };
    }

    [Fact]
    public async Task InstallOverAnExistingFileKeepsItAndRemovalRestoresIt()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // An existing file that install must set aside and uninstall must put back.
        File.WriteAllText(target, "original");

        await service.InstallAsync(mod, package, plugins, CancellationToken.None);
        Assert.True(service.IsInstalled(mod, plugins));
        service.Uninstall(mod, plugins);

        Assert.Equal("original", File.ReadAllText(target));
    }

    [Fact]
    public async Task InstallWhereNoneExistedIsUndoneByRemoval()
    {
        await service.InstallAsync(mod, package, plugins, CancellationToken.None);
        Assert.Equal(Settings, File.ReadAllBytes(target));
        service.Uninstall(mod, plugins);

        // After uninstall the data folder must hold no files at all, so no backup copy is left
        // either.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(target)!));
    }

    [Fact]
    public async Task PackageWithAnotherEntryOrHashIsRefused()
    {
        // This zip has the same bytes as the real one under another entry name, and the mod below
        // gives its correct hash, so it is refused only for the entry name.
        var other = Packages.Zip(Path.Combine(TestSupport.NewDirectory(), "other.zip"), ("other.dat", Settings));

        await Assert.ThrowsAsync<InvalidDataException>(() => service.InstallAsync(
            new ModConfiguration { DownloadSha256 = Packages.Sha256(other), SecondaryDownloadSha256 = mod.SecondaryDownloadSha256 },
            other, plugins, CancellationToken.None));
        // A hash that does not match the real package, so this refusal comes from the package
        // hash.
        await Assert.ThrowsAsync<InvalidDataException>(() => service.InstallAsync(
            new ModConfiguration { DownloadSha256 = new string('0', 64) }, package, plugins, CancellationToken.None));
        // Neither refusal may create the target file.
        Assert.False(File.Exists(target));
    }
}

public sealed class ReShadePresetInstallationTests
{
    /// <summary>
    /// The six preset names each package carries under presets/. The third one, 03 - Cinematic.ini,
    /// is expected to become the active PresetPath.
    /// </summary>
    private static readonly string[] Presets =
    [
        "01 - Blooming.ini", "02 - Night Overcast.ini", "03 - Cinematic.ini",
        "04 - Photorealistic Cold.ini", "05 - Photorealistic Warm.ini", "06 - REXY.ini"
    ];

    private readonly ReShadePresetInstallationService service = new();
    private readonly string plugins = Packages.NewPluginsDirectory();

    /// <summary>
    /// A presets package whose dependencies are all in the package, under the given paths.
    /// </summary>
    private static string Package(params string[] dependencyPaths)
    {
        var data = "shader"u8.ToArray();
        // All dependencies share the same bytes, so one hash and size serve them all. Url is null
        // because each file ships under library/ in the zip.
        var dependencies = dependencyPaths.Select(path => new { Path = path, Sha256 = Packages.Sha256(data), Bytes = data.Length, Url = (string?)null });
        return Packages.Zip(Path.Combine(TestSupport.NewDirectory(), "presets.zip"),
        [
            ("dependencies.json", JsonSerializer.SerializeToUtf8Bytes(dependencies)),
            .. Presets.Select(name => ("presets/" + name, Encoding.UTF8.GetBytes("Techniques=Bloom"))),
            .. dependencyPaths.Select(path => ("library/" + path, data))
        ]);
    }

    private static ModConfiguration Mod(string package) =>
        new() { InstallationType = "reshade-presets", DownloadSha256 = Packages.Sha256(package) };

    [Fact]
    public async Task PresetsInstallIntoTheSearchPathsAndUninstallRemovesThem()
    {
        var package = Package("Shaders/Bloom.fx", "Textures/Noise.png");
        var ini = Path.Combine(plugins, "ReShade.ini");
        // The install runs with a dxgi.dll already in plugins, and it writes ReShade.ini in that
        // same folder.
        File.WriteAllText(Path.Combine(plugins, "dxgi.dll"), "runtime");
        using var reShade = new ReShadeInstallationService();

        await service.InstallAsync(Mod(package), package, plugins, reShade, null, CancellationToken.None);

        Assert.True(service.IsInstalled(Mod(package), plugins));
        // Each dependency's top folder becomes a search path under
        // reshade-shaders/StateProtocolPresets: Shaders for effects, Textures for textures.
        Assert.Contains("./reshade-shaders/StateProtocolPresets/Shaders/**", ReShadeInstallationService.ReadIniValue(ini, "GENERAL", "EffectSearchPaths").Value);
        Assert.Contains("./reshade-shaders/StateProtocolPresets/Textures/**", ReShadeInstallationService.ReadIniValue(ini, "GENERAL", "TextureSearchPaths").Value);
        Assert.Equal("./StateProtocolPresets/03 - Cinematic.ini", ReShadeInstallationService.ReadIniValue(ini, "GENERAL", "PresetPath").Value);

        // Uninstall must drop every StateProtocolPresets mention from the ini and every folder
        // whose name starts with it.
        service.Uninstall(plugins);

        Assert.DoesNotContain("StateProtocolPresets", File.ReadAllText(ini));
        Assert.False(ReShadePresetInstallationService.HasPresetInstallation(plugins));
        Assert.Empty(Directory.GetDirectories(plugins, "StateProtocolPresets*"));
    }

    [Fact]
    public async Task WrongHashOrClimbingDependencyIsRefused()
    {
        var package = Package("Shaders/Bloom.fx");
        // Shaders/../../Bloom.fx climbs above the dependency root, so it must be refused even
        // though its hash is right.
        var climbing = Package("Shaders/../../Bloom.fx");
        using var reShade = new ReShadeInstallationService();

        await Assert.ThrowsAsync<InvalidDataException>(() => service.InstallAsync(
            new ModConfiguration { DownloadSha256 = new string('0', 64) }, package, plugins, reShade, null, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidDataException>(() => service.InstallAsync(
            Mod(climbing), climbing, plugins, reShade, null, CancellationToken.None));
        // Neither refusal may leave anything in plugins.
        Assert.Empty(Directory.GetFileSystemEntries(plugins));
    }
}

public sealed class CoreFxRpfInstallationTests
{
    /// <summary>
    /// The exact set of three entries a valid package must hold.
    /// </summary>
    private static readonly string[] Entries = ["A_corefxPack.rpf", "O_corefxVisualsettings.rpf", "O_corefxWeatherXML.rpf"];
    private readonly CoreFxRpfInstallationService service = new();
    private readonly string plugins = Packages.NewPluginsDirectory();
    private string Mods => Path.Combine(plugins, "..", "mods");

    /// <summary>
    /// Each entry is the header text, 7FPR by default, followed by its own name.
    /// </summary>
    private static string Package(string[] names, string header = "7FPR") =>
        Packages.Zip(Path.Combine(TestSupport.NewDirectory(), "corefx.zip"),
            names.Select(name => (name, Encoding.ASCII.GetBytes(header + " archive of " + name))).ToArray());

    [Fact]
    public async Task RpfSetInstallsBesidePluginsAndUninstalls()
    {
        var package = Package(Entries);

        // InstallAsync returns the number of archives installed, three. Yet mods then holds four
        // files, so one extra file is written, and uninstall must remove that one too.
        Assert.Equal(3, await service.InstallAsync(package, Packages.Sha256(package), plugins, CancellationToken.None));
        Assert.True(service.IsInstalled(plugins) && service.IsManaged(plugins));
        Assert.Equal(4, Directory.GetFiles(Mods).Length);
        service.Uninstall(plugins);

        Assert.Empty(Directory.GetFiles(Mods));
    }

    [Fact]
    public async Task ChangedFileStopsUninstallKeepingEveryFile()
    {
        var package = Package(Entries);
        await service.InstallAsync(package, Packages.Sha256(package), plugins, CancellationToken.None);
        // After one installed file is changed, uninstall must throw and delete nothing, so every
        // file is checked before any is removed.
        File.AppendAllText(Path.Combine(Mods, Entries[0]), "edited");

        Assert.Throws<InvalidDataException>(() => service.Uninstall(plugins));
        Assert.Equal(4, Directory.GetFiles(Mods).Length);
    }

    [Fact]
    public async Task WrongEntrySetOrHeaderIsRefused()
    {
        // Two of the three entries, or the full set with a RIFF header instead of the default.
        // Each package gets its own correct hash, so only the contents can fail.
        var missing = Package(Entries[..2]);
        var unsigned = Package(Entries, "RIFF");

        await Assert.ThrowsAsync<InvalidDataException>(() => service.InstallAsync(missing, Packages.Sha256(missing), plugins, CancellationToken.None));
        await Assert.ThrowsAsync<InvalidDataException>(() => service.InstallAsync(unsigned, Packages.Sha256(unsigned), plugins, CancellationToken.None));
        Assert.False(Directory.Exists(Mods) && Directory.EnumerateFileSystemEntries(Mods).Any());
    }
}
