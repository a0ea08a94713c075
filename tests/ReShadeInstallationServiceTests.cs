/*
 * Checks the static ini reading and writing of ReShadeInstallationService on a fresh file. It also
 * checks that a verified download refuses a plain HTTP address, or a host outside the allowed set,
 * without leaving a file.
 */
using DormeTec.Services;

namespace DormeTec.Tests;

public sealed class ReShadeInstallationServiceTests
{
    [Fact]
    public void IniValuesAreAddedReplacedAndRemovedLeavingOtherLines()
    {
        var ini = Path.Combine(TestSupport.NewDirectory(), "ReShade.ini");

        // Reading from a file that does not exist yet gives a null value, not an exception.
        Assert.Null(ReShadeInstallationService.ReadIniValue(ini, "GENERAL", "PresetPath").Value);
        ReShadeInstallationService.WriteIniValue(ini, "GENERAL", "PresetPath", "./a.ini");
        File.AppendAllLines(ini, ["", "[INPUT]", "KeyOverlay=36"]);
        ReShadeInstallationService.WriteIniValue(ini, "GENERAL", "EffectSearchPaths", ".");
        // Section and key match regardless of case, so this replaces the PresetPath line in place
        // instead of adding a second one.
        ReShadeInstallationService.WriteIniValue(ini, "general", "presetpath", "./b.ini");
        Assert.Equal("./b.ini", ReShadeInstallationService.ReadIniValue(ini, "GENERAL", "PresetPath").Value);
        // A null value removes the line. The expected result keeps the other key, the blank line
        // and the [INPUT] section.
        ReShadeInstallationService.WriteIniValue(ini, "GENERAL", "PresetPath", null);

        Assert.Equal(["[GENERAL]", "EffectSearchPaths=.", "", "[INPUT]", "KeyOverlay=36"], File.ReadAllLines(ini));
        Assert.Null(ReShadeInstallationService.ReadIniValue(ini, "GENERAL", "PresetPath").Value);
        Assert.Null(ReShadeInstallationService.ReadIniValue(ini, "MISSING", "KeyOverlay").Value);
    }

    /// <summary>
    /// The first case is HTTP to an allowed host; the second is HTTPS to a host outside the set.
    /// Both must fail before any file appears.
    /// </summary>
    [Theory]
    [InlineData("http://127.0.0.1:9/Shaders/a.fx", "127.0.0.1")]
    [InlineData("https://127.0.0.1:9/Shaders/a.fx", "raw.githubusercontent.com")]
    public async Task DownloadFromAnUnsafeAddressIsRefusedLeavingNoFile(string address, string allowedHost)
    {
        var target = Path.Combine(TestSupport.NewDirectory(), "a.fx");
        using var service = new ReShadeInstallationService();

        await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadVerifiedAsync(
            new Uri(address), target, new string('0', 64), 10, new HashSet<string> { allowedHost },
            (_, _) => { }, CancellationToken.None));

        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(target)!));
    }
}
