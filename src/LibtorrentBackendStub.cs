/*
 * Adapts host commands to a native torrent bridge: when the bridge has a session, each public
 * command forwards its request there, turns any failure into a TorrentCoreException with a fixed
 * code, and then publishes the bridge's current torrent list as a "states" event. Without a
 * session, most commands instead edit an in-memory dictionary of SessionState records and publish
 * those. InitializeAsync loads the bridge, creates the session from the config and starts a
 * background pump that drains native events and republishes states every second. The pump and the
 * command replies share _nativeDoneIds under _nativeDoneLock, so each completion is announced as
 * "torrent-done" once. ShutdownAsync stops the pump and disposes the bridge.
 */
using System.Text.Json.Nodes;

namespace GarriRio;

/// <summary>
/// C# оркестратор в режиме libtorrent-core.
/// Проксирует команды в нативный мост libtorrent и эмитит state-events.
/// </summary>
internal sealed class LibtorrentBackendStub : ITorrentBackend
{
    /// <summary>
    /// Host callback taking an event name and a JSON body; every states, done and worker-error
    /// notification from this class goes through it and is awaited.
    /// </summary>
    private readonly Func<string, JsonObject, Task> _emitEvent;
    /// <summary>
    /// Token source for the pump loop, created in StartNativePump and cancelled in ShutdownAsync.
    /// </summary>
    private CancellationTokenSource? _nativePumpCts;
    /// <summary>
    /// Kept so StartNativePump can see that a loop is still running and not start a second one.
    /// </summary>
    private Task? _nativePumpTask;
    /// <summary>
    /// In-memory torrents keyed by id, used only on the paths taken when the bridge has no session;
    /// ids compare case-insensitively, so "ABC" and "abc" name the same entry.
    /// </summary>
    private readonly Dictionary<string, SessionState> _sessions = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Most commands branch on this bridge's HasSession flag to choose between the native path and
    /// the in-memory path.
    /// </summary>
    private readonly LibtorrentNativeBridge _native = new();
    /// <summary>
    /// Ids already announced as "torrent-done"; an id is added when the event is sent and removed
    /// when the torrent stops looking done or is removed, so a torrent that completes a second time
    /// is announced again.
    /// </summary>
    private readonly HashSet<string> _nativeDoneIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The pump and command replies both use _nativeDoneIds; a list and the done marks drawn from
    /// it are handled under this lock so one never acts on the other's stale list.
    /// </summary>
    private readonly SemaphoreSlim _nativeDoneLock = new(1, 1);
    /// <summary>
    /// Reported back to the host and stamped into the config; only InitializeAsync reads it from a
    /// payload, so ApplySettingsAsync keeps the value set at start-up.
    /// </summary>
    private string _appVersion = "0.0.0";
    /// <summary>
    /// Replaced as a whole, never merged, by InitializeAsync and ApplySettingsAsync;
    /// BuildNativeRestorePayload reads the piece strategy and storage profile from it.
    /// </summary>
    private JsonObject _config = [];

    public LibtorrentBackendStub(Func<string, JsonObject, Task> emitEvent)
    {
        _emitEvent = emitEvent;
    }

    public async Task<CommandResult> InitializeAsync(JsonObject payload)
    {
        _appVersion = GetString(payload, "appVersion", _appVersion);
        // Deep-cloned so later changes to the caller's payload cannot reach the stored settings; a
        // missing or null "config" gives an empty object.
        _config = payload?["config"]?.AsObject()?.DeepClone().AsObject() ?? [];
        _config["appVersion"] = _appVersion;
        // If loading fails, the && skips TryCreateSession and nativeCreateError stays null, so the
        // exception falls back to the generic load message.
        var nativeLoaded = _native.TryLoad();
        string? nativeCreateError = null;
        var nativeSessionCreated = nativeLoaded && _native.TryCreateSession(_config, out nativeCreateError);
        // Either failure throws LIBTORRENT_CORE_INIT_FAILED, so the ok reply below is only
        // returned once both the load and the session creation have succeeded.
        if (!nativeSessionCreated)
        {
            throw new TorrentCoreException("LIBTORRENT_CORE_INIT_FAILED", nativeCreateError ?? "ZallavioTorrentNative.dll or one of its dependencies could not be loaded");
        }

        // Starts the one-second polling loop; a repeat call while a loop is still running returns
        // without starting another.
        StartNativePump();

        await EmitStatesAsync();
        return new CommandResult(new JsonObject
        {
            ["ok"] = true,
            ["backend"] = "zallavioapp",
            ["host"] = "GarriRio",
            ["version"] = _appVersion,
            ["capabilities"] = new JsonArray("protocol-host", "settings-roundtrip", "session-scaffold", "states-event", "stdio-json"),
            ["nativeBridgeLoaded"] = nativeLoaded,
            ["nativeSessionCreated"] = nativeSessionCreated,
            ["nativeSessionError"] = nativeSessionCreated ? null : nativeCreateError,
            ["nativeVersion"] = nativeLoaded ? _native.Version : null
        });
    }

    /// <summary>
    /// Replaces the whole config with a copy of the payload's and restamps appVersion; the new
    /// config is pushed to the native session only when one exists, otherwise it is just stored.
    /// The reply carries a clone because a JsonNode can have only one parent, and attaching _config
    /// itself would also let the reply's reader alter the stored settings.
    /// </summary>
    public Task<CommandResult> ApplySettingsAsync(JsonObject payload)
    {
        _config = payload?["config"]?.AsObject()?.DeepClone().AsObject() ?? [];
        _config["appVersion"] = _appVersion;

        if (_native.HasSession && !_native.TryApplySettings(_config, out var nativeSettingsError))
        {
            throw new TorrentCoreException("LIBTORRENT_CORE_NATIVE_SETTINGS_FAILED", nativeSettingsError ?? "Native settings failed");
        }

        return Task.FromResult(new CommandResult(new JsonObject
        {
            ["ok"] = true,
            ["config"] = _config.DeepClone()
        }));
    }

    public async Task<CommandResult> AddAsync(JsonObject payload)
    {
        if (_native.HasSession)
        {
            // The bridge gets a copy of the payload, and the snapshot it returns becomes the reply
            // unchanged.
            var nativeAdded = _native.TryAddTorrent(payload?.DeepClone().AsObject() ?? new JsonObject(), out var nativeAddError);
            if (nativeAdded == null)
            {
                throw new TorrentCoreException("LIBTORRENT_CORE_NATIVE_ADD_FAILED", nativeAddError ?? "Native add failed");
            }

            await EmitNativeStateEventsAsync();
            return new CommandResult(new JsonObject
            {
                ["ok"] = true,
                ["snapshot"] = nativeAdded
            });
        }

        // The default id is "libtorrent-" followed by the current Unix time in milliseconds; an
        // entry that already has the chosen id is overwritten further down.
        var appId = GetString(payload, "appId", $"libtorrent-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}");
        var source = GetString(payload, "sourcePath", string.Empty);
        // A blank sourcePath falls back to "rawSource", and then to an empty string when that is
        // missing too.
        if (string.IsNullOrWhiteSpace(source))
        {
            source = payload?["rawSource"]?.GetValue<string>() ?? string.Empty;
        }

        // The placeholder record starts with zero progress, sizes, speeds and peers; its InfoHash
        // is a SHA-1 of the source, or of the appId when the source is blank.
        var state = new SessionState
        {
            Id = appId,
            Name = ResolveName(payload),
            InfoHash = ComputeFakeInfoHash(source, appId),
            Progress = 0,
            Downloaded = 0,
            Total = 0,
            DownloadSpeed = 0,
            UploadSpeed = 0,
            NumPeers = 0,
            EtaSeconds = 0,
            Status = "Downloading",
            Finalizing = false,
            CheckingProgress = null,
            DownloadPath = GetString(payload, "downloadPath", string.Empty),
            SourceType = GetString(payload, "sourceType", "torrent-file"),
            Source = source,
            SourceCategory = payload?["sourceCategory"]?.GetValue<string>(),
            AddedAt = GetLong(payload, "addedAt", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()),
            GameId = GetString(payload, "gameId", string.Empty),
            GameInstallPath = GetString(payload, "gameInstallPath", string.Empty)
        };

        // Only an explicit true marks the new entry Paused; a missing, null or false flag keeps
        // Downloading.
        if (payload?["paused"]?.GetValue<bool?>() == true)
        {
            state.Status = "Paused";
        }

        // The indexer replaces any entry with the same id (ignoring case) where Dictionary.Add
        // would throw.
        _sessions[appId] = state;
        await EmitStatesAsync();
        return new CommandResult(new JsonObject
        {
            ["ok"] = true,
            ["snapshot"] = state.ToSnapshot().ToJson()
        });
    }

    public async Task<CommandResult> RestoreAsync(JsonObject payload)
    {
        // A missing record or record id fails before either path runs, with the same
        // LIBTORRENT_CORE_INVALID_PAYLOAD code.
        var record = payload?["record"]?.AsObject();
        if (record == null)
        {
            throw new TorrentCoreException("LIBTORRENT_CORE_INVALID_PAYLOAD", "Missing history record");
        }

        var id = record["id"]?.GetValue<string>();
        if (id == null)
        {
            throw new TorrentCoreException("LIBTORRENT_CORE_INVALID_PAYLOAD", "Missing record id");
        }

        if (_native.HasSession)
        {
            // The record is turned into an add request, so a restore is a native add carrying the
            // saved id, source and paused flag.
            var nativeRestoreRequest = BuildNativeRestorePayload(record);
            var nativeRestored = _native.TryAddTorrent(nativeRestoreRequest, out var nativeRestoreError);
            if (nativeRestored == null)
            {
                throw new TorrentCoreException("LIBTORRENT_CORE_NATIVE_RESTORE_FAILED", nativeRestoreError ?? "Native restore failed");
            }

            await EmitNativeStateEventsAsync();
            return new CommandResult(new JsonObject
            {
                ["ok"] = true,
                ["snapshot"] = nativeRestored
            });
        }

        // In-memory restore copies the saved progress and sizes but zeroes speeds and peers,
        // defaults the status to Paused, and clears the game link even when the record has one,
        // whereas the native path passes gameId and gameInstallPath on.
        var state = new SessionState
        {
            Id = id,
            Name = record["name"]?.GetValue<string>() ?? "Torrent",
            InfoHash = record["infoHash"]?.GetValue<string>() ?? ComputeFakeInfoHash(record["source"]?.GetValue<string>() ?? string.Empty, id),
            Progress = record["progress"]?.GetValue<int?>() ?? 0,
            Downloaded = record["downloaded"]?.GetValue<long?>() ?? 0,
            Total = record["total"]?.GetValue<long?>() ?? 0,
            DownloadSpeed = 0,
            UploadSpeed = 0,
            NumPeers = 0,
            EtaSeconds = 0,
            Status = record["status"]?.GetValue<string>() ?? "Paused",
            Finalizing = false,
            CheckingProgress = record["checkProgress"]?.GetValue<int?>(),
            DownloadPath = record["downloadPath"]?.GetValue<string>() ?? string.Empty,
            SourceType = record["sourceType"]?.GetValue<string>() ?? "torrent-file",
            Source = record["source"]?.GetValue<string>() ?? string.Empty,
            SourceCategory = record["sourceCategory"]?.GetValue<string>(),
            AddedAt = record["addedAt"]?.GetValue<long?>() ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            GameId = string.Empty,
            GameInstallPath = string.Empty
        };

        _sessions[id] = state;
        await EmitStatesAsync();
        return new CommandResult(new JsonObject
        {
            ["ok"] = true,
            ["snapshot"] = state.ToSnapshot().ToJson()
        });
    }

    public async Task<CommandResult> PauseAsync(JsonObject payload)
    {
        if (_native.HasSession)
        {
            var nativeId = GetString(payload, "id", string.Empty);
            string? nativePauseError = null;
            // A blank id skips the bridge call and leaves the error null, so it fails with the
            // same code and the generic "Native pause failed" message.
            if (string.IsNullOrWhiteSpace(nativeId) || !_native.TryPause(nativeId, out nativePauseError))
            {
                throw new TorrentCoreException("LIBTORRENT_CORE_NATIVE_PAUSE_FAILED", nativePauseError ?? "Native pause failed");
            }

            await EmitNativeStateEventsAsync();
            return new CommandResult(new JsonObject
            {
                ["ok"] = true,
                ["snapshot"] = GetNativeSnapshotOrThrow(nativeId)
            });
        }

        var session = GetRequiredSession(payload);
        session.Status = "Paused";
        // Speeds are zeroed so the published state of a paused entry shows no transfer.
        session.DownloadSpeed = 0;
        session.UploadSpeed = 0;
        await EmitStatesAsync();
        return new CommandResult(new JsonObject
        {
            ["ok"] = true,
            ["snapshot"] = session.ToSnapshot().ToJson()
        });
    }

    public async Task<CommandResult> ResumeAsync(JsonObject payload)
    {
        if (_native.HasSession)
        {
            var nativeId = GetString(payload, "id", string.Empty);
            string? nativeResumeError = null;
            // As in PauseAsync, a blank id fails with this code and the generic message without
            // reaching the bridge.
            if (string.IsNullOrWhiteSpace(nativeId) || !_native.TryResume(nativeId, out nativeResumeError))
            {
                throw new TorrentCoreException("LIBTORRENT_CORE_NATIVE_RESUME_FAILED", nativeResumeError ?? "Native resume failed");
            }

            await EmitNativeStateEventsAsync();
            return new CommandResult(new JsonObject
            {
                ["ok"] = true,
                ["snapshot"] = GetNativeSnapshotOrThrow(nativeId)
            });
        }

        var session = GetRequiredSession(payload);
        // Example: Progress 100 resumes as "Seeding", Progress 40 as "Downloading", whatever the
        // status was before the pause.
        session.Status = session.Progress >= 100 ? "Seeding" : "Downloading";
        await EmitStatesAsync();
        return new CommandResult(new JsonObject
        {
            ["ok"] = true,
            ["snapshot"] = session.ToSnapshot().ToJson()
        });
    }

    public async Task<CommandResult> RemoveAsync(JsonObject payload)
    {
        if (_native.HasSession)
        {
            var nativeId = GetString(payload, "id", string.Empty);
            // Files are deleted only when "removeFiles" is explicitly true; missing or null keeps
            // them.
            var removeFiles = payload?["removeFiles"]?.GetValue<bool?>() == true;
            string? nativeRemoveError = null;
            if (string.IsNullOrWhiteSpace(nativeId) || !_native.TryRemove(nativeId, removeFiles, out nativeRemoveError))
            {
                throw new TorrentCoreException("LIBTORRENT_CORE_NATIVE_REMOVE_FAILED", nativeRemoveError ?? "Native remove failed");
            }

            // The id leaves the done set so a later torrent added under the same id can be
            // announced as done. The lock is released before EmitNativeStateEventsAsync because
            // that method takes it too, and a SemaphoreSlim(1, 1) is not reentrant, so holding it
            // across the call would block forever.
            await _nativeDoneLock.WaitAsync();
            _nativeDoneIds.Remove(nativeId);
            _nativeDoneLock.Release();

            await EmitNativeStateEventsAsync();
            return new CommandResult(new JsonObject
            {
                ["ok"] = true,
                ["snapshot"] = new JsonObject { ["id"] = nativeId }
            });
        }

        var state = GetRequiredSession(payload);
        _sessions.Remove(state.Id);
        await EmitStatesAsync();
        return new CommandResult(new JsonObject
        {
            ["ok"] = true,
            ["snapshot"] = state.ToSnapshot().ToJson()
        });
    }

    public async Task<CommandResult> ReleaseGameHandlesAsync(JsonObject payload)
    {
        if (_native.HasSession)
        {
            var targetGameId = GetString(payload, "gameId", string.Empty);
            var targetInstallPath = GetString(payload, "installPath", string.Empty);
            var list = GetNativeListOrThrow();
            var items = list["items"]?.AsArray() ?? [];
            // A torrent matches on gameId or on install path, both compared ignoring case; a blank
            // target disables its criterion, so with both blank nothing is released and the reply
            // reports 0. Items without a non-blank string id are dropped.
            var releasedIds = items
                .OfType<JsonObject>()
                .Where(item =>
                    (!string.IsNullOrWhiteSpace(targetGameId) && string.Equals(item["gameId"]?.GetValue<string>(), targetGameId, StringComparison.OrdinalIgnoreCase)) ||
                    (!string.IsNullOrWhiteSpace(targetInstallPath) && string.Equals(item["gameInstallPath"]?.GetValue<string>(), targetInstallPath, StringComparison.OrdinalIgnoreCase)))
                .Select(item => item["id"]?.GetValue<string>())
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Cast<string>()
                .ToList();

            // Torrents are removed one at a time; if one fails, those removed before it stay
            // removed and the exception skips the final states event.
            foreach (var id in releasedIds)
            {
                // Files are kept; a failed native remove fails the command, as in RemoveAsync.
                if (!_native.TryRemove(id, false, out var nativeRemoveError))
                {
                    throw new TorrentCoreException("LIBTORRENT_CORE_NATIVE_REMOVE_FAILED", nativeRemoveError ?? "Native remove failed");
                }

                await _nativeDoneLock.WaitAsync();
                _nativeDoneIds.Remove(id);
                _nativeDoneLock.Release();
            }

            await EmitNativeStateEventsAsync();
            return new CommandResult(new JsonObject
            {
                ["ok"] = true,
                ["released"] = releasedIds.Count
            });
        }

        var gameId = GetString(payload, "gameId", string.Empty);
        var installPath = GetString(payload, "installPath", string.Empty);
        // In-memory matching compares gameId exactly, case included, while the install path
        // ignores case, unlike the native branch where both ignore case.
        var related = _sessions.Values
            .Where(session =>
                (!string.IsNullOrWhiteSpace(gameId) && session.GameId == gameId) ||
                (!string.IsNullOrWhiteSpace(installPath) && string.Equals(session.GameInstallPath, installPath, StringComparison.OrdinalIgnoreCase)))
            .Select(session => session.Id)
            .ToList();

        foreach (var id in related)
        {
            _sessions.Remove(id);
        }

        await EmitStatesAsync();
        return new CommandResult(new JsonObject
        {
            ["ok"] = true,
            ["released"] = related.Count
        });
    }

    public async Task<CommandResult> DetachGameLinkAsync(JsonObject payload)
    {
        if (_native.HasSession)
        {
            // A missing "ids" array gives an empty list, and null or blank entries are filtered
            // out, so the reply may have fewer items than were sent.
            var ids = payload?["ids"]?.AsArray()
                .Select(item => item?.GetValue<string>())
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Cast<string>()
                .ToList() ?? [];
            var clearSourceCategory = payload?["clearSourceCategory"]?.GetValue<bool?>() == true;
            var nativeResult = new JsonArray();

            // Links are detached in order; a failure throws after the earlier ids have already
            // been detached, and no states event is sent.
            foreach (var id in ids)
            {
                var item = _native.TryDetachGameLink(id, clearSourceCategory, out var nativeDetachError);
                if (item == null)
                {
                    throw new TorrentCoreException("LIBTORRENT_CORE_NATIVE_DETACH_GAME_LINK_FAILED", nativeDetachError ?? "Native detach game link failed");
                }

                nativeResult.Add(item);
            }

            await EmitNativeStateEventsAsync();
            return new CommandResult(new JsonObject
            {
                ["ok"] = true,
                ["items"] = nativeResult
            });
        }

        var targetIds = payload?["ids"]?.AsArray()
            .Select(item => item?.GetValue<string>())
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Cast<string>()
            .ToList() ?? [];
        var clearCategory = payload?["clearSourceCategory"]?.GetValue<bool?>() == true;
        var items = new JsonArray();

        foreach (var id in targetIds)
        {
            // Unknown ids are skipped silently rather than failing the command.
            if (!_sessions.TryGetValue(id, out var session))
            {
                continue;
            }

            session.GameId = string.Empty;
            session.GameInstallPath = string.Empty;
            if (clearCategory)
            {
                session.SourceCategory = null;
            }

            items.Add(session.ToSnapshot().ToJson());
        }

        await EmitStatesAsync();
        return new CommandResult(new JsonObject
        {
            ["ok"] = true,
            ["items"] = items
        });
    }

    /// <summary>
    /// This command has no in-memory branch and does not check HasSession; the bridge's answer
    /// alone decides success, and false throws SESSION_PAUSE_FAILED.
    /// </summary>
    public async Task<CommandResult> InstallationPauseAsync(JsonObject payload)
    {
        var paused = payload?["paused"]?.GetValue<bool?>() == true;
        var nativeApplied = _native.TrySetInstallationPause(paused, out var nativePauseError);
        if (!nativeApplied)
        {
            throw new TorrentCoreException("SESSION_PAUSE_FAILED", nativePauseError ?? "Session pause failed");
        }

        await EmitNativeStateEventsAsync();
        return new CommandResult(new JsonObject { ["ok"] = true });
    }

    public async Task<CommandResult> MoveStorageAsync(JsonObject payload)
    {
        var id = GetString(payload, "id", string.Empty);
        var destination = GetString(payload, "destination", string.Empty);
        // Like InstallationPauseAsync, this calls the bridge without checking HasSession or a
        // blank id; a refusal throws MOVE_FAILED.
        if (!_native.TryMoveStorage(id, destination, out var moveError))
        {
            throw new TorrentCoreException("MOVE_FAILED", moveError ?? "Move failed");
        }
        // Перемещение идёт асинхронно: ждём, пока moving=false.
        JsonObject finalSnap;
        // Each round waits 200 ms, publishes states so the host sees the move going on, then reads
        // the snapshot; the loop ends only when "moving" is false or missing, or when a call
        // throws. A move lasting one second takes about five rounds.
        while (true)
        {
            await Task.Delay(200);
            await EmitNativeStateEventsAsync();
            finalSnap = GetNativeSnapshotOrThrow(id);
            var moving = finalSnap["moving"]?.GetValue<bool>() ?? false;
            if (!moving) break;
        }
        // A move the bridge accepted can still fail here: a non-empty "moveError" in the final
        // snapshot throws MOVE_FAILED.
        var err = finalSnap["moveError"]?.GetValue<string>();
        if (!string.IsNullOrEmpty(err))
        {
            throw new TorrentCoreException("MOVE_FAILED", err);
        }
        return new CommandResult(new JsonObject
        {
            ["ok"] = true,
            ["snapshot"] = finalSnap
        });
    }

    public async Task<CommandResult> RecheckAsync(JsonObject payload)
    {
        if (_native.HasSession)
        {
            var nativeId = GetString(payload, "id", string.Empty);
            string? nativeRecheckError = null;
            // As in PauseAsync, a blank id fails with this code and the generic message without
            // reaching the bridge.
            if (string.IsNullOrWhiteSpace(nativeId) || !_native.TryRecheck(nativeId, out nativeRecheckError))
            {
                throw new TorrentCoreException("LIBTORRENT_CORE_NATIVE_RECHECK_FAILED", nativeRecheckError ?? "Native recheck failed");
            }

            await EmitNativeStateEventsAsync();
            return new CommandResult(new JsonObject
            {
                ["ok"] = true,
                ["snapshot"] = GetNativeSnapshotOrThrow(nativeId)
            });
        }

        var session = GetRequiredSession(payload);
        // Nothing is verified in memory: a Checking state at 100 is published and then replaced at
        // once, so the host gets two states events, the second showing Seeding or Downloading by
        // progress.
        session.CheckingProgress = 100;
        session.Status = "Checking";
        await EmitStatesAsync();
        session.CheckingProgress = null;
        session.Status = session.Progress >= 100 ? "Seeding" : "Downloading";
        await EmitStatesAsync();
        return new CommandResult(new JsonObject
        {
            ["ok"] = true,
            ["snapshot"] = session.ToSnapshot().ToJson()
        });
    }

    public Task<CommandResult> SessionInfoAsync(JsonObject payload)
    {
        if (_native.HasSession)
        {
            var nativeInfo = _native.TryGetSessionInfo(out var nativeInfoError);
            if (nativeInfo == null)
            {
                throw new TorrentCoreException("LIBTORRENT_CORE_NATIVE_SESSION_INFO_FAILED", nativeInfoError ?? "Native session info failed");
            }

            // The bridge's info object is returned as is, with only "ok" added.
            nativeInfo["ok"] = true;
            return Task.FromResult(new CommandResult(nativeInfo));
        }

        // Without a session the reply reports zero port, DHT nodes and peers and marks hasSession
        // false.
        return Task.FromResult(new CommandResult(new JsonObject
        {
            ["ok"] = true,
            ["backend"] = "zallavioapp",
            ["listenPort"] = 0,
            ["dhtNodes"] = 0,
            ["numPeers"] = 0,
            ["hasSession"] = false
        }));
    }

    public Task<CommandResult> ListAsync(JsonObject payload)
    {
        if (_native.HasSession)
        {
            // The native list object becomes the reply itself, with "ok" added to it.
            var nativeList = GetNativeListOrThrow();
            nativeList["ok"] = true;
            return Task.FromResult(new CommandResult(nativeList));
        }

        return Task.FromResult(new CommandResult(new JsonObject
        {
            ["ok"] = true,
            ["items"] = new JsonArray(_sessions.Values.Select(session => session.ToSnapshot().ToJson()).ToArray())
        }));
    }

    public Task<CommandResult> ShutdownAsync(JsonObject payload)
    {
        // Cancelling the token ends the pump's next wait; the bridge is then disposed, and
        // ShouldExit asks the host to stop after sending this reply.
        _nativePumpCts?.Cancel();
        _native.Dispose();
        return Task.FromResult(new CommandResult(new JsonObject { ["ok"] = true }, ShouldExit: true));
    }

    /// <summary>
    /// With a session the native list is published instead; the in-memory path marks every item
    /// "active" = true in the published copy only.
    /// </summary>
    private async Task EmitStatesAsync()
    {
        if (_native.HasSession)
        {
            await EmitNativeStateEventsAsync();
            return;
        }

        var items = new JsonArray(_sessions.Values.Select(session =>
        {
            var snapshot = session.ToSnapshot().ToJson();
            snapshot["active"] = true;
            return snapshot;
        }).ToArray());

        await _emitEvent("states", new JsonObject { ["items"] = items });
    }

    private void StartNativePump()
    {
        // A second start while the earlier loop has not completed is ignored, so at most one loop
        // is started at a time from here.
        if (_nativePumpTask is { IsCompleted: false })
        {
            return;
        }

        _nativePumpCts = new CancellationTokenSource();
        var token = _nativePumpCts.Token;
        _nativePumpTask = Task.Run(async () =>
        {
            // The first tick comes one second after start; cancellation makes WaitForNextTickAsync
            // throw OperationCanceledException, which the empty catch below ends quietly.
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            try
            {
                while (await timer.WaitForNextTickAsync(token))
                {
                    // The loop also ends quietly once the bridge reports no session.
                    if (!_native.HasSession)
                    {
                        break;
                    }

                    // Draining first matters: a native "torrent-done" adds its id to
                    // _nativeDoneIds, so the states pass right after finds the id already present
                    // and does not send a second "torrent-done".
                    await DrainNativeEventsAsync();
                    await EmitNativeStateEventsAsync();
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception error)
            {
                // Any other exception, such as a TorrentCoreException from a failed poll or list,
                // ends the loop and is reported once as worker-error; nothing here restarts it
                // without another StartNativePump call.
                await _emitEvent("worker-error", new JsonObject
                {
                    ["error"] = error.Message,
                    ["code"] = "LIBTORRENT_CORE_NATIVE_PUMP_FAILED"
                });
            }
        }, token);
    }

    /// <summary>
    /// Turns the bridge's null result into an exception with a fixed code and the bridge's message
    /// when there is one.
    /// </summary>
    private JsonObject GetNativeListOrThrow()
    {
        var nativeList = _native.TryListTorrents(out var nativeListError);
        if (nativeList == null)
        {
            throw new TorrentCoreException("LIBTORRENT_CORE_NATIVE_LIST_FAILED", nativeListError ?? "Native list failed");
        }

        return nativeList;
    }

    /// <summary>
    /// Same pattern as GetNativeListOrThrow, for one torrent's snapshot by id.
    /// </summary>
    private JsonObject GetNativeSnapshotOrThrow(string torrentId)
    {
        var nativeGet = _native.TryGetTorrent(torrentId, out var nativeGetError);
        if (nativeGet == null)
        {
            throw new TorrentCoreException("LIBTORRENT_CORE_NATIVE_GET_FAILED", nativeGetError ?? "Native get failed");
        }

        return nativeGet;
    }

    /// <summary>
    /// Holds the lock for the whole pass so the done marks always come from the list just
    /// published. The host gets a clone because the items array still belongs to the list object
    /// and a JsonNode cannot have two parents; the original is then walked to update the done set.
    /// </summary>
    private async Task EmitNativeStateEventsAsync()
    {
        await _nativeDoneLock.WaitAsync();
        try
        {
            var list = GetNativeListOrThrow();
            var items = list["items"]?.AsArray() ?? [];
            await _emitEvent("states", new JsonObject
            {
                ["items"] = items.DeepClone()
            });

            foreach (var item in items)
            {
                // Items that are not objects or lack a non-blank id are skipped and never change
                // the done set.
                if (item is not JsonObject snapshot)
                {
                    continue;
                }

                var id = snapshot["id"]?.GetValue<string>() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(id))
                {
                    continue;
                }

                if (IsDoneSnapshot(snapshot))
                {
                    // HashSet.Add is true only the first time, so a torrent at progress 100 and
                    // Seeding sends "torrent-done" on one tick and nothing on the next; if a
                    // recheck shows it as Checking the id is removed below, and its next Seeding
                    // state sends the event again.
                    if (_nativeDoneIds.Add(id) && snapshot.DeepClone() is JsonObject donePayload)
                    {
                        await _emitEvent("torrent-done", donePayload);
                    }
                }
                else
                {
                    _nativeDoneIds.Remove(id);
                }
            }
        }
        finally
        {
            _nativeDoneLock.Release();
        }
    }

    /// <summary>
    /// Reads native events until the bridge returns null; null with an error text throws, which
    /// stops the pump, and null without one just means the queue is empty.
    /// </summary>
    private async Task DrainNativeEventsAsync()
    {
        while (true)
        {
            var nativeEvent = _native.TryPollEvent(out var nativeEventError);
            if (nativeEvent == null)
            {
                if (!string.IsNullOrWhiteSpace(nativeEventError))
                {
                    throw new TorrentCoreException("LIBTORRENT_CORE_NATIVE_EVENT_FAILED", nativeEventError);
                }

                break;
            }

            var eventName = nativeEvent["event"]?.GetValue<string>() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(eventName))
            {
                // Events without a name are dropped, and a missing payload is forwarded as an
                // empty object.
                continue;
            }

            var payload = nativeEvent["payload"]?.DeepClone().AsObject() ?? [];
            if (string.Equals(eventName, "torrent-done", StringComparison.OrdinalIgnoreCase))
            {
                var torrentId = payload["id"]?.GetValue<string>() ?? string.Empty;
                // The lock covers only the set update. A "torrent-done" without an id is always
                // forwarded, since there is no key to deduplicate it by; all other events pass
                // straight through.
                await _nativeDoneLock.WaitAsync();
                var firstDone = string.IsNullOrWhiteSpace(torrentId) || _nativeDoneIds.Add(torrentId);
                _nativeDoneLock.Release();
                if (!firstDone)
                {
                    continue;
                }
            }

            await _emitEvent(eventName, payload);
        }
    }

    /// <summary>
    /// Example: progress 100 with status "seeding paused" counts as done, because the status
    /// comparison ignores case, while progress 99 with "Seeding", or 100 with "Downloading", does
    /// not.
    /// </summary>
    private static bool IsDoneSnapshot(JsonObject item)
    {
        var progress = item["progress"]?.GetValue<int?>() ?? 0;
        var status = item["status"]?.GetValue<string>() ?? string.Empty;
        return progress >= 100 && (
            string.Equals(status, "Seeding", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(status, "Seeding Paused", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(status, "Finalizing", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The source is routed by type: for "magnet" it goes to rawSource, for "torrent-file" to
    /// sourcePath, and for any other type both are empty. The torrent starts paused when the record
    /// has userPaused true or status "Paused" in any case.
    /// </summary>
    private JsonObject BuildNativeRestorePayload(JsonObject record)
    {
        var source = record["source"]?.GetValue<string>() ?? string.Empty;
        var sourceType = record["sourceType"]?.GetValue<string>() ?? "torrent-file";
        return new JsonObject
        {
            ["appId"] = record["id"]?.GetValue<string>() ?? $"libtorrent-{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}",
            ["source"] = source,
            ["rawSource"] = sourceType == "magnet" ? source : string.Empty,
            ["sourcePath"] = sourceType == "torrent-file" ? source : string.Empty,
            ["announce"] = record["announce"]?.DeepClone(),
            ["sourceType"] = sourceType,
            ["sourceCategory"] = record["sourceCategory"]?.GetValue<string>(),
            ["addedAt"] = record["addedAt"]?.GetValue<long?>() ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ["downloadPath"] = record["downloadPath"]?.GetValue<string>() ?? string.Empty,
            ["gameId"] = record["gameId"]?.GetValue<string>() ?? string.Empty,
            ["gameInstallPath"] = record["gameInstallPath"]?.GetValue<string>() ?? string.Empty,
            ["strategy"] = _config["strategy"]?.GetValue<string>() ?? "rarest",
            ["storageProfile"] = _config["storageProfile"]?.GetValue<string>() ?? "auto",
            ["paused"] = record["userPaused"]?.GetValue<bool?>() == true ||
                         string.Equals(record["status"]?.GetValue<string>(), "Paused", StringComparison.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// A blank id and an unknown id both throw LIBTORRENT_CORE_NOT_FOUND; ids match ignoring case
    /// through the dictionary's comparer.
    /// </summary>
    private SessionState GetRequiredSession(JsonObject payload)
    {
        var id = GetString(payload, "id", string.Empty);
        if (string.IsNullOrWhiteSpace(id) || !_sessions.TryGetValue(id, out var session))
        {
            throw new TorrentCoreException("LIBTORRENT_CORE_NOT_FOUND", "Torrent not found");
        }

        return session;
    }

    private static string ResolveName(JsonObject payload)
    {
        var sourcePath = GetString(payload, "sourcePath", string.Empty);
        if (!string.IsNullOrWhiteSpace(sourcePath))
        {
            // Only the last extension is stripped: "Game.Setup.torrent" gives "Game.Setup"; a path
            // whose file-name part is empty falls through to "Torrent".
            var fileName = Path.GetFileNameWithoutExtension(sourcePath);
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                return fileName;
            }
        }

        return "Torrent";
    }

    private static string ComputeFakeInfoHash(string source, string fallbackSeed)
    {
        var input = string.IsNullOrWhiteSpace(source) ? fallbackSeed : source;
        // SHA-1 yields 20 bytes, so the result is always 40 lowercase hex characters; the same
        // source always gives the same hash.
        return Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
    }

    private static string GetString(JsonObject? payload, string key, string fallback)
    {
        // A missing or null key gives the fallback, but a value that is present and not a string
        // throws from GetValue rather than falling back.
        return payload?[key]?.GetValue<string>() ?? fallback;
    }

    private static long GetLong(JsonObject? payload, string key, long fallback)
    {
        return payload?[key]?.GetValue<long?>() ?? fallback;
    }

    /// <summary>
    /// Mutable record of one in-memory torrent; commands change it in place and publish copies
    /// through ToSnapshot.
    /// </summary>
    private sealed class SessionState
    {
        public required string Id { get; set; }
        public required string Name { get; set; }
        public required string InfoHash { get; set; }
        public int Progress { get; set; }
        public long Downloaded { get; set; }
        public long Total { get; set; }
        public long DownloadSpeed { get; set; }
        public long UploadSpeed { get; set; }
        public int NumPeers { get; set; }
        public int EtaSeconds { get; set; }
        public required string Status { get; set; }
        public bool Finalizing { get; set; }
        public int? CheckingProgress { get; set; }
        public required string DownloadPath { get; set; }
        public required string SourceType { get; set; }
        public required string Source { get; set; }
        public string? SourceCategory { get; set; }
        public long AddedAt { get; set; }
        public required string GameId { get; set; }
        public required string GameInstallPath { get; set; }

        /// <summary>
        /// The arguments are positional, so their order must stay in step with TorrentSnapshot's
        /// constructor whenever a field is added.
        /// </summary>
        public TorrentSnapshot ToSnapshot()
        {
            return new TorrentSnapshot(
                Id,
                Name,
                InfoHash,
                Progress,
                Downloaded,
                Total,
                DownloadSpeed,
                UploadSpeed,
                NumPeers,
                EtaSeconds,
                Status,
                Finalizing,
                CheckingProgress,
                DownloadPath,
                SourceType,
                Source,
                SourceCategory,
                AddedAt,
                GameId,
                GameInstallPath);
        }
    }
}
