// Stand-in for the game server's status documents: http://127.0.0.1:30120/dynamic.json and
// /info.json, read on each request from gameserver.json beside the program, which can be edited
// while it runs.
using System.Text.Json.Nodes;

namespace DormeTec.Stubs;

internal static class GameServer
{
    public const int Port = 30120;

    private static readonly string DataPath = Path.Combine(AppContext.BaseDirectory, "gameserver.json");

    public static void Map(WebApplication app)
    {
        app.MapGet("/dynamic.json", () => Document("dynamic")).RequireHost("*:" + Port);
        app.MapGet("/info.json", () => Document("info")).RequireHost("*:" + Port);
    }

    private static IResult Document(string name) =>
        Results.Text(JsonNode.Parse(File.ReadAllText(DataPath))![name]!.ToJsonString(), "application/json");
}
