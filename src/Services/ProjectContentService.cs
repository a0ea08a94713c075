/*
 * Fetches a project server's info.json over HTTP or HTTPS and reduces it to a project name, a
 * resource count and a server version string. InspectAsync fails when no resources are listed. The
 * class owns one HttpClient with an eight-second timeout, which Dispose releases.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DormeTec.Services;

/// <summary>Снимок содержимого проекта по данным info.json.</summary>
public sealed record ProjectContentState(string ProjectName, int ResourceCount, string ServerVersion);

/// <summary>Читает info.json сервера проекта: название, количество ресурсов и версию сервера.</summary>
public sealed class ProjectContentService : IDisposable
{
    private readonly HttpClient httpClient = new() { Timeout = TimeSpan.FromSeconds(8) };

    public async Task<ProjectContentState> InspectAsync(string statusEndpoint, CancellationToken cancellationToken = default)
    {
        if (!Uri.TryCreate(statusEndpoint.TrimEnd('/') + "/info.json", UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new InvalidDataException("Указан неверный адрес сервера проекта.");
        }
        // GetAsync reads the whole body within the timeout, so a stalled body cannot hang the parse.
        using var response = await httpClient.GetAsync(uri, cancellationToken);
        // A status outside the 2xx range throws HttpRequestException before any parsing happens.
        await using var stream = await response.EnsureSuccessStatusCode().Content.ReadAsStreamAsync(cancellationToken);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);
        var root = document.RootElement;
        // A missing 'resources' property, or one that is not an array, counts as zero, and zero is
        // treated as an error.
        var resources = root.TryGetProperty("resources", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.GetArrayLength()
            : 0;
        if (resources == 0) throw new InvalidDataException("Сервер не опубликовал список ресурсов проекта.");
        // A missing or null 'server' value becomes an empty string.
        var server = root.TryGetProperty("server", out var version) ? version.GetString() ?? string.Empty : string.Empty;
        var name = string.Empty;
        // The name comes only from vars.sv_projectName; without it, the name stays empty.
        if (root.TryGetProperty("vars", out var vars) && vars.ValueKind == JsonValueKind.Object &&
            vars.TryGetProperty("sv_projectName", out var project))
        {
            name = project.GetString() ?? string.Empty;
        }
        return new ProjectContentState(name, resources, server);
    }

    public void Dispose() => httpClient.Dispose();
}
