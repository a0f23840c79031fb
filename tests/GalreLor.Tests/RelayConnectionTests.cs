using System.Threading.Channels;
using GalreLor.Core.Connection;
using GalreLor.Stubs;
using QuavoVex;
using Xunit;

namespace GalreLor.Tests;

/// <summary>The connection classes against the relay stand-in on free loopback ports, over plain TCP.</summary>
public sealed class RelayConnectionTests : RelayStandInTest
{
    private const string RoomId = "123456789";

    [Fact]
    public async Task Two_clients_join_one_room_see_each_other_and_hear_of_a_leave()
    {
        var (ana, anaMessages, anaReady) = await JoinAsync("Ana");
        var (ben, benMessages, benReady) = await JoinAsync("Ben");

        Assert.Equal(("READY", true, false), (anaReady.Action, anaReady.IsRoomOwner, anaReady.IsSupporter));
        Assert.Equal(("READY", false), (benReady.Action, benReady.IsRoomOwner));
        Assert.NotEqual(ana.ClientId, ben.ClientId);
        Assert.True(ana.IsConnected && ben.IsConnected);
        var benJoined = await NextAsync(anaMessages, "PARTICIPANT_JOINED");
        Assert.Equal((ben.ClientId, "Ben"), (benJoined.ClientId, benJoined.DisplayName));
        var anaJoined = await NextAsync(benMessages, "PARTICIPANT_JOINED");
        Assert.Equal((ana.ClientId, "Ana", true), (anaJoined.ClientId, anaJoined.DisplayName, anaJoined.IsRoomOwner));

        await ben.DisconnectAsync();
        Assert.Equal(ben.ClientId, (await NextAsync(anaMessages, "PARTICIPANT_LEFT")).ClientId);
    }

    [Fact]
    public async Task A_chat_reaches_the_other_member_and_not_its_sender()
    {
        var (ana, anaMessages, _) = await JoinAsync("Ana");
        var (_, benMessages, _) = await JoinAsync("Ben");

        await ana.SendDtoAsync(new RalbeZo { Action = "CHAT", ChatMessage = "hello", ChatMessageId = Guid.NewGuid() });
        await ana.SendDtoAsync(new RalbeZo { Action = "PING" });

        var chat = await NextAsync(benMessages, "CHAT");
        Assert.Equal(("hello", ana.ClientId), (chat.ChatMessage, chat.ClientId));
        // The server answers in order, so an echo of the chat would reach Ana before her PONG.
        var beforePong = new List<string>();
        for (RalbeZo message = await NextAsync(anaMessages, null); message.Action != "PONG"; message = await NextAsync(anaMessages, null))
        {
            beforePong.Add(message.Action);
        }
        Assert.DoesNotContain("CHAT", beforePong);
    }

    [Fact]
    public async Task Media_frames_and_file_transfer_packets_arrive_unchanged()
    {
        var (ana, _, _) = await JoinAsync("Ana");
        var (ben, _, _) = await JoinAsync("Ben");
        var frames = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        var files = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        ben.MediaFrameReceived += packet => frames.TrySetResult(packet);
        ben.FileTransferPacketReceived += packet => files.TrySetResult(packet);
        byte[] frame = [0x05, (byte)MediaKind.CameraJpeg, .. Enumerable.Range(0, 300).Select(i => (byte)i)];
        byte[] start = FileTransferProtocol.CreateStart(7, "Ana", "notes.txt", 12);

        await ana.SendMediaFrameAsync(frame);
        await ana.SendPacketAsync(start);

        Assert.Equal(frame, await frames.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Equal(start, await files.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task A_room_with_a_pin_refuses_a_missing_or_wrong_pin()
    {
        await JoinAsync("Ana", "1234");

        var (noPin, _, required) = await JoinAsync("Ben");
        var (wrongPin, _, invalid) = await JoinAsync("Cem", "9999");
        var (_, _, admitted) = await JoinAsync("Dan", "1234");

        Assert.Equal("ROOM_PIN_REQUIRED", required.Action);
        Assert.Equal("ROOM_PIN_INVALID", invalid.Action);
        Assert.False(noPin.IsConnected || wrongPin.IsConnected);
        Assert.Equal("READY", admitted.Action);
    }

    [Fact]
    public async Task A_kicked_member_is_told_and_loses_its_connection()
    {
        var (ana, _, _) = await JoinAsync("Ana");
        var (ben, benMessages, _) = await JoinAsync("Ben");
        var lost = new TaskCompletionSource<Exception>(TaskCreationOptions.RunContinuationsAsynchronously);
        ben.ConnectionLost += exception => lost.TrySetResult(exception);

        await ana.SendDtoAsync(new RalbeZo { Action = "KICK_PARTICIPANT", TargetClientId = ben.ClientId });

        await NextAsync(benMessages, "KICKED");
        await lost.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(ben.IsConnected);
    }

    [Fact]
    public async Task Pcm_sent_over_the_audio_channel_arrives_with_the_senders_id()
    {
        var (ana, _, anaReady) = await JoinAsync("Ana");
        var (ben, _, benReady) = await JoinAsync("Ben");
        var anaAudio = new AlreDexAudioConnection();
        var benAudio = new AlreDexAudioConnection();
        Disposables.AddRange([anaAudio, benAudio]);
        var received = new TaskCompletionSource<(Guid, byte[])>(TaskCreationOptions.RunContinuationsAsynchronously);
        benAudio.AudioReceived += (speaker, pcm) => received.TrySetResult((speaker, pcm));
        await anaAudio.ConnectAsync("127.0.0.1", Server.AudioPort, RoomId, ana.ClientId, "Ana", anaReady.AudioSessionToken);
        await benAudio.ConnectAsync("127.0.0.1", Server.AudioPort, RoomId, ben.ClientId, "Ben", benReady.AudioSessionToken);
        byte[] pcm = Enumerable.Range(0, 1280).Select(i => (byte)(i * 7)).ToArray();

        await anaAudio.SendPcmAsync(pcm);

        var (speaker, samples) = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(ana.ClientId, speaker);
        Assert.Equal(pcm, samples);
    }

    [Fact]
    public async Task The_audio_channel_is_refused_without_the_session_token()
    {
        var (ana, _, _) = await JoinAsync("Ana");
        var audio = new AlreDexAudioConnection();
        Disposables.Add(audio);

        await Assert.ThrowsAsync<IOException>(() =>
            audio.ConnectAsync("127.0.0.1", Server.AudioPort, RoomId, ana.ClientId, "Ana", "wrong token"));
        Assert.False(audio.IsConnected);
    }

    [Fact]
    public async Task A_tls_connection_to_the_stand_in_passes_the_platform_check_with_its_served_crl()
    {
        // Needs the stand-in's test CA in the system store, as the README's TLS step and .ci/run put it.
        var caDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".galrelor-relay");
        using var ca = TestCertificateAuthority.LoadOrCreate(caDir);
        var crlPort = System.Net.IPEndPoint.Parse("127.0.0.1:0");
        using var probe = new System.Net.Sockets.TcpListener(crlPort);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var crl = TestCertificateAuthority.ServeCrl(ca, port);
        await using var server = new RelayServer(0, 0, TestCertificateAuthority.IssueLocalhost(ca, $"http://127.0.0.1:{port}/ca.crl"));
        server.Start();
        AlreDexConnection.InsecureConnectionMode = false;
        try
        {
            var connection = new AlreDexConnection();
            Disposables.Add(connection);
            var reply = await connection.ConnectAsync("localhost", server.MainPort, new RalbeZo { RoomId = RoomId, DisplayName = "Ana" });
            Assert.Equal("READY", reply.Action);
        }
        finally
        {
            AlreDexConnection.InsecureConnectionMode = true;
            crl.Close();
        }
    }

    private async Task<(AlreDexConnection Connection, ChannelReader<RalbeZo> Messages, RalbeZo Reply)> JoinAsync(string name, string? pin = null)
    {
        var connection = new AlreDexConnection();
        Disposables.Add(connection);
        var messages = Channel.CreateUnbounded<RalbeZo>();
        connection.MessageReceived += message => messages.Writer.TryWrite(message);
        RalbeZo reply = await connection.ConnectAsync("127.0.0.1", Server.MainPort,
            new RalbeZo { RoomId = RoomId, RoomPin = pin, DisplayName = name, SpokenLanguage = "de" });
        if (reply.Action == "READY")
        {
            connection.StartReceiving();
        }
        return (connection, messages.Reader, reply);
    }

    /// <summary>The next message with the given action (any action when null).</summary>
    private static async Task<RalbeZo> NextAsync(ChannelReader<RalbeZo> messages, string? action)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (true)
        {
            RalbeZo message = await messages.ReadAsync(timeout.Token);
            if (action is null || message.Action == action)
            {
                return message;
            }
        }
    }
}
