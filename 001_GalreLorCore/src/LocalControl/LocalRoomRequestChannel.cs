/*
 * Exchanges one JSON request and one JSON response over a local named pipe whose name includes the
 * current user's SID and the process's session id. The client connects, writes the request as a
 * single newline-terminated UTF-8 line and reads one line back. The server loop creates a
 * single-instance pipe that only the current user may access, serves one connection, disposes it
 * and repeats until cancelled. Both directions use the same line framing helpers and JSON options,
 * so enums are written as names on both ends.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalreLor.Core.LocalControl;

public sealed record LocalRoomResponse(
    LocalRoomRequestStatus Status,
    bool IsRoomOwner = false,
    string? Message = null,
    string? RoomId = null,
    string? ServerHost = null,
    int MainPort = 0,
    string? WebViewerUrl = null);

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public static class LocalRoomRequestChannel
{
    public const string ClientRegistryPath = @"Software\GalreLor";
    public const string ExecutablePathValue = "ExecutablePath";
    public const string SupporterCredentialTarget = "GalreLor/SupporterLicense";
    public const string SupporterKeyServerHostValue = "SupporterKeyServerHost";
    public const string ReservedRoomNamesValue = "ReservedRoomNames";

    /// <summary>
    /// ReadLineAsync checks this limit only before each 256-byte read, so it is approximate: at
    /// 4096 buffered bytes one more read is still allowed, and a newline in it returns a line of up
    /// to 4351 bytes.
    /// </summary>
    private const int MaximumMessageBytes = 4096;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Both the SID and the session id are part of the name, so another user or another logon
    /// session of the same user derives a different pipe.
    /// </summary>
    public static string PipeName
    {
        get
        {
            using var process = Process.GetCurrentProcess();
            using var identity = WindowsIdentity.GetCurrent();
            return $@"GalreLor.RoomRequest.{identity.User?.Value}.{process.SessionId}";
        }
    }

    // Sends request and waits for answer.
    public static Task<LocalRoomResponse> SendAsync(
        LocalRoomRequest request,
        TimeSpan connectTimeout,
        CancellationToken cancellationToken) =>
        SendAsync(PipeName, request, connectTimeout, cancellationToken);

    /// <summary>
    /// A null JSON result, such as the literal null, becomes an InvalidDataException instead of a
    /// null response.
    /// </summary>
    internal static async Task<LocalRoomResponse> SendAsync(
        string pipeName,
        LocalRoomRequest request,
        TimeSpan connectTimeout,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        using var pipe = new NamedPipeClientStream(
            ".",
            pipeName,
            PipeDirection.InOut,
            PipeOptions.Asynchronous);
        await pipe.ConnectAsync(connectTimeout, cancellationToken).ConfigureAwait(false);
        await WriteLineAsync(
                pipe,
                JsonSerializer.Serialize(request, JsonOptions),
                cancellationToken)
            .ConfigureAwait(false);
        return JsonSerializer.Deserialize<LocalRoomResponse>(
                await ReadLineAsync(pipe, cancellationToken).ConfigureAwait(false),
                JsonOptions)
            ?? throw new InvalidDataException("Empty answer from GalreLor.");
    }

    public static Task RunServerAsync(
        Func<LocalRoomRequest, Task<LocalRoomResponse>> handler,
        Action<string> log,
        CancellationToken cancellationToken) =>
        RunServerAsync(PipeName, handler, log, cancellationToken);

    internal static async Task RunServerAsync(
        string pipeName,
        Func<LocalRoomRequest, Task<LocalRoomResponse>> handler,
        Action<string> log,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(handler);
        ArgumentNullException.ThrowIfNull(log);
        // Each pass creates a fresh pipe instance, serves one client and disposes the instance
        // before the next pass, so clients are handled one at a time.
        while (!cancellationToken.IsCancellationRequested)
        {
            NamedPipeServerStream pipe;
            try
            {
                pipe = CreateServerPipe(pipeName);
            }
            catch (IOException exception)
            {
                // An IOException here ends the server instead of retrying. Creating a pipe while
                // the one allowed instance already exists also raises an IOException.
                log("Local room requests are not available: " + exception.Message);
                return;
            }

            await using (pipe.ConfigureAwait(false))
            {
                try
                {
                    await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
                    // The read gets its own 5-second limit so a client that connects but never
                    // sends a line cannot stall the loop. The linked token still follows outer
                    // cancellation, while the handler and the write use only the outer token.
                    using var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(
                        cancellationToken);
                    readTimeout.CancelAfter(TimeSpan.FromSeconds(5));
                    var request = JsonSerializer.Deserialize<LocalRoomRequest>(
                            await ReadLineAsync(pipe, readTimeout.Token)
                                .ConfigureAwait(false),
                            JsonOptions)
                        ?? throw new InvalidDataException("Empty request.");
                    var response = await handler(request).ConfigureAwait(false);
                    await WriteLineAsync(
                            pipe,
                            JsonSerializer.Serialize(response, JsonOptions),
                            cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                    when (cancellationToken.IsCancellationRequested)
                {
                }
                catch (Exception exception)
                    when (exception is IOException or JsonException or InvalidDataException
                          or OperationCanceledException)
                {
                    // A read timeout also lands here, because the outer token has not fired and
                    // the first filter therefore skips it. The failure is logged and the loop
                    // continues. Exceptions of other types, including ones thrown by the handler,
                    // leave RunServerAsync.
                    log("Local room request failed: " + exception.GetType().Name +
                        ": " + exception.Message);
                }
            }
        }
    }

    private static NamedPipeServerStream CreateServerPipe(string pipeName)
    {
        using var identity = WindowsIdentity.GetCurrent();
        // This IOException reaches RunServerAsync's creation catch, which logs it and stops the
        // server.
        var user = identity.User
            ?? throw new IOException("The current user has no SID.");
        // The ACL has only one allow rule: full control for the current user's SID.
        var security = new PipeSecurity();
        security.AddAccessRule(new PipeAccessRule(
            user,
            PipeAccessRights.FullControl,
            AccessControlType.Allow));
        return NamedPipeServerStreamAcl.Create(
            pipeName,
            PipeDirection.InOut,
            1,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous,
            0,
            0,
            security,
            HandleInheritability.None);
    }

    private static async Task WriteLineAsync(
        Stream stream,
        string text,
        CancellationToken cancellationToken)
    {
        // The default serializer writes compact JSON and escapes control characters inside
        // strings, so the appended newline is the only newline in the frame.
        var bytes = Encoding.UTF8.GetBytes(text + "\n");
        await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task<string> ReadLineAsync(
        Stream stream,
        CancellationToken cancellationToken)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[256];
        while (buffer.Length <= MaximumMessageBytes)
        {
            var count = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false);
            if (count == 0)
            {
                throw new IOException("The other side closed the connection.");
            }

            // Bytes after the newline in the same chunk are dropped. This is harmless because each
            // side sends exactly one line per connection.
            var newlineIndex = Array.IndexOf(chunk, (byte)'\n', 0, count);
            buffer.Write(chunk, 0, newlineIndex < 0 ? count : newlineIndex);
            if (newlineIndex >= 0)
            {
                // GetBuffer returns the whole backing array, so only the first Length bytes are
                // decoded.
                return Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length);
            }
        }

        throw new InvalidDataException("Message too long.");
    }
}
