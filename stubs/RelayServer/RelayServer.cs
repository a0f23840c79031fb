// Stand-in for the GalreLor relay server, which is not in this repository: a plain loopback relay
// that joins clients into rooms and passes their messages, media, file and audio packets on.
// It grants nothing paid: no supporter, licence, demo, trial, recording, transcription or web
// gateway features.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using QuavoVex;

namespace GalreLor.Stubs;

public sealed class RelayServer : IAsyncDisposable
{
    private const int MaxPacketLength = 100_000_000;
    private const int MaxActiveCameras = 9;

    private readonly TcpListener _mainListener;
    private readonly TcpListener _audioListener;
    private readonly X509Certificate2? _certificate;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _gate = new();
    private readonly Dictionary<string, Room> _rooms = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Port 0 picks a free port; a null certificate means plain TCP.</summary>
    public RelayServer(int mainPort, int audioPort, X509Certificate2? certificate)
    {
        _mainListener = new TcpListener(IPAddress.Loopback, mainPort);
        _audioListener = new TcpListener(IPAddress.Loopback, audioPort);
        _certificate = certificate;
    }

    public int MainPort => ((IPEndPoint)_mainListener.LocalEndpoint).Port;
    public int AudioPort => ((IPEndPoint)_audioListener.LocalEndpoint).Port;

    public void Start()
    {
        _mainListener.Start();
        _audioListener.Start();
        _ = AcceptLoopAsync(_mainListener, ServeMainAsync);
        _ = AcceptLoopAsync(_audioListener, ServeAudioAsync);
    }

    public ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _mainListener.Stop();
        _audioListener.Stop();
        lock (_gate)
        {
            foreach (Member member in _rooms.Values.SelectMany(room => room.Members))
            {
                member.Main.Close();
                member.Audio?.Close();
            }
        }
        return ValueTask.CompletedTask;
    }

    private async Task AcceptLoopAsync(TcpListener listener, Func<Peer, Task> serve)
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(_stop.Token); }
            catch { return; }
            _ = Task.Run(async () =>
            {
                Peer? peer = null;
                try
                {
                    peer = new Peer(client, await OpenStreamAsync(client));
                    await serve(peer);
                }
                catch
                {
                    // A broken or refused client only ends its own connection.
                }
                finally
                {
                    peer?.Close();
                    client.Dispose();
                }
            });
        }
    }

    private async Task<Stream> OpenStreamAsync(TcpClient client)
    {
        if (_certificate is null)
        {
            return client.GetStream();
        }
        var ssl = new SslStream(client.GetStream(), false);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = _certificate }, timeout.Token);
        return ssl;
    }

    private async Task ServeMainAsync(Peer peer)
    {
        RalbeZo? request = Parse(await peer.ReadAsync(MaxPacketLength, _stop.Token));
        if (request is null)
        {
            return;
        }
        if (request.Action != "CONNECT")
        {
            await peer.SendAsync(AnswerOneShot(request));
            return;
        }

        Member? member = null;
        RalbeZo reply;
        // The joiner's gate is held until READY is written, so nothing relayed to it can come first.
        await peer.Gate.WaitAsync();
        try
        {
            lock (_gate)
            {
                reply = Join(peer, request, out member);
            }
            await peer.WriteAsync(Serialize(reply));
        }
        finally
        {
            peer.Gate.Release();
        }
        if (member is null)
        {
            return;
        }

        try
        {
            Room room = member.Room;
            foreach (Member other in Others(member))
            {
                await peer.SendAsync(Joined(other));
                await other.Main.SendAsync(Joined(member));
            }
            await peer.SendAsync(MediaState(room));

            while (await peer.ReadAsync(MaxPacketLength, _stop.Token) is { } packet)
            {
                if (packet[0] is 0x04 or 0x05)
                {
                    await SendToAsync(Others(member), packet);
                }
                else if (Parse(packet) is { } message && !await HandleAsync(member, message))
                {
                    break;
                }
            }
        }
        finally
        {
            await LeaveAsync(member);
        }
    }

    private RalbeZo Join(Peer peer, RalbeZo request, out Member? member)
    {
        member = null;
        string? pin = string.IsNullOrEmpty(request.RoomPin) ? null : request.RoomPin;
        if (_rooms.TryGetValue(request.RoomId, out Room? room) && room.Pin is not null && room.Pin != pin)
        {
            return new RalbeZo { Action = pin is null ? "ROOM_PIN_REQUIRED" : "ROOM_PIN_INVALID", RoomId = request.RoomId };
        }
        if (room is null)
        {
            room = new Room(request.RoomId, pin);
            _rooms.Add(room.Id, room);
        }
        member = new Member(Guid.NewGuid(), room, peer)
        {
            Name = request.ParticipantName,
            Language = request.SpokenLanguage,
            AudioToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16))
        };
        if (room.Members.Count == 0)
        {
            room.OwnerId = member.Id;
        }
        room.Members.Add(member);
        return new RalbeZo
        {
            Action = "READY",
            RoomId = room.Id,
            ClientId = member.Id,
            AudioSessionToken = member.AudioToken,
            CurrentSharerId = room.SharerId,
            IsRoomOwner = room.OwnerId == member.Id,
            ServerVersion = "relay stand-in"
        };
    }

    /// <summary>Handles one JSON message of a joined member; false ends its connection.</summary>
    private async Task<bool> HandleAsync(Member member, RalbeZo message)
    {
        Room room = member.Room;
        bool owner = room.OwnerId == member.Id;
        message.ClientId = member.Id;
        message.RoomId = room.Id;
        switch (message.Action)
        {
            case "PING":
                await member.Main.SendAsync(new RalbeZo { Action = "PONG", ClientId = member.Id, RoomId = room.Id });
                break;
            case "BYEBYE":
                if (owner && !message.KeepRoomOpen)
                {
                    await CloseRoomAsync(member);
                }
                return false;
            case "CHAT":
                await SendToAsync(Others(member).Where(other => !message.ToRoomOwner || other.Id == room.OwnerId), message);
                break;
            case "UPDATE_DISPLAY_NAME":
                member.Name = message.ParticipantName;
                await SendToAsync(Others(member), message);
                break;
            case "UPDATE_SPOKEN_LANGUAGE":
                member.Language = message.SpokenLanguage;
                await SendToAsync(Others(member), message);
                break;
            case "CURSOR" or "TYPING" or "STOPVIEWING":
                await SendToAsync(Others(member), message);
                break;
            case "KICK_PARTICIPANT" when owner && Find(room, message.TargetClientId) is { } kicked && kicked != member:
                await kicked.Main.SendAsync(new RalbeZo { Action = "KICKED", RoomId = room.Id });
                kicked.Main.Close();
                break;
            case "MUTE_PARTICIPANT_MICROPHONE" or "MUTE_PARTICIPANT_SPEAKER" when owner && Find(room, message.TargetClientId) is { } muted:
                if (message.Action.EndsWith("MICROPHONE")) muted.MicrophoneMutedByOwner = true;
                else muted.SpeakerMutedByOwner = true;
                await SendToAsync(Everyone(room), AudioState(muted));
                break;
            case "UNMUTE_SELF_MICROPHONE" or "UNMUTE_SELF_SPEAKER" or "AUDIO_STATE":
                if (message.Action == "UNMUTE_SELF_MICROPHONE") member.MicrophoneMutedByOwner = false;
                if (message.Action == "UNMUTE_SELF_SPEAKER") member.SpeakerMutedByOwner = false;
                if (message.Action == "AUDIO_STATE") (member.MicrophoneLive, member.SpeakerLive) = (message.MicrophoneLive, message.SpeakerLive);
                await SendToAsync(Everyone(room), AudioState(member));
                break;
            case "CAMERA_INTENT_SET" or "SCREEN_SHARE_REQUEST" or "SCREEN_SHARE_STOP":
                RalbeZo? rejected = ChangeMedia(member, message);
                if (rejected is not null) await member.Main.SendAsync(rejected);
                else await SendToAsync(Everyone(room), MediaState(room));
                break;
            case "SCREEN_KEYFRAME_REQUEST":
            case { } action when action.StartsWith("RC_", StringComparison.Ordinal):
                // To the named target, or without one to the room's current sharer.
                Guid target = message.TargetClientId != Guid.Empty ? message.TargetClientId : room.SharerId;
                if (Find(room, target) is { } recipient && recipient != member)
                {
                    await recipient.Main.SendAsync(message);
                }
                break;
        }
        return true;
    }

    /// <summary>Applies a camera or screen-share intent; returns MEDIA_REJECTED when refused.</summary>
    private static RalbeZo? ChangeMedia(Member member, RalbeZo message)
    {
        Room room = member.Room;
        lock (room)
        {
            switch (message.Action)
            {
                case "CAMERA_INTENT_SET" when message.CameraDesired && !room.Cameras.Contains(member.Id):
                    if (room.Cameras.Count >= MaxActiveCameras)
                    {
                        return new RalbeZo { Action = "MEDIA_REJECTED", RoomId = room.Id, MediaRejectReason = "CameraLimit", MediaRevision = room.MediaRevision };
                    }
                    room.Cameras.Add(member.Id);
                    break;
                case "CAMERA_INTENT_SET":
                    if (!message.CameraDesired) room.Cameras.Remove(member.Id);
                    break;
                case "SCREEN_SHARE_REQUEST" when room.SharerId != Guid.Empty && room.SharerId != member.Id
                                                 && room.ShareStartedRevision > message.MediaRevision:
                    // The requester has not yet seen the current share: it cannot take it over.
                    return new RalbeZo { Action = "MEDIA_REJECTED", RoomId = room.Id, MediaRejectReason = "ScreenShareActive", MediaRevision = room.MediaRevision };
                case "SCREEN_SHARE_REQUEST":
                    room.SharerId = member.Id;
                    room.ShareStartedRevision = room.MediaRevision + 1;
                    break;
                case "SCREEN_SHARE_STOP" when room.SharerId == member.Id:
                    room.SharerId = Guid.Empty;
                    break;
            }
            room.MediaRevision++;
            return null;
        }
    }

    private async Task CloseRoomAsync(Member owner)
    {
        lock (_gate)
        {
            _rooms.Remove(owner.Room.Id);
        }
        foreach (Member other in Others(owner))
        {
            await other.Main.SendAsync(new RalbeZo { Action = "ROOM_CLOSED", RoomId = owner.Room.Id });
            other.Main.Close();
        }
    }

    private async Task LeaveAsync(Member member)
    {
        Room room = member.Room;
        bool mediaChanged;
        lock (_gate)
        {
            room.Members.Remove(member);
            if (room.Members.Count == 0 && _rooms.TryGetValue(room.Id, out Room? current) && current == room)
            {
                _rooms.Remove(room.Id);
            }
        }
        lock (room)
        {
            mediaChanged = room.Cameras.Remove(member.Id) | room.SharerId == member.Id;
            if (room.SharerId == member.Id) room.SharerId = Guid.Empty;
            if (mediaChanged) room.MediaRevision++;
        }
        member.Audio?.Close();
        await SendToAsync(Everyone(room), new RalbeZo { Action = "PARTICIPANT_LEFT", RoomId = room.Id, ClientId = member.Id });
        if (mediaChanged)
        {
            await SendToAsync(Everyone(room), MediaState(room));
        }
    }

    /// <summary>
    /// The audio port: AUDIO_CONNECT must name a joined member and its AudioSessionToken; then the
    /// member's 0x03 PCM goes to the others with its id in front, except while the owner muted its
    /// microphone, and never to a member whose speaker the owner muted.
    /// </summary>
    private async Task ServeAudioAsync(Peer peer)
    {
        RalbeZo? request = Parse(await peer.ReadAsync(4096, _stop.Token));
        Member? member;
        lock (_gate)
        {
            member = request is not null && _rooms.TryGetValue(request.RoomId, out Room? room)
                ? room.Members.Find(m => m.Id == request.ClientId && m.AudioToken == request.AudioSessionToken)
                : null;
            if (member is null)
            {
                return;
            }
            member.Audio?.Close();
            member.Audio = peer;
        }
        await peer.SendAsync(new RalbeZo { Action = "AUDIO_READY", RoomId = member.Room.Id, ClientId = member.Id });
        byte[] senderId = member.Id.ToByteArray();
        try
        {
            while (await peer.ReadAsync(MaxPacketLength, _stop.Token) is { } packet && packet[0] == 0x03)
            {
                if (packet.Length < 2 || member.MicrophoneMutedByOwner)
                {
                    continue;
                }
                byte[] relayed = [0x03, .. senderId, .. packet.AsSpan(1)];
                foreach (Member other in Others(member).Where(other => !other.SpeakerMutedByOwner))
                {
                    if (other.Audio is { } audio)
                    {
                        await audio.SendAsync(relayed);
                    }
                }
            }
        }
        finally
        {
            lock (_gate)
            {
                if (member.Audio == peer) member.Audio = null;
            }
        }
    }

    private RalbeZo AnswerOneShot(RalbeZo request)
    {
        switch (request.Action)
        {
            case "GENERATE_ROOM_ID":
                lock (_gate)
                {
                    string roomId;
                    do roomId = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString();
                    while (_rooms.ContainsKey(roomId));
                    return new RalbeZo { Action = "GENERATED_ROOM_ID", RoomId = roomId };
                }
            case "DEMO_ROOM_REQUEST":
                return new RalbeZo { Action = "DEMO_UNAVAILABLE", ChatMessage = "The relay stand-in offers no demo rooms." };
            default:
                return new RalbeZo { Action = "NOT_AVAILABLE", ChatMessage = "The relay stand-in does not offer " + request.Action + "." };
        }
    }

    private List<Member> Others(Member member)
    {
        lock (_gate)
        {
            return member.Room.Members.Where(other => other != member).ToList();
        }
    }

    private List<Member> Everyone(Room room)
    {
        lock (_gate)
        {
            return room.Members.ToList();
        }
    }

    private Member? Find(Room room, Guid id)
    {
        lock (_gate)
        {
            return room.Members.Find(m => m.Id == id);
        }
    }

    private static async Task SendToAsync(IEnumerable<Member> recipients, RalbeZo message)
        => await SendToAsync(recipients, Serialize(message));

    private static async Task SendToAsync(IEnumerable<Member> recipients, byte[] packet)
    {
        foreach (Member recipient in recipients)
        {
            await recipient.Main.SendAsync(packet);
        }
    }

    private static RalbeZo Joined(Member member) => new()
    {
        Action = "PARTICIPANT_JOINED",
        RoomId = member.Room.Id,
        ClientId = member.Id,
        DisplayName = member.Name!,
        SpokenLanguage = member.Language!,
        IsRoomOwner = member.Room.OwnerId == member.Id
    };

    private static RalbeZo AudioState(Member member) => new()
    {
        Action = "PARTICIPANT_AUDIO_STATE",
        RoomId = member.Room.Id,
        ClientId = member.Id,
        MicrophoneMutedByOwner = member.MicrophoneMutedByOwner,
        SpeakerMutedByOwner = member.SpeakerMutedByOwner,
        MicrophoneLive = member.MicrophoneLive,
        SpeakerLive = member.SpeakerLive
    };

    private static RalbeZo MediaState(Room room)
    {
        lock (room)
        {
            return new RalbeZo
            {
                Action = "MEDIA_STATE",
                RoomId = room.Id,
                MediaRevision = room.MediaRevision,
                RoomMediaMode = room.SharerId != Guid.Empty ? "ScreenShare" : "Cameras",
                CurrentSharerId = room.SharerId,
                CameraParticipantIds = room.Cameras.ToList(),
                MaxActiveCameras = MaxActiveCameras
            };
        }
    }

    private static RalbeZo? Parse(byte[]? packet)
    {
        if (packet is null || packet[0] != (byte)'{')
        {
            return null;
        }
        try
        {
            return JsonConvert.DeserializeObject<RalbeZo>(Encoding.UTF8.GetString(packet));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static byte[] Serialize(RalbeZo message) => Encoding.UTF8.GetBytes(message.JsonSerialize());

    private sealed class Room(string id, string? pin)
    {
        public string Id { get; } = id;
        public string? Pin { get; } = pin;
        public Guid OwnerId { get; set; }
        public List<Member> Members { get; } = [];
        public long MediaRevision { get; set; }
        public Guid SharerId { get; set; }
        public long ShareStartedRevision { get; set; }
        public List<Guid> Cameras { get; } = [];
    }

    private sealed class Member(Guid id, Room room, Peer main)
    {
        public Guid Id { get; } = id;
        public Room Room { get; } = room;
        public Peer Main { get; } = main;
        public Peer? Audio { get; set; }
        public string AudioToken { get; init; } = "";
        public string? Name { get; set; }
        public string? Language { get; set; }
        public bool MicrophoneMutedByOwner { get; set; }
        public bool SpeakerMutedByOwner { get; set; }
        public bool MicrophoneLive { get; set; }
        public bool SpeakerLive { get; set; }
    }

    /// <summary>One client connection: packets are a 4-byte little-endian length and the payload.</summary>
    private sealed class Peer(TcpClient client, Stream stream)
    {
        public SemaphoreSlim Gate { get; } = new(1, 1);

        public async Task<byte[]?> ReadAsync(int maxLength, CancellationToken cancellationToken)
        {
            byte[] header = new byte[4];
            if (await stream.ReadAtLeastAsync(header, 4, false, cancellationToken) < 4) return null;
            int length = BitConverter.ToInt32(header);
            if (length <= 0 || length > maxLength) return null;
            byte[] packet = new byte[length];
            return await stream.ReadAtLeastAsync(packet, length, false, cancellationToken) < length ? null : packet;
        }

        public Task SendAsync(RalbeZo message) => SendAsync(Serialize(message));

        /// <summary>A failed write closes the connection; its reader then ends the member.</summary>
        public async Task SendAsync(byte[] payload)
        {
            await Gate.WaitAsync();
            try
            {
                await WriteAsync(payload);
            }
            catch
            {
                Close();
            }
            finally
            {
                Gate.Release();
            }
        }

        public async Task WriteAsync(byte[] payload)
        {
            byte[] packet = [.. BitConverter.GetBytes(payload.Length), .. payload];
            await stream.WriteAsync(packet);
        }

        public void Close()
        {
            try { stream.Dispose(); } catch { }
            client.Dispose();
        }
    }
}
