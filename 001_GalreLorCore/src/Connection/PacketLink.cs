using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using GalreLor.Core.Security;

namespace GalreLor.Core.Connection;

/// <summary>
/// One TCP connection to the relay server (TLS unless insecure mode is on) that carries packets
/// framed as a 4-byte little-endian length followed by the payload.
/// </summary>
internal sealed class PacketLink
{
    private readonly TcpClient _client;
    private readonly Stream _stream;
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private readonly CancellationTokenSource _closed = new();

    private PacketLink(TcpClient client, Stream stream)
    {
        _client = client;
        _stream = stream;
    }

    public bool Connected => _client.Connected && !_closed.IsCancellationRequested;

    /// <summary>Cancelled when the link is closed; loops bound to this link end with it.</summary>
    public CancellationToken Closed => _closed.Token;

    public static async Task<PacketLink> OpenAsync(string host, int port, CancellationToken cancellationToken)
    {
        var client = new TcpClient();
        try
        {
            await client.ConnectAsync(host, port, cancellationToken).ConfigureAwait(false);
            Stream stream = await AuthenticateAsync(client.GetStream(), host, cancellationToken).ConfigureAwait(false);
            return new PacketLink(client, stream);
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Wraps the connection in TLS, as the WPF client's AuthenticateProductServer does: the
    /// development host is checked against its pinned root without revocation, every other host
    /// gets the platform validation with online revocation. Insecure mode keeps plain TCP.
    /// </summary>
    private static async Task<Stream> AuthenticateAsync(Stream innerStream, string host, CancellationToken cancellationToken)
    {
        if (AlreDexConnection.InsecureConnectionMode)
        {
            return innerStream;
        }

        bool development = host.Equals(ServerCertificateValidator.DevelopmentServerHost, StringComparison.OrdinalIgnoreCase);
        var sslStream = new SslStream(innerStream, leaveInnerStreamOpen: false,
            development ? ServerCertificateValidator.ValidateDevelopmentCertificate : null);
        await sslStream.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        {
            TargetHost = host,
            CertificateRevocationCheckMode = development ? X509RevocationMode.NoCheck : X509RevocationMode.Online
        }, cancellationToken).ConfigureAwait(false);
        return sslStream;
    }

    /// <summary>Writes the length prefix and the payload in one write, one packet at a time.</summary>
    public async Task SendAsync(ReadOnlyMemory<byte> payload, CancellationToken cancellationToken)
    {
        byte[] packet = new byte[4 + payload.Length];
        BitConverter.TryWriteBytes(packet, payload.Length);
        payload.CopyTo(packet.AsMemory(4));
        await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _stream.WriteAsync(packet, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _writeGate.Release();
        }
    }

    /// <summary>
    /// Reads one packet; null when the stream ends. A length outside minLength..maxLength is
    /// rejected before anything is allocated.
    /// </summary>
    public async Task<byte[]?> ReceiveAsync(int minLength, int maxLength, CancellationToken cancellationToken)
    {
        byte[] header = new byte[4];
        if (await _stream.ReadAtLeastAsync(header, 4, false, cancellationToken).ConfigureAwait(false) < 4)
        {
            return null;
        }
        int length = BitConverter.ToInt32(header);
        if (length < minLength || length > maxLength)
        {
            throw new InvalidDataException($"Invalid packet length: {length}");
        }
        byte[] packet = new byte[length];
        return await _stream.ReadAtLeastAsync(packet, length, false, cancellationToken).ConfigureAwait(false) < length
            ? null
            : packet;
    }

    public void Close()
    {
        _closed.Cancel();
        try { _stream.Dispose(); } catch { }
        _client.Dispose();
    }
}
