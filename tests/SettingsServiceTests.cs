/*
 * Checks how SettingsService loads and saves LauncherSettings: it writes defaults on first load,
 * clamps the refresh interval into range and falls back to defaults when the file is unreadable.
 */
using DormeTec.Models;
using DormeTec.Services;

namespace DormeTec.Tests;

public sealed class SettingsServiceTests
{
    private readonly SettingsService service = new();

    /// <summary>
    /// Deleting the settings file gives each test a start with no settings file.
    /// </summary>
    public SettingsServiceTests()
    {
        Directory.CreateDirectory(TestSupport.DataDirectory);
        File.Delete(service.SettingsPath);
    }

    [Fact]
    public async Task FirstLoadWritesTheDefaults()
    {
        var settings = await service.LoadAsync();

        Assert.True(File.Exists(service.SettingsPath));
        // Defaults are a 15-second refresh, closing after launch and the launcher VPN on.
        Assert.Equal((15, true, true), (settings.RefreshIntervalSeconds, settings.CloseAfterLaunch, settings.UseLauncherVpn));
    }

    [Fact]
    public async Task OutOfRangeIntervalIsClampedAndSaved()
    {
        // 1000 seconds is above the range. A fresh service must read back 300, the upper bound,
        // while the other saved value stays as saved.
        await service.SaveAsync(new LauncherSettings { RefreshIntervalSeconds = 1000, CloseAfterLaunch = false });

        var settings = await new SettingsService().LoadAsync();

        Assert.Equal(300, settings.RefreshIntervalSeconds);
        Assert.False(settings.CloseAfterLaunch);
    }

    [Fact]
    public async Task BrokenFileGivesDefaultsAndIsLeftUntouched()
    {
        await File.WriteAllTextAsync(service.SettingsPath, "{ broken");

        var settings = await service.LoadAsync();

        Assert.Equal(15, settings.RefreshIntervalSeconds);
        // Defaults are returned, but the broken file must stay as it was, not be overwritten.
        Assert.Equal("{ broken", await File.ReadAllTextAsync(service.SettingsPath));
    }
}
