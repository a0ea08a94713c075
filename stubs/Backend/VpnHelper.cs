// Stand-in for the Windows service that drives the WireGuard tunnel (a device: no tunnel is made).
// It listens on the named pipe ObvaVexRP.VpnHelper, the default of VpnConfiguration.HelperPipeName,
// reads one JSON line a connection (Action, TunnelName, Configuration) and answers one line
// (Success, State, Error): status gives the tunnel's state; connect checks the configuration's
// [Interface] PrivateKey and Address and [Peer] PublicKey and Endpoint, then counts as connected;
// disconnect counts as disconnected.
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace DormeTec.Stubs;

internal static class VpnHelper
{
    public const string PipeName = "ObvaVexRP.VpnHelper";

    private static readonly JsonSerializerOptions SerializerOptions = new() { PropertyNameCaseInsensitive = true };
    private static readonly Lock StateLock = new();
    private static string state = "disconnected";

    public static async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try
            {
                await pipe.WaitForConnectionAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                await pipe.DisposeAsync();
                return;
            }

            _ = Task.Run(() => AnswerAsync(pipe));
        }
    }

    private static async Task AnswerAsync(NamedPipeServerStream pipe)
    {
        await using (pipe)
        {
            using var reader = new StreamReader(pipe, Encoding.UTF8, false, leaveOpen: true);
            await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
            var request = JsonSerializer.Deserialize<HelperRequest>(await reader.ReadLineAsync() ?? "{}", SerializerOptions);
            await writer.WriteLineAsync(JsonSerializer.Serialize(Answer(request)));
        }
    }

    private static HelperResponse Answer(HelperRequest? request)
    {
        lock (StateLock)
        {
            switch (request?.Action)
            {
                case "status":
                    return new(true, state, null);
                case "connect":
                    var missing = MissingSettings(request.Configuration ?? string.Empty);
                    if (missing.Length > 0)
                        return new(false, state, "В конфигурации туннеля нет: " + string.Join(", ", missing) + ".");
                    state = "connected";
                    return new(true, state, null);
                case "disconnect":
                    state = "disconnected";
                    return new(true, state, null);
                default:
                    return new(false, state, "Неизвестная команда.");
            }
        }
    }

    /// <summary>
    /// Names each required "[Section] Key" that the WireGuard configuration lacks.
    /// </summary>
    private static string[] MissingSettings(string configuration)
    {
        var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var section = string.Empty;
        foreach (var line in configuration.Split('\n').Select(line => line.Trim()))
        {
            if (line.StartsWith('['))
                section = line;
            else if (line.IndexOf('=') is > 0 and var separator && line[(separator + 1)..].Trim().Length > 0)
                present.Add(section + " " + line[..separator].Trim());
        }

        return new[] { "[Interface] PrivateKey", "[Interface] Address", "[Peer] PublicKey", "[Peer] Endpoint" }
            .Where(required => !present.Contains(required))
            .ToArray();
    }

    private sealed record HelperRequest(string? Action, string? TunnelName, string? Configuration);
    private sealed record HelperResponse(bool Success, string State, string? Error);
}
