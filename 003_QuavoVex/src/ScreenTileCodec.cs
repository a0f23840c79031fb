using System.Buffers.Binary;

namespace QuavoVex;

/// <summary>
/// Binary encoding of a <c>ScreenTileDelta</c> used to send rectangular screen areas as
/// individually JPEG encoded tiles, instead of one single frame.
/// </summary>
/// <remarks>
/// Little endian, positions are grid based to keep the payload small:
/// offset 0 TileSize:UInt16, 2 Columns:UInt16, 4 Rows:UInt16, 6 TileCount:UInt16,
/// tiles follow as TileX:UInt16, TileY:UInt16 (tile x/y in grid cells), length:UInt32, JPEG data.
/// </remarks>
public static class ScreenTileCodec
{
    /// <summary>
    /// The fixed header is TileSize, Columns, Rows and TileCount, each a UInt16, so eight bytes in
    /// total.
    /// </summary>
    public const int HeaderLength = 8;
    public const int TileHeaderLength = 8;

    /// <summary>
    /// Upper bound for the number of grid cells taken from an untrusted payload.
    /// </summary>
    public const int MaxGridCells = 65536;

    /// <summary>
    /// Checks the whole delta before anything is written, so the output buffer can be sized exactly
    /// once. For example, two tiles of 100 and 50 JPEG bytes give 8 + (8 + 100) + (8 + 50) = 174
    /// bytes.
    /// </summary>
    public static byte[] Encode(ScreenTileDelta delta)
    {
        ArgumentNullException.ThrowIfNull(delta);

        if (delta.TileSize is <= 0 or > ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(delta), "TileSize out of range.");
        }

        if (delta.Columns is <= 0 or > ushort.MaxValue ||
            delta.Rows is <= 0 or > ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(delta), "Grid dimensions out of range.");
        }

        // A grid with more cells than a receiver accepts is rejected up front.
        if ((long)delta.Columns * delta.Rows > MaxGridCells)
        {
            throw new ArgumentOutOfRangeException(nameof(delta), "Grid exceeds MaxGridCells.");
        }

        // Columns times Rows cannot overflow an int here because the product is already capped at
        // MaxGridCells.
        if (delta.Tiles.Count > delta.Columns * delta.Rows)
        {
            throw new ArgumentOutOfRangeException(nameof(delta), "More tiles than grid cells.");
        }

        long totalLength = HeaderLength;
        foreach (var tile in delta.Tiles)
        {
            if (tile.TileX < 0 || tile.TileX >= delta.Columns ||
                tile.TileY < 0 || tile.TileY >= delta.Rows)
            {
                throw new ArgumentOutOfRangeException(nameof(delta), "Tile position outside the grid.");
            }

            if (tile.Jpeg.IsEmpty)
            {
                throw new ArgumentOutOfRangeException(nameof(delta), "Tile without JPEG data.");
            }

            totalLength += TileHeaderLength + tile.Jpeg.Length;
        }

        // The sum is kept in a long so that many large tiles are caught here instead of wrapping
        // around.
        if (totalLength > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(delta), "Payload exceeds int range.");
        }

        var payload = new byte[totalLength];
        var destination = payload.AsSpan();
        BinaryPrimitives.WriteUInt16LittleEndian(destination, (ushort)delta.TileSize);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[2..], (ushort)delta.Columns);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[4..], (ushort)delta.Rows);
        BinaryPrimitives.WriteUInt16LittleEndian(destination[6..], (ushort)delta.Tiles.Count);

        var position = HeaderLength;
        foreach (var tile in delta.Tiles)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(destination[position..], (ushort)tile.TileX);
            BinaryPrimitives.WriteUInt16LittleEndian(destination[(position + 2)..], (ushort)tile.TileY);
            BinaryPrimitives.WriteUInt32LittleEndian(destination[(position + 4)..], (uint)tile.Jpeg.Length);
            tile.Jpeg.Span.CopyTo(destination[(position + TileHeaderLength)..]);
            position += TileHeaderLength + tile.Jpeg.Length;
        }

        return payload;
    }

    /// <summary>
    /// Returns false on any malformed payload rather than throwing. On failure delta is left null.
    /// </summary>
    public static bool TryDecode(ReadOnlySpan<byte> payload, out ScreenTileDelta? delta)
    {
        delta = null;
        if (payload.Length < HeaderLength)
        {
            return false;
        }

        var tileSize = BinaryPrimitives.ReadUInt16LittleEndian(payload);
        var columns = BinaryPrimitives.ReadUInt16LittleEndian(payload[2..]);
        var rows = BinaryPrimitives.ReadUInt16LittleEndian(payload[4..]);
        var tileCount = BinaryPrimitives.ReadUInt16LittleEndian(payload[6..]);
        if (tileSize == 0 || columns == 0 || rows == 0)
        {
            return false;
        }

        // Untrusted peers may claim a grid of up to UInt16 squared cells, which is why the
        // cell cap is enforced here.
        var gridCells = (long)columns * rows;
        if (gridCells > MaxGridCells || tileCount > gridCells)
        {
            return false;
        }

        var tiles = new ScreenTile[tileCount];
        var seen = new HashSet<int>(tileCount);
        var position = HeaderLength;
        for (var index = 0; index < tileCount; index++)
        {
            // Comparing the remaining length avoids the overflow that position + TileHeaderLength
            // could cause.
            if (payload.Length - position < TileHeaderLength)
            {
                return false;
            }

            var tileX = BinaryPrimitives.ReadUInt16LittleEndian(payload[position..]);
            var tileY = BinaryPrimitives.ReadUInt16LittleEndian(payload[(position + 2)..]);
            var length = BinaryPrimitives.ReadUInt32LittleEndian(payload[(position + 4)..]);
            position += TileHeaderLength;

            if (tileX >= columns || tileY >= rows)
            {
                return false;
            }

            // Duplicates would let one JPEG quietly stand in for another.
            if (!seen.Add(tileY * columns + tileX))
            {
                return false;
            }

            // The length prefix is attacker controlled, so it is checked before any allocation.
            if (length == 0 || length > payload.Length - position)
            {
                return false;
            }

            // The copy means the decoded tiles do not depend on the caller's buffer after this
            // method returns.
            tiles[index] = new ScreenTile(tileX, tileY, payload.Slice(position, (int)length).ToArray());
            position += (int)length;
        }

        // Trailing bytes after the last tile make the whole payload invalid.
        if (position != payload.Length)
        {
            return false;
        }

        delta = new ScreenTileDelta(tileSize, columns, rows, tiles);
        return true;
    }
}
