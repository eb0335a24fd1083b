/*
 * Tests storage commands and game links on a live session: pausing the whole session, moving and
 * rechecking data, and detaching or releasing torrents tied to a game. Seeding tests start from t1
 * through the shared helpers.
 */
using System.Text.Json.Nodes;
using static GarriRio.Tests.NativeSessionTests;

namespace GarriRio.Tests;

public sealed class StorageAndGameLinkTests
{
    [Fact]
    public async Task InstallationPauseStopsAndRestartsTheSession()
    {
        using var torrent = new TestTorrent();
        using var worker = await StartSeedingAsync(torrent);

        // True pauses the session itself, so the seeding torrent lists as Seeding Paused; false
        // restarts it and it reports Seeding again.
        await worker.SendAsync("installation-pause", new JsonObject { ["paused"] = true });
        var list = (await worker.SendAsync("list"))["payload"]!.AsObject();
        Assert.Equal("Seeding Paused", Worker.Find(list, "t1")!["status"]!.GetValue<string>());
        await worker.SendAsync("installation-pause", new JsonObject { ["paused"] = false });
        list = (await worker.SendAsync("list"))["payload"]!.AsObject();
        Assert.Equal("Seeding", Worker.Find(list, "t1")!["status"]!.GetValue<string>());
    }

    [Fact]
    public async Task MoveStorageMovesTheFilesOrAnswersMoveFailed()
    {
        using var torrent = new TestTorrent();
        using var worker = await StartSeedingAsync(torrent);

        var destination = Path.Combine(torrent.Root, "moved");
        var moved = await worker.SendAsync("move-storage", new JsonObject { ["id"] = "t1", ["destination"] = destination });
        // The snapshot must point at the new folder, and the file must exist there and be gone
        // from the old one.
        Assert.Equal(destination, moved["payload"]!["snapshot"]!["downloadPath"]!.GetValue<string>());
        Assert.True(File.Exists(Path.Combine(destination, "sample.bin")));
        Assert.False(File.Exists(torrent.DataFile));

        // A path beneath the .torrent file cannot become a folder, so the move must fail with
        // MOVE_FAILED.
        var failed = await worker.SendAsync("move-storage", new JsonObject { ["id"] = "t1", ["destination"] = Path.Combine(torrent.TorrentFile, "under-a-file") });
        Assert.Equal("MOVE_FAILED", Code(failed));
    }

    [Fact]
    public async Task RecheckShowsWhatIsOnDisk()
    {
        using var torrent = new TestTorrent();
        using var worker = await StartSeedingAsync(torrent);

        // OpenWrite does not truncate, so only the first 100 bytes become zeros; the first piece's
        // hash no longer matches while the other two still do.
        using (var file = File.OpenWrite(torrent.DataFile))
        {
            file.Write(new byte[100]);
        }

        await worker.SendAsync("recheck", new JsonObject { ["id"] = "t1" });
        var rechecked = await worker.WaitForSnapshotAsync("t1", item => item["status"]!.GetValue<string>() == "Downloading");
        // With one of three pieces bad, progress must fall strictly between 0 and 100.
        Assert.InRange(rechecked["progress"]!.GetValue<int>(), 1, 99);
    }

    [Fact]
    public async Task DetachGameLinkClearsTheLink()
    {
        using var worker = new Worker();
        await worker.InitAsync();
        // Each magnet uses 40 copies of its digit as info hash, so the two are distinct while
        // sharing the same game link and category.
        foreach (var (id, hash) in new[] { ("a", "1"), ("b", "2") })
        {
            await worker.SendAsync("add", new JsonObject
            {
                ["appId"] = id,
                ["rawSource"] = "magnet:?xt=urn:btih:" + new string(hash[0], 40),
                ["downloadPath"] = Path.GetTempPath(),
                ["gameId"] = "g1",
                ["gameInstallPath"] = "/games/one",
                ["sourceCategory"] = "games"
            });
        }

        // Without clearSourceCategory, only the game id and install path are emptied and the
        // category stays.
        var kept = (await worker.SendAsync("detach-game-link", new JsonObject { ["ids"] = new JsonArray("a") }))["payload"]!["items"]![0]!;
        Assert.Equal("", kept["gameId"]!.GetValue<string>());
        Assert.Equal("", kept["gameInstallPath"]!.GetValue<string>());
        Assert.Equal("games", kept["sourceCategory"]!.GetValue<string>());

        var cleared = (await worker.SendAsync("detach-game-link", new JsonObject { ["ids"] = new JsonArray("b"), ["clearSourceCategory"] = true }))["payload"]!["items"]![0]!;
        Assert.Equal("", cleared["gameId"]!.GetValue<string>());
        // With it set, sourceCategory is gone from the snapshot rather than emptied.
        Assert.Null(cleared["sourceCategory"]);
    }

    [Fact]
    public async Task ReleaseGameHandlesRemovesOnlyMatchingTorrentsAndKeepsFiles()
    {
        using var byGameId = new TestTorrent(seed: 1);
        using var byPath = new TestTorrent(seed: 2);
        using var other = new TestTorrent(seed: 3);
        using var worker = new Worker();
        await worker.InitAsync();
        await AddAsync(worker, byGameId, "a", new JsonObject { ["gameId"] = "g1", ["gameInstallPath"] = "/games/one" });
        await AddAsync(worker, byPath, "b", new JsonObject { ["gameId"] = "g2", ["gameInstallPath"] = "/games/two" });
        await AddAsync(worker, other, "c", new JsonObject { ["gameId"] = "g3", ["gameInstallPath"] = "/games/three" });

        // A match by gameId and a match by installPath each release exactly one torrent, and c,
        // linked to another game, stays listed.
        var released = await worker.SendAsync("release-game-handles", new JsonObject { ["gameId"] = "g1" });
        Assert.Equal(1, released["payload"]!["released"]!.GetValue<int>());
        released = await worker.SendAsync("release-game-handles", new JsonObject { ["installPath"] = "/games/two" });
        Assert.Equal(1, released["payload"]!["released"]!.GetValue<int>());

        var list = (await worker.SendAsync("list"))["payload"]!.AsObject();
        Assert.Equal(["c"], list["items"]!.AsArray().Select(item => item!["id"]!.GetValue<string>()));
        // The one-second pause gives any deletion a chance to happen before the files are checked
        // as kept.
        await Task.Delay(1000);
        Assert.True(File.Exists(byGameId.DataFile) && File.Exists(byPath.DataFile));
    }
}
