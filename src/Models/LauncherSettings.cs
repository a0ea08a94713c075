/*
 * Holds per-user launcher preferences, with defaults of a 15-second refresh and every switch
 * turned on.
 */
namespace DormeTec.Models;

public sealed class LauncherSettings
{
    public int SchemaVersion { get; set; }
    public int RefreshIntervalSeconds { get; set; } = 15;
    public bool CloseAfterLaunch { get; set; } = true;
    public bool UseLauncherVpn { get; set; } = true;
    public bool EnableBackgroundSlideshow { get; set; } = true;
}
