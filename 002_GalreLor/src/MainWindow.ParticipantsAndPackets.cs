/*
 * Manages the main window's side of a room session: participant bookkeeping, owner moderation
 * buttons, reading and dispatching packets from the server connection, and jitter-buffered
 * playback of incoming room audio. ReceiveServerData reads length-prefixed packets and hands each
 * to ProcessPacket, which routes it by its first byte to file saving, file chunks, the media
 * transport, JSON actions or screen frames. The participant methods share connectedClients,
 * participantLanguages and the two web-viewer sets, and each change ends in RefreshClientList,
 * which rebuilds the list and the controls that depend on it. ProcessAudioPacket and its latency
 * helpers share audioBuffer and the latency fields under audioPlaybackLock. HandleRoomTermination
 * and HandleConnectionLost return the whole window to the not-connected state.
 */
using GalreLor.Core.Audio;
using GalreLor.Core.Media;
using Newtonsoft.Json;
using NAudio.Wave;
using System;
using System.Collections.Concurrent;
using System.Buffers;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.Forms.DataFormats;
using Rectangle = System.Windows.Shapes.Rectangle;
using SharpVectors.Converters;
using SharpVectors.Renderers.Wpf;

namespace GalreLor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Tears down the session when the server ends the room; alertTitle and defaultMessage are
        /// shown to the user, and deferWhileTimeWarningIsOpen lets the alert be parked while the
        /// time-warning dialog is showing.
        /// </summary>
        private void HandleRoomTermination(QuavoVex.RalbeZo response, string alertTitle, string defaultMessage, bool deferWhileTimeWarningIsOpen)
        {
            // roomExpirationHandled makes this a one-shot teardown; a second termination message,
            // or one arriving after client was already cleared, does nothing.
            if (roomExpirationHandled || client == null)
            {
                return;
            }

            roomExpirationHandled = true;
            // Set before any teardown step so that HandleConnectionLost, which checks this flag,
            // returns early when closing the socket makes the receive loop report a lost
            // connection.
            isDisconnectingMainConnection = true;
            // Runs first, while the room state the recording depends on is still intact.
            StopSessionRecordingIfActive("Recording stopped because the room was closed.");

            // A non-blank server text takes precedence; a null response, a null message or
            // whitespace falls back to defaultMessage.
            string message = response?.ChatMessage?.Trim() ?? string.Empty;
            string displayMessage = string.IsNullOrWhiteSpace(message) ? defaultMessage : message;
            AddLog(displayMessage, false);
            CancelPendingRemoteCopyRequest();
            CancelRemotePastes();
            StopAudioChannel();
            DisposeMediaCoordinator();
            CleanupActiveReceives();
            ReleaseMainStream();
            // Any exception from Close is ignored so that the rest of the reset still runs.
            try { client.Close(); } catch { }
            // Clearing client also ends ReceiveServerData, whose loop only continues while client
            // is the same TcpClient it was started with.
            client = null;
            activeServerHost = string.Empty;
            activeMainPort = 0;
            pingThread = null;
            receiveServerThread = null;
            connectedClients.Clear();
            guestAutoShareOwners.Clear();
            webViewerClients.Clear();
            communicatingWebViewerClients.Clear();
            participantLanguages.Clear();
            currentSharerId = Guid.Empty;
            imgDisplay.Source = null;
            cursorCanvas.Visibility = Visibility.Collapsed;
            isViewing = false;
            isReceivingScreen = false;
            StopAudioPlayback();
            ClearRemoteTypingClients();
            StopLocalTyping(false);
            RefreshClientList();
            SetRoomIdState(RoomIdBoxState.NotConnected);
            SetConnectButtonState(false);
            sharingSourcePanel.Visibility = Visibility.Hidden;
            btnSettings.Visibility = Visibility.Visible;
            btnToggleChat.Visibility = Visibility.Collapsed;
            btnFullScreen.Visibility = Visibility.Collapsed;
            btnScreenshot.Visibility = Visibility.Collapsed;
            btnQrCode.Visibility = Visibility.Collapsed;
            micButtonHost.Visibility = Visibility.Hidden;
            btnMuteSpeaker.Visibility = Visibility.Hidden;
            microphoneMuted = false;
            speakerMuted = false;
            ownMicrophoneMutedByOwner = false;
            ownSpeakerMutedByOwner = false;
            ownerMutedMicrophones.Clear();
            ownerMutedSpeakers.Clear();
            UpdateMuteMicrophoneButton();
            UpdateMuteSpeakerButton();
            // The full-screen toggle handler is reused with null arguments to leave full-screen
            // mode through its normal path.
            if (isFullScreenMode)
            {
                ToggleFullScreen_Click(null, null);
            }
            isRemoteControlEnabled = false;
            remoteControllerClientId = Guid.Empty;
            remoteControllerName = "";
            RefreshRemoteControlState();
            ReleaseAllRcInput();
            remoteControlActive = false;
            supporterLicenseState = "none";
            activeSupporterId = null;
            isSupporter = false;
            isRoomOwner = false;
            webGatewayAvailable = false;
            webViewersAllowed = false;
            broadcastViewerCount = 0;
            UpdateParticipantsHeader();
            autoAllowCommunication = false;
            btnWebViewers.Visibility = Visibility.Hidden;
            UpdateWebViewersButton();
            webViewerUrl = string.Empty;
            sessionRecordingAvailable = false;
            UpdateRecordingButton();
            UpdateSubtitlesButton();
            ResetSessionNotices();
            isDemoRoom = false;
            isTrialRoom = false;
            shownDemoNotices.Clear();
            ApplyDemoRoomState();
            displayGrid.Cursor = null;
            UpdateViewedScreenOwner();
            ResetRoomCountdown();

            UpdateWindowTitle(false);
            // While the room-time warning is open, the message is stored in
            // pendingRoomExpiredAlert instead of stacking a second dialog on top.
            if (deferWhileTimeWarningIsOpen && roomTimeWarningOpen)
            {
                pendingRoomExpiredAlert = displayMessage;
            }
            else
            {
                AlertWindow.Show(this, alertTitle, displayMessage, AlertKind.Information);
            }
        }

        /// <summary>
        /// Shows a parked room-expiry message with a fixed title; this is the form in which the
        /// message stored in pendingRoomExpiredAlert can later be displayed.
        /// </summary>
        private void ShowRoomExpiredAlert(string message)
        {
            AlertWindow.Show(this, "Room time expired", message, AlertKind.Information);
        }

        /// <summary>
        /// Performs the same reset as HandleRoomTermination for an unexpected loss of the server
        /// connection, but also signals the media transport and shows no alert dialog.
        /// </summary>
        private void HandleConnectionLost()
        {
            // Skipped when a deliberate disconnect is already in progress
            // (isDisconnectingMainConnection) or the client has already been cleared, so one loss
            // is handled once.
            if (isDisconnectingMainConnection || client == null)
            {
                return;
            }

            isDisconnectingMainConnection = true;
            StopSessionRecordingIfActive("Recording stopped because the connection to the server was lost.");
            AddLog("Connection to server lost.", false);
            // Lets the media transport's listeners learn of the loss before the coordinator is
            // disposed a few steps later.
            mediaTransport?.RaiseTransportLost(null);
            CancelPendingRemoteCopyRequest();
            CancelRemotePastes();
            StopAudioChannel();
            DisposeMediaCoordinator();
            CleanupActiveReceives();
            ReleaseMainStream();
            client?.Close();
            client = null;
            activeServerHost = string.Empty;
            activeMainPort = 0;
            ResetRoomCountdown();
            pingThread = null;
            receiveServerThread = null;
            connectedClients.Clear();
            guestAutoShareOwners.Clear();
            webViewerClients.Clear();
            communicatingWebViewerClients.Clear();
            participantLanguages.Clear();
            currentSharerId = Guid.Empty;
            imgDisplay.Source = null;
            cursorCanvas.Visibility = Visibility.Collapsed;
            isViewing = false;
            isReceivingScreen = false;
            StopAudioPlayback();
            ClearRemoteTypingClients();
            StopLocalTyping(false);
            RefreshClientList();
            SetRoomIdState(RoomIdBoxState.NotConnected);
            SetConnectButtonState(false);
            sharingSourcePanel.Visibility = Visibility.Hidden;
            btnSettings.Visibility = Visibility.Visible;
            btnToggleChat.Visibility = Visibility.Collapsed;
            btnFullScreen.Visibility = Visibility.Collapsed;
            btnScreenshot.Visibility = Visibility.Collapsed;
            btnQrCode.Visibility = Visibility.Collapsed;
            micButtonHost.Visibility = Visibility.Hidden;
            btnMuteSpeaker.Visibility = Visibility.Hidden;
            microphoneMuted = false;
            speakerMuted = false;
            ownMicrophoneMutedByOwner = false;
            ownSpeakerMutedByOwner = false;
            ownerMutedMicrophones.Clear();
            ownerMutedSpeakers.Clear();
            UpdateMuteMicrophoneButton();
            UpdateMuteSpeakerButton();
            if (isFullScreenMode)
            {
                ToggleFullScreen_Click(null, null);
            }
            isRemoteControlEnabled = false;
            remoteControllerClientId = Guid.Empty;
            remoteControllerName = "";
            RefreshRemoteControlState();
            ReleaseAllRcInput();
            remoteControlActive = false;
            supporterLicenseState = "none";
            activeSupporterId = null;
            isSupporter = false;
            isRoomOwner = false;
            webGatewayAvailable = false;
            webViewersAllowed = false;
            broadcastViewerCount = 0;
            UpdateParticipantsHeader();
            autoAllowCommunication = false;
            btnWebViewers.Visibility = Visibility.Hidden;
            UpdateWebViewersButton();
            webViewerUrl = string.Empty;
            sessionRecordingAvailable = false;
            UpdateRecordingButton();
            UpdateSubtitlesButton();
            ResetSessionNotices();
            isDemoRoom = false;
            isTrialRoom = false;
            shownDemoNotices.Clear();
            ApplyDemoRoomState();
            displayGrid.Cursor = null;
            UpdateViewedScreenOwner();
            UpdateWindowTitle(false);
        }

        /// <summary>
        /// Switches the room-id box between read-only and editable and gives it a distinct
        /// background and border for each of the three states.
        /// </summary>
        private void SetRoomIdState(RoomIdBoxState state)
        {
            // Unknown enum values fall through to the not-connected look, so the box is then
            // editable.
            switch (state)
            {
                case RoomIdBoxState.Occupied:
                    txtRoomId.IsReadOnly = true;
                    txtRoomId.Background = new SolidColorBrush(Color.FromRgb(13, 42, 24));
                    txtRoomId.BorderBrush = new SolidColorBrush(Color.FromRgb(34, 197, 94));
                    break;
                case RoomIdBoxState.Connected:
                    txtRoomId.IsReadOnly = true;
                    txtRoomId.Background = new SolidColorBrush(Color.FromRgb(15, 23, 42));
                    txtRoomId.BorderBrush = new SolidColorBrush(Color.FromRgb(51, 65, 85));
                    break;
                case RoomIdBoxState.NotConnected:
                default:
                    txtRoomId.IsReadOnly = false;
                    txtRoomId.Background = new SolidColorBrush(Color.FromRgb(42, 36, 10));
                    txtRoomId.BorderBrush = new SolidColorBrush(Color.FromRgb(234, 179, 8));
                    break;
            }
        }

        /// <summary>
        /// Adds or updates a participant; a repeated id overwrites the stored name and flags
        /// instead of creating a duplicate entry.
        /// </summary>
        private void AddConnectedClient(Guid id, string name, bool isWebViewer, bool communicationAllowed = false, string? spokenLanguage = null)
        {
            // The empty id and this client's own id are never listed as participants.
            if (id == Guid.Empty || id == MyClientId)
            {
                return;
            }

            connectedClients[id] = name;
            // An empty badge means no language is shown, so any badge kept from an earlier entry
            // is removed.
            string languageBadge = QuavoVex.AlreDexProtocol.FormatLanguageBadge(spokenLanguage);
            if (languageBadge.Length > 0)
            {
                participantLanguages[id] = languageBadge;
            }
            else
            {
                participantLanguages.Remove(id);
            }
            // A client added as a regular participant is dropped from both web-viewer sets, so a
            // changed role does not leave stale flags behind.
            if (isWebViewer)
            {
                webViewerClients.Add(id);
                if (communicationAllowed)
                {
                    communicatingWebViewerClients.Add(id);
                }
            }
            else
            {
                webViewerClients.Remove(id);
                communicatingWebViewerClients.Remove(id);
            }
            RefreshClientList();
            AddDebugScreen($"[DBG] Client count: {connectedClients.Count}");

            // A count of exactly 1 marks the first participant: the room becomes occupied and
            // audio capture and playback start; this also runs when the sole participant is added
            // again.
            if (connectedClients.Count == 1)
            {
                SetRoomIdState(RoomIdBoxState.Occupied);
                StartAudioCapture();
                StartAudioPlayback();
            }
        }

        /// <summary>
        /// Applies a rename everywhere the name is cached: the participant list, the typing
        /// indicator and the remote-controller label.
        /// </summary>
        private void UpdateParticipantDisplayName(Guid id, string name)
        {
            if (id == Guid.Empty || id == MyClientId)
            {
                return;
            }

            if (connectedClients.ContainsKey(id))
            {
                connectedClients[id] = name;
                RefreshClientList();
            }

            // The typing entry keeps its existing timeout; only the name part of the tuple is
            // replaced.
            if (typingClients.TryGetValue(id, out var typing))
            {
                typingClients[id] = (name, typing.Timeout);
                UpdateTypingIndicator();
            }

            if (remoteControllerClientId == id)
            {
                remoteControllerName = name;
                RefreshRemoteControlState();
            }
        }

        /// <summary>
        /// Unlike AddConnectedClient, this ignores ids that are not already known participants, so
        /// a language update can't create a list entry.
        /// </summary>
        private void UpdateParticipantLanguage(Guid id, string? spokenLanguage)
        {
            if (id == Guid.Empty || id == MyClientId || !connectedClients.ContainsKey(id))
            {
                return;
            }

            string languageBadge = QuavoVex.AlreDexProtocol.FormatLanguageBadge(spokenLanguage);
            if (languageBadge.Length > 0)
            {
                participantLanguages[id] = languageBadge;
            }
            else
            {
                participantLanguages.Remove(id);
            }

            RefreshClientList();
        }

        /// <summary>
        /// Forgets a participant in every collection and takes back remote control first if they
        /// held it.
        /// </summary>
        private void RemoveConnectedClient(Guid id)
        {
            // If the leaving client held remote control, control is revoked while sharing with
            // remote control enabled; otherwise only the local controller state is reset.
            if (id == remoteControllerClientId)
            {
                if (isSharing && isRemoteControlEnabled)
                {
                    RevokeRemoteControl();
                }
                else
                {
                    ResetRemoteController();
                }
            }

            connectedClients.Remove(id);
            guestAutoShareOwners.Remove(id);
            participantLanguages.Remove(id);
            webViewerClients.Remove(id);
            communicatingWebViewerClients.Remove(id);
            RefreshClientList();

            // When the last participant leaves, the room drops back to connected-but-empty and
            // audio capture and playback stop until AddConnectedClient sees a first participant
            // again.
            if (connectedClients.Count == 0)
            {
                SetRoomIdState(RoomIdBoxState.Connected);
                StopAudioCapture();
                StopAudioPlayback();
            }
        }

        /// <summary>
        /// Rebuilds the participant list from scratch on every call, building one ParticipantRow
        /// per entry in connectedClients with flags taken from the web-viewer sets, the owner mute
        /// sets, isRoomOwner, isSharing and the current remote controller.
        /// </summary>
        private void RefreshClientList()
        {
            lstClients.ItemsSource = connectedClients
                .Select(kv => new ParticipantRow(
                    kv.Key,
                    kv.Value,
                    kv.Key == remoteControllerClientId,
                    webViewerClients.Contains(kv.Key),
                    communicatingWebViewerClients.Contains(kv.Key),
                    isRoomOwner && webViewerClients.Contains(kv.Key),
                    isRoomOwner,
                    ownerMutedMicrophones.Contains(kv.Key),
                    ownerMutedSpeakers.Contains(kv.Key),
                    isRoomOwner,
                    isSharing,
                    participantLanguages.GetValueOrDefault(kv.Key)))
                .ToList();
            // These refreshes follow because button enablement, the placeholder's viewer count and
            // block visibility all depend on the participant collections just read.
            UpdateRoomButtons();
            UpdateViewedScreenOwner();
            UpdateBroadcastPlaceholder();
            UpdateParticipantBlockVisibility();
            RenderRoomsTab();
        }

        private bool HasRemoteCameraSenders()
        {
            // False when no media coordinator exists; this client's own camera is not counted.
            return mediaCoordinator is { } coordinator && coordinator.Participants.Any(p => p.CameraSending && !p.IsLocal);
        }

        /// <summary>
        /// Shows the "you are broadcasting" placeholder only while sharing with no remote camera to
        /// display, and updates the viewer count and remote-control hint on it.
        /// </summary>
        private void UpdateBroadcastPlaceholder()
        {
            bool showPlaceholder = isSharing && !HasRemoteCameraSenders();
            broadcastPlaceholder.Visibility = showPlaceholder ? Visibility.Visible : Visibility.Collapsed;

            if (!showPlaceholder)
            {
                remoteControlHint.Visibility = Visibility.Collapsed;
                return;
            }

            // Counts listed participants plus broadcast-only viewers; for example 2 participants
            // and 3 broadcast viewers give "5 people watching".
            int viewerCount = connectedClients.Count + broadcastViewerCount;
            txtBroadcastViewerCount.Text = viewerCount switch
            {
                0 => "Nobody is watching yet",
                1 => "1 person watching",
                _ => $"{viewerCount} people watching"
            };

            // The hint is shown only if at least one participant is not a web viewer and nobody
            // holds remote control yet.
            bool hasRemoteParticipant = connectedClients.Keys.Any(id => !webViewerClients.Contains(id));
            remoteControlHint.Visibility = hasRemoteParticipant && remoteControllerClientId == Guid.Empty
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void UpdateParticipantsHeader()
        {
            // For example broadcastViewerCount 0 gives "PARTICIPANTS" and 4 gives "PARTICIPANTS ·
            // 4 BROADCAST VIEWERS".
            txtParticipantsHeader.Text = broadcastViewerCount switch
            {
                0 => "PARTICIPANTS",
                1 => "PARTICIPANTS · 1 BROADCAST VIEWER",
                _ => $"PARTICIPANTS · {broadcastViewerCount} BROADCAST VIEWERS"
            };
        }

        private void MuteParticipantMicrophoneButton_Click(object sender, RoutedEventArgs e)
        {
            SendAudioModerationRequest(sender, "MUTE_PARTICIPANT_MICROPHONE");
        }

        private void MuteParticipantSpeakerButton_Click(object sender, RoutedEventArgs e)
        {
            SendAudioModerationRequest(sender, "MUTE_PARTICIPANT_SPEAKER");
        }

        /// <summary>
        /// Shared by both mute buttons; the participant's id comes from the button's Tag and the
        /// action string is sent with an empty payload to that client.
        /// </summary>
        private void SendAudioModerationRequest(object sender, string action)
        {
            // Ignored unless the sender is a button tagged with a Guid, this client is room owner,
            // the target is another real client, and the connection is up.
            if (sender is not System.Windows.Controls.Button { Tag: Guid id } ||
                !isRoomOwner ||
                id == Guid.Empty ||
                id == MyClientId ||
                client?.Connected != true)
            {
                return;
            }

            SendMessage(action, string.Empty, targetClientId: id);
        }

        private void WebCommunicationButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.Button { Tag: Guid id } ||
                !isRoomOwner ||
                !webViewerClients.Contains(id) ||
                client?.Connected != true)
            {
                return;
            }

            // The local permission set is toggled before the message is sent, so the list reflects
            // the new state immediately.
            bool hadPermission = communicatingWebViewerClients.Contains(id);
            if (hadPermission)
            {
                communicatingWebViewerClients.Remove(id);
            }
            else
            {
                communicatingWebViewerClients.Add(id);
            }

            RefreshClientList();
            SendMessage(
                hadPermission ? "WEB_COMMUNICATION_REVOKE" : "WEB_COMMUNICATION_ALLOW",
                string.Empty,
                targetClientId: id);
        }

        /// <summary>
        /// Asks the owner to confirm before sending the kick request; the participant's name for
        /// the prompt comes from connectedClients, so unknown ids are ignored.
        /// </summary>
        private void KickButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not System.Windows.Controls.Button { Tag: Guid id } ||
                !isRoomOwner ||
                client?.Connected != true ||
                !connectedClients.TryGetValue(id, out string? name))
            {
                return;
            }

            if (System.Windows.MessageBox.Show(this, $"Remove {name} from this room for about 1 hour?", "Kick participant", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
            {
                return;
            }

            SendMessage("KICK_PARTICIPANT", string.Empty, targetClientId: id);
        }

        /// <summary>
        /// Toggles remote control for the clicked row while sharing; rows for web viewers are
        /// excluded by the pattern match.
        /// </summary>
        private void RemoteControlButton_Click(object sender, RoutedEventArgs e)
        {
            if (!isSharing || sender is not FrameworkElement button || button.DataContext is not ParticipantRow { IsWebViewer: false } row)
            {
                return;
            }

            // Clicking the current controller revokes control; clicking anyone else grants it to
            // them.
            if (row.ClientId == remoteControllerClientId)
            {
                RevokeRemoteControl();
            }
            else
            {
                GrantRemoteControl(row.ClientId, row.Name);
            }
        }

        /// <summary>
        /// The camera toggle depends only on being connected, while chat and file sending need at
        /// least one participant to receive them.
        /// </summary>
        private void UpdateRoomButtons()
        {
            bool hasParticipants = connectedClients.Count > 0;
            btnCameraToggle.IsEnabled = client?.Connected ?? false;
            SyncSharingButtons();
            txtMessage.IsEnabled = hasParticipants;
            btnSend.IsEnabled = hasParticipants;
            btnSendFile.IsEnabled = hasParticipants;
        }

        /// <summary>
        /// Runs the blocking read loop for one connection; ownClient and ownStream tie this loop to
        /// the connection it was started for.
        /// </summary>
        private void ReceiveServerData(TcpClient ownClient, Stream ownStream)
        {
            // Once client is replaced or cleared, the loop stops even if its own socket is still
            // open, so a stale loop can't feed packets into a newer session.
            while (ReferenceEquals(client, ownClient) && ownClient.Connected)
            {
                try
                {
                    // Each packet is a 4-byte length followed by that many content bytes; the
                    // length is read with BitConverter, i.e. in the machine's byte order.
                    byte[] lenBytes = new byte[4];
                    if (!ReadExactWithTimeout(ownStream, lenBytes, 4))
                    {
                        ScheduleMainConnectionLost(null, ownClient);
                        break;
                    }
                    int msgLen = BitConverter.ToInt32(lenBytes, 0);
                    // Lengths of zero, negative values and anything above 100000000 bytes are
                    // rejected before the buffer is allocated.
                    if (msgLen <= 0 || msgLen > 100000000)
                    {
                        throw new InvalidDataException("Invalid packet length");
                    }
                    byte[] content = new byte[msgLen];
                    // A short read or timeout while reading the body is treated as a lost
                    // connection, like one on the header.
                    if (!ReadExactWithTimeout(ownStream, content, msgLen))
                    {
                        ScheduleMainConnectionLost(null, ownClient);
                        break;
                    }
                    ProcessPacket(content);
                }
                catch (System.IO.IOException ex)
                {
                    ScheduleMainConnectionLost(ex, ownClient);
                    break;
                }
                catch (ObjectDisposedException ex)
                {
                    ScheduleMainConnectionLost(ex, ownClient);
                    break;
                }
                catch (Exception ex)
                {
                    // Only errors from the current connection are reported; a loop that has
                    // already been superseded stops quietly.
                    if (ReferenceEquals(client, ownClient))
                    {
                        App.ReportError("Failed to receive or process server data", ex);
                    }
                    ScheduleMainConnectionLost(ex, ownClient);
                    break;
                }
            }

            // Reached on every way out of the loop, so the lost-connection path is scheduled even
            // when the loop ends because client changed.
            ScheduleMainConnectionLost(null, ownClient);
        }

        /// <summary>
        /// Dispatches one packet by its first byte; the checks run in order and the first match
        /// returns, and a JSON parse failure falls through to the screen-frame path at the end.
        /// </summary>
        private void ProcessPacket(byte[] data)
        {
            // Packets whose first byte is 2 carry a whole file: the sender name, then the file
            // name, then the raw file bytes up to the end of the packet.
            if (data.Length > 1 && data[0] == 2)
            {
                try
                {
                    int offset = 1;
                    // TryReadUtf8 advances offset past each string, so after both reads offset
                    // points at the first content byte.
                    if (!TryReadUtf8(data, ref offset, 512, out string senderName) ||
                        !TryReadUtf8(data, ref offset, MAX_FILE_NAME_BYTES, out string fileName))
                    {
                        throw new InvalidDataException("Invalid file header.");
                    }
                    long fileLength = data.Length - offset;
                    if (fileLength < 0 || fileLength > MAX_FILE_SIZE)
                    {
                        throw new InvalidDataException($"Invalid file size: {fileLength} bytes.");
                    }
                    // The received name is sanitized and made unique within the downloads folder,
                    // and CreateNew makes the write fail rather than overwrite an existing file.
                    string downloadsPath = GetDownloadsPath();
                    string safeFileName = SanitizeReceivedFileName(fileName);
                    string filePath = GetUniqueDestinationPath(downloadsPath, safeFileName);
                    using (var fs = new FileStream(
                        filePath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        fs.Write(data, offset, (int)fileLength);
                    }

                    // Any failure while parsing or saving is logged and the packet is consumed; it
                    // never reaches the later branches.
                    AddChat($"{senderName}: File received:", filePath);
                }
                catch (Exception ex)
                {
                    AddLog("A received file could not be saved: " + ex.Message);
                }
                return;
            }
            else if (data.Length > 1 && data[0] == QuavoVex.FileTransferProtocol.Marker)
            {
                // Chunked file transfers use their own marker byte and are handled entirely by
                // ProcessFileChunkPacket.
                ProcessFileChunkPacket(data);
                return;
            }
            else if (data.Length > 1 && data[0] == (byte)FrameData.DataType.AUDIO)
            {
                // Audio is accepted only on the dedicated audio port; on this channel such packets
                // are logged and dropped.
                AddDebugAudio($"[DEBUG-RECV] Audio packet on main channel discarded; audio is only allowed on port {activeAudioPort}");
                return;
            }
            else if (data.Length > 0 && data[0] == RoomMediaCoordinator.MediaFrameMarker)
            {
                // Media frames go to the media transport's subscribers, and nothing happens if no
                // transport exists.
                mediaTransport?.RaiseMediaFrame(data);
                return;
            }
            else if (data.Length > 0 && data[0] == (byte)'{')
            {
                // A packet starting with '{' is tried as a JSON control message; the media
                // transport sees it before HandleJsonAction does.
                try
                {
                    string messageJson = Encoding.UTF8.GetString(data);
                    var response = JsonConvert.DeserializeObject<QuavoVex.RalbeZo>(messageJson);
                    // A message without an Action, or one that fails to deserialize, is not
                    // handled here and continues to the screen-frame check below.
                    if (response != null && !string.IsNullOrEmpty(response.Action))
                    {
                        mediaTransport?.RaiseControlMessage(response);
                        HandleJsonAction(response);
                        return;
                    }
                }
                catch (Newtonsoft.Json.JsonException) { }
                catch (Exception) { }
            }

            // Whatever remains is treated as a screen image while viewing, provided it is larger
            // than 100 bytes.
            if (isReceivingScreen && data.Length > 100)
            {
                // Dispatcher.Invoke is synchronous, so the calling thread waits until the UI
                // thread has displayed this frame before reading further.
                Dispatcher.Invoke(() => DisplayImage(data));
            }
        }

        /// <summary>
        /// Handles one packet from the audio channel: byte 0 is the marker, bytes 1 to 16 are the
        /// sender's Guid, and the rest is 16-bit PCM for the jitter buffer.
        /// </summary>
        private void ProcessAudioPacket(byte[] data)
        {
            // A packet of 17 bytes or fewer has a header but no samples, so it is dropped.
            if (data.Length <= 17)
            {
                return;
            }

            int audioOffset = 17;
            int audioLength = data.Length - audioOffset;
            Guid audioChannelSender = new Guid(data.AsSpan(1, 16));
            mediaCoordinator?.ReportAudioLevel(audioChannelSender, AudioLevelMeter.RootMeanSquare(data.AsSpan(audioOffset, audioLength)));
            // The samples are reinterpreted as shorts without copying; an odd trailing byte is
            // left out of the recording.
            CaptureRecordingAudio(RecordingAudioSource.RoomPlayback, MemoryMarshal.Cast<byte, short>(data.AsSpan(audioOffset, audioLength)));
            // The arrival gap stays -1 for the first packet, so that packet can't raise the
            // latency target.
            double arrivalGapMs = -1;
            long arrivalNow = DateTime.UtcNow.Ticks;
            if (lastAudioPacketArrivalTicks != 0)
            {
                arrivalGapMs = TimeSpan.FromTicks(arrivalNow - lastAudioPacketArrivalTicks).TotalMilliseconds;
                if (arrivalGapMs > maxAudioPacketGapMs)
                {
                    maxAudioPacketGapMs = arrivalGapMs;
                }
            }
            // Arrival times are tracked before the mute check, so gap statistics stay current
            // while the speaker is muted.
            lastAudioPacketArrivalTicks = arrivalNow;
            if (speakerMuted)
            {
                return;
            }
            bool underrun = false;
            bool latencyRaised = false;
            double trimmedMs = 0;
            string? recvLog = null;
            // The buffer, the latency target and the playback flags are only changed under this
            // lock; log lines are built here but written after the lock is released.
            lock (audioPlaybackLock)
            {
                if (audioBuffer is not null)
                {
                    // Runs on every packet, so after 15 quiet seconds the target drops by one step
                    // per 15-second interval.
                    DecayAudioTargetLatencyLocked();
                    // An empty buffer while playback is running is an underrun: the previous
                    // packets were used up before this one arrived.
                    if (audioPlaybackStarted && audioBuffer.BufferedBytes == 0)
                    {
                        // Only a measured gap under one second raises the target; a longer pause
                        // looks like silence rather than network jitter.
                        if (arrivalGapMs >= 0 && arrivalGapMs < 1000)
                        {
                            RaiseAudioTargetLatencyLocked();
                            latencyRaised = true;
                        }

                        // With the echo canceller active, playback is kept running and padded with
                        // silence equal to the target latency; otherwise the player is paused and
                        // buffering starts over.
                        if (EchoCancellerActive)
                        {
                            audioBuffer.AddSamples(AudioPrebufferSilence, 0,
                                AudioFormat.Wire.BytesForDuration(audioTargetLatencyMs));
                        }
                        else
                        {
                            audioPlayer?.Pause();
                            audioPlaybackStarted = false;
                        }
                        underrun = true;
                    }

                    audioBuffer.AddSamples(data, audioOffset, audioLength);
                    // Trimming runs after each add, so a late burst can leave at most the target
                    // plus 150 ms queued.
                    trimmedMs = TrimAudioBacklogLocked();
                    // Playback starts or restarts only once the buffered audio reaches the target
                    // latency, for example 200 ms buffered against a 200 ms target.
                    if (!audioPlaybackStarted)
                    {
                        if (audioBuffer.BufferedDuration.TotalMilliseconds >= audioTargetLatencyMs)
                        {
                            audioPlayer?.Play();
                            audioPlaybackStarted = true;
                        }
                    }
                    // Loud remote audio keeps the microphone ducked for the queued playback,
                    // capped at 600 ms, plus 250 ms; for example 400 ms buffered ducks until now
                    // plus 650 ms.
                    if (MicrophoneDuckingActive &&
                        AudioLevelMeter.RootMeanSquare(data.AsSpan(audioOffset, audioLength)) >= MIC_DUCK_RMS_THRESHOLD)
                    {
                        double remotePlaybackMs = Math.Min(audioBuffer.BufferedDuration.TotalMilliseconds, 600);
                        long candidateDuckUntil = DateTime.UtcNow.AddMilliseconds(remotePlaybackMs + 250).Ticks;
                        // The duck deadline is only ever extended here, never shortened by a
                        // quieter packet.
                        if (candidateDuckUntil > Interlocked.Read(ref microphoneDuckedUntilTicks))
                        {
                            Interlocked.Exchange(ref microphoneDuckedUntilTicks, candidateDuckUntil);
                        }
                    }
                    Interlocked.Increment(ref audioRecvPacketCount);
                    long recvNow = DateTime.UtcNow.Ticks;
                    var lastRecv = Interlocked.Read(ref lastAudioRecvLogTicks);
                    // A statistics line is produced at most once per second, and the packet
                    // counter and maximum gap restart for the next interval.
                    if (recvNow - lastRecv > TimeSpan.FromSeconds(1).Ticks)
                    {
                        Interlocked.Exchange(ref lastAudioRecvLogTicks, recvNow);
                        int packets = Interlocked.Exchange(ref audioRecvPacketCount, 0);
                        recvLog = $"[DEBUG-RECV] Audio: {packets} packets/s, {audioLength} bytes/packet, {audioBuffer.BufferedDuration.TotalMilliseconds:F0} ms buffered (target {audioTargetLatencyMs} ms, max gap {maxAudioPacketGapMs:F0} ms)";
                        maxAudioPacketGapMs = 0;
                    }
                }
                else
                {
                    // Without a playback buffer the packet is dropped, and the notice about it is
                    // rate-limited to once every 3 seconds.
                    long recvNow = DateTime.UtcNow.Ticks;
                    var lastRecv = Interlocked.Read(ref lastAudioRecvLogTicks);
                    if (recvNow - lastRecv > TimeSpan.FromSeconds(3).Ticks)
                    {
                        Interlocked.Exchange(ref lastAudioRecvLogTicks, recvNow);
                        recvLog = "[DEBUG-RECV] Audio packet received but audioBuffer is null (no playback active)";
                    }
                }
            }

            // Logging and the jitter hint run after the lock is released, so they never delay
            // other users of audioPlaybackLock.
            if (underrun)
            {
                AddDebugAudio($"[DEBUG-RECV] Audio buffer empty; playback is buffering again (target now {audioTargetLatencyMs} ms)");
            }
            if (trimmedMs > 0)
            {
                AddDebugAudio($"[DEBUG-RECV] Audio backlog trimmed by {trimmedMs:F0} ms");
            }
            if (recvLog is not null)
            {
                AddDebugAudio(recvLog);
            }
            if (latencyRaised)
            {
                NoteAudioJitterEvent();
            }
        }

        /// <summary>
        /// Shows a hint about an unstable network after 3 latency raises within a one-minute
        /// window, at most once every 3 minutes.
        /// </summary>
        private void NoteAudioJitterEvent()
        {
            long now = DateTime.UtcNow.Ticks;
            // The window restarts when more than a minute has passed since it began; for example
            // raises at 0 s, 20 s and 40 s reach the count of 3.
            if (now - audioJitterWindowStartTicks > TimeSpan.FromMinutes(1).Ticks)
            {
                audioJitterWindowStartTicks = now;
                audioJitterEventCount = 0;
            }
            audioJitterEventCount++;
            // During the 3-minute cooldown the count keeps growing, so the hint can appear on the
            // first raise after the cooldown if the window is still running.
            if (audioJitterEventCount < 3 || now - lastAudioJitterHintTicks < TimeSpan.FromMinutes(3).Ticks)
            {
                return;
            }

            lastAudioJitterHintTicks = now;
            audioJitterEventCount = 0;
            AddLog("Hint: the room audio is arriving unevenly - another participant's network connection is likely struggling. A notebook running on battery is a common cause (Wi-Fi power saving); plugging in its charger usually helps.", false);
        }

        /// <summary>
        /// Raises the latency target after a playback underrun. Must be called with audioPlaybackLock held.
        /// </summary>
        private void RaiseAudioTargetLatencyLocked()
        {
            // Capped at AUDIO_LATENCY_CEILING_MS; the timestamp restarts the 15-second quiet
            // period that DecayAudioTargetLatencyLocked waits for.
            audioTargetLatencyMs = Math.Min(AUDIO_LATENCY_CEILING_MS, audioTargetLatencyMs + AUDIO_LATENCY_STEP_MS);
            lastAudioLatencyChangeTicks = DateTime.UtcNow.Ticks;
        }

        /// <summary>
        /// Slowly lowers the latency target back towards the base value once the stream has stayed
        /// smooth for a while, so the extra headroom gained after an early underrun is not kept
        /// forever. Must be called with audioPlaybackLock held.
        /// </summary>
        private void DecayAudioTargetLatencyLocked()
        {
            // 150 ms is the floor; targets at or below it are left alone.
            if (audioTargetLatencyMs <= 150)
            {
                return;
            }
            long now = DateTime.UtcNow.Ticks;
            if (now - lastAudioLatencyChangeTicks < TimeSpan.FromSeconds(15).Ticks)
            {
                return;
            }
            // One step per call, never below 150 ms; for example a target two steps above 150 ms
            // needs about 30 smooth seconds to return to 150 ms.
            audioTargetLatencyMs = Math.Max(150, audioTargetLatencyMs - AUDIO_LATENCY_STEP_MS);
            lastAudioLatencyChangeTicks = now;
        }

        /// <summary>
        /// Discards buffered audio that is older than the target delay plus slack, so a stretch of
        /// packets that arrived in a late burst cannot leave the speech permanently delayed. Returns
        /// the milliseconds discarded. Must be called with audioPlaybackLock held.
        /// </summary>
        private double TrimAudioBacklogLocked()
        {
            if (audioBuffer is null)
            {
                return 0;
            }

            double bufferedMs = audioBuffer.BufferedDuration.TotalMilliseconds;
            // 150 ms of slack is allowed above the target; for example with a 200 ms target, 340
            // ms buffered is kept and 420 ms is trimmed.
            if (bufferedMs <= audioTargetLatencyMs + 150)
            {
                return 0;
            }

            // Discards the excess down to the target, limited by the scratch buffer's size; in the
            // 420 ms example about 220 ms are read off the front of the buffer.
            int bytesToDiscard = Math.Min(
                AudioFormat.Wire.BytesForDuration((int)(bufferedMs - audioTargetLatencyMs)),
                AudioTrimScratch.Length);
            int discarded = audioBuffer.Read(AudioTrimScratch, 0, bytesToDiscard);
            // Reports the duration of the bytes actually read, which can be less than requested if
            // the buffer held fewer.
            return AudioFormat.Wire.DurationMilliseconds(discarded);
        }

    }
}
