/*
 * Holds the result of checking the client installation: its health, the path checked, a message
 * and any missing files.
 */
namespace DormeTec.Models;

public sealed record ClientInstallationState(
    ClientInstallationHealth Health,
    string InstallationPath,
    string Message,
    string[] MissingFiles)
{
    public bool IsReady => Health == ClientInstallationHealth.Ready;
}
