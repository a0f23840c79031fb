namespace QuavoVex;

/// <summary>
/// Changed screen areas on a grid of square tiles, as <see cref="ScreenTileCodec"/> encodes them.
/// </summary>
public sealed class ScreenTileDelta
{
    public ScreenTileDelta(int tileSize, int columns, int rows, IReadOnlyList<ScreenTile> tiles)
    {
        ArgumentNullException.ThrowIfNull(tiles);
        TileSize = tileSize;
        Columns = columns;
        Rows = rows;
        Tiles = tiles;
    }

    public int TileSize { get; }
    public int Columns { get; }
    public int Rows { get; }
    public IReadOnlyList<ScreenTile> Tiles { get; }
}

/// <summary>One JPEG encoded tile at a grid cell of a <see cref="ScreenTileDelta"/>.</summary>
public sealed class ScreenTile
{
    public ScreenTile(int tileX, int tileY, ReadOnlyMemory<byte> jpeg)
    {
        TileX = tileX;
        TileY = tileY;
        Jpeg = jpeg;
    }

    public int TileX { get; }
    public int TileY { get; }
    public ReadOnlyMemory<byte> Jpeg { get; }
}
