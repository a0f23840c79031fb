using System.Globalization;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GalreLor.Core.Chat;
using GalreLor.Core.Connection;
using GalreLor.Core.Media;
using GalreLor.Core.Rooms;
using QuavoVex;

namespace GalreLor.Linux;

/// <summary>
/// The session's jobs: joining and leaving a room (with the server's refusals), the end of a
/// session however it comes, the participants, chat with typing, mentions and translations,
/// subtitles, saving and copying the chat, the settings, QR code and web-viewer buttons.
/// </summary>
public sealed partial class MainWindow
{
    private const int MaxRecentRooms = 10;
    private const int MaxTranslatableChatLines = 500;
    private static readonly TimeSpan RoomTimeWarningBefore = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Enums are written by name in the saved JSON.
    /// </summary>
    private static readonly JsonSerializerOptions ChatJsonOptions = new() { WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

    /// <summary>The coordinator exists and nothing is received yet: subscribe and start it (media).</summary>
    partial void OnMediaCoordinatorCreated();

    /// <summary>The room was entered, just before messages flow: audio channel, file service (remote control).</summary>
    partial void OnSessionReady(RalbeZo ready);

    /// <summary>The session ends, before the coordinator and the connection go: stop audio, cancel files, release input.</summary>
    partial void OnSessionEnded();

    /// <summary>Every RC_* message, RC_GRANT, RC_REVOKE and RC_COPY_RESPONSE included.</summary>
    partial void HandleRemoteControlMessage(RalbeZo message);

    /// <summary>The name others see: the settings' name, else the computer's, as the server does.</summary>
    private string OwnName => string.IsNullOrWhiteSpace(_settings.DisplayName) ? Environment.MachineName : _settings.DisplayName.Trim();

    /// <summary>Wires the room, chat and settings controls; called by the constructor.</summary>
    private void WireSessionControls()
    {
        _connectButton.Click += async (_, _) => await ToggleConnectionAsync();
        _generateRoomPinButton.Click += (_, _) => _roomPinTextBox.Text = RoomIdText.GenerateRandomPin();
        _generateRoomIdButton.Click += async (_, _) => await GenerateRoomIdAsync();
        // The template's inner text box carries the caret that NormalizeRoomIdText reads and
        // restores.
        _roomTextBox.TemplateApplied += (_, e) => _roomIdEditableTextBox = e.NameScope.Find<TextBox>("PART_TextBox")!;
        _roomTextBox.TextChanged += (_, _) => NormalizeRoomIdText();
        _roomTextBox.KeyDown += async (_, e) =>
        {
            // Enter only joins; it never leaves a room.
            if (e.Key == Key.Enter && !_connection.IsConnected)
                await ToggleConnectionAsync();
        };
        _settingsButton.Click += async (_, _) => await ShowSettingsAsync();
        _qrCodeButton.Click += async (_, _) => await ShowRoomQrCodeAsync();
        _webViewersButton.Click += async (_, _) => await SetWebViewersAllowedAsync(!_webViewersAllowed);
        _subtitlesButton.Click += async (_, _) =>
        {
            // Asks the server for the opposite of the room's current transcription state; only the
            // owner can ask, and only when the server offers transcription.
            if (_isRoomOwner && _transcriptionAvailable)
                await SendMessageAsync(new RalbeZo { Action = _transcriptionActiveInRoom ? "TRANSCRIPTION_STOPPED" : "TRANSCRIPTION_STARTED" });
        };

        _sendChatButton.Click += async (_, _) => await SendChatAsync(translate: true);
        // Tunnelling lets this handler see Enter and the arrow keys before the text box acts on
        // them.
        _chatTextBox.AddHandler(KeyDownEvent, OnChatKeyDown, RoutingStrategies.Tunnel);
        _chatTextBox.TextChanged += (_, _) =>
        {
            if (!string.IsNullOrEmpty(_chatTextBox.Text))
                NoteLocalTyping();
            // Posted so the picker reads the caret after the text box has finished handling the
            // edit.
            Dispatcher.UIThread.Post(UpdateMentionPicker);
        };
        _mentionList.Tapped += (_, _) =>
        {
            if (_mentionList.SelectedItem is string name)
                ApplyMention(name);
        };
        _typingIdleTimer.Interval = TypingIdleTimeout;
        // The timer fires once; after that the next keystroke sends TYPING again at once.
        _typingIdleTimer.Tick += (_, _) =>
        {
            _typingIdleTimer.Stop();
            _isLocalTyping = false;
        };
        // Checks the remote typists every second so quiet ones drop out of the indicator.
        _remoteTypingExpiryTimer.Interval = TimeSpan.FromSeconds(1);
        _remoteTypingExpiryTimer.Tick += (_, _) => UpdateTypingIndicator();
        _translateChatButton.Click += (_, _) => ToggleChatTranslation();
        _copyChatButton.Click += async (_, _) => await CopyConversationAsync("Chat", _chatExportEntries);
        _copySubtitlesButton.Click += async (_, _) => await CopyConversationAsync("Subtitles", _transcriptExportEntries);
        _saveChatButton.Click += async (_, _) =>
        {
            _chatMenuFlyout.Hide();
            await SaveChatAsync();
        };
    }

    #region Join and leave

    private async Task ToggleConnectionAsync()
    {
        // Disabled across the await, so a second click cannot start a second join or leave.
        _connectButton.IsEnabled = false;
        try
        {
            if (_connection.IsConnected)
                await EndSessionAsync($"You left room {RoomIdText.FormatForDisplay(_lastRoomId)}.", false);
            else
                await JoinRoomAsync();
        }
        finally
        {
            _connectButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Sends CONNECT with the room, PIN, name and language of the settings. READY starts the
    /// session; any other answer is shown and leaves the client outside.
    /// </summary>
    private async Task JoinRoomAsync()
    {
        // Reloaded so the join uses the current host, port, name and language.
        await LoadSettingsAsync();
        if (!RoomIdText.TryNormalize(_roomTextBox.Text ?? string.Empty, out var roomId))
        {
            await MessageDialogWindow.ShowAsync(this, "Invalid room", RoomIdText.InvalidRoomIdMessage);
            return;
        }
        if (!RoomIdText.TryNormalizePin(_roomPinTextBox.Text ?? string.Empty, out var pin))
        {
            await MessageDialogWindow.ShowAsync(this, "Room PIN", $"The PIN has {RoomPinLength} digits.");
            return;
        }

        var host = _settings.ServerHost;
        var port = _settings.MainPort;
        SetStatus($"Connecting to {host}:{port} …", false);
        // Without a primary screen the size sent is 0 × 0.
        var screen = Screens.Primary?.Bounds ?? default;
        RalbeZo reply;
        try
        {
            reply = await _connection.ConnectAsync(host, port, new RalbeZo
            {
                RoomId = roomId,
                RoomPin = pin.Length == 0 ? null! : pin,
                DemoRoomToken = roomId == _pendingDemoRoomId ? _pendingDemoRoomToken : null!,
                DisplayName = OwnName,
                SpokenLanguage = _settings.SpokenLanguage,
                Width = screen.Width,
                Height = screen.Height
            });
        }
        catch (AuthenticationException error)
        {
            SetStatus("The security validation failed.", true);
            await MessageDialogWindow.ShowAsync(this, "Server security", $"The security validation for {host} failed.\n\n{error.Message}");
            return;
        }
        catch (Exception error) when (error is SocketException or IOException or OperationCanceledException or InvalidDataException or Newtonsoft.Json.JsonException)
        {
            SetStatus($"The server {host}:{port} could not be reached: {error.Message}", true);
            await MessageDialogWindow.ShowAsync(this, "Connection failed", $"The room could not be entered on {host}:{port}.\n\n{error.Message}");
            return;
        }

        // Kept from refusals too, so the licence dialog can link to it.
        if (!string.IsNullOrWhiteSpace(reply.LicenseInfoUrl))
            _licenseInfoUrl = reply.LicenseInfoUrl;
        _demoModeAvailable = reply.DemoModeAvailable;
        if (reply.Action != "READY")
        {
            await ShowJoinRefusalAsync(reply);
            return;
        }
        // The licence check: a server may only serve under a licence issued for the host it was reached at.
        if (!string.IsNullOrWhiteSpace(reply.LicensedServerHost) && !string.Equals(reply.LicensedServerHost.Trim(), host, StringComparison.OrdinalIgnoreCase))
        {
            // Disconnects before the dialog, so the session never starts.
            await _connection.DisconnectAsync();
            SetStatus("The security validation failed.", true);
            await MessageDialogWindow.ShowAsync(this, "Server security", $"The security validation for {host} failed.\n\nThe server's licence was issued for {reply.LicensedServerHost.Trim()}, not for {host}.");
            return;
        }

        StartSession(roomId, reply);
    }

    /// <summary>Each refusal with its own title and, unless the server sent a text, its own message.</summary>
    private async Task ShowJoinRefusalAsync(RalbeZo reply)
    {
        var (title, text) = reply.Action switch
        {
            "LICENSE_ERROR" => ("Server license", "The server license is missing, invalid, or expired."),
            "CAPACITY_ERROR" => ("Room unavailable", "The selected room cannot accept another connection at the moment."),
            "ROOM_SLOT_RESERVED" => ("Room slot reserved", "All licensed room slots are currently reserved."),
            "ROOM_EXPIRED" => ("Room time expired", "The maximum room duration has been reached."),
            "ROOM_UNAVAILABLE" => ("Room unavailable", "The room does not exist or is currently unavailable."),
            "CLIENT_LOCKED" => ("Room access temporarily locked", "Too many unsuccessful room join attempts. Please try again later."),
            "ROOM_PIN_REQUIRED" => ("Room PIN", "This room requires a PIN. Enter it next to the room number and join again."),
            "ROOM_PIN_INVALID" => ("Room PIN", "The PIN for this room is not correct."),
            _ => ("Connection refused", "Unexpected server response: " + reply.Action)
        };
        // A text sent by the server replaces the default message.
        var message = string.IsNullOrWhiteSpace(reply.ChatMessage) ? text : reply.ChatMessage.Trim();
        // A zero wait is still shown for a reserved slot; the lock delay is only shown when above
        // zero.
        if (reply.Action == "ROOM_SLOT_RESERVED" && reply.RoomSlotRemainingSeconds is >= 0 and var wait)
            message += $"\n\nNext room available in {FormatWait(wait)}.";
        if (reply.Action == "CLIENT_LOCKED" && reply.RetryAfterSeconds is > 0 and var delay)
            message += $"\n\nTry again in {FormatWait(delay)}.";
        SetStatus(message, true);
        if (reply.Action == "LICENSE_ERROR")
            await MessageDialogWindow.ShowLicenceRequiredAsync(this, message, _licenseInfoUrl);
        else
            await MessageDialogWindow.ShowAsync(this, title, message);
    }

    /// <summary>E.g. "45 s", "3 min 20 s", "1 h 5 min".</summary>
    private static string FormatWait(int seconds)
    {
        // Negative values count as 0. E.g. 200 gives "3 min 20 s"; 3725 gives "1 h 2 min",
        // dropping the seconds.
        var wait = TimeSpan.FromSeconds(Math.Max(0, seconds));
        if (wait.TotalHours >= 1)
            return $"{(int)wait.TotalHours} h {wait.Minutes} min";
        return wait.TotalMinutes >= 1 ? $"{wait.Minutes} min {wait.Seconds} s" : $"{wait.Seconds} s";
    }

    /// <summary>
    /// Takes what READY carries (role, web gateway, transcription, demo or trial room, room time),
    /// creates the media coordinator before anything is received, then lets messages flow.
    /// </summary>
    private void StartSession(string roomId, RalbeZo ready)
    {
        _lastRoomId = roomId;
        _connectedUtc = DateTime.UtcNow;
        _isRoomOwner = ready.IsRoomOwner;
        _isSupporter = ready.IsSupporter;
        _webGatewayAvailable = ready.WebGatewayAvailable;
        _webViewersAllowed = ready.WebViewersAllowed;
        _autoAllowCommunication = ready.AutoAllowCommunication;
        _webViewerUrl = ready.WebViewerUrl ?? string.Empty;
        _transcriptionAvailable = ready.TranscriptionAvailable;
        _isDemoRoom = ready.IsDemoRoom;
        _isTrialRoom = ready.IsTrialRoom;
        // Limits the server leaves out count as 0.
        _demoLimits = _isDemoRoom || _isTrialRoom
            ? new TrialSessionLimits(ready.DemoJoinWindowMinutes ?? 0, ready.DemoRoomDurationMinutes ?? 0, ready.DemoMaxParticipants ?? 0)
            : null;
        // The absolute expiry wins; otherwise remaining seconds count from now, so 600 gives now +
        // 10 min.
        _roomCountdownDeadlineUtc = ready.RoomExpiresAtUtc
            ?? (ready.RoomRemainingSeconds is { } seconds ? DateTimeOffset.UtcNow.AddSeconds(seconds) : null);
        if (_roomCountdownDeadlineUtc is not null)
        {
            // One tick at once, so the badge shows before the timer's first interval passes.
            OnRoomCountdownTick(null, EventArgs.Empty);
            _roomCountdownTimer.Start();
        }

        _mediaTransport = new AlreDexConnectionMediaTransport(_connection);
        _mediaCoordinator = new RoomMediaCoordinator(_mediaTransport, _connection.ClientId, OwnName, null, null, null);
        _mediaCoordinator.SetLocalLanguage(_settings.SpokenLanguage);
        // The coordinator is created and hooked before StartReceiving, so no media message arrives
        // without a handler.
        OnMediaCoordinatorCreated();
        // Before anything is received, so a demo room's file block is in force for the first packet.
        OnSessionReady(ready);
        _connection.StartReceiving();

        // Moves the room to the front without duplicates and keeps the 10 most recent.
        _settings.RecentRoomIds.Remove(roomId);
        _settings.RecentRoomIds.Insert(0, roomId);
        if (_settings.RecentRoomIds.Count > MaxRecentRooms)
            _settings.RecentRoomIds.RemoveRange(MaxRecentRooms, _settings.RecentRoomIds.Count - MaxRecentRooms);
        _roomTextBox.ItemsSource = _settings.RecentRoomIds.Select(RoomIdText.FormatForDisplay).ToList();
        _roomTextBox.Text = RoomIdText.FormatForDisplay(roomId);
        // Not awaited; a failed save only reaches the status line.
        _ = SaveSettingsQuietlyAsync();

        RefreshParticipantList();
        UpdateUiState();
        SetStatus($"You entered room {RoomIdText.FormatForDisplay(roomId)}{(_isRoomOwner ? " as its owner" : string.Empty)}.", false);
        if (!string.IsNullOrWhiteSpace(ready.ChatMessage))
            ShowInformationDialogAfterMessageHandler(ready.ChatMessage, "Server license");
    }

    /// <summary>
    /// Ends the session once, however it ends (leave, kick, room closed or expired, lost
    /// connection): the hooks and the coordinator first, then the connection, then the room state.
    /// </summary>
    private async Task EndSessionAsync(string message, bool isError)
    {
        // DateTime.MinValue marks "no session". Setting it before the first await makes a second
        // end that arrives meanwhile return at once.
        if (_connectedUtc == DateTime.MinValue)
            return;
        _connectedUtc = DateTime.MinValue;
        _typingIdleTimer.Stop();
        _isLocalTyping = false;
        OnSessionEnded();
        await DisposeMediaCoordinatorAsync();
        await _connection.DisconnectAsync();

        _participantNames.Clear();
        _participantLanguages.Clear();
        _webViewerParticipants.Clear();
        _communicatingWebViewerParticipants.Clear();
        _ownerMutedMicrophones.Clear();
        _ownerMutedSpeakers.Clear();
        _typingParticipants.Clear();
        // All room state is reset here, so the next join starts from READY's values alone.
        _microphoneMuted = _speakerMuted = _ownMicrophoneMutedByOwner = _ownSpeakerMutedByOwner = false;
        _isRoomOwner = _isSupporter = _webGatewayAvailable = _webViewersAllowed = _autoAllowCommunication = false;
        _transcriptionAvailable = _transcriptionActiveInRoom = _recordingActiveInRoom = false;
        _isDemoRoom = _isTrialRoom = false;
        _demoLimits = null;
        _shownDemoNotices.Clear();
        _webViewerUrl = string.Empty;
        _roomCountdownTimer.Stop();
        _roomCountdownDeadlineUtc = null;
        _lastRoomCountdownSeconds = null;
        _roomCountdownWarningsShown.Clear();
        _roomCountdownBadge.IsVisible = false;
        _remoteImage.Source = null;
        _remoteImage.IsVisible = false;
        OnMediaStateChanged();
        ClearSubtitles();
        UpdateTypingIndicator();
        RefreshParticipantList();
        UpdateUiState();
        SetStatus(message, isError);
    }

    /// <summary>KICKED, ROOM_CLOSED and ROOM_EXPIRED: the session ends and the reason is shown.</summary>
    private async Task EndSessionByServerAsync(RalbeZo message, string title, string defaultText)
    {
        var text = string.IsNullOrWhiteSpace(message.ChatMessage) ? defaultText : message.ChatMessage.Trim();
        ShowToast(text);
        // The toast shows at once and the session is over before the modal dialog waits for the
        // user.
        await EndSessionAsync(text, false);
        await MessageDialogWindow.ShowAsync(this, title, text);
    }

    /// <summary>A one-shot GENERATE_ROOM_ID on a connection of its own; the answer goes into the room box.</summary>
    private async Task GenerateRoomIdAsync()
    {
        await LoadSettingsAsync();
        _generateRoomIdButton.IsEnabled = false;
        try
        {
            // Runs on its own short connection, so it works while disconnected.
            var answer = await AlreDexConnection.RequestAsync(_settings.ServerHost, _settings.MainPort, new RalbeZo { Action = "GENERATE_ROOM_ID" });
            if (answer.Action == "GENERATED_ROOM_ID" && !string.IsNullOrEmpty(answer.RoomId))
            {
                _roomTextBox.Text = RoomIdText.FormatForDisplay(answer.RoomId);
                SetStatus($"The server handed out room {RoomIdText.FormatForDisplay(answer.RoomId)}.", false);
            }
            else
            {
                await MessageDialogWindow.ShowAsync(this, "New room", string.IsNullOrWhiteSpace(answer.ChatMessage) ? "The server did not hand out a room number." : answer.ChatMessage);
            }
        }
        catch (Exception error) when (error is SocketException or IOException or OperationCanceledException or AuthenticationException or InvalidDataException or Newtonsoft.Json.JsonException)
        {
            await MessageDialogWindow.ShowAsync(this, "New room", "Could not get a random room: " + error.Message);
        }
        finally
        {
            UpdateUiState();
        }
    }

    /// <summary>
    /// Keeps the room box to letters and digits with the spaced nine-digit form, the caret behind
    /// the same character. The flag ignores the TextChanged of its own rewrite.
    /// </summary>
    private void NormalizeRoomIdText()
    {
        if (_normalizingRoomIdText)
            return;
        var text = _roomTextBox.Text ?? string.Empty;
        var normalized = RoomIdText.SanitizeEditorText(text);
        if (text == normalized)
            return;
        // Only letters and digits survive the rewrite, so the count of them before the caret
        // places it behind the same character afterwards.
        var caret = Math.Clamp(_roomIdEditableTextBox?.CaretIndex ?? text.Length, 0, text.Length);
        var charactersBefore = text.Take(caret).Count(char.IsAsciiLetterOrDigit);
        _normalizingRoomIdText = true;
        try
        {
            _roomTextBox.Text = normalized;
            if (_roomIdEditableTextBox is not null)
                _roomIdEditableTextBox.CaretIndex = RoomIdText.DisplayCaretIndex(normalized, charactersBefore);
        }
        finally
        {
            _normalizingRoomIdText = false;
        }
    }

    #endregion

    #region Participants

    private void OnParticipantJoined(RalbeZo message)
    {
        // Messages with no id, or about this client, are ignored.
        if (message.ClientId == Guid.Empty || message.ClientId == _connection.ClientId)
            return;
        // A repeated join for a known id updates the entry without a second status line.
        var known = _participantNames.ContainsKey(message.ClientId);
        _participantNames[message.ClientId] = message.ParticipantName;
        if (message.IsWebViewer)
            _webViewerParticipants.Add(message.ClientId);
        if (message.CommunicationAllowed)
            _communicatingWebViewerParticipants.Add(message.ClientId);
        if (!string.IsNullOrWhiteSpace(message.SpokenLanguage))
            _participantLanguages[message.ClientId] = message.SpokenLanguage;
        if (!known)
            SetStatus(message.ParticipantName + (message.IsRoomOwner ? " (room owner)" : string.Empty) + " joined the room.", false);
        RefreshParticipantList();
        UpdateUiState();
    }

    private void OnParticipantLeft(Guid clientId)
    {
        // An unknown id is ignored, so a duplicate leave changes nothing.
        if (!_participantNames.Remove(clientId, out var name))
            return;
        _participantLanguages.Remove(clientId);
        _webViewerParticipants.Remove(clientId);
        _communicatingWebViewerParticipants.Remove(clientId);
        _ownerMutedMicrophones.Remove(clientId);
        _ownerMutedSpeakers.Remove(clientId);
        _typingParticipants.Remove(clientId);
        OnRemoteControllerLeft(clientId);
        UpdateTypingIndicator();
        SetStatus(name + " left the room.", false);
        RefreshParticipantList();
        UpdateUiState();
    }

    /// <summary>The owner's mutes of any member, this client's own included.</summary>
    private void ApplyParticipantAudioState(RalbeZo message)
    {
        var id = message.ClientId;
        if (message.MicrophoneMutedByOwner) _ownerMutedMicrophones.Add(id); else _ownerMutedMicrophones.Remove(id);
        if (message.SpeakerMutedByOwner) _ownerMutedSpeakers.Add(id); else _ownerMutedSpeakers.Remove(id);
        // The status line only appears when a mute is newly applied, not on each repeat of it.
        if (id == _connection.ClientId)
        {
            if (message.MicrophoneMutedByOwner && !_ownMicrophoneMutedByOwner)
                SetStatus("The room owner muted your microphone. Click the microphone button to switch it back on.", false);
            if (message.SpeakerMutedByOwner && !_ownSpeakerMutedByOwner)
                SetStatus("The room owner muted the room audio for you. Click the sound button to switch it back on.", false);
            _ownMicrophoneMutedByOwner = message.MicrophoneMutedByOwner;
            _ownSpeakerMutedByOwner = message.SpeakerMutedByOwner;
            ApplyAudioMutes();
        }
        RefreshParticipantList();
    }

    private async Task SetWebViewersAllowedAsync(bool allowed)
    {
        // Only an owner on a server with a web gateway can change this.
        if (!_isRoomOwner || !_webGatewayAvailable)
            return;
        // The button reflects the new state before the server is told.
        _webViewersAllowed = allowed;
        UpdateUiState();
        await SendMessageAsync(new RalbeZo { Action = allowed ? "WEB_VIEWERS_ALLOW" : "WEB_VIEWERS_REVOKE" });
        SetStatus(allowed ? "Web viewers are now allowed to join this room." : "Web viewers are no longer allowed to join this room.", false);
    }

    private async Task ShowRoomQrCodeAsync()
    {
        var link = AlreDexProtocol.BuildWebViewerUrl(_webViewerUrl, _lastRoomId);
        if (string.IsNullOrEmpty(link))
        {
            ShowToast("This server does not offer a browser address for its rooms.");
            return;
        }
        await new RoomQrCodeWindow(link).ShowDialog(this);
    }

    #endregion

    #region Chat, typing and mentions

    private void OnChatKeyDown(object? sender, KeyEventArgs e)
    {
        // An open popup with no entries does not capture any keys.
        var pickerOpen = _mentionPopup.IsOpen && _mentionList.ItemCount > 0;
        switch (e.Key)
        {
            case Key.Enter when pickerOpen:
                e.Handled = true;
                // With nothing selected, Enter takes the first offered name.
                ApplyMention(_mentionList.SelectedItem as string ?? (string)_mentionList.Items[0]!);
                break;
            // Shift+Enter is left to the text box.
            case Key.Enter when !e.KeyModifiers.HasFlag(KeyModifiers.Shift):
                e.Handled = true;
                // Ctrl+Enter sends this one message in the original.
                _ = SendChatAsync(translate: !e.KeyModifiers.HasFlag(KeyModifiers.Control));
                break;
            case Key.Down or Key.Up when pickerOpen:
                e.Handled = true;
                // Stops at the first and last entries instead of wrapping around.
                _mentionList.SelectedIndex = Math.Clamp(_mentionList.SelectedIndex + (e.Key == Key.Down ? 1 : -1), 0, _mentionList.ItemCount - 1);
                break;
            case Key.Escape when pickerOpen:
                e.Handled = true;
                _mentionPopup.IsOpen = false;
                break;
        }
    }

    /// <summary>Sends the composer's text; translation follows the translate switch while subtitles run.</summary>
    private async Task SendChatAsync(bool translate)
    {
        var text = _chatTextBox.Text?.Trim() ?? string.Empty;
        if (text.Length == 0 || !_connection.IsConnected)
            return;
        // Nothing is echoed or cleared unless the send succeeds, so the text stays in the box
        // after a failure.
        if (!await SendMessageAsync(new RalbeZo
            {
                Action = "CHAT",
                ChatMessage = text,
                ChatMessageId = Guid.NewGuid(),
                TranslateChat = translate && _translateChat && _transcriptionActiveInRoom
            }))
        {
            ShowToast("The message could not be sent.");
            return;
        }
        // Own lines get an empty id, so they are never translatable.
        AddChatLine($"{OwnName} (me): ", text, Guid.Empty);
        _chatTextBox.Text = string.Empty;
        _mentionPopup.IsOpen = false;
        _typingIdleTimer.Stop();
        _isLocalTyping = false;
        // Cleared so the next keystroke announces typing at once.
        _lastTypingSignalUtc = DateTime.MinValue;
    }

    private void OnChatReceived(RalbeZo message)
    {
        if (message.ClientId == _connection.ClientId || string.IsNullOrEmpty(message.ChatMessage))
            return;
        // A sender stops counting as typing once its message arrives.
        _typingParticipants.Remove(message.ClientId);
        UpdateTypingIndicator();
        var sender = message.ParticipantName;
        AddChatLine(sender + (message.ToRoomOwner ? " (to the room owner)" : string.Empty) + ": ", message.ChatMessage, message.ChatMessageId);
        // The mention check is a case-insensitive substring match anywhere in the message.
        if (message.ChatMessage.Contains("@" + OwnName, StringComparison.OrdinalIgnoreCase))
            ShowToast(sender + " mentioned you.");
    }

    /// <summary>
    /// One line in the chat list and in the export. Lines with a message id can later get their
    /// translation; the oldest of them stop being translatable past the limit.
    /// </summary>
    private void AddChatLine(string author, string text, Guid chatMessageId)
    {
        var block = new TextBlock { Text = author + text, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.White };
        _chatItems.Children.Add(block);
        if (chatMessageId != Guid.Empty)
        {
            // ExportIndex is the position the export entry added below will take.
            _translatableChatLines[chatMessageId] = new TranslatableChatLine(block, author, text) { ExportIndex = _chatExportEntries.Count };
            _translatableChatOrder.Enqueue(chatMessageId);
            // Past 500 the oldest lines drop out; their text stays, but later translations for
            // them are ignored.
            while (_translatableChatOrder.Count > MaxTranslatableChatLines)
                _translatableChatLines.Remove(_translatableChatOrder.Dequeue());
        }
        _chatExportEntries.Add(new ChatExportEntry(DateTime.Now, author + text, null, ChatExportKind.Chat, null));
        _chatExportDirty = true;
        _chatScroller.ScrollToEnd();
        UpdateUiState();
    }

    private void ApplyChatTranslation(RalbeZo message)
    {
        // Translations for unknown or dropped ids are ignored.
        if (string.IsNullOrEmpty(message.ChatMessage) || !_translatableChatLines.TryGetValue(message.ChatMessageId, out var line))
            return;
        line.Translation = message.ChatMessage;
        var original = _chatExportEntries[line.ExportIndex];
        // The export keeps the original timestamp, stores the translation as the text and keeps
        // the original beside it.
        _chatExportEntries[line.ExportIndex] = new ChatExportEntry(original.Timestamp, line.Author + line.Translation, null, ChatExportKind.Chat, line.Author + line.Original);
        _chatExportDirty = true;
        ShowChatLine(line);
    }

    /// <summary>With translation on a line shows its translation (the original as tip), else its original.</summary>
    private void ShowChatLine(TranslatableChatLine line)
    {
        var translated = _translateChat && line.Translation is not null;
        line.Text.Text = line.Author + (translated ? line.Translation : line.Original);
        ToolTip.SetTip(line.Text, translated ? "Original: " + line.Original : null);
    }

    private void ToggleChatTranslation()
    {
        _translateChat = !_translateChat;
        foreach (var line in _translatableChatLines.Values)
            ShowChatLine(line);
        UpdateUiState();
    }

    /// <summary>Tells the room that this user types: at once, then at most every heartbeat while keys keep coming.</summary>
    private void NoteLocalTyping()
    {
        if (!_connection.IsConnected)
            return;
        var now = DateTime.UtcNow;
        // Sends when typing starts or once a heartbeat interval has passed since the last signal.
        if (!_isLocalTyping || now - _lastTypingSignalUtc >= TypingHeartbeatInterval)
        {
            _isLocalTyping = true;
            _lastTypingSignalUtc = now;
            _ = SendMessageAsync(new RalbeZo { Action = "TYPING" });
        }
        // Restarted on every keystroke, so typing ends one idle timeout after the last key.
        _typingIdleTimer.Stop();
        _typingIdleTimer.Start();
    }

    private void OnTypingReceived(RalbeZo message)
    {
        // Typing from ids not in the participant list is ignored.
        if (message.ClientId == _connection.ClientId || !_participantNames.ContainsKey(message.ClientId))
            return;
        _typingParticipants[message.ClientId] = (message.ParticipantName, DateTime.UtcNow);
        UpdateTypingIndicator();
    }

    /// <summary>Drops typists who went quiet and shows who types; the expiry timer runs while anyone does.</summary>
    private void UpdateTypingIndicator()
    {
        var now = DateTime.UtcNow;
        // Copied to a list first, so entries are not removed while the dictionary is enumerated.
        foreach (var expired in _typingParticipants.Where(entry => now - entry.Value.UpdatedUtc >= RemoteTypingTimeout).Select(entry => entry.Key).ToList())
            _typingParticipants.Remove(expired);
        var names = _typingParticipants.Values.Select(entry => entry.Name).ToList();
        _typingIndicator.Text = names.Count switch
        {
            0 => string.Empty,
            1 => names[0] + " is typing…",
            2 => names[0] + " and " + names[1] + " are typing…",
            _ => "Several people are typing…"
        };
        if (names.Count == 0)
            _remoteTypingExpiryTimer.Stop();
        else
            _remoteTypingExpiryTimer.Start();
    }

    /// <summary>The word after an '@' that starts a word, up to the caret.</summary>
    private bool TryGetMentionQuery(out int start, out string query)
    {
        var text = _chatTextBox.Text ?? string.Empty;
        var caret = Math.Clamp(_chatTextBox.CaretIndex, 0, text.Length);
        start = caret - 1;
        while (start >= 0 && !char.IsWhiteSpace(text[start]) && text[start] != '@')
            start--;
        query = start >= 0 ? text[(start + 1)..caret] : string.Empty;
        // The '@' must begin the text or follow whitespace. E.g. "hi @an" with the caret at 6
        // gives start 3 and query "an"; "a@b" gives nothing.
        return start >= 0 && text[start] == '@' && (start == 0 || char.IsWhiteSpace(text[start - 1]));
    }

    /// <summary>Offers the participants (not web viewers) whose name starts with the word after the '@'.</summary>
    private void UpdateMentionPicker()
    {
        List<string> names = TryGetMentionQuery(out _, out var query)
            ? _participantNames.Where(entry => !_webViewerParticipants.Contains(entry.Key))
                .Select(entry => entry.Value)
                .Where(name => name.StartsWith(query, StringComparison.OrdinalIgnoreCase))
                .ToList()
            : [];
        _mentionList.ItemsSource = names;
        _mentionList.SelectedIndex = names.Count > 0 ? 0 : -1;
        _mentionPopup.IsOpen = names.Count > 0;
    }

    private void ApplyMention(string name)
    {
        if (!TryGetMentionQuery(out var start, out _))
            return;
        var text = _chatTextBox.Text ?? string.Empty;
        // Clamped so the caret is never before the '@'.
        var caret = Math.Clamp(_chatTextBox.CaretIndex, start, text.Length);
        var mention = "@" + name + " ";
        // Replaces the '@' and the query up to the caret, keeps the text after it and adds a
        // trailing space.
        _chatTextBox.Text = text[..start] + mention + text[caret..];
        _chatTextBox.CaretIndex = start + mention.Length;
        _mentionPopup.IsOpen = false;
        _chatTextBox.Focus();
    }

    #endregion

    #region Subtitles

    /// <summary>A speaker keeps one line over the picture; a final segment also goes to the transcript.</summary>
    private void ShowTranscript(RalbeZo message)
    {
        if (string.IsNullOrWhiteSpace(message.TranscriptText))
            return;
        // An unknown speaker is shown as "?".
        var speaker = message.ClientId == _connection.ClientId ? OwnName : _participantNames.GetValueOrDefault(message.ClientId, "?");
        if (!_subtitleLines.TryGetValue(message.ClientId, out var line))
        {
            var text = new TextBlock { Foreground = Brushes.White, FontSize = 20, TextWrapping = TextWrapping.Wrap, MaxWidth = 900, TextAlignment = TextAlignment.Center };
            var container = new Border { Background = Brush.Parse("#C02B2B2B"), CornerRadius = new CornerRadius(10), Padding = new Thickness(16, 8), Margin = new Thickness(0, 4, 0, 0), HorizontalAlignment = HorizontalAlignment.Center, Child = text };
            line = new SubtitleLineEntry(container, text);
            _subtitleLines[message.ClientId] = line;
            _subtitleOverlay.Children.Add(container);
        }
        // One line per speaker, rewritten in place by each update.
        line.SegmentId = message.TranscriptSegmentId;
        line.Text.Text = speaker + ": " + message.TranscriptText;
        line.UpdatedUtc = DateTime.UtcNow;
        var speakerId = message.ClientId;
        // Every update schedules a check, and only the last one finds the line idle, so a line
        // disappears one linger period after its latest update.
        DispatcherTimer.RunOnce(() =>
        {
            if (_subtitleLines.TryGetValue(speakerId, out var current) && DateTime.UtcNow - current.UpdatedUtc >= SubtitleLinger)
            {
                _subtitleLines.Remove(speakerId);
                _subtitleOverlay.Children.Remove(current.Container);
            }
        }, SubtitleLinger);
        // Partial segments are shown over the picture but never enter the transcript.
        if (!message.TranscriptFinal)
            return;
        _transcriptItems.Children.Add(new TextBlock { Text = speaker + ": " + message.TranscriptText, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.White });
        _transcriptExportEntries.Add(new ChatExportEntry(DateTime.Now, speaker + ": " + message.TranscriptText, null, ChatExportKind.Subtitle, null));
        _chatExportDirty = true;
        UpdateUiState();
    }

    private void ClearSubtitles()
    {
        _subtitleLines.Clear();
        _subtitleOverlay.Children.Clear();
    }

    #endregion

    #region Copy, save and the close prompt

    private async Task CopyConversationAsync(string kind, List<ChatExportEntry> entries)
    {
        _chatMenuFlyout.Hide();
        // With nothing to copy the flyout still closes, but nothing happens.
        if (entries.Count == 0)
            return;
        var title = string.IsNullOrWhiteSpace(_lastRoomId) ? kind : $"{kind} – Room {RoomIdText.FormatForDisplay(_lastRoomId)}";
        try
        {
            await _systemClipboard.SetTextAsync(ChatClipboardExport.BuildPlainText(title, entries));
            ShowToast(kind + " copied to the clipboard.");
        }
        catch (Exception error)
        {
            await MessageDialogWindow.ShowAsync(this, "Copy", $"The {kind.ToLowerInvariant()} could not be copied:\n{error.Message}");
        }
    }

    /// <summary>
    /// Saves chat and subtitles, merged in time, in the format the file name's type says (HTML,
    /// CSV or JSON). Nothing to save counts as saved; a cancelled or failed save does not.
    /// </summary>
    private async Task<bool> SaveChatAsync()
    {
        // OrderBy is stable, so chat lines come before subtitles with the same timestamp.
        var entries = _chatExportEntries.Concat(_transcriptExportEntries).OrderBy(entry => entry.Timestamp).ToList();
        // Returns true so the close prompt can go on.
        if (entries.Count == 0)
            return true;
        var roomPart = string.IsNullOrWhiteSpace(_lastRoomId) ? string.Empty : _lastRoomId + "_";
        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Save chat",
            SuggestedFileName = $"AlreDex_Chat_{roomPart}{DateTime.Now:yyyyMMdd_HHmmss}.html",
            DefaultExtension = "html",
            FileTypeChoices = ChatExportFileTypes,
            ShowOverwritePrompt = true
        });
        // A cancelled picker counts as not saved.
        if (file is null)
            return false;
        try
        {
            // Any extension other than .csv or .json is saved as HTML, with images embedded as
            // Base64.
            var document = System.IO.Path.GetExtension(file.Name).ToLowerInvariant() switch
            {
                ".csv" => BuildChatCsv(entries),
                ".json" => JsonSerializer.Serialize(entries, ChatJsonOptions),
                _ => ChatHtmlExport.Build(System.IO.Path.GetFileNameWithoutExtension(file.Name), _lastRoomId, entries[0].Timestamp, entries, "Chatverlauf vom",
                    imagePath => Convert.ToBase64String(File.ReadAllBytes(imagePath)))
            };
            await using (var stream = await file.OpenWriteAsync())
            {
                // Truncates an existing longer file, so no old bytes remain after the new content.
                stream.SetLength(0);
                await stream.WriteAsync(Encoding.UTF8.GetBytes(document));
            }
            _chatExportDirty = false;
            SetStatus("Chat saved: " + file.Name, false);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            await MessageDialogWindow.ShowAsync(this, "Save chat", "The chat could not be saved:\n" + error.Message);
            return false;
        }
    }

    /// <summary>One row per line: time, kind, text and the original of a translation (RFC 4180 quoting).</summary>
    private static string BuildChatCsv(IEnumerable<ChatExportEntry> entries)
    {
        // Null becomes an empty field; other text is quoted with doubled quotes, so He said "hi"
        // becomes "He said ""hi""".
        static string Quote(string? value) => value is null ? string.Empty : "\"" + value.Replace("\"", "\"\"") + "\"";
        var csv = new StringBuilder("Time,Kind,Text,Original\r\n");
        foreach (var entry in entries)
            csv.Append(entry.Timestamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)).Append(',').Append(entry.Kind).Append(',')
                .Append(Quote(entry.Text)).Append(',').Append(Quote(entry.Original)).Append("\r\n");
        return csv.ToString();
    }

    /// <summary>
    /// Before the window closes: unsaved chat or subtitles are offered for saving. Save closes
    /// only when the save succeeds; Cancel keeps the window open.
    /// </summary>
    private async Task<bool> ConfirmChatExportBeforeClosingAsync()
    {
        if (!_chatExportDirty)
            return true;
        // A second close request while the prompt is open keeps the window open.
        if (_closePromptOpen)
            return false;
        _closePromptOpen = true;
        try
        {
            return await MessageDialogWindow.ShowThreeWayAsync(this, "Close GalreLor",
                    "This session's chat and subtitles have not been saved.\n\nSave them before closing?", "Save", "Don't save") switch
            {
                ThreeWayChoice.Primary => await SaveChatAsync(),
                ThreeWayChoice.Secondary => true,
                _ => false
            };
        }
        finally
        {
            _closePromptOpen = false;
        }
    }

    #endregion

    #region Settings and toasts

    /// <summary>
    /// The settings take effect on the next join; a new language in a room is announced at once.
    /// </summary>
    private async Task ShowSettingsAsync()
    {
        var language = _settings.SpokenLanguage;
        // Closing the dialog without confirming leaves the settings unsaved.
        if (!await new SettingsWindow(_settings, _connection.IsConnected).ShowDialog<bool>(this))
            return;
        await SaveSettingsQuietlyAsync();
        if (_connection.IsConnected && _settings.SpokenLanguage != language)
        {
            // Only a language change is passed on during a session; other settings wait for the
            // next join.
            _mediaCoordinator?.SetLocalLanguage(_settings.SpokenLanguage);
            await SendMessageAsync(new RalbeZo { Action = "UPDATE_SPOKEN_LANGUAGE", SpokenLanguage = _settings.SpokenLanguage });
        }
    }

    private async Task SaveSettingsQuietlyAsync()
    {
        try
        {
            await SaveSettingsAsync();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            SetStatus($"The settings could not be saved to {_settingsStore.FilePath}: {error.Message}", true);
        }
    }

    /// <summary>A short message over the window; a newer toast replaces it and its timer.</summary>
    private async void ShowToast(string message)
    {
        // Cancels the previous toast's delay so it cannot hide this one early; each toast lasts
        // 2.6 s.
        _toastCts?.Cancel();
        var cts = _toastCts = new CancellationTokenSource();
        _toastText.Text = message;
        _toast.IsVisible = true;
        try
        {
            await Task.Delay(2600, cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        _toast.IsVisible = false;
    }

    #endregion
}
