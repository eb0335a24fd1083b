/*
 * Writes random data and a matching single-file .torrent, bencoded by hand, and computes its v1
 * info hash so tests can compare it with what the worker reports.
 */
using System.Security.Cryptography;
using System.Text;

namespace GarriRio.Tests;

/// <summary>
/// A single-file torrent made in a fresh folder: the .torrent file, and its data in DataDir.
/// </summary>
internal sealed class TestTorrent : IDisposable
{
    private const int PieceLength = 16384;

    public TestTorrent(string name = "sample.bin", int seed = 1)
    {
        Root = Directory.CreateTempSubdirectory("garririo-").FullName;
        DataDir = Path.Combine(Root, "data");
        Directory.CreateDirectory(DataDir);
        // 3 × 16384 − 1000 = 48152 bytes makes two full pieces and a last piece of 15384; the same
        // seed always gives the same bytes.
        var data = new byte[3 * PieceLength - 1000];
        new Random(seed).NextBytes(data);
        DataFile = Path.Combine(DataDir, name);
        File.WriteAllBytes(DataFile, data);

        // Each piece's SHA-1 is 20 bytes, so the three pieces give 60 bytes.
        var pieces = data.Chunk(PieceLength).SelectMany(SHA1.HashData).ToArray();
        // Keys are in sorted order as bencoding requires, and the info hash is the SHA-1 of
        // exactly these info bytes.
        var info = Concat("d6:lengthi", Ascii(data.Length), "e4:name", Ascii(name.Length), ":", Ascii(name),
            "12:piece lengthi", Ascii(PieceLength), "e6:pieces", Ascii(pieces.Length), ":", pieces, "e");
        InfoHash = Convert.ToHexStringLower(SHA1.HashData(info));
        TorrentFile = Path.Combine(Root, name + ".torrent");
        File.WriteAllBytes(TorrentFile, Concat("d4:info", info, "e"));
    }

    public string Root { get; }

    public string DataDir { get; }

    public string DataFile { get; }

    public string TorrentFile { get; }

    public string InfoHash { get; }

    public void Dispose() => Directory.Delete(Root, true);

    private static byte[] Ascii(object value) => Encoding.ASCII.GetBytes(value.ToString()!);

    private static byte[] Concat(params object[] parts) =>
        parts.SelectMany(part => part as byte[] ?? Ascii(part)).ToArray();
}
