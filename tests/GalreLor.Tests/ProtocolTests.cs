using System.Security.Cryptography;
using QuavoVex;
using Xunit;

namespace GalreLor.Tests;

public class ProtocolTests
{
    [Fact]
    public void Screen_tiles_round_trip_and_malformed_payloads_are_refused()
    {
        var delta = new ScreenTileDelta(64, 3, 2, [new ScreenTile(2, 1, new byte[] { 1, 2, 3 }), new ScreenTile(0, 0, new byte[] { 9 })]);
        var payload = ScreenTileCodec.Encode(delta);

        // Eight bytes of header, then eight bytes per tile plus its JPEG: 8 + (8 + 3) + (8 + 1) =
        // 28.
        Assert.Equal(8 + 8 + 3 + 8 + 1, payload.Length);
        Assert.True(ScreenTileCodec.TryDecode(payload, out var decoded));
        Assert.Equal((64, 3, 2), (decoded!.TileSize, decoded.Columns, decoded.Rows));
        Assert.Equal([(2, 1), (0, 0)], decoded.Tiles.Select(tile => (tile.TileX, tile.TileY)));
        Assert.Equal(new byte[] { 1, 2, 3 }, decoded.Tiles[0].Jpeg.ToArray());

        // A trailing extra byte and a missing last byte both make the payload invalid.
        Assert.False(ScreenTileCodec.TryDecode([.. payload, 0], out _));
        Assert.False(ScreenTileCodec.TryDecode(payload[..^1], out _));
        // Encode lets two tiles at the same position through, but TryDecode must refuse them.
        var duplicate = ScreenTileCodec.Encode(new ScreenTileDelta(64, 3, 2, [new ScreenTile(1, 1, new byte[] { 1 }), new ScreenTile(1, 1, new byte[] { 2 })]));
        Assert.False(ScreenTileCodec.TryDecode(duplicate, out _));
        var hugeGrid = (byte[])payload.Clone();
        // Setting bytes 2 to 5 to 0xFF must make the payload undecodable.
        hugeGrid[2] = hugeGrid[3] = hugeGrid[4] = hugeGrid[5] = 0xFF;
        Assert.False(ScreenTileCodec.TryDecode(hugeGrid, out _));

        // Encode throws for column 3 in a 3-column grid, for an empty JPEG, and for a 300 by 300
        // grid.
        Assert.Throws<ArgumentOutOfRangeException>(() => ScreenTileCodec.Encode(new ScreenTileDelta(64, 3, 2, [new ScreenTile(3, 0, new byte[] { 1 })])));
        Assert.Throws<ArgumentOutOfRangeException>(() => ScreenTileCodec.Encode(new ScreenTileDelta(64, 3, 2, [new ScreenTile(0, 0, ReadOnlyMemory<byte>.Empty)])));
        Assert.Throws<ArgumentOutOfRangeException>(() => ScreenTileCodec.Encode(new ScreenTileDelta(64, 300, 300, [])));
    }

    [Fact]
    public void File_transfer_packets_are_built_and_parsed()
    {
        var start = FileTransferProtocol.CreateStart(42, "Anna", "bericht.pdf", 1000);
        Assert.True(FileTransferProtocol.TryParseStart(start, out var parsed));
        Assert.Equal(new FileTransferStart(42, "Anna", "bericht.pdf", 1000, true), parsed);

        var chunk = FileTransferProtocol.CreateChunk(42, [7, 8]);
        Assert.True(FileTransferProtocol.TryGetCommand(chunk, out var command));
        Assert.Equal(FileTransferCommand.Chunk, command);
        Assert.True(FileTransferProtocol.TryGetTransferId(chunk, out var id));
        Assert.Equal(42, id);
        // The chunk data follows a header of fixed length.
        Assert.Equal(new byte[] { 7, 8 }, chunk[FileTransferProtocol.TransferHeaderLength..]);

        var end = FileTransferProtocol.CreateEnd(42, SHA256.HashData(new byte[] { 7, 8 }));
        Assert.Equal(FileTransferProtocol.EndPacketLength, end.Length);
        Assert.True(FileTransferProtocol.TryGetCommand(FileTransferProtocol.CreateCancel(42), out command));
        Assert.Equal(FileTransferCommand.Cancel, command);

        Assert.False(FileTransferProtocol.TryParseStart(chunk, out _));
        // A start packet with an extra byte after it is refused.
        Assert.False(FileTransferProtocol.TryParseStart([.. start, 0x01], out _));
        Assert.False(FileTransferProtocol.TryGetCommand([FileTransferProtocol.Marker, 9], out _));
        // The first 9 bytes of a cancel packet are too short to hold the transfer id.
        Assert.False(FileTransferProtocol.TryGetTransferId(FileTransferProtocol.CreateCancel(1)[..9], out _));
        // A size above MaximumFileSize, or a chunk above ChunkSize, throws on creation.
        Assert.Throws<ArgumentOutOfRangeException>(() => FileTransferProtocol.CreateStart(1, "A", "x", FileTransferProtocol.MaximumFileSize + 1));
        Assert.Throws<InvalidDataException>(() => FileTransferProtocol.CreateStart(1, "A", "", 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => FileTransferProtocol.CreateChunk(1, new byte[FileTransferProtocol.ChunkSize + 1]));
    }

    [Fact]
    public void Update_manifests_are_signed_serialized_and_verified()
    {
        using var key = RSA.Create(3072);
        // The artifact hash is given as lowercase hex.
        var sha = Convert.ToHexString(SHA256.HashData(new byte[] { 1, 2, 3 })).ToLowerInvariant();
        var manifest = UpdateManifestSecurity.CreateSigned(new Version(1, 2, 3, 4), "linux-x64", "GalreLor.tar.gz", 3, sha, key);
        var json = UpdateManifestSecurity.Serialize(manifest);
        // Read back with the plain serializer, so verification runs on what a client would parse.
        var roundTrip = System.Text.Json.JsonSerializer.Deserialize<UpdateManifest>(json)!;

        Assert.True(UpdateManifestSecurity.TryVerify(roundTrip, key, "linux-x64", "GalreLor.tar.gz", out var version, out var error), error);
        Assert.Equal(new Version(1, 2, 3, 4), version);
        UpdateManifestSecurity.VerifyArtifact(roundTrip, 3, SHA256.HashData(new byte[] { 1, 2, 3 }));
        Assert.Throws<InvalidDataException>(() => UpdateManifestSecurity.VerifyArtifact(roundTrip, 3, SHA256.HashData(new byte[] { 1, 2, 4 })));

        // A manifest signed for another platform is refused.
        Assert.False(UpdateManifestSecurity.TryVerify(roundTrip, key, "windows-x64", "GalreLor.tar.gz", out _, out _));
        // Changing the size after signing breaks verification, so the size is covered by the
        // signature.
        roundTrip.Size = 4;
        Assert.False(UpdateManifestSecurity.TryVerify(roundTrip, key, "linux-x64", "GalreLor.tar.gz", out _, out _));
        using var otherKey = RSA.Create(3072);
        // A key other than the signer's is refused.
        Assert.False(UpdateManifestSecurity.TryVerify(manifest, otherKey, "linux-x64", "GalreLor.tar.gz", out _, out _));
        using var weakKey = RSA.Create(2048);
        // A 2048-bit key is refused for signing, while 3072 bits is accepted.
        Assert.Throws<System.Security.Cryptography.CryptographicException>(() => UpdateManifestSecurity.CreateSigned(new Version(1, 2, 3, 4), "linux-x64", "a", 1, sha, weakKey));
    }

    [Fact]
    public void Pinned_update_check_reports_the_missing_key()
    {
        var manifest = UpdateManifestSecurity.Serialize(new UpdateManifest { SchemaVersion = 1, Product = "GalreLor" });
        // A well-formed manifest still fails, with InvalidOperationException naming the missing
        // public key. JSON with an unknown field fails with InvalidDataException.
        var error = Assert.Throws<InvalidOperationException>(() => UpdateManifestSecurity.ParseAndVerifyPinned(manifest, "linux-x64", "a", out _));
        Assert.Contains("public key is missing", error.Message);
        Assert.Throws<InvalidDataException>(() => UpdateManifestSecurity.ParseAndVerifyPinned("{\"Unknown\":1}", "linux-x64", "a", out _));
    }
}
