namespace GalreLor.Core.Media;

/// <summary>
/// Sorting, paging and grid packing for the participant video boxes.
///
/// <para>The consuming view passes the size of its drawing area, and every tile of a
/// page is packed inside it. Each tile's shape follows its own picture's aspect ratio,
/// clamped to <see cref="MinTileAspectRatio"/>–<see cref="MaxTileAspectRatio"/>. The
/// packer treats a picture as an atomic column: a row is a run of consecutive pictures
/// sharing one height.</para>
///
/// <para>Pure and static, so the ordering and the page arithmetic are unit-testable
/// without a window. The view only applies what this returns.</para>
/// </summary>
public static class VideoGridLayout
{
    /// <summary>The page size, and so the most video boxes the grid shows at once.</summary>
    public const int MaxTilesPerPage = 9;

    /// <summary>The shape a tile has when its picture's shape isn't known: 16:9.</summary>
    public const double DefaultTileAspectRatio = 16d / 9d;

    /// <summary>The narrowest shape a tile is ever packed as. An extreme picture would
    /// otherwise drag its row far away from every other row's height.</summary>
    public const double MinTileAspectRatio = 0.5;

    /// <summary>See <see cref="MinTileAspectRatio"/>.</summary>
    public const double MaxTileAspectRatio = 2.4;

    /// <summary>Slack in the "which candidate wins" comparisons of <see cref="Arrange"/>:
    /// a candidate must beat the current best by more than this. Coordinates here are
    /// layout pixels, so 10⁻⁶ is far above floating-point noise and far below a pixel.</summary>
    private const double Tolerance = 1e-6;

    /// <summary>
    /// Orders participants for the grid: the local user first, then everyone else by
    /// display name (ordinal comparison), with the client id breaking ties so the order
    /// is deterministic.
    ///
    /// <para>Returns a new list; doesn't modify its argument.</para>
    /// </summary>
    public static IReadOnlyList<ParticipantVideoModel> Sort(
        IEnumerable<ParticipantVideoModel> participants,
        Guid localClientId) =>
        participants
            .OrderByDescending(p => p.ClientId == localClientId)
            .ThenBy(p => p.DisplayName, StringComparer.Ordinal)
            .ThenBy(p => p.ClientId)
            .ToList();

    /// <summary>
    /// How many pages <paramref name="participantCount"/> participants make, at
    /// <paramref name="pageSize"/> per page. Zero or fewer participants make zero pages.
    /// <paramref name="pageSize"/> defaults to <see cref="MaxTilesPerPage"/>.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="pageSize"/> is non-positive.
    /// </exception>
    public static int PageCount(int participantCount, int pageSize = MaxTilesPerPage)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pageSize);

        if (participantCount <= 0)
        {
            return 0;
        }

        // Ceiling rounds a partial last page up: 10 participants at 9 per page make 2 pages.
        return (int)Math.Ceiling(participantCount / (double)pageSize);
    }

    /// <summary>
    /// The slice of <paramref name="sorted"/> that <paramref name="pageIndex"/> shows:
    /// <paramref name="pageIndex"/> × <paramref name="pageSize"/> skipped, then
    /// <paramref name="pageSize"/> taken. The last page is short unless the count is a
    /// multiple of <paramref name="pageSize"/>, and an index past the end yields an empty
    /// list rather than an exception.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="pageIndex"/> is negative, or
    /// <paramref name="pageSize"/> is non-positive.
    /// </exception>
    public static IReadOnlyList<ParticipantVideoModel> GetPage(
        IReadOnlyList<ParticipantVideoModel> sorted,
        int pageIndex,
        int pageSize = MaxTilesPerPage)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(pageIndex);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(pageSize);

        // Skip past the end yields nothing, which is how an index beyond the last page gives an
        // empty list.
        return sorted.Skip(pageIndex * pageSize).Take(pageSize).ToList();
    }

    /// <summary>
    /// A width/height ratio packed as a tile: non-finite or non-positive becomes
    /// <see cref="DefaultTileAspectRatio"/>, anything outside
    /// <see cref="MinTileAspectRatio"/>–<see cref="MaxTileAspectRatio"/> clamps into it.
    /// </summary>
    public static double ClampAspectRatio(double aspectRatio)
    {
        // NaN, infinities, zero and negatives all fall back to 16:9 rather than being clamped.
        if (!double.IsFinite(aspectRatio) || aspectRatio <= 0d)
        {
            return DefaultTileAspectRatio;
        }

        return Math.Clamp(aspectRatio, MinTileAspectRatio, MaxTileAspectRatio);
    }

    /// <summary>
    /// Packs the page's tiles inside a <paramref name="width"/> ×
    /// <paramref name="height"/> drawing area, <paramref name="gap"/> apart, in
    /// reading order. Every tile's width follows its picture's clamped aspect ratio; a
    /// picture is an atomic column, so rows are runs of consecutive pictures sharing one
    /// height.
    ///
    /// <para>Of every way to split the pictures into consecutive rows, it takes the one
    /// with the largest common row height that still fits both the width and the
    /// height. When the area is empty, or too small for any row, every tile comes back
    /// empty.</para>
    ///
    /// <para>The rows are centred vertically in the area, and each row is centred
    /// horizontally. The input's order is preserved: rows run top→bottom, columns
    /// left→right.</para>
    /// </summary>
    public static IReadOnlyList<TileRect> Arrange(
        IReadOnlyList<double> aspectRatios,
        double width,
        double height,
        double gap)
    {
        ArgumentNullException.ThrowIfNull(aspectRatios);

        int count = aspectRatios.Count;
        var tiles = new TileRect[count];
        // An empty list or an empty area gives default rects, one per input, so callers can still
        // index by position.
        if (count == 0 || width <= 0d || height <= 0d)
        {
            return tiles;
        }

        // A negative gap would let rows overlap and break the width sums, so it counts as none.
        gap = Math.Max(0d, gap);

        // Column widths per unit of height: each picture's clamped aspect ratio. Prefix
        // sums make a row span's width O(1).
        double[] prefix = new double[count + 1];
        for (int i = 0; i < count; i++)
        {
            // Clamp here, not at use, so every width sum and every tile width below use the same
            // ratio.
            prefix[i + 1] = prefix[i] + ClampAspectRatio(aspectRatios[i]);
        }

        // The row height at which a span fills `width` exactly: pictures side by side at
        // equal heights, gaps between them. Zero when the gaps alone use up the width.
        double RowHeightForWidth(int start, int end)
        {
            // A span of n pictures has n - 1 gaps between them. For three 16:9 pictures in 1000
            // wide with gap 10, 980 / 5.33 gives about 184 high.
            double widthLeft = width - ((end - start - 1) * gap);
            return widthLeft <= 0d ? 0d : widthLeft / (prefix[end] - prefix[start]);
        }

        // best[end, rows] = the largest common row height the first `end` pictures reach
        // in exactly `rows` rows, each row fitting the width; split[end, rows] = where the
        // last of those rows starts; -1 where that's impossible.
        double[,] best = new double[count + 1, count + 1];
        int[,] split = new int[count + 1, count + 1];
        for (int i = 0; i <= count; i++)
        {
            for (int j = 0; j <= count; j++)
            {
                best[i, j] = -1d;
            }
        }
        // Zero rows of zero pictures is the seed: infinite height so the first row's Min takes
        // that row's own height. Every other cell starts at -1, meaning unreachable.
        best[0, 0] = double.PositiveInfinity;

        for (int rowCount = 1; rowCount <= count; rowCount++)
        {
            for (int end = rowCount; end <= count; end++)
            {
                for (int start = end - 1; start >= rowCount - 1; start--)
                {
                    // Skip prefixes that can't be split into rowCount - 1 rows; start never drops
                    // below rowCount - 1, since each earlier row needs at least one picture.
                    if (best[start, rowCount - 1] < 0d)
                    {
                        continue;
                    }

                    // The common height of a split is bounded by its tightest row, so the new last
                    // row can only lower what the earlier rows reached.
                    double heightForRow = Math.Min(
                        best[start, rowCount - 1],
                        RowHeightForWidth(start, end));
                    // A candidate must beat the incumbent by more than Tolerance, so
                    // near-ties keep the split found first.
                    if (heightForRow > best[end, rowCount] + Tolerance)
                    {
                        best[end, rowCount] = heightForRow;
                        split[end, rowCount] = start;
                    }
                }
            }
        }

        int rows = 0;
        double unitHeight = 0d;
        for (int rowCount = 1; rowCount <= count; rowCount++)
        {
            // Each row count is also bounded by the height: rowCount rows plus their gaps must
            // fit. With height 300, gap 10 and 2 rows, a row can be at most 145 high.
            double heightForRows = Math.Min(
                best[count, rowCount],
                (height - ((rowCount - 1) * gap)) / rowCount);
            // The same tie rule as above: near-ties keep the smaller row count.
            if (heightForRows > unitHeight + Tolerance)
            {
                unitHeight = heightForRows;
                rows = rowCount;
            }
        }

        // No row count fits: the area is too small, so the tiles come back empty.
        if (rows == 0)
        {
            return tiles;
        }

        // Walk the split table back from the last picture: split[end, r] gives where row r starts,
        // so boundaries fill from the bottom row up.
        int[] boundaries = new int[rows + 1];
        boundaries[rows] = count;
        int rowIndex = rows;
        int boundary = count;
        while (rowIndex > 0)
        {
            boundary = split[boundary, rowIndex];
            boundaries[rowIndex - 1] = boundary;
            rowIndex--;
        }

        // The stack is usually shorter than the area, because the width limit won, so the leftover
        // height is shared above and below.
        double stackHeight = (rows * unitHeight) + ((rows - 1) * gap);
        double top = (height - stackHeight) / 2d;

        for (int row = 0; row < rows; row++)
        {
            int rowStart = boundaries[row];
            int rowEnd = boundaries[row + 1];
            int rowTileCount = rowEnd - rowStart;

            // The row's total width at the common height, centred horizontally.
            double rowUnitWidth = prefix[rowEnd] - prefix[rowStart];
            double rowWidth = (rowUnitWidth * unitHeight) + ((rowTileCount - 1) * gap);
            // Left can go negative only if the row is wider than the area, which the width bound
            // on unitHeight prevents.
            double left = (width - rowWidth) / 2d;
            for (int col = 0; col < rowTileCount; col++)
            {
                int index = rowStart + col;
                // A tile's width is its own ratio times the shared height, so tiles in one row
                // differ in width but never in height.
                double tileWidth = (prefix[index + 1] - prefix[index]) * unitHeight;
                tiles[index] = new TileRect(left, top, tileWidth, unitHeight);
                left += tileWidth + gap;
            }

            top += unitHeight + gap;
        }

        return tiles;
    }
}
