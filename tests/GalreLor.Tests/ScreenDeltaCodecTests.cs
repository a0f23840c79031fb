using GalreLor.Core.Media;
using QuavoVex;
using Xunit;

namespace GalreLor.Tests;

public class ScreenDeltaCodecTests
{
    /// <summary>Just enough of a JPEG for its size to be read; the tag tells pictures apart.</summary>
    internal static byte[] Jpeg(int width, int height, byte tag = 0) =>
        [0xFF, 0xD8, 0xFF, 0xC0, 0x00, 0x0B, 0x08, (byte)(height >> 8), (byte)height, (byte)(width >> 8), (byte)width, tag];

    /// <summary>A 300 x 200 screen whose rows carry 16 bytes of padding; it "encodes" by size, tiles tagged 1.</summary>
    internal sealed class FakeScreen : ITileDeltaScreenCapture
    {
        /// <summary>
        /// Stride 1216 = 300 * 4 bytes plus 16 of padding.
        /// </summary>
        public RawScreenFrame Frame { get; } = new(300, 200, 1216, new byte[1216 * 200]);
        public bool IsAvailable => true;
        public string AvailabilityMessage => string.Empty;
        public Task<byte[]> CaptureJpegAsync(CancellationToken cancellationToken) => Task.FromResult(EncodeJpeg(Frame));
        public Task<RawScreenFrame> CaptureRawAsync(CancellationToken cancellationToken) => Task.FromResult(Frame);
        public byte[] EncodeJpeg(RawScreenFrame frame) => Jpeg(frame.Width, frame.Height);
        public byte[] EncodeRegionJpeg(RawScreenFrame frame, int x, int y, int width, int height) => Jpeg(width, height, tag: 1);
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    [Fact]
    public void Changed_tiles_travel_as_a_delta_the_receiver_applies()
    {
        var screen = new FakeScreen();
        var sender = new ScreenDeltaCodec();
        var receiver = new ScreenDeltaCodec();
        // The receiver starts at revision 5. Frames older than that are discarded.
        receiver.ResetReceiver(5);

        Assert.Equal(ScreenFrameKind.KeyFrame, sender.Encode(screen.Frame, screen, TimeSpan.Zero, out var key));
        Assert.Equal(ScreenDeltaReceiveAction.Apply, receiver.ReceiveKeyFrame(5, key));
        // An unchanged frame encodes to Skip, so nothing is sent.
        Assert.Equal(ScreenFrameKind.Skip, sender.Encode(screen.Frame, screen, TimeSpan.Zero, out _));

        // One pixel in the cut bottom-right tile changes; the row padding is no part of the picture.
        screen.Frame.PixelsBgra[(150 * 1216) + (290 * 4)] = 1;
        // Byte 1210 lies past 1200, inside the padding, so it marks no tile.
        screen.Frame.PixelsBgra[(10 * 1216) + 1210] = 1;
        Assert.Equal(ScreenFrameKind.Delta, sender.Encode(screen.Frame, screen, TimeSpan.Zero, out var payload));
        Assert.Equal(ScreenDeltaReceiveAction.Apply, receiver.ReceiveDelta(6, payload, out var delta));
        var tile = Assert.Single(delta!.Tiles);
        // With 128-pixel tiles, 290 / 128 = 2 and 150 / 128 = 1. The edge tile is cut to 44 x 72.
        Assert.Equal((2, 1), (tile.TileX, tile.TileY));
        Assert.Equal(Jpeg(300 - 256, 200 - 128, tag: 1), tile.Jpeg.ToArray());

        // Once HeartbeatInterval has passed with no change, an empty delta keeps the receiver
        // current.
        Assert.Equal(ScreenFrameKind.Heartbeat, sender.Encode(screen.Frame, screen, ScreenDeltaCodec.HeartbeatInterval, out var heartbeat));
        Assert.Equal(ScreenDeltaReceiveAction.Apply, receiver.ReceiveDelta(6, heartbeat, out var empty));
        Assert.Empty(empty!.Tiles);
        // A requested key frame is sent even though nothing changed.
        sender.RequestKeyFrame();
        Assert.Equal(ScreenFrameKind.KeyFrame, sender.Encode(screen.Frame, screen, TimeSpan.Zero, out _));
    }

    [Fact]
    public void Receiver_asks_once_for_a_key_frame_and_drops_what_does_not_fit()
    {
        var screen = new FakeScreen();
        var sender = new ScreenDeltaCodec();
        sender.Encode(screen.Frame, screen, TimeSpan.Zero, out var key);
        screen.Frame.PixelsBgra[0] = 9;
        sender.Encode(screen.Frame, screen, TimeSpan.Zero, out var delta);
        var receiver = new ScreenDeltaCodec();
        receiver.ResetReceiver(3);

        // A delta with no key frame held asks for one only once. Later deltas are silently
        // discarded.
        Assert.Equal(ScreenDeltaReceiveAction.DiscardAndRequestKeyFrame, receiver.ReceiveDelta(3, delta, out _));
        Assert.Equal(ScreenDeltaReceiveAction.Discard, receiver.ReceiveDelta(3, delta, out _));
        // A key frame older than the reset revision 3 is rejected.
        Assert.Equal(ScreenDeltaReceiveAction.Discard, receiver.ReceiveKeyFrame(2, key));
        Assert.Equal(ScreenDeltaReceiveAction.Apply, receiver.ReceiveKeyFrame(3, key));
        Assert.Equal(ScreenDeltaReceiveAction.Apply, receiver.ReceiveDelta(3, delta, out _));
        // Unparseable bytes also ask for a key frame.
        Assert.Equal(ScreenDeltaReceiveAction.DiscardAndRequestKeyFrame, receiver.ReceiveDelta(3, [1, 2, 3], out _));

        // After a size change the delta's grid no longer fits the picture held.
        Assert.Equal(ScreenDeltaReceiveAction.Apply, receiver.ReceiveKeyFrame(3, Jpeg(640, 480)));
        Assert.Equal(ScreenDeltaReceiveAction.DiscardAndRequestKeyFrame, receiver.ReceiveDelta(3, delta, out _));
    }
}
