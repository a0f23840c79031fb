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
    public async Task Media_frames_arrive_unchanged()
    {
        var ana = await JoinAsync("Ana");
        var ben = await JoinAsync("Ben");
        // Continuations run asynchronously, so the test does not resume inside the receiving event
        // handler.
        var frames = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        ben.MediaFrameReceived += packet => frames.TrySetResult(packet);
        // 300 payload bytes count from 0 to 255 and wrap around, so any change or cut shows up.
        byte[] frame = [0x05, (byte)MediaKind.CameraJpeg, .. Enumerable.Range(0, 300).Select(i => (byte)i)];

        await ana.SendMediaFrameAsync(frame);

        Assert.Equal(frame, await frames.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task The_audio_channel_is_refused_without_the_session_token()
    {
        var ana = await JoinAsync("Ana");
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
        // Port 0 picks a free port. The port is read and released so the CRL server can bind it.
        var crlPort = System.Net.IPEndPoint.Parse("127.0.0.1:0");
        using var probe = new System.Net.Sockets.TcpListener(crlPort);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var crl = TestCertificateAuthority.ServeCrl(ca, port);
        // The issued localhost certificate points at the CRL served above, so the platform check
        // can fetch it.
        await using var server = new RelayServer(0, 0, TestCertificateAuthority.IssueLocalhost(ca, $"http://127.0.0.1:{port}/ca.crl"));
        server.Start();
        // The static flag is off only for this test and is put back in finally, because the other
        // tests connect insecurely.
        AlreDexConnection.InsecureConnectionMode = false;
        try
        {
            var connection = new AlreDexConnection();
            Disposables.Add(connection);
            // Connecting by "localhost" matches the name the certificate was issued for.
            var reply = await connection.ConnectAsync("localhost", server.MainPort, new RalbeZo { RoomId = RoomId, DisplayName = "Ana" });
            Assert.Equal("READY", reply.Action);
        }
        finally
        {
            AlreDexConnection.InsecureConnectionMode = true;
            crl.Close();
        }
    }

    private async Task<AlreDexConnection> JoinAsync(string name)
    {
        var connection = new AlreDexConnection();
        Disposables.Add(connection);
        await connection.ConnectAsync("127.0.0.1", Server.MainPort, new RalbeZo { RoomId = RoomId, DisplayName = name, SpokenLanguage = "de" });
        // Receiving starts once the connection is up. The frame test relies on this before it
        // sends.
        connection.StartReceiving();
        return connection;
    }
}
