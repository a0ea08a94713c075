/*
 * Three states for a client installation: missing, needing repair, or ready.
 */
namespace DormeTec.Models;

public enum ClientInstallationHealth
{
    Missing,
    NeedsRepair,
    Ready
}
