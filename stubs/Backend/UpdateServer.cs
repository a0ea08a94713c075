// Stand-in for the launcher's update server, over HTTPS on https://127.0.0.1:30443: the manifest at
// /launcher/manifest.json names the installer in updates/ beside the program, with the version and
// release notes of updates/release.json and the SHA-256 computed from the file, which it serves
// from the same origin at /launcher/files/{name}.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace DormeTec.Stubs;

internal static class UpdateServer
{
    public const int Port = 30443;

    private static readonly string UpdatesDirectory = Path.Combine(AppContext.BaseDirectory, "updates");

    public static void Map(WebApplication app)
    {
        app.MapGet("/launcher/manifest.json", (HttpContext context) =>
        {
            var release = JsonNode.Parse(File.ReadAllText(Path.Combine(UpdatesDirectory, "release.json")))!;
            var file = Path.GetFileName((string)release["File"]!);
            return Results.Json(new
            {
                Version = (string)release["Version"]!,
                DownloadUrl = $"https://{context.Request.Host}/launcher/files/{Uri.EscapeDataString(file)}",
                Sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(UpdatesDirectory, file)))),
                ReleaseNotes = release["ReleaseNotes"]
            });
        }).RequireHost("*:" + Port);
        app.MapGet("/launcher/files/{name}", (string name) =>
        {
            var path = Path.Combine(UpdatesDirectory, Path.GetFileName(name));
            return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
        }).RequireHost("*:" + Port);
    }
}
