/*
 * Drives the worker process after init, when a libtorrent session exists, and checks its JSON
 * replies and events. Each test owns its Worker and TestTorrent and disposes both, so no process
 * or temp folder outlives it. The static helpers are shared with StorageAndGameLinkTests, and
 * adding a torrent whose data is already on disk lets the session check it and reach Seeding,
 * which several tests start from.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace GarriRio.Tests;

/// <summary>
/// The jobs after init, through the native stand-in on libtorrent.
/// </summary>
public sealed class NativeSessionTests
{
    /// <summary>
    /// Builds the add payload from the torrent's paths plus any extra keys and returns the reply's
    /// snapshot; a reply with ok false fails the test and shows the whole reply as the message.
    /// </summary>
    internal static async Task<JsonObject> AddAsync(Worker worker, TestTorrent torrent, string id, JsonObject? extra = null)
    {
        var payload = new JsonObject { ["appId"] = id, ["sourcePath"] = torrent.TorrentFile, ["downloadPath"] = torrent.DataDir };
        foreach (var (key, value) in extra ?? [])
        {
            // DeepClone is needed because a JsonNode can have only one parent, and attaching the
            // caller's node directly would throw.
            payload[key] = value?.DeepClone();
        }

        var response = await worker.SendAsync("add", payload);
        Assert.True(response["ok"]!.GetValue<bool>(), response.ToJsonString());
        return response["payload"]!["snapshot"]!.AsObject();
    }

    /// <summary>
    /// Needs a states event that lists this id as Seeding, which comes only once the data on disk
    /// has been checked.
    /// </summary>
    internal static Task<JsonObject> SeedingAsync(Worker worker, string id) =>
        worker.WaitForSnapshotAsync(id, item => item["status"]!.GetValue<string>() == "Seeding");

    /// <summary>
    /// Starts and inits a worker with the torrent added as "t1" and seeding.
    /// </summary>
    internal static async Task<Worker> StartSeedingAsync(TestTorrent torrent)
    {
        var worker = new Worker();
        await worker.InitAsync();
        await AddAsync(worker, torrent, "t1");
        await SeedingAsync(worker, "t1");
        return worker;
    }

    internal static string Status(JsonObject response) => response["payload"]!["snapshot"]!["status"]!.GetValue<string>();

    internal static string Code(JsonObject response) => response["payload"]!["code"]!.GetValue<string>();

    [Fact]
    public async Task InitCreatesTheSessionAndStartsStates()
    {
        using var worker = new Worker();
        var payload = (await worker.InitAsync())["payload"]!;
        Assert.True(payload["nativeBridgeLoaded"]!.GetValue<bool>());
        Assert.True(payload["nativeSessionCreated"]!.GetValue<bool>());
        Assert.Contains("libtorrent", payload["nativeVersion"]!.GetValue<string>());
        // A states event within 5 seconds shows that periodic reports start without any torrent
        // added.
        await worker.WaitForEventAsync("states", seconds: 5);
    }

    [Fact]
    public async Task ApplySettingsReachesTheSessionInfo()
    {
        using var worker = new Worker();
        await worker.InitAsync();
        // Binding port 0 lets the OS pick a free loopback port, and stopping the listener frees it
        // so the worker can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        await worker.SendAsync("apply-settings", new JsonObject { ["config"] = new JsonObject { ["listen_interfaces"] = $"127.0.0.1:{port}" } });
        var info = (await worker.SendAsync("session-info"))["payload"]!;
        Assert.Equal(port, info["listenPort"]!.GetValue<int>());
        // With only loopback and no torrents, there are no DHT nodes or peers yet.
        Assert.Equal(0, info["dhtNodes"]!.GetValue<int>());
        Assert.Equal(0, info["numPeers"]!.GetValue<int>());
    }

    [Fact]
    public async Task AddWithDataChecksToSeedingAndReportsDoneOnce()
    {
        using var torrent = new TestTorrent();
        using var worker = new Worker();
        await worker.InitAsync();
        var snapshot = await AddAsync(worker, torrent, "t1");
        // The default data is 3 × 16384 − 1000 = 48152 bytes, which total must equal.
        Assert.Equal("sample.bin", snapshot["name"]!.GetValue<string>());
        Assert.Equal(torrent.InfoHash, snapshot["infoHash"]!.GetValue<string>());
        Assert.Equal(new FileInfo(torrent.DataFile).Length, snapshot["total"]!.GetValue<long>());

        var seeding = await SeedingAsync(worker, "t1");
        Assert.Equal(100, seeding["progress"]!.GetValue<int>());
        // Events holds only events already read, so reading two more states events after Seeding
        // is what lets a second torrent-done be seen.
        await worker.WaitForEventAsync("states");
        await worker.WaitForEventAsync("states");
        Assert.Single(worker.Events, message => message["event"]!.GetValue<string>() == "torrent-done");
    }

    [Fact]
    public async Task AddMagnetLink()
    {
        using var worker = new Worker();
        await worker.InitAsync();
        // Any 40 hex digits form a valid v1 info hash in a magnet link.
        const string hash = "0123456789abcdef0123456789abcdef01234567";
        var response = await worker.SendAsync("add", new JsonObject
        {
            ["appId"] = "m1",
            ["rawSource"] = $"magnet:?xt=urn:btih:{hash}&dn=Magnet%20Game",
            ["downloadPath"] = Path.GetTempPath(),
            ["gameId"] = "g1"
        });
        var snapshot = response["payload"]!["snapshot"]!;
        Assert.Equal("Magnet Game", snapshot["name"]!.GetValue<string>());
        Assert.Equal(hash, snapshot["infoHash"]!.GetValue<string>());
        Assert.Equal("g1", snapshot["gameId"]!.GetValue<string>());
        // With only a magnet link there is no metadata yet, so it starts as Downloading.
        Assert.Equal("Downloading", snapshot["status"]!.GetValue<string>());
    }

    [Fact]
    public async Task RestorePausedRecord()
    {
        using var torrent = new TestTorrent();
        using var worker = new Worker();
        await worker.InitAsync();
        // The saved record's Paused status must carry into the restored snapshot.
        var response = await worker.SendAsync("restore", new JsonObject
        {
            ["record"] = new JsonObject
            {
                ["id"] = "r1",
                ["source"] = torrent.TorrentFile,
                ["sourceType"] = "torrent-file",
                ["downloadPath"] = torrent.DataDir,
                ["status"] = "Paused"
            }
        });
        Assert.Equal(torrent.InfoHash, response["payload"]!["snapshot"]!["infoHash"]!.GetValue<string>());
        Assert.Equal("Paused", Status(response));
    }

    [Fact]
    public async Task PauseAndResume()
    {
        using var torrent = new TestTorrent();
        using var worker = await StartSeedingAsync(torrent);
        // A finished torrent pauses to Seeding Paused and resumes to Seeding.
        Assert.Equal("Seeding Paused", Status(await worker.SendAsync("pause", new JsonObject { ["id"] = "t1" })));
        Assert.Equal("Seeding", Status(await worker.SendAsync("resume", new JsonObject { ["id"] = "t1" })));

        // Without its data, the same torrent re-added as t2 must download; t1 is removed first
        // because a second add of one info hash fails.
        File.Delete(torrent.DataFile);
        await worker.SendAsync("remove", new JsonObject { ["id"] = "t1" });
        await AddAsync(worker, torrent, "t2");
        await worker.WaitForSnapshotAsync("t2", item => item["status"]!.GetValue<string>() == "Downloading");
        // An unfinished torrent pauses to plain Paused.
        Assert.Equal("Paused", Status(await worker.SendAsync("pause", new JsonObject { ["id"] = "t2" })));
        Assert.Equal("Downloading", Status(await worker.SendAsync("resume", new JsonObject { ["id"] = "t2" })));
    }

    [Fact]
    public async Task RemoveDeletesFilesOnlyWhenAsked()
    {
        using var kept = new TestTorrent(seed: 1);
        using var deleted = new TestTorrent(seed: 2);
        using var worker = new Worker();
        await worker.InitAsync();
        await AddAsync(worker, kept, "kept");
        await AddAsync(worker, deleted, "deleted");
        await SeedingAsync(worker, "kept");
        await SeedingAsync(worker, "deleted");

        // Either way the torrent leaves the list; only removeFiles true may delete its data.
        await worker.SendAsync("remove", new JsonObject { ["id"] = "kept", ["removeFiles"] = false });
        await worker.SendAsync("remove", new JsonObject { ["id"] = "deleted", ["removeFiles"] = true });
        var list = (await worker.SendAsync("list"))["payload"]!.AsObject();
        Assert.Empty(list["items"]!.AsArray());
        // Deletion can finish after the reply, so this polls for up to 50 × 100 ms = 5 seconds.
        for (var i = 0; i < 50 && File.Exists(deleted.DataFile); i++)
        {
            await Task.Delay(100);
        }

        Assert.False(File.Exists(deleted.DataFile));
        Assert.True(File.Exists(kept.DataFile));
    }

    [Fact]
    public async Task ListGivesEverySnapshot()
    {
        // Different names and seeds give distinct info hashes, so both adds succeed in one
        // session.
        using var first = new TestTorrent("first.bin");
        using var second = new TestTorrent("second.bin", seed: 2);
        using var worker = new Worker();
        await worker.InitAsync();
        await AddAsync(worker, first, "a");
        await AddAsync(worker, second, "b");

        var list = (await worker.SendAsync("list"))["payload"]!.AsObject();
        Assert.Equal("first.bin", Worker.Find(list, "a")!["name"]!.GetValue<string>());
        Assert.Equal(second.InfoHash, Worker.Find(list, "b")!["infoHash"]!.GetValue<string>());
    }

    [Fact]
    public async Task ShutdownAfterInitExitsZero()
    {
        using var worker = new Worker();
        await worker.InitAsync();
        Assert.True((await worker.SendAsync("shutdown"))["ok"]!.GetValue<bool>());
        Assert.Equal(0, await worker.WaitForExitAsync());
    }

    [Fact]
    public async Task FailuresCarryTheLibraryMessage()
    {
        using var torrent = new TestTorrent();
        using var worker = new Worker();
        await worker.InitAsync();
        await AddAsync(worker, torrent, "t1");
        var twice = await worker.SendAsync("add", new JsonObject { ["appId"] = "t2", ["sourcePath"] = torrent.TorrentFile, ["downloadPath"] = torrent.DataDir });
        Assert.Equal("LIBTORRENT_CORE_NATIVE_ADD_FAILED", Code(twice));
        // The library's own error text is passed through.
        Assert.Contains("already", twice["payload"]!["error"]!.GetValue<string>());

        var pause = await worker.SendAsync("pause", new JsonObject { ["id"] = "missing" });
        // After init, an unknown id gives the native pause code with the id in the message, unlike
        // the NOT_FOUND reply before init.
        Assert.Equal("LIBTORRENT_CORE_NATIVE_PAUSE_FAILED", Code(pause));
        Assert.Contains("missing", pause["payload"]!["error"]!.GetValue<string>());
    }
}
