/*
 * Queries a game server's HTTP status files and turns them into a ServerStatus value.
 * GetStatusAsync first normalises the configured address through BuildEndpoint. It then fetches
 * dynamic.json and info.json in parallel through the instance's shared HttpClient. The JSON is
 * read with tolerant helpers that fall back to zero, null or caller-supplied defaults. Display
 * text has its ^ colour codes stripped. Timeouts, HTTP errors and malformed JSON become offline
 * statuses, while cancellation by the caller still propagates.
 */
using System.Net.Http;
using System.Text.Json;
using DormeTec.Models;

namespace DormeTec.Services
{
    public sealed class ServerStatusService : IDisposable
    {
        /// <summary>
        /// One client is reused for every call. When the five-second timeout expires it throws
        /// OperationCanceledException without the caller's token being cancelled, which is what the
        /// first catch filter relies on.
        /// </summary>
        private readonly HttpClient httpClient = new() { Timeout = TimeSpan.FromSeconds(5) };

        public async Task<ServerStatus> GetStatusAsync(
            string serverName,
            string defaultDescription,
            string statusEndpoint,
            CancellationToken cancellationToken = default)
        {
            var endpoint = BuildEndpoint(statusEndpoint);
            // A null endpoint covers blank input, cfx.re/join links and text that cannot form an
            // absolute URI, and no request is sent for any of them.
            if (endpoint is null)
            {
                return ServerStatus.Offline(serverName, "Для статуса укажите прямой IP или домен сервера");
            }

            try
            {
                // The measured time covers both requests together, so the reported latency is that
                // of the slower response.
                var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                var dynamicTask = GetJsonAsync(new Uri(endpoint, "dynamic.json"), cancellationToken);
                var infoTask = GetJsonAsync(new Uri(endpoint, "info.json"), cancellationToken);
                // Both requests are started before either is awaited so they run concurrently, and
                // a failure in either one surfaces here.
                await Task.WhenAll(dynamicTask, infoTask);
                stopwatch.Stop();

                using var dynamicDocument = await dynamicTask;
                using var infoDocument = await infoTask;

                var dynamic = dynamicDocument.RootElement;
                var info = infoDocument.RootElement;
                // Missing or non-numeric counts are reported as 0 rather than failing the whole
                // status.
                var players = ReadInteger(dynamic, "clients");
                var maximum = ReadInteger(dynamic, "sv_maxclients");
                var name = ReadString(dynamic, "hostname") ?? serverName;
                // The description falls back in order: sv_projectDesc under "vars", then
                // sv_projectName, then the caller's default.
                var description = ReadInfoVariable(info, "sv_projectDesc")
                    ?? ReadInfoVariable(info, "sv_projectName")
                    ?? defaultDescription;

                return new ServerStatus(
                    true,
                    StripFiveMFormatting(name),
                    StripFiveMFormatting(description),
                    players,
                    maximum,
                    stopwatch.ElapsedMilliseconds,
                    "Сервер доступен",
                    DateTimeOffset.Now);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // This is reached only for the HttpClient timeout, because a caller-requested
                // cancellation fails the filter and propagates.
                return ServerStatus.Offline(serverName, "Сервер не ответил вовремя");
            }
            catch (Exception exception) when (
                exception is HttpRequestException or JsonException or InvalidOperationException)
            {
                // HttpRequestException also covers non-success status codes from
                // EnsureSuccessStatusCode. InvalidOperationException arises when
                // JsonElement.TryGetProperty is called on a root or "vars" value that is not an
                // object. Any other exception type propagates.
                return ServerStatus.Offline(serverName, "Сервер сейчас недоступен");
            }
        }

        /// <summary>
        /// The caller owns and disposes the returned document. The response can be disposed here
        /// because ParseAsync has already consumed the whole stream.
        /// </summary>
        private async Task<JsonDocument> GetJsonAsync(Uri uri, CancellationToken cancellationToken)
        {
            using var response = await httpClient.GetAsync(uri, cancellationToken);
            response.EnsureSuccessStatusCode();
            await using var content = await response.Content.ReadAsStreamAsync(cancellationToken);
            return await JsonDocument.ParseAsync(content, cancellationToken: cancellationToken);
        }

        private static Uri? BuildEndpoint(string value)
        {
            var text = value.Trim();
            if (string.IsNullOrWhiteSpace(text)
                || text.Contains("cfx.re/join", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            if (text.StartsWith("fivem://connect/", StringComparison.OrdinalIgnoreCase))
            {
                text = text["fivem://connect/".Length..];
            }

            if (!text.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !text.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                text = "http://" + text;
            }

            if (!text.EndsWith('/'))
            {
                text += "/";
            }

            return Uri.TryCreate(text, UriKind.Absolute, out var endpoint) ? endpoint : null;
        }

        /// <summary>
        /// Accepts either a JSON integer or a numeric string, so 32 and "32" both give 32, while
        /// 3.5, true or a missing property give 0.
        /// </summary>
        private static int ReadInteger(JsonElement element, string propertyName)
        {
            if (!element.TryGetProperty(propertyName, out var property))
            {
                return 0;
            }

            if (property.ValueKind == JsonValueKind.Number && property.TryGetInt32(out var value))
            {
                return value;
            }

            if (property.ValueKind != JsonValueKind.String
                || !int.TryParse(property.GetString(), out value))
            {
                return 0;
            }

            return value;
        }

        private static string? ReadString(JsonElement element, string propertyName)
        {
            return element.TryGetProperty(propertyName, out var property)
                && property.ValueKind == JsonValueKind.String
                    ? property.GetString()
                    : null;
        }

        /// <summary>
        /// Reads a string only from the nested "vars" object and returns null when "vars", the key
        /// or a string value is absent.
        /// </summary>
        private static string? ReadInfoVariable(JsonElement root, string variableName)
        {
            return root.TryGetProperty("vars", out var vars)
                && vars.TryGetProperty(variableName, out var variable)
                && variable.ValueKind == JsonValueKind.String
                    ? variable.GetString()
                    : null;
        }

        /// <summary>
        /// Removes colour codes ^0 to ^9 and the ^r reset, e.g. "^1Rennefen ^7RP" becomes "Rennefen
        /// RP".
        /// </summary>
        private static string StripFiveMFormatting(string value)
        {
            var result = value;
            for (var color = 0; color <= 9; color++)
            {
                // The digit codes are replaced case-sensitively, while ^r is removed in either
                // case.
                result = result.Replace($"^{color}", string.Empty);
            }

            // The trim removes spaces left at the ends after codes are stripped.
            return result.Replace("^r", string.Empty, StringComparison.OrdinalIgnoreCase).Trim();
        }

        /// <summary>
        /// Releases the shared client, after which GetStatusAsync can no longer send requests.
        /// </summary>
        public void Dispose()
        {
            httpClient.Dispose();
        }
    }
}
