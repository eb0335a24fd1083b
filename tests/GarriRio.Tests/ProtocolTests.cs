/*
 * Checks the worker's line protocol and its behaviour before init, when no native session exists
 * and commands fall back to in-memory handling.
 */
using System.Text.Json.Nodes;

namespace GarriRio.Tests;

public sealed class ProtocolTests
{
    [Fact]
    public async Task BadLinesAreReportedAndShutdownExitsZero()
    {
        using var worker = new Worker();
        // Three bad lines: text that is not JSON, an id that is a string, and a payload that is an
        // array; each must give a worker-error event with the invalid JSON code rather than a
        // reply.
        foreach (var line in new[] { "not json", """{"id":"x","command":"list"}""", """{"id":1,"command":"list","payload":[]}""" })
        {
            await worker.SendLineAsync(line);
            var error = await worker.WaitForEventAsync("worker-error");
            Assert.Equal("LIBTORRENT_CORE_INVALID_JSON", error["code"]!.GetValue<string>());
        }

        // A well-formed command with an unknown name gets a reply with ok false instead.
        var unknown = await worker.SendAsync("fly");
        Assert.False(unknown["ok"]!.GetValue<bool>());
        Assert.Equal("LIBTORRENT_CORE_UNKNOWN_COMMAND", unknown["payload"]!["code"]!.GetValue<string>());

        var shutdown = await worker.SendAsync("shutdown");
        Assert.True(shutdown["ok"]!.GetValue<bool>());
        Assert.Equal(0, await worker.WaitForExitAsync());
    }

    [Fact]
    public async Task CommandsBeforeInitUseTheInMemoryBranch()
    {
        using var worker = new Worker();
        var added = await worker.SendAsync("add", new JsonObject { ["appId"] = "t1", ["sourcePath"] = "/downloads/Some Game.torrent" });
        var snapshot = added["payload"]!["snapshot"]!;
        // Without a session, the name comes from the source file name without its extension, and
        // the info hash is still 40 lowercase hex digits.
        Assert.Equal("Some Game", snapshot["name"]!.GetValue<string>());
        Assert.Matches("^[0-9a-f]{40}$", snapshot["infoHash"]!.GetValue<string>());

        var paused = await worker.SendAsync("pause", new JsonObject { ["id"] = "t1" });
        Assert.Equal("Paused", paused["payload"]!["snapshot"]!["status"]!.GetValue<string>());
        var resumed = await worker.SendAsync("resume", new JsonObject { ["id"] = "t1" });
        Assert.Equal("Downloading", resumed["payload"]!["snapshot"]!["status"]!.GetValue<string>());

        // An empty id and an unknown one both count as not found.
        foreach (var id in new[] { "", "missing" })
        {
            var notFound = await worker.SendAsync("pause", new JsonObject { ["id"] = id });
            Assert.Equal("LIBTORRENT_CORE_NOT_FOUND", notFound["payload"]!["code"]!.GetValue<string>());
        }

        // These two have no in-memory branch and fail without a native session.
        var installationPause = await worker.SendAsync("installation-pause", new JsonObject { ["paused"] = true });
        Assert.Equal("SESSION_PAUSE_FAILED", installationPause["payload"]!["code"]!.GetValue<string>());
        var move = await worker.SendAsync("move-storage", new JsonObject { ["id"] = "t1", ["destination"] = "/tmp" });
        Assert.Equal("MOVE_FAILED", move["payload"]!["code"]!.GetValue<string>());
    }
}
