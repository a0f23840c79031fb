/*
 * Handles the main window's settings dialog, the room ID and PIN boxes, SVG icon loading, startup
 * window size, TLS setup for the server stream and the client update check. ShowSettings pauses
 * audio while the dialog is open and copies accepted values back into the window's fields. It then
 * saves them and sends name, language and owner-policy changes to the server only while connected.
 * Its finally block restarts capture or playback whenever the device changed. The room entry
 * handlers keep both boxes to ASCII input of bounded length and cache template parts on first
 * lookup. An update is fetched as a verified manifest, confirmed by the user and downloaded, then
 * installed or swapped in before the application shuts down.
 */
using QuavoVex;
using Newtonsoft.Json;
using GalreLor.Core.Audio;
using GalreLor.Core.Chat;
using GalreLor.Core.Rooms;
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace GalreLor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Refreshes the badge that names whose screen is shown; an empty sharer ID hides the badge and
    /// clears its text, so no stale name stays behind.
    /// </summary>
    private void UpdateViewedScreenOwner()
    {
        if (currentSharerId == Guid.Empty)
        {
            viewedScreenOwnerBadge.Visibility = Visibility.Collapsed;
            txtViewedScreenOwner.Text = string.Empty;
            return;
        }

        string ownerName;
        // Your own share reads "Me", or "name (me)" when a display name is set.
        if (currentSharerId == MyClientId)
        {
            ownerName = string.IsNullOrWhiteSpace(displayName) ? "Me" : $"{displayName} (me)";
        }
        else if (!connectedClients.TryGetValue(currentSharerId, out ownerName!) || string.IsNullOrWhiteSpace(ownerName))
        {
            // Falls back when the sharer is missing from connectedClients or is listed with a
            // blank name.
            ownerName = "Participant";
        }

        // "Controlling" needs both active remote control and a sharer other than yourself; your
        // own share always reads "Viewing".
        bool controllingParticipant = remoteControlActive && currentSharerId != MyClientId;
        txtViewedScreenOwner.Text = controllingParticipant ? $"Controlling: {ownerName}" : $"Viewing: {ownerName}";
        // New brushes are built on every call, with a separate background and border pair for each
        // of the two modes.
        viewedScreenOwnerBadge.Background = new SolidColorBrush(controllingParticipant
            ? System.Windows.Media.Color.FromRgb(22, 101, 52)
            : System.Windows.Media.Color.FromRgb(15, 23, 42));
        viewedScreenOwnerBadge.BorderBrush = new SolidColorBrush(controllingParticipant
            ? System.Windows.Media.Color.FromRgb(34, 197, 94)
            : System.Windows.Media.Color.FromRgb(71, 85, 105));
        viewedScreenOwnerBadge.ToolTip = controllingParticipant
            ? "The participant whose computer you are currently controlling."
            : "The participant whose screen is currently shared.";
        viewedScreenOwnerBadge.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Maps the server's licence state word to a label; the match is exact and case-sensitive, so
    /// "Valid" or any unlisted word gives "Unknown".
    /// </summary>
    private static string FormatLicenseState(string state) => state switch
    {
        "valid" => "Valid",
        "expiring" => "Expires soon",
        "grace" => "Grace period",
        "expired" => "Expired",
        _ => "Unknown"
    };

    /// <summary>
    /// Shows the modal settings dialog and returns true only when the user accepts it; cancelling
    /// returns false, but the finally block still runs.
    /// </summary>
    private async Task<bool> ShowSettings(bool isFirstRun)
    {
        // Decided before the dialog opens: audio counts as part of the session if it is running or
        // any client is connected. Both the resume callback and the finally block use these flags,
        // so audio that was never started is not started here.
        bool audioBelongsToSession = audioCapture is not null || connectedClients.Count > 0;
        bool playbackBelongsToSession = audioPlayer is not null || audioBuffer is not null || connectedClients.Count > 0;
        // Device names are captured first so the finally block can compare them with whatever the
        // dialog left behind.
        string microphoneBeforeDialog = microphoneDeviceName;
        string speakerBeforeDialog = speakerDeviceName;
        // The spoken language stored before the dialog is the baseline for deciding later whether
        // a language change must be sent.
        string savedSpokenLanguage = UserSettings.LoadSpokenLanguage();
        try
        {
            bool clientConnected = client?.Connected ?? false;
            // Shows the host and port of the live connection when known; an empty activeServerHost
            // or an activeMainPort of 0 falls back to the configured values.
            string serverHostDisplayValue = string.IsNullOrWhiteSpace(activeServerHost) ? serverHost : activeServerHost;
            int mainPortDisplayValue = activeMainPort == 0 ? mainPort : activeMainPort;
            // For the two web policy flags, a connected room owner with the web gateway sees the
            // live values, and everyone else sees the stored preferences. The two lambdas are
            // handed to the dialog as a pause action and a resume action for audio.
            SettingsWindow settingsWindow = new(displayName, isFirstRun, clientConnected, microphoneDeviceName, speakerDeviceName, cameraDeviceName, serverHost, mainPort, audioPort,
                supporterKey,
                VERSION,
                $"{serverHostDisplayValue}:{mainPortDisplayValue}",
                serverVersion,
                client is null ? "Not connected" : "Connected",
                client is null ? null : connectedRoomId,
                licensedTo,
                licenseValidUntilUtc,
                string.IsNullOrWhiteSpace(licenseState) ? null : FormatLicenseState(licenseState),
                licenseConfirmedAtUtc,
                licenseMaxConcurrentRooms,
                licenseMaxParticipantsPerRoom,
                licenseMaxRoomDurationMinutes,
                licenseRoomSlotCooldownMinutes,
                (client?.Connected ?? false) && isRoomOwner && webGatewayAvailable ? autoAllowCommunication : UserSettings.LoadAutoAllowCommunicationPreferred(),
                (client?.Connected ?? false) && isRoomOwner && webGatewayAvailable ? webViewersAllowed : UserSettings.LoadWebViewersAllowedPreferred(),
                LogEntries,
                () =>
                {
                    StopAudioCapture();
                    StopAudioPlayback();
                },
                () =>
                {
                    // Resume restarts only what belonged to the session, using the flags computed
                    // before the dialog opened.
                    if (audioBelongsToSession)
                    {
                        StartAudioCapture();
                    }
                    if (playbackBelongsToSession)
                    {
                        StartAudioPlayback();
                    }
                })
            {
                Owner = this,
                CheckForUpdates = CheckForUpdatesFromSettingsAsync
            };

            // ShowDialog returns null or false on cancel; both leave every field untouched.
            if (settingsWindow.ShowDialog() != true)
                return false;

            string oldName = displayName;
            displayName = settingsWindow.DisplayName;
            microphoneDeviceName = settingsWindow.MicrophoneDeviceName;
            speakerDeviceName = settingsWindow.SpeakerDeviceName;
            cameraDeviceName = settingsWindow.CameraDeviceName;
            serverHost = settingsWindow.ServerHost;
            mainPort = settingsWindow.MainPort;
            audioPort = settingsWindow.AudioPort;
            supporterKey = settingsWindow.SupporterKey;
            // The supporter key may have changed, which decides whether the room ID, PIN and
            // connect controls are visible.
            UpdateRoomEntryVisibility();
            // Reserved rooms are stored per host and port, so they are reloaded for the possibly
            // new server. Password flags belonged to the old list and are cleared.
            reservedRoomIds = UserSettings.LoadReservedRoomNames(serverHost, mainPort).ToList();
            roomIdsWithPassword.Clear();
            UpdateRoomsTab();
            RefreshReservedRoomsAsync();
            if (client?.Connected != true)
            {
                // Only while disconnected is the cached licence reloaded and the title redrawn,
                // since a live session has the server's own licence.
                LoadCachedServerLicense();
                UpdateWindowTitle(false);
            }
            // A save failure is reported but does not stop the remaining steps, and the method
            // still returns true.
            try
            {
                UserSettings.Save(displayName, microphoneDeviceName, speakerDeviceName, cameraDeviceName, serverHost, mainPort, audioPort, supporterKey);
            }
            catch (Exception ex)
            {
                App.ReportError("The settings could not be saved", ex);
            }

            // The owner secret is registered only when the dialog reports a change and a key is
            // actually present.
            if (settingsWindow.OwnerSecretChanged && !string.IsNullOrWhiteSpace(supporterKey))
            {
                RegisterOwnerSecretAsync();
            }
            // The name update goes out only when connected and the name differs by ordinal
            // comparison; a change of case alone counts as a change.
            if (client?.Connected == true && !string.Equals(oldName, displayName, StringComparison.Ordinal))
            {
                SendMessage("UPDATE_DISPLAY_NAME", string.Empty, null, null);
            }
            // A language change needs a connection, a non-empty choice and a difference from the
            // value saved before the dialog. The badge, mute button and media coordinator are
            // updated before the server is told.
            if (client?.Connected == true
                && settingsWindow.SpokenLanguage.Length > 0
                && !string.Equals(savedSpokenLanguage, settingsWindow.SpokenLanguage, StringComparison.Ordinal))
            {
                ownLanguageBadge = AlreDexProtocol.FormatLanguageBadge(settingsWindow.SpokenLanguage);
                UpdateMuteMicrophoneButton();
                mediaCoordinator?.SetLocalLanguage(settingsWindow.SpokenLanguage);
                SendMessage("UPDATE_SPOKEN_LANGUAGE", string.Empty, null, null, null, default, default, settingsWindow.SpokenLanguage);
            }
            // Policy toggles are applied only under the same owner and gateway conditions that
            // chose the live values for the dialog, and only when they differ from them.
            if (client?.Connected == true && isRoomOwner && webGatewayAvailable && settingsWindow.AutoAllowCommunication != autoAllowCommunication)
            {
                SetAutoAllowCommunication(settingsWindow.AutoAllowCommunication);
            }
            if (client?.Connected == true && isRoomOwner && webGatewayAvailable && settingsWindow.WebViewersAllowed != webViewersAllowed)
            {
                SetWebViewersAllowed(settingsWindow.WebViewersAllowed);
            }
            return true;
        }
        finally
        {
            // Runs on accept, cancel and exception alike. For example, if the microphone changed
            // from A to B while connected, capture is stopped and started again on B. A session
            // without a capture object gets one even when the device is unchanged.
            bool microphoneChanged = !string.Equals(microphoneBeforeDialog, microphoneDeviceName, StringComparison.Ordinal);
            bool speakerChanged = !string.Equals(speakerBeforeDialog, speakerDeviceName, StringComparison.Ordinal);
            if (audioBelongsToSession && (microphoneChanged || audioCapture is null))
            {
                StopAudioCapture();
                StartAudioCapture();
            }
            if (playbackBelongsToSession && (speakerChanged || audioPlayer is null))
            {
                StopAudioPlayback();
                StartAudioPlayback();
            }
        }
    }
    
    /// <summary>
    /// Prefers the trimmed display name; otherwise uses the computer name as given, and
    /// "Participant" when both are blank.
    /// </summary>
    private static string GetParticipantName(RalbeZo dto)
    {
        if (!string.IsNullOrWhiteSpace(dto.DisplayName))
        {
            return dto.DisplayName.Trim();
        }

        return string.IsNullOrWhiteSpace(dto.ComputerName) ? "Participant" : dto.ComputerName;
    }
    
    /// <summary>
    /// Loads an SVG from the application's resources under the relative Icons folder and throws
    /// InvalidOperationException when it is missing. The stream is disposed right after parsing,
    /// and the drawing is wrapped in a square Image of the given size.
    /// </summary>
    internal static Image LoadSvgIcon(string fileName, double size)
    {
        Uri resourceUri = new($"Icons/{fileName}", UriKind.Relative);
        var resource = Application.GetResourceStream(resourceUri)
            ?? throw new InvalidOperationException($"SVG icon '{fileName}' could not be loaded.");

        SharpVectors.Converters.FileSvgReader reader = new(SvgIconSettings);
        DrawingGroup drawing;
        using (resource.Stream)
        {
            drawing = reader.Read(resource.Stream);
        }

        return new Image
        {
            Source = new DrawingImage(drawing),
            Width = size,
            Height = size,
            Stretch = Stretch.Uniform
        };
    }

    /// <summary>
    /// Builds a horizontal icon and label pair with a 7 pixel gap, both centred vertically; it is
    /// used as button content.
    /// </summary>
    private static StackPanel IconTextContent(string iconFile, string label, double iconSize = 15)
    {
        StackPanel panel = new() { Orientation = System.Windows.Controls.Orientation.Horizontal };
        Image icon = LoadSvgIcon(iconFile, iconSize);
        icon.Margin = new Thickness(0, 0, 7, 0);
        icon.VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(icon);
        panel.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }

    /// <summary>
    /// Only the Source of each loaded Image is kept; the same file is loaded again for each size
    /// and target.
    /// </summary>
    private void InitializeIcons()
    {
        iconMic.Source = LoadSvgIcon("mic.svg", 14).Source;
        iconSubtitles.Source = LoadSvgIcon("subtitles.svg", 14).Source;
        iconSpeaker.Source = LoadSvgIcon("speaker.svg", 14).Source;
        iconCamera.Source = LoadSvgIcon("camera.svg", 14).Source;
        iconShareScreen.Source = LoadSvgIcon("cast.svg", 14).Source;
        iconRoomCountdown.Source = LoadSvgIcon("clock.svg", 14).Source;
        iconViewedScreenOwner.Source = LoadSvgIcon("monitor.svg", 14).Source;
        iconQrCode.Source = LoadSvgIcon("qr-code.svg", 16).Source;
        iconScreenshot.Source = LoadSvgIcon("camera.svg", 16).Source;
        iconRecording.Source = LoadSvgIcon("record.svg", 16).Source;
        iconSettings.Source = LoadSvgIcon("gear.svg", 16).Source;
        iconFullScreen.Source = LoadSvgIcon("fullscreen.svg", 16).Source;
        iconMiniScreenshot.Source = LoadSvgIcon("camera.svg", 13).Source;
        iconMiniExitFullScreen.Source = LoadSvgIcon("fullscreen-exit.svg", 13).Source;
        iconSaveChat.Source = LoadSvgIcon("save.svg", 14).Source;
        iconSendFile.Source = LoadSvgIcon("send-file.svg", 14).Source;
        iconSend.Source = LoadSvgIcon("send.svg", 14).Source;
        iconChatMenu.Source = LoadSvgIcon("more.svg", 14).Source;
        iconCopyChat.Source = LoadSvgIcon("copy.svg", 14).Source;
        iconCopySubtitles.Source = LoadSvgIcon("copy.svg", 14).Source;
        iconRemoteControlHint.Source = LoadSvgIcon("cast.svg", 14).Source;
        brushBroadcastCast.ImageSource = LoadSvgIcon("cast.svg", 46).Source;

        // Stored in the window's resources under fixed keys, so styles and templates that look up
        // these keys receive the drawings.
        Resources["IconGlobe"] = LoadSvgIcon("globe.svg", 15).Source;
        Resources["IconClose"] = LoadSvgIcon("close.svg", 13).Source;
        Resources["IconCast"] = LoadSvgIcon("cast.svg", 15).Source;
        Resources["IconMicSmall"] = LoadSvgIcon("mic.svg", 13).Source;
        Resources["IconSpeakerSmall"] = LoadSvgIcon("speaker.svg", 13).Source;

        // Sets the disconnected look at startup, which also refreshes room entry visibility and
        // the rooms tab.
        SetConnectButtonState(connected: false);
    }

    /// <summary>
    /// Rebuilds the button content on every call, loading two SVG files each time, and swaps
    /// between the danger and accent styles.
    /// </summary>
    private void SetConnectButtonState(bool connected)
    {
        btnConnect.Style = (Style)FindResource(connected ? "BtnDanger" : "BtnAccent");
        btnConnect.Content = connected
            ? IconTextContent("disconnect.svg", "Disconnect", 15)
            : IconTextContent("connect.svg", "Connect", 15);
        // The idle logo shows only while disconnected.
        idleLogo.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;
        UpdateRoomEntryVisibility();
        UpdateRoomsTab();
    }

    /// <summary>
    /// Any non-blank supporter key counts, and no further checking happens here.
    /// </summary>
    private bool HasSupporterKey => !string.IsNullOrWhiteSpace(supporterKey);

    /// <summary>
    /// Here a connection means a client object exists, not that its socket is connected. With a key
    /// and no client, the room ID and connect button are hidden; the PIN box is hidden whenever a
    /// key is present, connected or not.
    /// </summary>
    private void UpdateRoomEntryVisibility()
    {
        bool connected = client != null;
        bool hideRoomId = HasSupporterKey && !connected;
        txtRoomId.Visibility = hideRoomId ? Visibility.Collapsed : Visibility.Visible;
        txtRoomPin.Visibility = HasSupporterKey ? Visibility.Collapsed : Visibility.Visible;
        btnConnect.Visibility = hideRoomId ? Visibility.Collapsed : Visibility.Visible;
        UpdateRoomIdDropdownArrowVisibility();
        UpdateRoomPinDropdownArrowVisibility();
    }

    /// <summary>
    /// Opening the list requests a demo room only with no client and no supporter key; otherwise
    /// the list stays empty. A placeholder entry is shown while the request runs.
    /// </summary>
    private async void txtRoomId_DropDownOpened(object sender, EventArgs e)
    {
        roomIdSuggestions.Clear();
        if (client != null || HasSupporterKey)
        {
            return;
        }

        roomIdSuggestions.Add("Starting a demo…");
        string? demoRoomId = await RequestDemoRoomAsync();
        // The placeholder is removed whether or not a room came back. The arrow is refreshed
        // because the request may have changed demoModeAvailable.
        roomIdSuggestions.Clear();
        UpdateRoomIdDropdownArrowVisibility();
        if (demoRoomId is not null)
        {
            roomIdSuggestions.Add(FormatRoomIdForDisplay(demoRoomId));
        }
    }

    /// <summary>
    /// Pending demo fields are cleared first, so a failed or refused request leaves no earlier demo
    /// room behind.
    /// </summary>
    private async Task<string?> RequestDemoRoomAsync()
    {
        pendingDemoRoomToken = null;
        pendingDemoRoomId = null;
        RalbeZo reply;
        try
        {
            // Any exception yields null and leaves demoModeAvailable as it was.
            reply = await SendRoomReservationRequestAsync(new RalbeZo { Action = "DEMO_ROOM_REQUEST" });
        }
        catch
        {
            return null;
        }
        // Every reply that arrives updates demoModeAvailable, including a refusal.
        demoModeAvailable = reply.DemoModeAvailable;
        // A grant counts only when it carries both a room ID and a non-blank token; the limits in
        // the reply are applied before the ID is returned.
        if (reply.Action == "DEMO_ROOM_GRANTED" && !string.IsNullOrEmpty(reply.RoomId)
            && !string.IsNullOrWhiteSpace(reply.DemoRoomToken))
        {
            pendingDemoRoomId = reply.RoomId;
            pendingDemoRoomToken = reply.DemoRoomToken;
            ApplyDemoLimits(reply);
            return reply.RoomId;
        }
        // The refusal notice appears only if the server gave a message and Add reports the key as
        // new, so it shows at most once per set.
        if (reply.Action == "DEMO_UNAVAILABLE" && !string.IsNullOrWhiteSpace(reply.ChatMessage)
            && shownDemoNotices.Add("demo-request"))
        {
            AlertWindow.ShowLicenceRequired(this, reply.ChatMessage, licenseInfoUrl);
        }
        return null;
    }

    /// <summary>
    /// Rejects any input that is not all ASCII digits, then caps the PIN at 4 digits, counting
    /// digits about to be replaced by the selection. For example, with "12" in the box, "2"
    /// selected and "34" typed, 2 − 1 + 2 = 3, so the input is accepted.
    /// </summary>
    private void txtRoomPin_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        bool onlyDigits = !string.IsNullOrEmpty(e.Text) && !e.Text.Any(character => !char.IsAsciiDigit(character));
        if (!onlyDigits)
        {
            e.Handled = true;
            return;
        }
        // Looked up on every keystroke rather than cached; if it is not found, no selection is
        // subtracted.
        TextBox? roomPinEditableTextBox = txtRoomPin.Template?.FindName("PART_EditableTextBox", txtRoomPin) as TextBox;
        int currentDigitCount = (txtRoomPin.Text ?? string.Empty).Count(char.IsAsciiDigit);
        int replacedDigitCount = (roomPinEditableTextBox?.SelectedText ?? string.Empty).Count(char.IsAsciiDigit);
        e.Handled = currentDigitCount - replacedDigitCount + e.Text.Length > 4;
    }

    /// <summary>
    /// Strips every non-digit, so separators or stray characters never reach the PIN that is sent.
    /// </summary>
    private string GetEnteredRoomPin()
    {
        return new string((txtRoomPin.Text ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
    }

    /// <summary>
    /// Cached after the first successful lookup. ApplyTemplate makes sure the template parts exist
    /// before FindName; a failed lookup stays null and is tried again on the next call.
    /// </summary>
    private TextBox? GetRoomIdEditableTextBox()
    {
        if (roomIdEditableTextBox != null)
        {
            return roomIdEditableTextBox;
        }

        txtRoomId.ApplyTemplate();
        roomIdEditableTextBox = txtRoomId.Template?.FindName("PART_EditableTextBox", txtRoomId) as TextBox;
        return roomIdEditableTextBox;
    }

    private ToggleButton? GetRoomIdToggleButton()
    {
        if (roomIdToggleButton != null)
        {
            return roomIdToggleButton;
        }

        txtRoomId.ApplyTemplate();
        roomIdToggleButton = txtRoomId.Template?.FindName("ToggleButton", txtRoomId) as ToggleButton;
        return roomIdToggleButton;
    }

    /// <summary>
    /// The arrow shows only without a supporter key, with demo mode offered and with no client; the
    /// tooltip wording follows the key alone.
    /// </summary>
    private void UpdateRoomIdDropdownArrowVisibility()
    {
        ToggleButton? toggleButton = GetRoomIdToggleButton();
        if (toggleButton != null)
        {
            toggleButton.Visibility = !HasSupporterKey && demoModeAvailable && client == null
                ? Visibility.Visible
                : Visibility.Collapsed;
        }
        txtRoomId.ToolTip = HasSupporterKey
            ? "The room you are in. Your rooms are in the Rooms tab."
            : "Enter the room number you were given, or open the list to start a demo room.";
    }

    /// <summary>
    /// The PIN box's arrow is always collapsed; the toggle is found once and then cached.
    /// </summary>
    private void UpdateRoomPinDropdownArrowVisibility()
    {
        if (roomPinToggleButton == null)
        {
            txtRoomPin.ApplyTemplate();
            roomPinToggleButton = txtRoomPin.Template?.FindName("ToggleButton", txtRoomPin) as ToggleButton;
        }

        if (roomPinToggleButton != null)
        {
            roomPinToggleButton.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// When the PIN box gets focus while the room ID matches the pending demo room, the licence
    /// notice is shown once and focus goes back to the room ID.
    /// </summary>
    private void txtRoomPin_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        string normalizedRoomId;
        bool demoRoomFocused = pendingDemoRoomId is not null
            && TryNormalizeRoomId(txtRoomId.Text, out normalizedRoomId)
            && string.Equals(normalizedRoomId, pendingDemoRoomId, StringComparison.Ordinal);
        if (!demoRoomFocused)
        {
            return;
        }

        // Deferred at input priority so the alert and the focus move happen after the current
        // focus change has finished. Focus returns to the room ID on every attempt, even after the
        // notice was shown.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (shownDemoNotices.Add("room-pin"))
            {
                AlertWindow.ShowLicenceRequired(this, "Protecting a room with a PIN is available with a licence.",
                    licenseInfoUrl, BuildDemoSummary());
            }
            txtRoomId.Focus();
        }), DispatcherPriority.Input);
    }

    /// <summary>
    /// Accepts only ASCII letters and digits and caps the room ID at 32 of them, counting the
    /// selected characters that the input will replace, as the PIN box does.
    /// </summary>
    private void txtRoomId_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        bool onlyLettersAndDigits = !string.IsNullOrEmpty(e.Text) && !e.Text.Any(character => !char.IsAsciiLetterOrDigit(character));
        if (!onlyLettersAndDigits)
        {
            e.Handled = true;
            return;
        }
        int currentCharacterCount = txtRoomId.Text.Count(char.IsAsciiLetterOrDigit);
        int replacedCharacterCount = (GetRoomIdEditableTextBox()?.SelectedText ?? string.Empty).Count(char.IsAsciiLetterOrDigit);
        e.Handled = currentCharacterCount - replacedCharacterCount + e.Text.Length > 32;
    }

    /// <summary>
    /// Setting Text below raises TextChanged again; the flag makes that nested call return at once.
    /// </summary>
    private void txtRoomId_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_normalizingRoomIdText)
        {
            return;
        }

        string currentText = txtRoomId.Text ?? string.Empty;
        string normalizedText = RoomIdText.SanitizeEditorText(currentText);
        // Text that already matches its sanitized form is left alone, which also ends the nested
        // call.
        if (string.Equals(currentText, normalizedText, StringComparison.Ordinal))
        {
            return;
        }

        var textBox = GetRoomIdEditableTextBox();
        // The caret is remembered as a count of letters and digits before it, for example 3 for
        // "ab c|". DisplayCaretIndex maps that count into the sanitized text, so characters added
        // or removed by sanitizing do not shift the caret off its character.
        int caretIndex = textBox != null ? Math.Clamp(textBox.CaretIndex, 0, currentText.Length) : currentText.Length;
        int characterCountBefore = currentText.Take(caretIndex).Count(char.IsAsciiLetterOrDigit);
        _normalizingRoomIdText = true;
        try
        {
            txtRoomId.Text = normalizedText;
            if (textBox != null)
            {
                textBox.CaretIndex = RoomIdText.DisplayCaretIndex(normalizedText, characterCountBefore);
            }
        }
        finally
        {
            _normalizingRoomIdText = false;
        }
    }

    /// <summary>
    /// Enter without Shift is always consumed. It connects only when no client exists; otherwise
    /// the key just does nothing.
    /// </summary>
    private void txtRoomId_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || (Keyboard.Modifiers & ModifierKeys.Shift) != 0)
        {
            return;
        }

        e.Handled = true;
        if (client is null)
        {
            Connect_Click(btnConnect, new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        }
    }

    private void StartupPosition()
    {
        // Normal positioning: top-left
        this.Width = StartupWidth;
        this.Height = StartupHeight;
        this.Left = 0;
        this.Top = 0;

        // Only if screen width is > 5000 → a third of the screen width

        if (System.Windows.SystemParameters.PrimaryScreenWidth > 5000)
        {
            // Above 5000 pixels the window takes a third of the screen width and the full
            // work-area height, staying at the top-left corner.
            this.Width = (int)(System.Windows.SystemParameters.PrimaryScreenWidth / 3);
            this.Height = (int)System.Windows.SystemParameters.WorkArea.Height;
            return;
        }

        // Only if screen width is > 2000 → half of the screen width

        if (System.Windows.SystemParameters.PrimaryScreenWidth > 2000)
        {
            // Between 2001 and 5000 pixels it takes half: a 2560 pixel screen gives a width of
            // 1280.
            this.Width = (int)(System.Windows.SystemParameters.PrimaryScreenWidth / 2);
            this.Height = (int)(System.Windows.SystemParameters.WorkArea.Height);
            return;
        }

        // Always if all other options were not needed → maximized window

        this.Width = (int)System.Windows.SystemParameters.PrimaryScreenWidth;
        this.Height = (int)System.Windows.SystemParameters.WorkArea.Height;
        // At 2000 pixels or less the window is maximized, after its size has been set to the full
        // screen width and work-area height.
        this.WindowState = System.Windows.WindowState.Maximized;
    }

    private System.Drawing.Point GetCursorPosition()
    {
        // GetCursorPos reports screen coordinates; they are copied into a System.Drawing.Point.
        GetCursorPos(out POINT point);
        return new System.Drawing.Point(point.X, point.Y);
    }

    private static bool ValidateServerCertificate(
        object sender,
        X509Certificate? certificate,
        X509Chain? chain,
        SslPolicyErrors sslPolicyErrors)
    {
        // Without a pinned thumbprint only a fully valid certificate is accepted.
        if (string.IsNullOrEmpty(SERVER_CERT_THUMBPRINT))
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }
        // With a pinned thumbprint set, a missing certificate is rejected before any flags are
        // checked.
        if (certificate is null)
        {
            return false;
        }
        // The pinned thumbprint is the server identity check; chain errors are tolerated,
        // all other TLS errors remain fatal.
        const SslPolicyErrors blockingErrors = ~SslPolicyErrors.RemoteCertificateChainErrors;
        if ((sslPolicyErrors & blockingErrors) != SslPolicyErrors.None)
        {
            return false;
        }

        // Wrapped in X509Certificate2 to read the validity dates and thumbprint, and disposed on
        // return.
        using var remoteCertificate = new X509Certificate2(certificate);
        DateTime now = DateTime.UtcNow;
        // Both ends of the validity period are compared in UTC; a certificate outside it fails
        // even if the thumbprint matches.
        if (now < remoteCertificate.NotBefore.ToUniversalTime() || now > remoteCertificate.NotAfter.ToUniversalTime())
        {
            return false;
        }

        // The thumbprint comparison ignores case, so hex digits in either case match.
        return string.Equals(remoteCertificate.Thumbprint, SERVER_CERT_THUMBPRINT, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Wraps the socket stream in TLS unless insecure mode is on, in which case the plain stream
    /// comes back unchanged. The server host name picks the validation rule and the revocation
    /// mode.
    /// </summary>
    private static Stream AuthenticateProductServer(Stream innerStream, string serverHost)
    {
        if (App.InsecureConnectionMode)
        {
            return innerStream;
        }

        bool useProductionCertificate = serverHost.Equals("tcp.rdpserver.example", StringComparison.OrdinalIgnoreCase);
        bool useDevelopmentCertificate = serverHost.Equals("tcp-raspi.rdpserver.example", StringComparison.OrdinalIgnoreCase);
        SslClientAuthenticationOptions authenticationOptions = new()
        {
            TargetHost = serverHost,
            EnabledSslProtocols = System.Security.Authentication.SslProtocols.None,
            // The development certificate is not checked for revocation.
            CertificateRevocationCheckMode = useDevelopmentCertificate
                ? X509RevocationMode.NoCheck
                : X509RevocationMode.Online
        };
        // The production host uses the pinned check above and the development host its own
        // validator; for any other host the callback is null, leaving the default platform
        // validation.
        RemoteCertificateValidationCallback? remoteCertificateValidation = useProductionCertificate
            ? ValidateServerCertificate
            : useDevelopmentCertificate ? ServerCertificateValidator.ValidateDevelopmentCertificate : null;
        // The SslStream owns the inner stream, so disposing it also closes the socket stream.
        SslStream sslStream = new(innerStream, leaveInnerStreamOpen: false, remoteCertificateValidation);
        // Authentication runs synchronously and throws on failure, so callers never get an
        // unauthenticated stream. With SslProtocols.None the operating system picks the protocol
        // version.
        sslStream.AuthenticateAsClient(authenticationOptions);
        return sslStream;
    }

    private static void ShutdownForUpdate()
    {
        // The single-instance hold is released before shutdown is requested.
        SingleInstance.Release();
        System.Windows.Application.Current.Shutdown();
    }

    private async Task CheckForUpdatesFromSettingsAsync(Window owner)
    {
        // Shuts down only when an update was actually handed off; a refusal, failure or up-to-date
        // result keeps the app running.
        if (await CheckAndOfferUpdateAsync(owner, userRequested: true))
        {
            ShutdownForUpdate();
        }
    }

    /// <summary>
    /// Returns true only after the download finished and either the replace-and-restart or the
    /// installer was started. Every earlier exit returns false.
    /// </summary>
    private async Task<bool> CheckAndOfferUpdateAsync(Window owner, bool userRequested)
    {
        UpdateInfo? update;
        try
        {
            // The window is disabled and shows a wait cursor during the query; the finally block
            // restores both whether the query succeeds or throws.
            IsEnabled = false;
            Mouse.OverrideCursor = Cursors.Wait;
            update = await QueryLatestClientVersionAsync();
        }
        catch (Exception ex)
        {
            // Errors are shown only for checks the user asked for; other checks fail silently.
            if (userRequested)
            {
                MessageBox.Show(owner,
                    "The update server could not be reached or sent an invalid answer.\n\n" + ex.Message,
                    "GalreLor Update", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return false;
        }
        finally
        {
            Mouse.OverrideCursor = null;
            IsEnabled = true;
        }

        // A missing update, an unparsable local VERSION or a version that is not newer all count
        // as up to date.
        if (update == null || !Version.TryParse(VERSION, out Version? currentVersion) || update.Version <= currentVersion)
        {
            if (userRequested)
            {
                MessageBox.Show(owner, $"GalreLor {VERSION} is the latest version.",
                    "GalreLor Update", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            return false;
        }

        bool portable = PortableDistribution.IsPortable;
        // The prompt warns that the session ends whenever a client exists, and its wording differs
        // for portable and installed copies.
        MessageBoxResult installUpdate = MessageBox.Show(owner,
            $"GalreLor {update.Version} is available.\n\n" +
            $"You are currently using version {currentVersion}.\n\n" +
            (portable ? "Download the update now? GalreLor restarts afterwards." : "Download and install the update now?") +
            (client != null ? "\n\nThis ends your current session." : string.Empty),
            "GalreLor Update", MessageBoxButton.YesNo, MessageBoxImage.Information);
        if (installUpdate != MessageBoxResult.Yes)
        {
            return false;
        }
        // A portable copy that cannot overwrite its own executable gets the download link instead.
        if (portable && !PortableDistribution.CanReplaceExecutable())
        {
            MessageBox.Show(owner,
                "GalreLor cannot update itself in the folder it was started from.\n\n" +
                "Download the new version here and replace this file with it:\n" + PortableDistribution.DownloadUri,
                "GalreLor Update", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        UpdateProgressWindow progressWindow = new() { Owner = owner };
        try
        {
            IsEnabled = false;
            progressWindow.Show();
            string installerPath = await DownloadUpdateAsync(update, progressWindow);
            // The progress window is closed and the main window enabled again before control
            // passes to the installer or restart.
            progressWindow.Close();
            IsEnabled = true;
            if (portable)
            {
                PortableDistribution.ReplaceAndRestart(installerPath);
            }
            else
            {
                StartUpdateInstaller(installerPath);
            }
            return true;
        }
        catch (System.ComponentModel.Win32Exception winEx) when (winEx.NativeErrorCode == 1223)
        {
            MessageBox.Show(owner, "The installation was canceled. GalreLor will continue without updating.",
                "GalreLor Update", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        catch (Exception ex)
        {
            App.ReportError("The update could not be installed", ex);
            return false;
        }
        finally
        {
            // After a failure the progress window may still be open; it is closed here, and the
            // main window is always enabled again.
            if (progressWindow.IsVisible)
            {
                progressWindow.Close();
            }
            IsEnabled = true;
        }
    }

    private HttpClient CreateUpdateHttpClient(HttpClientHandler handler)
    {
        HttpClient httpClient = new HttpClient(handler);
        // TryAddWithoutValidation adds the User-Agent value as given, without header parsing
        // rejecting it.
        httpClient.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", AlreDexProtocol.BuildUpdateUserAgent(VERSION));
        return httpClient;
    }

    /// <summary>
    /// Reads the signed manifest of the installer, or of the portable copy, and returns it once its
    /// signature checks out against the pinned key; throws when it cannot be fetched or verified.
    /// </summary>
    private async Task<UpdateInfo?> QueryLatestClientVersionAsync()
    {
        bool portable = PortableDistribution.IsPortable;
        // One 30 second token covers both the request and the body read.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // Redirects are not followed, so a 3xx reply reaches the status check below and throws.
        using var handler = new HttpClientHandler { AllowAutoRedirect = false };
        using var httpClient = CreateUpdateHttpClient(handler);
        using var response = await httpClient.GetAsync(
            portable ? PortableDistribution.ManifestUri : UPDATE_MANIFEST_URI,
            HttpCompletionOption.ResponseHeadersRead,
            timeout.Token);
        if (response.StatusCode != System.Net.HttpStatusCode.OK)
            throw new HttpRequestException($"The update server returned HTTP {(int)response.StatusCode}.");

        // The body read stops at the manifest byte limit, so an oversized reply cannot be read in
        // full.
        string json = await ReadLimitedUtf8Async(response.Content, UpdateManifestSecurity.MaximumManifestBytes, timeout.Token);

        Uri download = portable ? PortableDistribution.DownloadUri : UPDATE_SETUP_URI;
        // Verification is bound to the platform and to the file name of the download path. For
        // example, a download path ending in "/Setup.exe" is checked against "Setup.exe"; the
        // verified version is handed back through the out parameter.
        UpdateManifest manifest = UpdateManifestSecurity.ParseAndVerifyPinned(
            json,
            portable ? PortableDistribution.UpdatePlatform : "windows-x64",
            Path.GetFileName(download.AbsolutePath),
            out Version version);
        return new UpdateInfo(version, manifest);
    }

}
