/*
 * Connection progress stages, declared from Starting through resource download to Ready.
 */
namespace DormeTec.Services;

public enum FiveMConnectionStage
{
    Starting,
    Authenticating,
    PreparingClient,
    PreparingResources,
    DownloadingResources,
    Connecting,
    Ready
}
