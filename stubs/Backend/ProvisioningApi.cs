// Stand-in for the VPN provisioning API, over the HTTPS endpoint of the update stand-in:
// POST https://127.0.0.1:30443/v1/enroll. The activation codes are read from activation-codes.txt
// beside the program, one a line, each usable once; enrolments are kept in enrollments.json beside
// it. Each installation gets the next address of 10.66.0.0/24 as a /32; the server's WireGuard
// public key (32 random bytes, base64) is made once and kept in vpn-server.key. No tunnel is made.
using System.Security.Cryptography;
using System.Text.Json;

namespace DormeTec.Stubs;

internal static class ProvisioningApi
{
    private static readonly string CodesPath = Path.Combine(AppContext.BaseDirectory, "activation-codes.txt");
    private static readonly string StatePath = Path.Combine(AppContext.BaseDirectory, "enrollments.json");
    private static readonly string ServerKeyPath = Path.Combine(AppContext.BaseDirectory, "vpn-server.key");
    private static readonly Lock StateLock = new();

    public static string ServerPublicKey { get; } = LoadOrCreateServerKey();

    public static void Map(WebApplication app) =>
        app.MapPost("/v1/enroll", (EnrollmentRequest request) => Enroll(request)).RequireHost("*:" + UpdateServer.Port);

    private static IResult Enroll(EnrollmentRequest request)
    {
        lock (StateLock)
        {
            var state = File.Exists(StatePath)
                ? JsonSerializer.Deserialize<EnrollmentState>(File.ReadAllText(StatePath))!
                : new EnrollmentState([], []);
            var code = request.EnrollmentCode?.Trim() ?? string.Empty;
            if (code.Length == 0 || !File.ReadLines(CodesPath).Any(line => line.Trim() == code) || state.UsedCodes.Contains(code))
                return Results.Json(new ApiError("invalid_code", "Код активации неверный, уже использован или истёк."), statusCode: 401);
            if (!IsWireGuardKey(request.PublicKey) || !Guid.TryParse(request.InstallationId, out var installationId))
                return Results.Json(new ApiError("invalid_request", "Запрос активации повреждён."), statusCode: 400);

            var id = installationId.ToString("D");
            if (state.Installations.TryGetValue(id, out var enrolled) && enrolled.PublicKey != request.PublicKey)
                return Results.Json(new ApiError("installation_conflict", "Эта установка уже активирована с другим ключом устройства."), statusCode: 409);

            // The same installation and key keep their address; a new one takes the next free.
            enrolled ??= new Enrollment(request.PublicKey!, $"10.66.0.{state.Installations.Count + 2}/32");
            state.Installations[id] = enrolled;
            state.UsedCodes.Add(code);
            File.WriteAllText(StatePath, JsonSerializer.Serialize(state));
            return Results.Json(new
            {
                TunnelName = "ObvaVexRP",
                enrolled.Address,
                ServerPublicKey,
                Endpoint = "127.0.0.1:51820",
                DnsServers = new[] { "10.66.0.1" },
                AllowedIps = new[] { "10.66.0.0/24" },
                PersistentKeepalive = 25
            });
        }
    }

    private static bool IsWireGuardKey(string? value)
    {
        var bytes = new byte[33];
        return Convert.TryFromBase64String(value ?? string.Empty, bytes, out var length) && length == 32;
    }

    private static string LoadOrCreateServerKey()
    {
        if (!File.Exists(ServerKeyPath))
            File.WriteAllText(ServerKeyPath, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
        return File.ReadAllText(ServerKeyPath).Trim();
    }

    private sealed record EnrollmentRequest(string? InstallationId, string? PublicKey, string? EnrollmentCode);
    private sealed record ApiError(string Code, string Message);
    private sealed record Enrollment(string PublicKey, string Address);
    private sealed record EnrollmentState(List<string> UsedCodes, Dictionary<string, Enrollment> Installations);
}
