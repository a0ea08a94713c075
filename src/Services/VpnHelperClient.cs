/*
 * Sends commands to a local VPN helper over a named pipe. Each call opens a new pipe connection
 * and writes one line of JSON. It then reads one line of JSON back and closes the connection, so
 * no connection state is kept between calls. Connect and disconnect turn a failed response into a
 * VpnException. The availability check reports failure only as false.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using DormeTec.Models;

namespace DormeTec.Services;

public sealed class VpnHelperClient
{
    private static readonly JsonSerializerOptions SerializerOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Only pipe I/O errors and the connect timeout map to false. A VpnException or a JSON error
    /// from a bad reply still propagates, and so does cancellation.
    /// </summary>
    public async Task<bool> IsAvailableAsync(string pipeName, CancellationToken cancellationToken)
    {
        try
        {
            return (await SendAsync(pipeName, new("status", null, null), cancellationToken)).Success;
        }
        catch (Exception exception) when (exception is IOException or TimeoutException) { return false; }
    }

    public async Task ConnectAsync(VpnConfiguration configuration, string tunnelConfiguration, CancellationToken cancellationToken)
    {
        EnsureSuccess(await SendAsync(configuration.HelperPipeName, new("connect", configuration.TunnelName, tunnelConfiguration), cancellationToken));
    }

    public async Task DisconnectAsync(VpnConfiguration configuration, CancellationToken cancellationToken)
    {
        EnsureSuccess(await SendAsync(configuration.HelperPipeName, new("disconnect", configuration.TunnelName, null), cancellationToken));
    }

    /// <summary>
    /// The request is serialized without a naming policy, so property names keep their casing, such
    /// as "Action" and "TunnelName". Case-insensitive matching only helps when reading the reply.
    /// </summary>
    private static async Task<HelperResponse> SendAsync(string pipeName, HelperRequest request, CancellationToken cancellationToken)
    {
        await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Gives the helper 4000 ms to accept the connection, otherwise a TimeoutException is
        // thrown, which IsAvailableAsync treats as unavailable.
        await pipe.ConnectAsync(4000, cancellationToken);
        // The encoding writes no byte-order mark, so the line starts directly with JSON. AutoFlush
        // sends the line before the read below waits for the reply.
        await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
        // Both reader and writer leave the pipe open, so only the pipe's own using disposes it.
        using var reader = new StreamReader(pipe, Encoding.UTF8, true, leaveOpen: true);
        await writer.WriteLineAsync(JsonSerializer.Serialize(request, SerializerOptions));
        var line = await reader.ReadLineAsync(cancellationToken);
        // A closed pipe or blank reply counts as a helper failure rather than a success.
        if (string.IsNullOrWhiteSpace(line))
            throw new VpnException("Служба VPN не ответила на запрос.");
        return JsonSerializer.Deserialize<HelperResponse>(line, SerializerOptions)
            ?? throw new VpnException("Служба VPN вернула повреждённый ответ.");
    }

    private static void EnsureSuccess(HelperResponse response)
    {
        if (!response.Success)
            throw new VpnException(response.Error ?? "Служба VPN не выполнила команду.");
    }

    private sealed record HelperRequest(string Action, string? TunnelName, string? Configuration);
    private sealed record HelperResponse(bool Success, string? State, string? Error);
}
