using System.Buffers.Binary;
using System.IO.Hashing;
using QuavoVex;

namespace GalreLor.Core.Media;

/// <summary>
/// What a receiver does with an incoming screen frame, including asking for a fresh key frame.
/// </summary>
public enum ScreenDeltaReceiveAction
{
    Apply,
    Discard,
    DiscardAndRequestKeyFrame,
}

public enum ScreenPanAxis
{
    None,
    Horizontal,
    Vertical,
}

public enum ScreenFrameKind
{
    KeyFrame,
    Delta,
    Heartbeat,
    Skip,
}

/// <summary>
/// Screen sharing by tiles. The sending side hashes every tile of each <see cref="RawScreenFrame"/>
/// (XxHash3 over the tile's pixel rows) and sends only the tiles whose hash changed, each as its
/// own JPEG in a <see cref="ScreenTileCodec"/> payload. A whole-frame JPEG (key frame) goes
/// out first, after a size change, on request, and when so many tiles changed that the delta
/// would not be smaller. The receiving side decides for each incoming frame whether it can be
/// applied on top of the picture it holds.
/// </summary>
public sealed class ScreenDeltaCodec
{
    public const int DefaultTileSize = 128;

    /// <summary>A delta that would carry more than this share of all tiles goes out as a key frame.</summary>
    public const double KeyFrameTileShare = 0.5;

    /// <summary>With nothing changed, an empty delta still goes out this often, so viewers see the share is alive.</summary>
    public static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(2);

    private readonly XxHash3 _hasher = new();
    private ulong[]? _tileHashes;
    private int _frameWidth;
    private int _frameHeight;
    // Set from the receive thread by a viewer's request, read by the capture loop.
    private volatile bool _keyFrameRequested = true;

    private long _receiveRevision;
    private bool _hasKeyFrame;
    private int _keyFrameWidth;
    private int _keyFrameHeight;
    private bool _receiveKeyFrameRequested;

    public ScreenDeltaCodec(int tileSize = DefaultTileSize)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(tileSize);
        TileSize = tileSize;
    }

    public int TileSize { get; }

    /// <summary>The next <see cref="Encode"/> sends a key frame.</summary>
    public void RequestKeyFrame() => _keyFrameRequested = true;

    /// <summary>
    /// Encodes <paramref name="frame"/> against the previous one. <paramref name="payload"/> is the
    /// whole-frame JPEG for <see cref="ScreenFrameKind.KeyFrame"/>, a ScreenTileCodec payload for
    /// <see cref="ScreenFrameKind.Delta"/> and <see cref="ScreenFrameKind.Heartbeat"/> (no tiles),
    /// and null for <see cref="ScreenFrameKind.Skip"/>. <paramref name="sinceLastSent"/> is the time
    /// since the last frame that went out.
    /// </summary>
    public ScreenFrameKind Encode(RawScreenFrame frame, ITileDeltaScreenCapture encoder, TimeSpan sinceLastSent, out byte[]? payload)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(encoder);

        var columns = (frame.Width + TileSize - 1) / TileSize;
        var rows = (frame.Height + TileSize - 1) / TileSize;
        var hashes = new ulong[columns * rows];
        for (var tileY = 0; tileY < rows; tileY++)
        {
            for (var tileX = 0; tileX < columns; tileX++)
            {
                hashes[tileY * columns + tileX] = HashTile(frame, tileX, tileY);
            }
        }

        var previous = _tileHashes;
        var sizeChanged = previous is null || frame.Width != _frameWidth || frame.Height != _frameHeight;
        _tileHashes = hashes;
        _frameWidth = frame.Width;
        _frameHeight = frame.Height;

        var changed = new List<int>();
        if (!sizeChanged)
        {
            for (var index = 0; index < hashes.Length; index++)
            {
                if (hashes[index] != previous![index])
                {
                    changed.Add(index);
                }
            }
        }

        if (sizeChanged || _keyFrameRequested || changed.Count > hashes.Length * KeyFrameTileShare)
        {
            _keyFrameRequested = false;
            payload = encoder.EncodeJpeg(frame);
            return ScreenFrameKind.KeyFrame;
        }

        if (changed.Count == 0 && sinceLastSent < HeartbeatInterval)
        {
            payload = null;
            return ScreenFrameKind.Skip;
        }

        var tiles = new ScreenTile[changed.Count];
        for (var i = 0; i < changed.Count; i++)
        {
            var tileX = changed[i] % columns;
            var tileY = changed[i] / columns;
            var x = tileX * TileSize;
            var y = tileY * TileSize;
            // Edge tiles are cut to the frame, so the last column or row may be narrower.
            var jpeg = encoder.EncodeRegionJpeg(frame, x, y, Math.Min(TileSize, frame.Width - x), Math.Min(TileSize, frame.Height - y));
            tiles[i] = new ScreenTile(tileX, tileY, jpeg);
        }

        payload = ScreenTileCodec.Encode(new ScreenTileDelta(TileSize, columns, rows, tiles));
        return changed.Count == 0 ? ScreenFrameKind.Heartbeat : ScreenFrameKind.Delta;
    }

    private ulong HashTile(RawScreenFrame frame, int tileX, int tileY)
    {
        var x = tileX * TileSize;
        var y = tileY * TileSize;
        var rowBytes = Math.Min(TileSize, frame.Width - x) * 4;
        var bottom = Math.Min(y + TileSize, frame.Height);
        _hasher.Reset();
        for (var row = y; row < bottom; row++)
        {
            _hasher.Append(frame.PixelsBgra.AsSpan(row * frame.Stride + x * 4, rowBytes));
        }

        return _hasher.GetCurrentHashAsUInt64();
    }

    /// <summary>
    /// Starts receiving a new share: frames stamped with an older revision than
    /// <paramref name="revision"/> are dropped, and a key frame is needed before any delta.
    /// </summary>
    public void ResetReceiver(long revision)
    {
        _receiveRevision = revision;
        _hasKeyFrame = false;
        _receiveKeyFrameRequested = false;
    }

    /// <summary>Decides whether a received whole-frame JPEG becomes the picture deltas apply to.</summary>
    public ScreenDeltaReceiveAction ReceiveKeyFrame(long revision, ReadOnlySpan<byte> jpeg)
    {
        if (revision < _receiveRevision)
        {
            return ScreenDeltaReceiveAction.Discard;
        }

        if (!JpegImageInfo.TryReadSize(jpeg, out _keyFrameWidth, out _keyFrameHeight))
        {
            _hasKeyFrame = false;
            return NeedKeyFrame();
        }

        _hasKeyFrame = true;
        _receiveKeyFrameRequested = false;
        return ScreenDeltaReceiveAction.Apply;
    }

    /// <summary>
    /// Decides whether a received tile delta can be applied: it must decode, and its grid must
    /// match the size of the key frame held. Otherwise a key frame is asked for, once until one
    /// arrives.
    /// </summary>
    public ScreenDeltaReceiveAction ReceiveDelta(long revision, ReadOnlySpan<byte> payload, out ScreenTileDelta? delta)
    {
        delta = null;
        if (revision < _receiveRevision)
        {
            return ScreenDeltaReceiveAction.Discard;
        }

        if (!_hasKeyFrame || !ScreenTileCodec.TryDecode(payload, out var decoded))
        {
            return NeedKeyFrame();
        }

        if (decoded!.Columns != (_keyFrameWidth + decoded.TileSize - 1) / decoded.TileSize
            || decoded.Rows != (_keyFrameHeight + decoded.TileSize - 1) / decoded.TileSize)
        {
            return NeedKeyFrame();
        }

        delta = decoded;
        return ScreenDeltaReceiveAction.Apply;
    }

    private ScreenDeltaReceiveAction NeedKeyFrame()
    {
        if (_receiveKeyFrameRequested)
        {
            return ScreenDeltaReceiveAction.Discard;
        }

        _receiveKeyFrameRequested = true;
        return ScreenDeltaReceiveAction.DiscardAndRequestKeyFrame;
    }
}
