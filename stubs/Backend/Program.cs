// Stand-in for the servers the launcher talks to, so that it can be tried on one machine; bound to
// 127.0.0.1 only. Here: the game server's status documents, http://127.0.0.1:30120/dynamic.json
// and /info.json, read on each request from gameserver.json beside the program, which can be
// edited while it runs.
using System.Net;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 30120));
var app = builder.Build();

var gameServerData = Path.Combine(AppContext.BaseDirectory, "gameserver.json");
app.MapGet("/dynamic.json", () => GameServerDocument("dynamic"));
app.MapGet("/info.json", () => GameServerDocument("info"));

app.Run();

IResult GameServerDocument(string name) =>
    Results.Text(JsonNode.Parse(File.ReadAllText(gameServerData))![name]!.ToJsonString(), "application/json");
