/*
 * Launches GarriRio.dll from the test output folder under dotnet and talks to it over redirected
 * stdin and stdout. A background task parses every stdout line into a channel, and SendAsync,
 * WaitForEventAsync and WaitForSnapshotAsync all pull from that one channel through NextAsync. A
 * message read by one call is not seen by another, and events are kept in Events as they pass.
 * Calls share the id counter and the reader without locking, so each test makes them one after
 * another.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace GarriRio.Tests;

/// <summary>
/// Runs the built worker as the launcher does: JSON lines on stdin, replies and events on stdout.
/// </summary>
internal sealed class Worker : IDisposable
{
    private readonly Process _process;
    private readonly Channel<JsonObject> _lines = Channel.CreateUnbounded<JsonObject>();
    private int _nextId;

    /// <summary>
    /// Holds only the events NextAsync has read, in order, not everything the process has printed
    /// so far.
    /// </summary>
    public List<JsonObject> Events { get; } = [];

    public Worker()
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "GarriRio.dll"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false
        };
        _process = Process.Start(start)!;
        // Reading runs in the background so replies and events queue even while no test is waiting
        // for them.
        _ = Task.Run(async () =>
        {
            // The loop ends at end of stream, and completing the channel then makes any pending
            // read throw instead of waiting.
            while (await _process.StandardOutput.ReadLineAsync() is { } line)
            {
                _lines.Writer.TryWrite(JsonNode.Parse(line)!.AsObject());
            }

            _lines.Writer.TryComplete();
        });
    }

    public Task<JsonObject> InitAsync(JsonObject? config = null) =>
        SendAsync("init", new JsonObject { ["appVersion"] = "1.2.3", ["config"] = config ?? [] });

    /// <summary>
    /// Sends one command and reads lines until the response with its id, keeping the events.
    /// </summary>
    public async Task<JsonObject> SendAsync(string command, JsonObject? payload = null)
    {
        // Ids count up from 1 per worker, so each reply is matched to the command that caused it.
        var id = ++_nextId;
        await SendLineAsync(new JsonObject { ["id"] = id, ["command"] = command, ["payload"] = payload ?? [] }.ToJsonString());
        while (true)
        {
            var message = await NextAsync();
            // Events and replies to other ids are skipped here; events are still recorded by
            // NextAsync.
            if (message["type"]!.GetValue<string>() == "response" && message["id"]!.GetValue<int>() == id)
            {
                return message;
            }
        }
    }

    public async Task SendLineAsync(string line)
    {
        await _process.StandardInput.WriteLineAsync(line);
        await _process.StandardInput.FlushAsync();
    }

    /// <summary>
    /// Reads until an event with this name matches, or fails after the timeout.
    /// </summary>
    public async Task<JsonObject> WaitForEventAsync(string name, Func<JsonObject, bool>? match = null, int seconds = 20)
    {
        // When the timeout runs out, NextAsync's read is cancelled and the test fails with
        // OperationCanceledException.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        while (true)
        {
            var message = await NextAsync(timeout.Token);
            if (message["type"]!.GetValue<string>() == "event" && message["event"]!.GetValue<string>() == name &&
                (match == null || match(message["payload"]!.AsObject())))
            {
                return message["payload"]!.AsObject();
            }
        }
    }

    /// <summary>
    /// Waits for a states event whose snapshot of this id matches.
    /// </summary>
    public async Task<JsonObject> WaitForSnapshotAsync(string id, Func<JsonObject, bool> match)
    {
        var states = await WaitForEventAsync("states", payload => Find(payload, id) is { } item && match(item));
        return Find(states, id)!;
    }

    public static JsonObject? Find(JsonObject list, string id) =>
        list["items"]!.AsArray().OfType<JsonObject>().FirstOrDefault(item => item["id"]!.GetValue<string>() == id);

    public async Task<int> WaitForExitAsync()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await _process.WaitForExitAsync(timeout.Token);
        return _process.ExitCode;
    }

    public void Dispose()
    {
        if (!_process.HasExited)
        {
            _process.Kill();
        }

        _process.Dispose();
    }

    private async Task<JsonObject> NextAsync(CancellationToken token = default)
    {
        // Every read is also capped at 60 seconds, so a silent worker cannot hang a test forever.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(60));
        var message = await _lines.Reader.ReadAsync(timeout.Token);
        if (message["type"]!.GetValue<string>() == "event")
        {
            Events.Add(message);
        }

        return message;
    }
}
