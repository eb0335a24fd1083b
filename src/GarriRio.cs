/*
 * Declares a command result pairing a JSON payload with an exit flag, an exception that carries a
 * string code beside its message, and an immutable torrent status record that builds a JsonObject
 * with camelCase keys, one per property.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GarriRio;

/// <summary>
/// ShouldExit defaults to false, so only results that set it explicitly carry true.
/// </summary>
internal sealed record CommandResult(JsonObject Payload, bool ShouldExit = false);

/// <summary>
/// The code is kept in its own property, while the message goes to the base Exception.
/// </summary>
internal sealed class TorrentCoreException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

internal sealed record TorrentSnapshot(
    string Id,
    string Name,
    string? InfoHash,
    int Progress,
    long Downloaded,
    long Total,
    long DownloadSpeed,
    long UploadSpeed,
    int NumPeers,
    int EtaSeconds,
    string Status,
    bool Finalizing,
    int? CheckingProgress,
    string DownloadPath,
    string? SourceType,
    string? Source,
    string? SourceCategory,
    long AddedAt,
    string? GameId,
    string? GameInstallPath)
{
    /// <summary>
    /// Null properties still get their key, with a JSON null value; for example, a null InfoHash
    /// yields "infoHash": null rather than dropping the key.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["id"] = Id,
        ["name"] = Name,
        ["infoHash"] = InfoHash,
        ["progress"] = Progress,
        ["downloaded"] = Downloaded,
        ["total"] = Total,
        ["downloadSpeed"] = DownloadSpeed,
        ["uploadSpeed"] = UploadSpeed,
        ["numPeers"] = NumPeers,
        ["etaSeconds"] = EtaSeconds,
        ["status"] = Status,
        ["finalizing"] = Finalizing,
        ["checkingProgress"] = CheckingProgress,
        ["downloadPath"] = DownloadPath,
        ["sourceType"] = SourceType,
        ["source"] = Source,
        ["sourceCategory"] = SourceCategory,
        ["addedAt"] = AddedAt,
        ["gameId"] = GameId,
        ["gameInstallPath"] = GameInstallPath,
    };
}
