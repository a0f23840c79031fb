using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using QuavoVex;
using Path = Avalonia.Controls.Shapes.Path;

namespace GalreLor.Linux;

/// <summary>
/// Handlers of the connection, audio and file-transfer events and of the buttons in
/// the participant rows. Connection events arrive on background threads and are posted to the
/// UI thread.
/// </summary>
public sealed partial class MainWindow
{
    private Path? _microphoneGlyphPath;

    private void OnMessageReceived(RalbeZo message) => Dispatcher.UIThread.Post(() => HandleServerMessage(message));

    /// <summary>
    /// The in-session messages (README "Action names"). Media messages reach the coordinator
    /// through its transport; RC_* go to the remote-control part.
    /// </summary>
    private void HandleServerMessage(RalbeZo message)
    {
        // A message posted before the session ended belongs to it, not to the next one.
        if (_connectedUtc == DateTime.MinValue)
            return;
        switch (message.Action)
        {
            case "PONG":
            case "MEDIA_STATE":
            case "MEDIA_REJECTED":
            case "SCREEN_KEYFRAME_REQUEST":
                break;
            case "PARTICIPANT_JOINED":
                OnParticipantJoined(message);
                break;
            case "PARTICIPANT_LEFT":
                OnParticipantLeft(message.ClientId);
                break;
            case "UPDATE_DISPLAY_NAME" when _participantNames.ContainsKey(message.ClientId):
                _participantNames[message.ClientId] = message.ParticipantName;
                RefreshParticipantList();
                break;
            case "UPDATE_SPOKEN_LANGUAGE" when _participantNames.ContainsKey(message.ClientId):
                _participantLanguages[message.ClientId] = message.SpokenLanguage ?? string.Empty;
                RefreshParticipantList();
                break;
            case "PARTICIPANT_AUDIO_STATE":
                ApplyParticipantAudioState(message);
                break;
            case "CHAT":
                OnChatReceived(message);
                break;
            case "CHAT_TRANSLATION":
                ApplyChatTranslation(message);
                break;
            case "TYPING":
                OnTypingReceived(message);
                break;
            case "TRANSCRIPT":
                ShowTranscript(message);
                break;
            case "TRANSCRIPTION_STARTED" or "TRANSCRIPTION_STOPPED":
                _transcriptionActiveInRoom = message.Action == "TRANSCRIPTION_STARTED";
                if (!_transcriptionActiveInRoom)
                    ClearSubtitles();
                UpdateUiState();
                break;
            case "RECORDING_STARTED" or "RECORDING_STOPPED":
                _recordingActiveInRoom = message.Action == "RECORDING_STARTED" && message.ClientId != _connection.ClientId;
                UpdateUiState();
                break;
            case "CURSOR":
                UpdateRemoteCursor(message);
                break;
            case "KICKED":
                _ = EndSessionByServerAsync(message, "Removed from room", "You have been removed from this room by the owner.");
                break;
            case "ROOM_CLOSED":
                _ = EndSessionByServerAsync(message, "Room closed", message.RoomCloseReason == "OwnerDisconnected"
                    ? "The supporter did not reconnect. The room was closed."
                    : "The supporter closed the room.");
                break;
            case "ROOM_EXPIRED":
                _ = EndSessionByServerAsync(message, "Room time expired", "The maximum room duration has been reached.");
                break;
            case { } action when action.StartsWith("RC_", StringComparison.Ordinal):
                HandleRemoteControlMessage(message);
                break;
            default:
                LogEntries.Add($"{DateTime.Now:HH:mm:ss} Server message {message.Action}");
                break;
        }
    }

    /// <summary>A legacy whole-screen JPEG replaces the shown picture.</summary>
    private void OnScreenReceived(byte[] jpeg) => Dispatcher.UIThread.Post(() => ShowScreenKeyFrame(jpeg));

    private void OnConnectionLost(Exception error) => Dispatcher.UIThread.Post(async () =>
        await EndSessionAsync("The connection to the server was lost: " + error.Message, true));

    private void OnAudioStatusChanged(string message, bool isError) => Dispatcher.UIThread.Post(() => SetStatus(message, isError));

    /// <summary>Moves the level meters on and lights the microphone glyph with this client's own level.</summary>
    private void OnAudioLevelTick(object? sender, EventArgs e)
    {
        if (_mediaCoordinator is not { } coordinator)
            return;
        coordinator.UpdateAudioLevels(AudioLevelInterval);
        var level = Math.Clamp(coordinator.Participants.FirstOrDefault(participant => participant.IsLocal)?.AudioLevel ?? 0, 0, 1);
        if (_microphoneGlyphPath is not null)
        {
            _microphoneGlyphPath.Fill = new SolidColorBrush(Color.FromRgb(
                (byte)(MicrophoneLevelDim.R + ((MicrophoneLevelBright.R - MicrophoneLevelDim.R) * level)),
                (byte)(MicrophoneLevelDim.G + ((MicrophoneLevelBright.G - MicrophoneLevelDim.G) * level)),
                (byte)(MicrophoneLevelDim.B + ((MicrophoneLevelBright.B - MicrophoneLevelDim.B) * level))));
        }
    }

    private void OnFileTransferProgress(string fileName, double percent) => Dispatcher.UIThread.Post(() =>
    {
        _fileTransferPanel.IsVisible = true;
        _fileTransferText.Text = $"{fileName} · {percent:0} %";
        _fileTransferProgress.Value = percent;
    });

    /// <summary>Announces a saved file and offers to open it with the desktop's default program.</summary>
    private void OnFileReceived(string path) => Dispatcher.UIThread.Post(async () =>
    {
        SetStatus($"Received {System.IO.Path.GetFileName(path)}, saved as {path}.", false);
        if (!await new OpenFilePromptWindow(System.IO.Path.GetFileName(path)).ShowDialog<bool>(this))
            return;
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception error)
        {
            SetStatus("The file could not be opened: " + error.Message, true);
        }
    });

    private void OnFileSent(string fileName) => Dispatcher.UIThread.Post(() => SetStatus($"{fileName} was sent.", false));

    private void OnFileTransferNotice(string message, bool isError) => Dispatcher.UIThread.Post(() => SetStatus(message, isError));

    private void OnFileTransferStateChanged(bool transferring) => Dispatcher.UIThread.Post(() =>
    {
        _fileTransferPanel.IsVisible = transferring;
        _cancelFileTransferButton.IsEnabled = transferring;
        if (!transferring)
            _fileTransferProgress.Value = 0;
    });

    /// <summary>Sends one message to the room under this client's name; a failure is shown in the status line.</summary>
    private async Task<bool> SendMessageAsync(RalbeZo message)
    {
        message.ClientId = _connection.ClientId;
        message.RoomId = _lastRoomId;
        message.DisplayName ??= OwnName;
        try
        {
            await _connection.SendDtoAsync(message);
            return true;
        }
        catch (Exception error)
        {
            SetStatus($"{message.Action} could not be sent: {error.Message}", true);
            return false;
        }
    }

    /// <summary>Hands control of the shared screen to the row's participant, or takes it back from the current controller.</summary>
    private async void OnParticipantClick(object? sender, RoutedEventArgs e)
    {
        if (!_isSharing || _remoteControlChangeInProgress || sender is not Button { Tag: Guid id } || _webViewerParticipants.Contains(id))
            return;
        _remoteControlChangeInProgress = true;
        try
        {
            var previous = _remoteControllerId;
            var revoke = id == previous;
            // Only one participant holds control: handing it on takes it from the previous one first.
            if (!revoke && previous != Guid.Empty)
                await SendMessageAsync(new RalbeZo { Action = "RC_REVOKE", TargetClientId = previous });
            await SendMessageAsync(new RalbeZo { Action = revoke ? "RC_REVOKE" : "RC_GRANT", TargetClientId = id });
            _remoteControllerId = revoke ? Guid.Empty : id;
            if (previous != Guid.Empty)
                await ReleaseInjectedInputAsync();
        }
        finally
        {
            _remoteControlChangeInProgress = false;
            RefreshParticipantList();
        }
    }

    /// <summary>
    /// The owner lets a web viewer chat and talk, or stops it. The row changes at once; the
    /// server is told afterwards.
    /// </summary>
    private async void OnWebCommunicationClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: Guid id } || !_isRoomOwner || !_webViewerParticipants.Contains(id) || !_connection.IsConnected)
            return;
        var hadPermission = !_communicatingWebViewerParticipants.Add(id);
        if (hadPermission)
            _communicatingWebViewerParticipants.Remove(id);
        RefreshParticipantList();
        await SendMessageAsync(new RalbeZo { Action = hadPermission ? "WEB_COMMUNICATION_REVOKE" : "WEB_COMMUNICATION_ALLOW", TargetClientId = id });
    }

    private async void OnMuteParticipantMicrophoneClick(object? sender, RoutedEventArgs e) =>
        await SendModerationAsync(sender, "MUTE_PARTICIPANT_MICROPHONE");

    private async void OnMuteParticipantSpeakerClick(object? sender, RoutedEventArgs e) =>
        await SendModerationAsync(sender, "MUTE_PARTICIPANT_SPEAKER");

    /// <summary>Only the owner sends these, never about this client itself, and only while connected.</summary>
    private async Task SendModerationAsync(object? sender, string action)
    {
        if (sender is not Button { Tag: Guid id } || !_isRoomOwner || id == Guid.Empty || id == _connection.ClientId || !_connection.IsConnected)
            return;
        await SendMessageAsync(new RalbeZo { Action = action, TargetClientId = id });
    }

    /// <summary>Removes a participant after the owner confirms it.</summary>
    private async void OnKickClick(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: Guid id } || !_isRoomOwner || !_connection.IsConnected || !_participantNames.TryGetValue(id, out var name))
            return;
        if (!await MessageDialogWindow.ShowConfirmAsync(this, "Kick participant", $"Remove {name} from this room for about 1 hour?"))
            return;
        await SendMessageAsync(new RalbeZo { Action = "KICK_PARTICIPANT", TargetClientId = id });
    }
}
