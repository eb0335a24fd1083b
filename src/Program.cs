/*
 * Runs the worker as a line-based JSON protocol over standard input and output. Each input line is
 * parsed into a TorrentCommand, dispatched by name to the backend, and answered with one response
 * line carrying the same id. The backend can also send event lines through EmitAsync. Both paths
 * write through one lock, so lines never interleave. The loop returns exit code 0 at end of input
 * or after a command whose result sets ShouldExit.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GarriRio;

/// <summary>
/// Payload is null at runtime when the message has no payload field, despite the non-nullable type.
/// </summary>
internal sealed record TorrentCommand(int Id, string Name, JsonObject Payload);

internal sealed class Program
{
    private static async Task<int> Main()
    {
        // UTF-8 on both streams keeps non-ASCII paths and names intact in the JSON exchanged with
        // the launcher.
        Console.InputEncoding = Encoding.UTF8;
        Console.OutputEncoding = Encoding.UTF8;

        var host = new TorrentCoreHost();
        return await host.RunAsync();
    }
}

internal sealed class TorrentCoreHost
{
    /// <summary>
    /// With no naming policy, keys stay as written. With no indentation, every message stays on a
    /// single line, which the line-per-message protocol depends on.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = null,
        WriteIndented = false
    };

    /// <summary>
    /// Serializes whole-line writes, so a response and an event sent at the same time cannot mix
    /// their text.
    /// </summary>
    private static readonly SemaphoreSlim StdoutLock = new(1, 1);

    private readonly ITorrentBackend _backend;

    public TorrentCoreHost()
    {
        // The backend receives EmitAsync as its event sink, so its events go through the same
        // SendAsync path and lock as responses.
        _backend = new LibtorrentBackendStub(EmitAsync);
    }

    public async Task<int> RunAsync()
    {
        while (true)
        {
            var line = await Console.In.ReadLineAsync();
            // Null means standard input was closed, which ends the worker normally.
            if (line == null)
            {
                return 0;
            }

            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            TorrentCommand command;
            try
            {
                var message = JsonNode.Parse(line)?.AsObject();
                if (message == null)
                {
                    continue;
                }

                // A missing or null id becomes 0, so replies to such commands all carry id 0.
                var id = message["id"]?.GetValue<int?>() ?? 0;
                command = new TorrentCommand(
                    id,
                    message["command"]?.GetValue<string>() ?? string.Empty,
                    message["payload"]?.AsObject()!);
            }
            catch (Exception exception)
            {
                // No reply is sent because no id could be trusted; an id, command or payload of the
                // wrong JSON type counts as invalid JSON, and the launcher gets a worker-error event.
                await EmitWorkerErrorAsync(exception.Message, "LIBTORRENT_CORE_INVALID_JSON");
                continue;
            }

            try
            {
                var result = await DispatchAsync(command);
                // The reply is written before the exit check, so shutdown still gets its response
                // line.
                await RespondOkAsync(command.Id, result.Payload);
                if (result.ShouldExit)
                {
                    return 0;
                }
            }
            catch (TorrentCoreException exception)
            {
                // Backend errors keep their own code, and any other exception gets a generic code.
                // An exception thrown while writing the ok response also lands in these handlers
                // and produces an error response for the same id.
                await RespondErrorAsync(command.Id, exception.Message, exception.Code);
            }
            catch (Exception exception)
            {
                await RespondErrorAsync(command.Id, exception.Message, "LIBTORRENT_CORE_EXCEPTION");
            }
        }
    }

    /// <summary>
    /// Unknown names throw inside the switch, and RunAsync turns that into an error response with
    /// the unknown-command code.
    /// </summary>
    private Task<CommandResult> DispatchAsync(TorrentCommand command)
    {
        return command.Name switch
        {
            "init" => _backend.InitializeAsync(command.Payload),
            "apply-settings" => _backend.ApplySettingsAsync(command.Payload),
            "add" => _backend.AddAsync(command.Payload),
            "restore" => _backend.RestoreAsync(command.Payload),
            "pause" => _backend.PauseAsync(command.Payload),
            "resume" => _backend.ResumeAsync(command.Payload),
            "remove" => _backend.RemoveAsync(command.Payload),
            "detach-game-link" => _backend.DetachGameLinkAsync(command.Payload),
            "release-game-handles" => _backend.ReleaseGameHandlesAsync(command.Payload),
            "installation-pause" => _backend.InstallationPauseAsync(command.Payload),
            "move-storage" => _backend.MoveStorageAsync(command.Payload),
            "recheck" => _backend.RecheckAsync(command.Payload),
            "session-info" => _backend.SessionInfoAsync(command.Payload),
            "list" => _backend.ListAsync(command.Payload),
            "shutdown" => _backend.ShutdownAsync(command.Payload),
            _ => throw new TorrentCoreException("LIBTORRENT_CORE_UNKNOWN_COMMAND", $"Unknown command: {command.Name}")
        };
    }

    /// <summary>
    /// The payload node becomes a child of the response. If it already belongs to another
    /// JsonObject, System.Text.Json throws.
    /// </summary>
    private Task RespondOkAsync(int id, JsonObject payload)
    {
        var response = new JsonObject
        {
            ["type"] = "response",
            ["id"] = id,
            ["ok"] = true,
            ["payload"] = payload
        };

        return SendAsync(response);
    }

    private Task RespondErrorAsync(int id, string error, string code)
    {
        var response = new JsonObject
        {
            ["type"] = "response",
            ["id"] = id,
            ["ok"] = false,
            ["payload"] = new JsonObject
            {
                ["error"] = error,
                ["code"] = code
            }
        };

        return SendAsync(response);
    }

    private Task EmitWorkerErrorAsync(string error, string code)
    {
        var payload = new JsonObject
        {
            ["error"] = error,
            ["code"] = code
        };

        return EmitAsync("worker-error", payload);
    }

    private Task EmitAsync(string eventName, JsonObject payload)
    {
        var message = new JsonObject
        {
            ["type"] = "event",
            ["event"] = eventName,
            ["payload"] = payload
        };

        return SendAsync(message);
    }

    /// <summary>
    /// Serializes before taking the lock, then writes and flushes under it, so each message leaves
    /// at once as one complete line.
    /// </summary>
    private static async Task SendAsync(JsonObject message)
    {
        var json = message.ToJsonString(JsonOptions);
        await StdoutLock.WaitAsync();
        try
        {
            await Console.Out.WriteLineAsync(json);
            await Console.Out.FlushAsync();
        }
        finally
        {
            StdoutLock.Release();
        }
    }
}
