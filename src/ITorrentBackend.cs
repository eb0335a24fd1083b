/*
 * Declares the command set a torrent backend must handle. Each method takes the JSON payload of
 * one command and returns a CommandResult asynchronously. TorrentCoreHost maps each command name
 * it reads from standard input to one of these methods and writes the result's payload back as a
 * response. It stops when the result sets ShouldExit.
 */
using System.Text.Json.Nodes;

namespace GarriRio;

internal interface ITorrentBackend
{
    Task<CommandResult> InitializeAsync(JsonObject payload);

    Task<CommandResult> ApplySettingsAsync(JsonObject payload);

    Task<CommandResult> AddAsync(JsonObject payload);

    Task<CommandResult> RestoreAsync(JsonObject payload);

    Task<CommandResult> PauseAsync(JsonObject payload);

    Task<CommandResult> ResumeAsync(JsonObject payload);

    Task<CommandResult> RemoveAsync(JsonObject payload);

    Task<CommandResult> DetachGameLinkAsync(JsonObject payload);

    Task<CommandResult> ReleaseGameHandlesAsync(JsonObject payload);

    Task<CommandResult> InstallationPauseAsync(JsonObject payload);

    Task<CommandResult> MoveStorageAsync(JsonObject payload);

    Task<CommandResult> RecheckAsync(JsonObject payload);

    Task<CommandResult> SessionInfoAsync(JsonObject payload);

    Task<CommandResult> ListAsync(JsonObject payload);

    Task<CommandResult> ShutdownAsync(JsonObject payload);
}
