/*
 * Immutable snapshot of a server's reachability, player counts, latency and message at one moment.
 */
namespace DormeTec.Models;

public sealed record ServerStatus(
    bool IsOnline,
    string Name,
    string Description,
    int Players,
    int MaxPlayers,
    long LatencyMilliseconds,
    string Message,
    DateTimeOffset UpdatedAt)
{
    /// <summary>
    /// Builds an offline status with zeroed counts and latency, stamped with the current local
    /// time.
    /// </summary>
    public static ServerStatus Offline(string serverName, string message)
        => new(
            IsOnline: false,
            Name: serverName,
            Description: string.Empty,
            Players: 0,
            MaxPlayers: 0,
            LatencyMilliseconds: 0,
            Message: message,
            UpdatedAt: DateTimeOffset.Now);
}
