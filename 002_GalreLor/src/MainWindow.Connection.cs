/*
 * Downloads, checks and launches client updates, and runs both the connect and the disconnect of
 * the main room connection, plus one-shot requests to the same server. Every exchange with the
 * server uses the same framing: a 4-byte length from BitConverter, in the machine's byte order,
 * followed by that many bytes of UTF-8 JSON for a RalbeZo object. ToggleConnection handles both
 * directions and chooses between them by whether client is null. A READY reply stores the stream
 * and starts the receive and ping threads, the media coordinator and the audio channel. Disconnect
 * tears these down and puts the window back in its guest state. The reservation helpers open their
 * own short-lived connection for each request and leave the main client and stream alone.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Newtonsoft.Json;
using System.Windows.Threading;
using GalreLor.Core.Audio;
using GalreLor.Core.Media;
using GalreLor.Core.Rooms;
using GalreLor.Core.Security;
using GalreLor.Media;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Dsp;
using NAudio.Wave;
using QRCoder;
using SharpVectors.Converters;
using SharpVectors.Renderers.Wpf;
using QuavoVex;
using WpfButton = System.Windows.Controls.Button;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfMessageBox = System.Windows.MessageBox;
using WpfCheckBox = System.Windows.Controls.CheckBox;
using SWPoint = System.Windows.Point;
using System.Windows.Media.Effects;
using DColor = System.Drawing.Color;
using DPoint = System.Drawing.Point;

namespace GalreLor
{
    public partial class MainWindow : Window
    {
        // --- Update helpers ------------------------------------------------------
        private async Task<string> DownloadUpdateAsync(UpdateInfo update, UpdateProgressWindow progressWindow)
        {
            // The expected version is used twice: to name the download folder and to check the
            // version the finished installer reports.
            var expectedVersion = update.Version;
            // Each version gets its own folder under the temp path, for example
            // Temp\GalreLor\Updates\1.4.2, so files from different versions never mix.
            var updateDir = Path.Combine(Path.GetTempPath(), "GalreLor", "Updates", expectedVersion.ToString());
            Directory.CreateDirectory(updateDir);
            var installerPath = Path.Combine(updateDir, update.Manifest.FileName);
            // Bytes are written to a ".download" file and renamed only after every check passes,
            // so this run never leaves a partial or unverified file at installerPath.
            var partialPath = installerPath + ".download";
            try
            {
                // One 15-minute budget covers the request, every body read and write, and the
                // flush; when it runs out the operation is cancelled and the partial file is
                // removed below.
                using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(15));
                // With redirects off, a 3xx answer is not followed; it fails the status check
                // below as a non-200 response.
                using var handler = new HttpClientHandler
                {
                    AllowAutoRedirect = false
                };
                // The handler is passed in so that its no-redirect setting applies; the using
                // declarations dispose the client before the handler.
                using var httpClient = CreateUpdateHttpClient(handler);
                // ResponseHeadersRead returns as soon as the headers arrive, so the declared
                // length can be checked before any body bytes are read. Portable installs download
                // from the portable URI, and all others from the setup URI.
                using var response = await httpClient.GetAsync(
                    PortableDistribution.IsPortable
                        ? PortableDistribution.DownloadUri
                        : UPDATE_SETUP_URI,
                    HttpCompletionOption.ResponseHeadersRead,
                    timeout.Token);
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new HttpRequestException($"The download server returned HTTP {(int)response.StatusCode}.");
                // ContentLength is nullable.
                var contentLength = response.Content.Headers.ContentLength;
                // A missing header makes the first test true (null never equals the size), so the
                // exception is thrown before .Value is read; .Value is reached only when the
                // header equals the manifest size. Example: manifest 5,000,000 and header
                // 5,000,000 passes only if that is within MAX_UPDATE_DOWNLOAD_BYTES.
                if (contentLength != update.Manifest.Size || contentLength.Value > MAX_UPDATE_DOWNLOAD_BYTES)
                    throw new InvalidDataException("The update has an invalid file size.");
                await using var input = await response.Content.ReadAsStreamAsync(timeout.Token);
                // FileMode.Create truncates any leftover partial file from an earlier attempt, and
                // FileShare.None keeps other openers out while data is written.
                await using var output = new FileStream(partialPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous | FileOptions.SequentialScan);
                var buffer = new byte[81920];
                long bytesReceived = 0;
                // The SHA-256 hash is built in the same pass as the write, over exactly the bytes
                // written, so the file is never read back.
                using var downloadHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                while (true)
                {
                    var bytesRead = await input.ReadAsync(buffer, timeout.Token);
                    if (bytesRead == 0) break;
                    bytesReceived += bytesRead;
                    // The check runs before the chunk is hashed or written, so the file on disk
                    // never grows past the manifest size, even if the server sends more than it
                    // declared.
                    if (bytesReceived > update.Manifest.Size)
                        throw new InvalidDataException("The update exceeds the maximum allowed file size.");
                    downloadHash.AppendData(buffer, 0, bytesRead);
                    await output.WriteAsync(buffer.AsMemory(0, bytesRead), timeout.Token);
                    // Progress is reported once per chunk, with the running total and the size
                    // from the manifest.
                    progressWindow.ReportProgress(bytesReceived, update.Manifest.Size);
                }
                // The output is flushed and both streams are closed here, before the checks and
                // the move, so the file is complete and no longer locked by FileShare.None when it
                // is renamed.
                await output.FlushAsync(timeout.Token);
                await output.DisposeAsync();
                await input.DisposeAsync();
                // The loop already rejects too many bytes, so this catches a body that ended
                // early, for example 4,000,000 of 5,000,000 bytes.
                if (bytesReceived != contentLength.Value)
                    throw new EndOfStreamException("The update download was incomplete.");
                // The byte count and the finished SHA-256 digest are checked against the manifest;
                // any exception from this goes to the catch below, which deletes the partial file.
                QuavoVex.UpdateManifestSecurity.VerifyArtifact(update.Manifest, bytesReceived, downloadHash.GetHashAndReset());
                // Overwrite is allowed so that an installer left by an earlier download of the
                // same version is replaced.
                File.Move(partialPath, installerPath, true);
                // Text after '+' in ProductVersion is dropped, so "1.4.2+abc" becomes "1.4.2"; a
                // missing ProductVersion becomes "" and then fails TryParse.
                var installerVersionText = (FileVersionInfo.GetVersionInfo(installerPath).ProductVersion ?? "")
                    .Split('+')[0].Trim();
                // The parsed installer version must equal the expected version exactly; a parse
                // failure is treated the same as a mismatch.
                if (!Version.TryParse(installerVersionText, out var installerVersion) || installerVersion != expectedVersion)
                {
                    // The file has already been renamed, so it is deleted here; the catch below
                    // only cleans up the ".download" path.
                    File.Delete(installerPath);
                    throw new InvalidDataException($"The downloaded setup reports version '{installerVersionText}' instead of '{expectedVersion}'.");
                }
                return installerPath;
            }
            catch
            {
                // Cleanup is best effort and its own failure is ignored, so the bare throw
                // rethrows the original exception with its stack intact.
                try { File.Delete(partialPath); }
                catch { }
                throw;
            }
        }

        /// <summary>
        /// Buffers the whole body in memory but stops once the total would pass maximumBytes; a
        /// body of exactly maximumBytes is accepted. Example with a limit of 65,536: after 63,000
        /// bytes, a further 4,096-byte read gives 67,096 and throws.
        /// </summary>
        private static async Task<string> ReadLimitedUtf8Async(HttpContent content, int maximumBytes, CancellationToken cancellationToken)
        {
            await using var input = await content.ReadAsStreamAsync(cancellationToken);
            using var output = new MemoryStream();
            var buffer = new byte[4096];
            while (true)
            {
                var read = await input.ReadAsync(buffer, cancellationToken);
                if (read == 0) break;
                if (output.Length + read > maximumBytes)
                    throw new InvalidDataException("The client update manifest is too large.");
                output.Write(buffer, 0, read);
            }
            // GetBuffer returns the internal array without copying, and it can be longer than the
            // data written, so only Length bytes are decoded; checked turns an impossible overflow
            // into an exception instead of a wrapped length.
            return StrictUtf8.GetString(output.GetBuffer(), 0, checked((int)output.Length));
        }

        /// <summary>
        /// Shell execute is needed for the "runas" verb to take effect; the working directory falls
        /// back to the temp path when the installer path has no directory part.
        /// </summary>
        private static void StartUpdateInstaller(string installerPath)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = installerPath,
                WorkingDirectory = Path.GetDirectoryName(installerPath) ?? Path.GetTempPath(),
                UseShellExecute = true
            };
            // Elevation is requested only when the process is not already elevated, so an elevated
            // client does not show a second prompt.
            if (!IsRunningAsAdministrator())
                startInfo.Verb = "runas";
            // A declined elevation prompt comes back as an exception from Process.Start, not as
            // null; null here means no new process was started.
            if (Process.Start(startInfo) == null)
                throw new InvalidOperationException("The update installer could not be started.");
        }

        /// <summary>
        /// Checks the current process token; under UAC, an administrator account that is not
        /// running elevated is reported as false.
        /// </summary>
        private static bool IsRunningAsAdministrator()
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// The room id and PIN are taken from the inputs only when no connection exists; while
        /// connected, the click means "leave" and the inputs are ignored.
        /// </summary>
        private void Connect_Click(object sender, RoutedEventArgs e)
        {
            if (client == null)
            {
                requestedRoomId = txtRoomId.Text ?? "";
                requestedRoomPin = GetEnteredRoomPin();
            }
            ToggleConnection();
        }

        /// <summary>
        /// Runs on the calling thread from start to finish, including the blocking Connect and the
        /// handshake reads, which are bounded by CONNECTION_TIMEOUT_MS. Every failure path resets
        /// client, the host and the port, so the next call tries to connect again.
        /// </summary>
        private void ToggleConnection()
        {
            // The fields are copied into locals so the whole attempt, including its error
            // messages, uses one host and port even if the fields change during the call.
            var serverHost = this.serverHost; var mainPort = this.mainPort; var audioPort = this.audioPort;
            // These locals are captured by the transport and thread lambdas; connectionClient is
            // set only after a full reply has been read.
            TcpClient? connectionClient = null;
            Stream? connectionStream = null;
            try
            {
                if (client == null) // Connect
                {
                    // The countdown and the disconnecting flag are reset first, so nothing left
                    // from a previous session affects this attempt.
                    ResetRoomCountdown();
                    isDisconnectingMainConnection = false;

                    // An invalid room id stops the attempt before any socket is opened.
                    if (!TryNormalizeRoomId(requestedRoomId, out var roomIdValue))
                    {
                        AlertWindow.Show(this, "Invalid room", GalreLor.Core.Rooms.RoomIdText.InvalidRoomIdMessage, AlertKind.Information);
                        return;
                    }

                    client = new TcpClient();
                    // These timeouts bound synchronous reads and writes only; Connect itself is
                    // not limited by them.
                    client.ReceiveTimeout = CONNECTION_TIMEOUT_MS;
                    client.SendTimeout = CONNECTION_TIMEOUT_MS;
                    client.Connect(serverHost, mainPort);

                    var connectionRoomPin = requestedRoomPin;
                    // A language carried over from an elevation resume takes priority over the
                    // saved setting.
                    var connectLanguage = resumingElevation?.SpokenLanguage ?? UserSettings.LoadSpokenLanguage();
                    ownLanguageBadge = QuavoVex.AlreDexProtocol.FormatLanguageBadge(connectLanguage);
                    // ClientId is sent empty because the server assigns it in the READY reply. An
                    // empty PIN is sent as null. The demo token is sent only when the room id
                    // equals the pending demo room id exactly.
                    var dto = new RalbeZo
                    {
                        Action = "CONNECT",
                        RoomId = roomIdValue,
                        RoomPin = string.IsNullOrEmpty(connectionRoomPin) ? null : connectionRoomPin,
                        DemoRoomToken = string.Equals(roomIdValue, pendingDemoRoomId, StringComparison.Ordinal) ? pendingDemoRoomToken : null,
                        ClientId = Guid.Empty,
                        ClientInstallationId = clientInstallationId,
                        SupporterKey = supporterKey,
                        ComputerName = Environment.MachineName,
                        DisplayName = displayName,
                        SpokenLanguage = connectLanguage,
                        Width = StartupWidth,
                        Height = StartupHeight,
                        ChatMessage = "",
                        ScreenContentLength = 0,
                        Secret = SERVER_SECRET,
                        ProtocolVersion = 1,
                        ClientPlatform = AlreDexProtocol.DescribeClientPlatform(),
                        GuestAutoShare = HasSupporterKey && UserSettings.LoadGuestAutoSharePreferred()
                    };
                    // All later traffic on this connection goes through the returned stream; an
                    // AuthenticationException from here goes to its own handler below.
                    connectionStream = AuthenticateProductServer(client.GetStream(), serverHost);
                    string json = dto.JsonSerialize() ?? "";
                    byte[] outData = Encoding.UTF8.GetBytes(json);
                    // The length prefix uses the machine's byte order; for example, a 300-byte
                    // payload on a little-endian machine is sent as 2C 01 00 00.
                    byte[] len = BitConverter.GetBytes(outData.Length);
                    connectionStream.Write(len, 0, 4);
                    connectionStream.Write(outData, 0, outData.Length);

                    byte[] lenBuf = new byte[4];
                    // A short read raises IOException, which leads to the "accepted but closed"
                    // dialog rather than to closing the window.
                    if (!ReadExactWithTimeout(connectionStream, lenBuf, 4))
                        throw new IOException("Connection interrupted while reading the response length.");
                    // The reply length is used directly as the buffer size; a negative value makes
                    // the array allocation throw OverflowException, which the last catch handles.
                    int payload = BitConverter.ToInt32(lenBuf, 0);
                    byte[] inData = new byte[payload];
                    if (!ReadExactWithTimeout(connectionStream, inData, payload))
                        throw new IOException("Connection interrupted while reading the response.");

                    // The stream is published before the reply is parsed; each rejection branch
                    // below calls ReleaseMainStream to undo this.
                    Interlocked.Exchange(ref stream, connectionStream);
                    connectionClient = client;

                    // A null result, as for a literal "null" payload, throws a plain Exception,
                    // which leads to the catch that closes the window.
                    var dtoIn = JsonConvert.DeserializeObject<RalbeZo>(Encoding.UTF8.GetString(inData))
                                ?? throw new Exception("Invalid server response (null).");

                    // Each rejection branch does the same steps in the same order: apply the
                    // handshake info, show the title as disconnected, release the stream, close
                    // the socket and set client to null so the next click reconnects. A non-blank
                    // server message replaces the built-in text.
                    if (string.Equals(dtoIn.Action, "LICENSE_ERROR", StringComparison.Ordinal))
                    {
                        ApplyServerHandshakeInfo(dtoIn);
                        UpdateWindowTitle(false);
                        ReleaseMainStream();
                        try { client.Close(); }
                        catch { }
                        client = null;
                        System.Windows.MessageBox.Show(this,
                            string.IsNullOrWhiteSpace(dtoIn.ChatMessage) ? "The server license is missing, invalid, or expired." : dtoIn.ChatMessage,
                            "Server license", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    if (string.Equals(dtoIn.Action, "CAPACITY_ERROR", StringComparison.Ordinal))
                    {
                        ApplyServerHandshakeInfo(dtoIn);
                        UpdateWindowTitle(false);
                        ReleaseMainStream();
                        try { client.Close(); }
                        catch { }
                        client = null;
                        System.Windows.MessageBox.Show(this,
                            string.IsNullOrWhiteSpace(dtoIn.ChatMessage) ? "The selected room cannot accept another connection at the moment." : dtoIn.ChatMessage,
                            "Room unavailable", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }

                    // This branch has the same teardown as the branches above, then adds the wait
                    // time when the server sends one.
                    if (string.Equals(dtoIn.Action, "ROOM_SLOT_RESERVED", StringComparison.Ordinal))
                    {
                        ApplyServerHandshakeInfo(dtoIn);
                        UpdateWindowTitle(false);
                        ReleaseMainStream();
                        try { client.Close(); }
                        catch { }
                        client = null;
                        var reservedMessage = string.IsNullOrWhiteSpace(dtoIn.ChatMessage)
                            ? "All licensed room slots are currently reserved."
                            : dtoIn.ChatMessage.Trim();
                        // Zero counts as a valid wait; for example, 90 seconds is appended through
                        // FormatRoomSlotWait.
                        if (dtoIn.RoomSlotRemainingSeconds is int waitSeconds && waitSeconds >= 0)
                            reservedMessage += $"\n\nNext room available in {FormatRoomSlotWait(waitSeconds)}.";
                        AlertWindow.Show(
                            this,
                            "Room slot reserved",
                            reservedMessage,
                            AlertKind.Information);
                        return;
                    }

                    // This branch has the same teardown and shows the server text or a default
                    // about the maximum room duration.
                    if (string.Equals(dtoIn.Action, "ROOM_EXPIRED", StringComparison.Ordinal))
                    {
                        ApplyServerHandshakeInfo(dtoIn);
                        UpdateWindowTitle(false);
                        ReleaseMainStream();
                        try { client.Close(); }
                        catch { }
                        client = null;
                        AlertWindow.Show(this, "Room time expired",
                            string.IsNullOrWhiteSpace(dtoIn.ChatMessage)
                                ? "The maximum room duration has been reached."
                                : dtoIn.ChatMessage,
                            AlertKind.Information);
                        return;
                    }
                    // ROOM_UNAVAILABLE and CLIENT_LOCKED also apply the client role info before
                    // tearing down.
                    if (string.Equals(dtoIn.Action, "ROOM_UNAVAILABLE", StringComparison.Ordinal))
                    {
                        ApplyServerHandshakeInfo(dtoIn);
                        ApplyClientRoleInfo(dtoIn);
                        UpdateWindowTitle(false);
                        ReleaseMainStream();
                        try { client.Close(); }
                        catch { }
                        client = null;
                        AlertWindow.Show(this, "Room unavailable",
                            string.IsNullOrWhiteSpace(dtoIn.ChatMessage) ? "The room does not exist or is currently unavailable." : dtoIn.ChatMessage,
                            AlertKind.Information);
                        return;
                    }

                    if (string.Equals(dtoIn.Action, "CLIENT_LOCKED", StringComparison.Ordinal))
                    {
                        ApplyServerHandshakeInfo(dtoIn);
                        ApplyClientRoleInfo(dtoIn);
                        UpdateWindowTitle(false);
                        ReleaseMainStream();
                        try { client.Close(); }
                        catch { }
                        client = null;
                        var lockedMessage = string.IsNullOrWhiteSpace(dtoIn.ChatMessage)
                            ? "Too many unsuccessful room join attempts. Please try again later."
                            : dtoIn.ChatMessage.Trim();
                        // Unlike the room-slot wait, a retry delay of zero is not shown.
                        if (dtoIn.RetryAfterSeconds is int delay && delay > 0)
                            lockedMessage += $"\n\nTry again in {FormatRoomSlotWait(delay)}.";
                        AlertWindow.Show(this, "Room access temporarily locked", lockedMessage, AlertKind.Warning);
                        return;
                    }

                    // Both PIN replies get the same teardown; only the default text differs, based
                    // on which action arrived.
                    if (string.Equals(dtoIn.Action, "ROOM_PIN_REQUIRED", StringComparison.Ordinal)
                        || string.Equals(dtoIn.Action, "ROOM_PIN_INVALID", StringComparison.Ordinal))
                    {
                        ApplyServerHandshakeInfo(dtoIn);
                        UpdateWindowTitle(false);
                        ReleaseMainStream();
                        try { client.Close(); }
                        catch { }
                        client = null;
                        var pinRequired = string.Equals(dtoIn.Action, "ROOM_PIN_REQUIRED", StringComparison.Ordinal);
                        AlertWindow.Show(this,
                            "Room PIN",
                            string.IsNullOrWhiteSpace(dtoIn.ChatMessage)
                                ? (pinRequired
                                    ? "This room requires a PIN. Enter it next to the room number and reconnect."
                                    : "The PIN for this room is not correct.")
                                : dtoIn.ChatMessage,
                            AlertKind.Information);
                        return;
                    }

                    // Any other action throws InvalidDataException; it is not an IOException, so
                    // it reaches the last catch, which closes the window.
                    if (!string.Equals(dtoIn.Action, "READY", StringComparison.Ordinal))
                        throw new InvalidDataException("Unexpected server response: " + dtoIn.Action);

                    if (string.Equals(dtoIn.Action, "READY", StringComparison.Ordinal))
                    {
                        // The licensed host check runs before any session state is stored; if it
                        // throws, the catch releases the stream that was already published.
                        EnsureLicensedServerHostMatches(dtoIn, serverHost);
                        // The server-assigned id is used for the media transport, the coordinator
                        // and the audio channel below.
                        this.MyClientId = dtoIn.ClientId;
                        audioSessionToken = dtoIn.AudioSessionToken;
                        currentSharerId = dtoIn.CurrentSharerId;
                        activeServerHost = serverHost;
                        activeMainPort = mainPort;
                        ApplyServerHandshakeInfo(dtoIn);
                        ApplyClientRoleInfo(dtoIn);
                        ApplyRoomExpirationInfo(dtoIn);
                        UpdateWebViewersButton();
                        UpdateRecordingButton();
                        UpdateSubtitlesButton();
                        ApplyRememberedWebViewersPreference();
                        ApplyRememberedAutoAllowCommunicationPreference();

                        // Joining while someone is already sharing puts this client straight into
                        // receiving mode.
                        if (currentSharerId != Guid.Empty)
                            isReceivingScreen = true;

                        // connectedRoomId holds the normalized id; the disconnect path later uses
                        // it for the leave message.
                        connectedRoomId = roomIdValue;
                        awayRoomOwnerName = string.IsNullOrWhiteSpace(dtoIn.AwayRoomOwnerName)
                            ? null
                            : dtoIn.AwayRoomOwnerName.Trim();
                        // Display the actual room number while connected.
                        this.txtRoomId.Text = FormatRoomIdForDisplay(roomIdValue);

                        // Start the media transport, bound to the existing TCP stream and socket.
                        mediaTransport = new WindowsMediaTransport(MyClientId,
                            () => client == connectionClient && connectionClient.Connected,
                            (dto, ct) => Task.Run(() => TryWriteDto(dto, connectionStream), ct),
                            (frame, ct) => Task.Run(() => SendFramePacket(frame, connectionStream), ct));

                        // Construct the media coordinator, wire its events, and start it.
                        mediaCoordinator = new GalreLor.Core.Media.RoomMediaCoordinator(
                            mediaTransport,
                            MyClientId,
                            !string.IsNullOrWhiteSpace(displayName) ? displayName : System.Environment.MachineName,
                            null,
                            null,
                            null);
                        // Events are wired before the language is set and before StartAsync, so no
                        // early event is missed.
                        WireMediaCoordinatorEvents(mediaCoordinator);
                        mediaCoordinator.SetLocalLanguage(UserSettings.LoadSpokenLanguage());

                        // The timer lives across connections; the flag stops the Tick handler from
                        // being added again on each reconnect, which would make it run several
                        // times per tick.
                        if (!audioLevelTimerWired)
                        {
                            audioLevelTimer.Tick += AudioLevelTimer_Tick;
                            audioLevelTimerWired = true;
                        }
                        audioLevelTimer.Start();

                        // Start the room-data receive loop on its own thread.
                        receiveServerThread = new Thread(() => ReceiveServerData(connectionClient, connectionStream))
                        { IsBackground = true, Name = "GalreLor Server Receive" };
                        // The thread works on the captured client and stream pair, so a later
                        // connection does not change what it reads.
                        receiveServerThread.Start();

                        // StartAsync is not awaited; setup continues while the coordinator starts.
                        mediaCoordinator.StartAsync();

                        // The per-room collections are emptied so no participant, viewer or
                        // language from an earlier room remains.
                        connectedClients.Clear();
                        guestAutoShareOwners.Clear();
                        webViewerClients.Clear();
                        communicatingWebViewerClients.Clear();
                        participantLanguages.Clear();
                        RefreshClientList();

                        // The last-pong time is set to now before the ping loop starts, so it does
                        // not begin from a timestamp left by an earlier connection.
                        Interlocked.Exchange(ref lastPongTicks, DateTime.UtcNow.Ticks);
                        pingThread = new Thread(() => PingLoop(connectionClient)) { IsBackground = true };
                        pingThread.Start();

                        UpdateWindowTitle(true);
                        SetConnectButtonState(true);
                        SetRoomIdState(RoomIdBoxState.Connected);
                        // Sharing panel becomes functional once connected.
                        sharingSourcePanel.Visibility = Visibility.Visible;
                        btnToggleChat.Visibility = Visibility.Visible;
                        btnFullScreen.Visibility = Visibility.Visible;
                        btnScreenshot.Visibility = Visibility.Visible;
                        // The QR button appears only when a web viewer URL is present.
                        btnQrCode.Visibility = webViewerUrl.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                        micButtonHost.Visibility = Visibility.Visible;
                        btnMuteSpeaker.Visibility = Visibility.Visible;
                        UpdateMuteMicrophoneButton();
                        UpdateMuteSpeakerButton();

                        // Audio runs on its own port and is tied to the room id and the
                        // server-assigned client id.
                        StartAudioChannel(serverHost, audioPort, connectedRoomId, MyClientId);
                        ResumeElevatedSession();
                        // The log line says whether the supporter key was accepted; a rejected key
                        // still joins, as a guest, with the license state given.
                        if (isSupporter)
                        {
                            AddLog(isRoomOwner
                                ? "Connected as supporter " + activeSupporterId + " and room owner."
                                : "Connected as supporter " + activeSupporterId + ".", false);
                        }
                        else if (!string.IsNullOrWhiteSpace(supporterKey))
                        {
                            AddLog(
                                "The supporter license was not accepted (" + supporterLicenseState + "); connected as a guest.",
                                false);
                        }
                        // A READY reply can still carry text; it is shown as a license notice
                        // after the connection is fully set up.
                        if (!string.IsNullOrWhiteSpace(dtoIn.ChatMessage))
                        {
                            System.Windows.MessageBox.Show(this, dtoIn.ChatMessage, "Server license", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                    }
                }
                else // Disconnect
                {
                    // Leaving can be cancelled here, before any state changes.
                    if (!ConfirmLeavingClosesOtherRooms())
                        return;

                    // The room id is kept before the reset so the leave message can name the room
                    // that was left.
                    string leftRoomId = connectedRoomId;
                    // When switching rooms with a recording running, the room is only told that
                    // recording stopped; otherwise the local recording is stopped with a notice.
                    if (switchingRooms && sessionVideoRecorder.IsRecording)
                        SendMessage("RECORDING_STOPPED", string.Empty);
                    else
                        StopSessionRecordingIfActive("Recording stopped because you left the room.", false, true);
                    CancelPendingRemoteCopyRequest();
                    StopLocalTyping(true);
                    // The media coordinator is disposed before BYEBYE is sent; leaveKeepsRoomOpen
                    // travels with BYEBYE and decides which leave message is logged below.
                    DisposeMediaCoordinator();
                    SendMessage("BYEBYE", MyClientId.ToString(), null, null, null, Guid.Empty, Guid.Empty, null, null, false, leaveKeepsRoomOpen, false);

                    StopAudioChannel();
                    CleanupActiveReceives();

                    // The flag is set before the stream is released and is cleared again at the
                    // start of the next connect.
                    isDisconnectingMainConnection = true;
                    ReleaseMainStream();
                    // The socket is closed only if it still reports a connection; client is set to
                    // null in both cases.
                    if (client != null && client.Connected)
                        client.Close();
                    client = null;
                    activeServerHost = string.Empty;
                    activeMainPort = 0;
                    ResetRoomCountdown();

                    // The threads are not joined; the transport's alive check compares client with
                    // its captured connection, so it reports false once client is null.
                    pingThread = null; receiveServerThread = null;
                    connectedClients.Clear();

                    // Leaving a room means "back to normal" - clean up ALL the sharing
                    // state, not just sharingInProgress.

                    guestAutoShareOwners.Clear();
                    webViewerClients.Clear();
                    communicatingWebViewerClients.Clear();
                    participantLanguages.Clear();
                    // Clearing the sharer and the image ends any screen view that was running.
                    currentSharerId = Guid.Empty;
                    imgDisplay.Source = null;
                    cursorCanvas.Visibility = Visibility.Collapsed;
                    isViewing = false;
                    isReceivingScreen = false;
                    StopAudioPlayback();
                    ClearRemoteTypingClients();
                    RefreshClientList();
                    SetRoomIdState(RoomIdBoxState.NotConnected);
                    SetConnectButtonState(false);
                    // Restore the default controls; the source options stay hidden (by design).
                    sharingSourcePanel.Visibility = Visibility.Hidden;
                    btnSettings.Visibility = Visibility.Visible;
                    btnToggleChat.Visibility = Visibility.Collapsed;
                    btnFullScreen.Visibility = Visibility.Collapsed;
                    btnScreenshot.Visibility = Visibility.Collapsed;
                    btnQrCode.Visibility = Visibility.Collapsed;
                    micButtonHost.Visibility = Visibility.Hidden;
                    btnMuteSpeaker.Visibility = Visibility.Hidden;
                    // When switching rooms, the user's own mute choices carry over to the next
                    // room; a plain leave resets them.
                    if (!switchingRooms)
                    {
                        microphoneMuted = false;
                        speakerMuted = false;
                    }
                    // Mutes set by a room owner are always cleared, because they belong to the
                    // room that was left.
                    ownMicrophoneMutedByOwner = false;
                    ownSpeakerMutedByOwner = false;
                    ownerMutedMicrophones.Clear();
                    ownerMutedSpeakers.Clear();
                    UpdateMuteMicrophoneButton();
                    UpdateMuteSpeakerButton();

                    // If the local participant leaves while full-screen mode is open, close that mode too.
                    if (isFullScreenMode)
                        ToggleFullScreen_Click(null, null);

                    // Remote control is switched off and held input is released, so no key or
                    // button stays pressed after leaving.
                    isRemoteControlEnabled = false;
                    remoteControllerClientId = Guid.Empty;
                    remoteControllerName = "";
                    RefreshRemoteControlState();
                    ReleaseAllRcInput();
                    remoteControlActive = false;

                    // Reset to guest state
                    supporterLicenseState = "none";
                    // The supporter and owner flags and the web viewer state go back to their
                    // guest defaults, so the next connection starts from the server's new answer.
                    activeSupporterId = null;
                    isSupporter = false; isRoomOwner = false;
                    webGatewayAvailable = false; webViewersAllowed = false; broadcastViewerCount = 0;
                    UpdateParticipantsHeader();
                    autoAllowCommunication = false;
                    btnWebViewers.Visibility = Visibility.Hidden;
                    UpdateWebViewersButton();
                    webViewerUrl = string.Empty;
                    sessionRecordingAvailable = false;
                    UpdateRecordingButton();
                    UpdateSubtitlesButton();
                    ResetSessionNotices();

                    UpdateWindowTitle(false);
                    // The log text depends on whether this is a plain leave, a switch that keeps
                    // the room open, or a switch that does not.
                    if (!switchingRooms)
                        AddLog(displayName + " has left the chat", false);
                    else if (leaveKeepsRoomOpen)
                        AddLog("You left room " + FormatRoomIdForDisplay(leftRoomId) + ". It stays open.", false);
                    else
                        AddLog("You left room " + FormatRoomIdForDisplay(leftRoomId) + ".", false);
                }

                Thread.Sleep(1);
            }
            catch (SocketException ex) when (IsServerUnavailable(ex.SocketErrorCode))
            {
                // The filter sends only these unavailable-server codes here; any other
                // SocketException goes to the last catch, which closes the window.
                StopAudioChannel();
                try { client?.Close(); } catch { }
                client = null;
                activeServerHost = string.Empty;
                activeMainPort = 0;
                App.ReportError("Connection setup failed", ex, false);
                AddLog($"Warning: the server {serverHost}:{mainPort} is currently " +
                       $"unavailable ({ex.SocketErrorCode}). Please try again later.", false);
            }
            catch (AuthenticationException ex)
            {
                // A failed security check on the server stream shows the host and the reason,
                // after the same cleanup as the other handlers.
                StopAudioChannel();
                ReleaseMainStream();
                try { client?.Close(); } catch { }
                client = null;
                activeServerHost = string.Empty;
                activeMainPort = 0;
                System.Windows.MessageBox.Show(
                    this,
                    "The security validation for " + serverHost + " failed.\n\n" + ex.Message,
                    "Server security", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch (IOException ex)
            {
                // Short handshake reads and socket write failures arrive here; the window stays
                // open and the user can try again.
                StopAudioChannel();
                ReleaseMainStream();
                try { client?.Close(); } catch { }
                client = null;
                activeServerHost = string.Empty;
                activeMainPort = 0;
                App.ReportError("Connection setup failed", ex, false);
                System.Windows.MessageBox.Show(
                    this,
                    $"The server {serverHost}:{mainPort} accepted the connection " +
                    "but closed it again before the room could be entered.\n\n" +
                    "This normally means the server is temporarily unable to accept " +
                    "connections. Please try again in a moment; if it persists, " +
                    "please inform the server administrator - the reason is recorded " +
                    "in the server log.",
                    "Connection refused", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            catch (Exception ex)
            {
                // Any other failure is reported as an error and then closes the main window.
                StopAudioChannel();
                ReleaseMainStream();
                try { client?.Close(); } catch { }
                client = null;
                activeServerHost = string.Empty;
                activeMainPort = 0;
                App.ReportError("Connection setup failed", ex, true);
                Close();
            }
        }

        /// <summary>
        /// These codes all mean the server could not be reached at all.
        /// </summary>
        private static bool IsServerUnavailable(SocketError socketError) => socketError switch
        {
            SocketError.NetworkDown or SocketError.NetworkUnreachable or SocketError.TimedOut or
            SocketError.ConnectionRefused or SocketError.HostUnreachable or SocketError.HostNotFound => true,
            _ => false
        };

        /// <summary>
        /// Opens a new connection for each request, using the same framing as the main connection.
        /// The secret, the supporter key and the installation id are written into the caller's
        /// request object. Socket timeouts do not apply to these async calls.
        /// </summary>
        private async Task<QuavoVex.RalbeZo> SendRoomReservationRequestAsync(QuavoVex.RalbeZo request)
        {
            using var reservationClient = new TcpClient { ReceiveTimeout = ROOM_REQUEST_TIMEOUT_MS, SendTimeout = ROOM_REQUEST_TIMEOUT_MS };
            await reservationClient.ConnectAsync(serverHost, mainPort);
            var reservationStream = AuthenticateProductServer(reservationClient.GetStream(), serverHost);
            request.Secret = SERVER_SECRET;
            request.SupporterKey = supporterKey;
            request.ClientInstallationId = clientInstallationId;
            var requestData = Encoding.UTF8.GetBytes(request.JsonSerialize());
            await reservationStream.WriteAsync(BitConverter.GetBytes(requestData.Length));
            await reservationStream.WriteAsync(requestData);
            var lengthBuffer = new byte[4];
            // ReadExactlyAsync throws EndOfStreamException if the server closes before the full
            // length prefix or body has arrived.
            await reservationStream.ReadExactlyAsync(lengthBuffer);
            // As in the handshake, the server's length is used directly as the buffer size.
            var responseData = new byte[BitConverter.ToInt32(lengthBuffer, 0)];
            await reservationStream.ReadExactlyAsync(responseData);
            return JsonConvert.DeserializeObject<QuavoVex.RalbeZo>(Encoding.UTF8.GetString(responseData))
                ?? throw new Exception("Invalid server response.");
        }

        /// <summary>
        /// Never throws to its caller: a refused save and a failed send both become a warning
        /// dialog. Dispatcher.Invoke lets the dialog open whatever thread the continuation runs on.
        /// </summary>
        private async Task RegisterOwnerSecretAsync()
        {
            var (secretHash, secretSalt) = UserSettings.LoadOwnerSecret();
            try
            {
                var response = await SendRoomReservationRequestAsync(new QuavoVex.RalbeZo
                {
                    Action = "SET_OWNER_SECRET",
                    OwnerSecretHash = secretHash,
                    OwnerSecretSalt = secretSalt
                });
                // Any action other than OWNER_SECRET_SAVED counts as a refusal, and the server's
                // message is shown when present.
                if (!string.Equals(response.Action, "OWNER_SECRET_SAVED", StringComparison.Ordinal))
                {
                    var failureMessage = string.IsNullOrWhiteSpace(response.ChatMessage)
                        ? "The owner-secret could not be saved on the server."
                        : response.ChatMessage.Trim();
                    Dispatcher.Invoke(() => AlertWindow.Show(this, "Owner-secret", failureMessage, AlertKind.Warning));
                }
            }
            catch (Exception)
            {
                Dispatcher.Invoke(() => AlertWindow.Show(
                    this,
                    "Owner-secret",
                    "The owner-secret could not be sent to the server. It will be retried the next time you save settings.",
                    AlertKind.Warning));
            }
        }

        /// <summary>
        /// Unlike RegisterOwnerSecretAsync, this wrapper and the next one let connection and parse
        /// errors reach the caller.
        /// </summary>
        private async Task<RoomNameReservationOutcome> FetchReservedRoomNamesAsync()
            => ToRoomNameReservationOutcome(await SendRoomReservationRequestAsync(new QuavoVex.RalbeZo { Action = "LIST_RESERVED_ROOMS" }));

        private async Task<RoomNameReservationOutcome> ReserveRoomNameAsync(string roomId)
            => ToRoomNameReservationOutcome(await SendRoomReservationRequestAsync(new QuavoVex.RalbeZo { Action = "RESERVE_ROOM_NAME", RoomId = roomId }));
    }
}
