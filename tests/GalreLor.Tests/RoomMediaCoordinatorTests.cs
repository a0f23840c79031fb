using System.Buffers.Binary;
using System.Collections.Concurrent;
using GalreLor.Core.Media;
using QuavoVex;
using Xunit;
using static GalreLor.Tests.ScreenDeltaCodecTests;

namespace GalreLor.Tests;

/// <summary>
/// Drives the coordinator through a fake transport; control messages and media frames are raised
/// synchronously on the test's thread.
/// </summary>
public class RoomMediaCoordinatorTests
{
    private readonly FakeTransport _transport = new();
    private readonly Guid _other = Guid.NewGuid();

    private Guid Local => _transport.LocalClientId;

    /// <summary>
    /// Records everything sent, and turns test input into the events the coordinator listens to.
    /// TransportLost is never raised.
    /// </summary>
    private sealed class FakeTransport : IMediaTransport
    {
        public ConcurrentQueue<RalbeZo> Sent { get; } = new();
        public ConcurrentQueue<byte[]> Frames { get; } = new();
        public Guid LocalClientId { get; } = Guid.NewGuid();
        public bool IsConnected => true;
        public event Action<RalbeZo>? ControlMessageReceived;
        public event Action<ReadOnlyMemory<byte>>? MediaFrameReceived;
        public event Action<Exception>? TransportLost { add { } remove { } }

        public Task SendControlAsync(RalbeZo dto, CancellationToken cancellationToken = default)
        {
            Sent.Enqueue(dto);
            return Task.CompletedTask;
        }

        public Task SendMediaFrameAsync(ReadOnlyMemory<byte> frame, CancellationToken cancellationToken = default)
        {
            Frames.Enqueue(frame.ToArray());
            return Task.CompletedTask;
        }

        public void Receive(RalbeZo dto) => ControlMessageReceived?.Invoke(dto);

        /// <summary>
        /// Header is 26 bytes: 0x05, the kind, the 16-byte sender id at offset 2, then the revision
        /// as little-endian Int64 at offset 18. The payload follows.
        /// </summary>
        public void Receive(MediaKind kind, Guid sender, long revision, byte[] payload)
        {
            var frame = new byte[26 + payload.Length];
            frame[0] = 0x05;
            frame[1] = (byte)kind;
            sender.TryWriteBytes(frame.AsSpan(2));
            BinaryPrimitives.WriteInt64LittleEndian(frame.AsSpan(18), revision);
            payload.CopyTo(frame.AsSpan(26));
            MediaFrameReceived?.Invoke(frame);
        }
    }

    private sealed class FakeCamera : ICameraCapture
    {
        public bool Disposed { get; private set; }
        public bool IsAvailable => true;
        public string AvailabilityMessage => string.Empty;
        public Task<byte[]> CaptureJpegAsync(CancellationToken cancellationToken) => Task.FromResult(Jpeg(64, 48));

        public ValueTask DisposeAsync()
        {
            Disposed = true;
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>
    /// An empty sharer id means Cameras mode; any other id means ScreenShare.
    /// </summary>
    private static RalbeZo State(long revision, Guid sharer, params Guid[] cameras) => new()
    {
        Action = "MEDIA_STATE",
        MediaRevision = revision,
        RoomMediaMode = sharer == Guid.Empty ? "Cameras" : "ScreenShare",
        CurrentSharerId = sharer,
        CameraParticipantIds = [.. cameras],
    };

    /// <summary>
    /// Polls up to 300 times, 10 ms apart (about 3 s), then asserts, so a condition never met fails
    /// instead of hanging.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (var attempt = 0; attempt < 300 && !condition(); attempt++)
        {
            await Task.Delay(10);
        }

        Assert.True(condition());
    }

    [Fact]
    public async Task Shares_while_the_state_names_it_sends_key_frames_on_request_and_yields_to_a_takeover()
    {
        var screen = new FakeScreen();
        await using var coordinator = new RoomMediaCoordinator(_transport, Local, "Me", null, screen, null);
        await coordinator.StartAsync();
        _transport.Receive(State(4, Guid.Empty));
        // The request quotes revision 4 from the last state. Nothing is captured until a state
        // names this client as sharer.
        await coordinator.RequestScreenShareAsync();
        var request = Assert.Single(_transport.Sent);
        Assert.Equal(("SCREEN_SHARE_REQUEST", 4L, Local), (request.Action, request.MediaRevision, request.ClientId));
        Assert.Empty(_transport.Frames);

        _transport.Receive(State(5, Local));
        await Until(() => !_transport.Frames.IsEmpty);
        // The first frame is a whole JPEG of the 300 x 200 fake screen, stamped with revision 5.
        var first = _transport.Frames.First();
        Assert.Equal((MediaKind.ScreenJpeg, Local, 5L), ((MediaKind)first[1], new Guid(first.AsSpan(2, 16)), BinaryPrimitives.ReadInt64LittleEndian(first.AsSpan(18))));
        Assert.Equal(Jpeg(300, 200), first[26..]);

        // An unchanged screen sends nothing until a viewer asks for a whole picture.
        await Task.Delay(250);
        Assert.Single(_transport.Frames);
        _transport.Receive(new RalbeZo { Action = "SCREEN_KEYFRAME_REQUEST", ClientId = _other, TargetClientId = Local });
        await Until(() => _transport.Frames.Count == 2);
        Assert.Equal((byte)MediaKind.ScreenJpeg, _transport.Frames.Last()[1]);

        // Takeover at revision 6: once another sharer is named, even a changed pixel sends no
        // further frame.
        _transport.Receive(State(6, _other));
        await Task.Delay(150);
        var sent = _transport.Frames.Count;
        screen.Frame.PixelsBgra[0] = 1;
        await Task.Delay(250);
        Assert.Equal(sent, _transport.Frames.Count);
        // A state older than the one held is ignored, so mode, sharer and revision stay at
        // revision 6.
        _transport.Receive(State(5, Local));
        Assert.Equal((RoomMediaMode.ScreenShare, _other, 6L), (coordinator.Mode, coordinator.ScreenSharerId, coordinator.MediaRevision));
    }

    [Fact]
    public async Task Viewer_takes_frames_only_from_the_sharer_and_asks_once_for_a_key_frame()
    {
        await using var coordinator = new RoomMediaCoordinator(_transport, Local, "Me", null, null, null);
        var pictures = new List<(Guid, long)>();
        var deltas = 0;
        coordinator.ScreenFrameReceived += (_, sender, revision) => pictures.Add((sender, revision));
        coordinator.ScreenDeltaReceived += (_, _, _) => deltas++;
        _transport.Receive(State(7, _other));
        var delta = ScreenTileCodec.Encode(new ScreenTileDelta(128, 5, 4, [new ScreenTile(1, 1, Jpeg(128, 128))]));

        // Two deltas before any key frame yield only one key frame request to the sharer.
        _transport.Receive(MediaKind.ScreenDelta, _other, 7, delta);
        _transport.Receive(MediaKind.ScreenDelta, _other, 7, delta);
        var request = Assert.Single(_transport.Sent);
        Assert.Equal(("SCREEN_KEYFRAME_REQUEST", _other), (request.Action, request.TargetClientId));

        // Dropped: a picture from someone who is not the sharer, and one at revision 6 while the
        // state is 7. Only the third is shown.
        _transport.Receive(MediaKind.ScreenJpeg, Guid.NewGuid(), 7, Jpeg(640, 480));
        _transport.Receive(MediaKind.ScreenJpeg, _other, 6, Jpeg(640, 480));
        _transport.Receive(MediaKind.ScreenJpeg, _other, 7, Jpeg(640, 480));
        // After the key frame, a delta with a newer revision is applied, so exactly one delta is
        // counted.
        _transport.Receive(MediaKind.ScreenDelta, _other, 8, delta);
        Assert.Equal([(_other, 7L)], pictures);
        Assert.Equal(1, deltas);
    }

    [Fact]
    public async Task Camera_sends_once_the_state_lists_it_and_a_rejection_turns_it_off()
    {
        var camera = new FakeCamera();
        await using var coordinator = new RoomMediaCoordinator(_transport, Local, "Me", camera, null, null);
        var statuses = new List<CameraCaptureStatus>();
        coordinator.CameraCaptureStatusChanged += (status, _) => statuses.Add(status);
        await coordinator.StartAsync();

        await coordinator.SetCameraDesiredAsync(true);
        Assert.Equal(("CAMERA_INTENT_SET", true), (_transport.Sent.Last().Action, _transport.Sent.Last().CameraDesired));
        // A camera-limit rejection clears the wish and reports Error after Starting.
        _transport.Receive(new RalbeZo { Action = "MEDIA_REJECTED", MediaRejectReason = RoomMediaCoordinator.CameraLimitReason });
        Assert.False(coordinator.CameraDesired);
        Assert.Equal([CameraCaptureStatus.Starting, CameraCaptureStatus.Error], statuses);

        // Wishing alone sends nothing until a state lists this client among the cameras.
        await coordinator.SetCameraDesiredAsync(true);
        await Task.Delay(150);
        Assert.Empty(_transport.Frames);
        _transport.Receive(new RalbeZo { Action = "PARTICIPANT_JOINED", ClientId = _other, DisplayName = "Ann" });
        _transport.Receive(State(1, Guid.Empty, Local, _other));
        await Until(() => !_transport.Frames.IsEmpty);
        Assert.Equal((byte)MediaKind.CameraJpeg, _transport.Frames.First()[1]);
        Assert.True(coordinator.CameraSending);

        // The aspect ratio comes from the received JPEG: 40 / 30 = 4/3. The local participant
        // stays first.
        _transport.Receive(MediaKind.CameraJpeg, _other, 1, Jpeg(40, 30));
        Assert.Equal(["Me", "Ann"], coordinator.Participants.Select(participant => participant.DisplayName));
        Assert.Equal(4d / 3d, coordinator.Participants[1].AspectRatio, 6);

        // Disposal happens off the caller's path, so it is polled.
        await coordinator.SetCameraDesiredAsync(false);
        await Until(() => camera.Disposed);
    }
}
