/*
 * Runs ServerStatusService and ProjectContentService against a local HTTP server that serves
 * dynamic.json and info.json and answers 404 to anything else. The tests check name clean-up,
 * player counts, offline messages and the refusal of info without resources.
 */
using DormeTec.Services;
using Microsoft.AspNetCore.Http;

namespace DormeTec.Tests;

public sealed class ServerStatusTests
{
    private static Task<LocalServer> StartGameServerAsync(string dynamicJson, string infoJson) =>
        LocalServer.StartAsync(context => context.Request.Path.Value switch
        {
            "/dynamic.json" => context.Response.WriteAsync(dynamicJson),
            "/info.json" => context.Response.WriteAsync(infoJson),
            _ => Task.FromResult(context.Response.StatusCode = 404)
        });

    [Fact]
    public async Task OnlineStatusStripsColourCodesAndReadsCountsSentAsStrings()
    {
        // Each ^ with the character after it is expected to vanish, so "^1Obva^7Vex ^rRP" becomes
        // "ObvaVex RP". clients arrives as the string "12" and sv_maxclients as a number, and both
        // must read as integers.
        await using var server = await StartGameServerAsync(
            """{"hostname":"^1Obva^7Vex ^rRP","clients":"12","sv_maxclients":64}""",
            """{"resources":["chat"],"vars":{"sv_projectDesc":"^2Город"}}""");
        using var service = new ServerStatusService();

        // The fallback name and description come first; here the server's own values must win over
        // them.
        var status = await service.GetStatusAsync("Запасное имя", "Запасное описание", server.Url);

        Assert.True(status.IsOnline);
        Assert.Equal("ObvaVex RP", status.Name);
        Assert.Equal("Город", status.Description);
        Assert.Equal((12, 64), (status.Players, status.MaxPlayers));
    }

    [Fact]
    public async Task JoinLinkAndHttpErrorGiveOffline()
    {
        await using var server = await LocalServer.StartAsync(context =>
        {
            context.Response.StatusCode = 500;
            return Task.CompletedTask;
        });
        using var service = new ServerStatusService();

        // A join link rather than a server address is not queried. The service is expected to
        // report offline with a message asking for a direct IP or domain.
        var joinLink = await service.GetStatusAsync("ObvaVex", "", "https://cfx.re/join/abc123");
        // A 500 answer counts as offline with its own message, not as an exception.
        var failing = await service.GetStatusAsync("ObvaVex", "", server.Url);

        Assert.False(joinLink.IsOnline);
        Assert.Equal("Для статуса укажите прямой IP или домен сервера", joinLink.Message);
        Assert.False(failing.IsOnline);
        Assert.Equal("Сервер сейчас недоступен", failing.Message);
    }

    [Fact]
    public async Task ProjectContentReadsResourcesAndRefusesInfoWithoutThem()
    {
        await using var server = await StartGameServerAsync("{}",
            """{"server":"FXServer 7290","resources":["chat","spawnmanager"],"vars":{"sv_projectName":"ObvaVex"}}""");
        await using var empty = await StartGameServerAsync("{}", """{"server":"FXServer 7290","resources":[]}""");
        using var service = new ProjectContentService();

        var state = await service.InspectAsync(server.Url);

        // The name comes from sv_projectName, the resource count is 2 and the server string is
        // taken as it stands.
        Assert.Equal(new ProjectContentState("ObvaVex", 2, "FXServer 7290"), state);
        // An empty resources list makes InspectAsync throw.
        await Assert.ThrowsAsync<InvalidDataException>(() => service.InspectAsync(empty.Url));
    }
}
