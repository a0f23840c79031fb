/*
 * Handles the chat composer's mention picker, sends protocol messages to the room, and drives
 * several room controls: web viewers, live subtitles, chat translation and session recording.
 * Every outgoing action goes through SendMessage, which builds one RalbeZo DTO and writes it with
 * TryWriteDto. The toggles change a local field, refresh the matching button, and then send an
 * action string. Subtitle lines are kept per speaker in subtitleLines, and each line has its own
 * expiry timer. Exports read ChatEntry items from lstChat and transcriptExportEntries and write
 * them to HTML, the clipboard or a transcript file. chatExportDirty decides whether closing asks
 * to save first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using QuavoVex;
using GalreLor.Core.Chat;
using Microsoft.Win32;

namespace GalreLor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Finds the clicked item from the original source instead of SelectedItem, because the
        /// selection has not moved yet. Clicks outside any item, or on an item whose DataContext is
        /// not a MentionCandidate, fall through to the ListBox unchanged.
        /// </summary>
        private void lstMentions_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // PreviewMouseLeftButtonDown on the ListBox itself: the selection has not moved
            // yet.
            if (e.OriginalSource is not DependencyObject source) return;
            // ContainerFromElement walks up from the clicked visual to the ListBoxItem that holds
            // it, and yields null when the click is not inside an item.
            var item = ItemsControl.ContainerFromElement(lstMentions, source) as ListBoxItem;
            if (item?.DataContext is not MentionCandidate candidate) return;
            // Marking the event handled before ApplyMention stops the ListBox from also handling
            // the click as a normal selection.
            e.Handled = true;
            ApplyMention(candidate);
        }

        /// <summary>
        /// Any caret move or selection change re-evaluates the picker, so it follows the caret
        /// rather than only reacting to typed text.
        /// </summary>
        private void txtMessage_SelectionChanged(object sender, RoutedEventArgs e)
        {
            UpdateMentionPicker();
        }

        private void txtMessage_LostFocus(object sender, RoutedEventArgs e)
        {
            CloseMentionPicker();
        }

        // Activates the chat tab and focuses the input box. The order matters: SelectedItem
        // first, then Focus.
        private void FocusChatComposer()
        {
            // The tab switches even when the input box is disabled; only focus and caret placement
            // are skipped in that case.
            chatTabs.SelectedItem = tabChat;
            if (!txtMessage.IsEnabled)
            {
                return;
            }

            txtMessage.Focus();
            // Putting the caret at the end lets typing continue after the existing draft; a null
            // Text counts as length 0.
            txtMessage.CaretIndex = txtMessage.Text?.Length ?? 0;
        }
        /// <summary>
        /// Builds a RalbeZo from the current identity and room fields plus the optional arguments;
        /// the cursor coordinates are always zero here. Failures never reach the caller: a missing
        /// connection or a failed write returns silently, and exceptions are shown in a message
        /// box.
        /// </summary>
        private void SendMessage(string action, string message, string? clipboardRtf = null, string? clipboardHtml = null, string? clipboardError = null, Guid clipboardRequestId = default, Guid targetClientId = default, string? spokenLanguage = null, string? chatEcho = null, bool translateChat = false, bool keepRoomOpen = false, bool toRoomOwner = false)
        {
            try
            {
                // When there is no connection the message is dropped without notice, so callers
                // that changed local state (for example SetWebViewersAllowed) keep that state
                // anyway.
                if (client == null || !client.Connected)
                {
                    return;
                }

                var dto = new QuavoVex.RalbeZo
                {
                    Action = action,
                    ComputerName = Environment.MachineName,
                    DisplayName = displayName,
                    ClientId = MyClientId,
                    RoomId = connectedRoomId,
                    ChatMessage = message,
                    ClipboardRtf = clipboardRtf,
                    ClipboardHtml = clipboardHtml,
                    ClipboardError = clipboardError,
                    ClipboardRequestId = clipboardRequestId,
                    TargetClientId = targetClientId,
                    SpokenLanguage = spokenLanguage,
                    TranslateChat = translateChat,
                    KeepRoomOpen = keepRoomOpen,
                    ToRoomOwner = toRoomOwner,
                    CursorX = 0,
                    CursorY = 0
                };

                // If the write fails there is no local echo, so the chat never shows a message
                // that was not sent.
                if (!TryWriteDto(dto))
                {
                    return;
                }

                // Only CHAT actions with a non-empty message are echoed. With displayName "Host",
                // message "hi" and no chatEcho, the chat shows "Host (me): hi"; a given chatEcho
                // replaces that text entirely.
                if (action == "CHAT" && !string.IsNullOrEmpty(message))
                {
                    AddChat(chatEcho ?? $"{displayName} (me): {message}");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Send error: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns early when the window is already minimized, so windowStateBeforeSharing is never
        /// overwritten with Minimized, which would later restore the window to the minimized state.
        /// </summary>
        private void MinimizeForSharing()
        {
            if (WindowState == WindowState.Minimized)
            {
                return;
            }

            windowStateBeforeSharing = WindowState;
            minimizedForSharing = true;
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Returns when the button field is null. The overlay gets the same visibility condition
        /// and allowed state, so both buttons stay in step.
        /// </summary>
        private void UpdateWebViewersButton()
        {
            if (btnWebViewers == null)
            {
                return;
            }

            btnWebViewers.Visibility = isRoomOwner && webGatewayAvailable ? Visibility.Visible : Visibility.Collapsed;
            btnWebViewers.IsChecked = webViewersAllowed;
            btnWebViewers.Content = IconTextContent("globe.svg", webViewersAllowed ? "Web viewers allowed" : "Allow web viewers");
            btnWebViewers.ToolTip = webViewersAllowed
                ? "Anyone with the room number can watch in a browser. Click to disallow."
                : "Allow browser (web) viewers to join this room.";
            overlay?.UpdateWebViewersButton(isRoomOwner && webGatewayAvailable, webViewersAllowed);
        }

        private void btnWebViewers_Click(object sender, RoutedEventArgs e)
        {
            ToggleWebViewers();
        }

        /// <summary>
        /// Only a room owner with the web gateway available can toggle; a toggle made by the user
        /// is saved as the remembered preference.
        /// </summary>
        private void ToggleWebViewers()
        {
            if (!isRoomOwner || !webGatewayAvailable)
            {
                return;
            }

            SetWebViewersAllowed(!webViewersAllowed, persistAsPreference: true);
        }

        /// <summary>
        /// The order is: local flag, button refresh, server action, log, then the optional persist.
        /// The local flag changes even if SendMessage later drops the message.
        /// </summary>
        private void SetWebViewersAllowed(bool allowed, bool persistAsPreference = false)
        {
            webViewersAllowed = allowed;
            UpdateWebViewersButton();
            SendMessage(webViewersAllowed ? "WEB_VIEWERS_ALLOW" : "WEB_VIEWERS_REVOKE", string.Empty);
            AddLog(webViewersAllowed
                ? "Web viewers are now allowed to join this room."
                : "Web viewers are no longer allowed to join this room.");
            if (persistAsPreference)
            {
                UserSettings.SaveWebViewersAllowedPreferred(webViewersAllowed);
            }
        }

        /// <summary>
        /// Only switches web viewers on, and only for an owner with the gateway whose viewers are
        /// not yet allowed and whose saved preference is true. A saved false never revokes access.
        /// The value is not re-saved, because it came from settings.
        /// </summary>
        private void ApplyRememberedWebViewersPreference()
        {
            if (!isRoomOwner || !webGatewayAvailable || webViewersAllowed || !UserSettings.LoadWebViewersAllowedPreferred())
            {
                return;
            }

            SetWebViewersAllowed(true, persistAsPreference: false);
        }

        private void UpdateSessionNoticeBanner()
        {
            // The banner is shown when either flag is set, and its text picks one of three cases:
            // both, recording only, or transcription only.
            var showBanner = recordingActiveInRoom || transcriptionActiveInRoom;
            recordingBanner.Visibility = showBanner ? Visibility.Visible : Visibility.Collapsed;
            if (showBanner)
            {
                recordingBannerText.Text = recordingActiveInRoom && transcriptionActiveInRoom
                    ? "This session is being recorded and transcribed"
                    : recordingActiveInRoom
                        ? "This session is being recorded"
                        : "This session is being transcribed";
            }
        }

        /// <summary>
        /// Clears all three room flags and the subtitle overlay, then refreshes the banner and the
        /// subtitles button. Because UpdateSubtitlesButton also refreshes the translate switch,
        /// that switch is hidden as well.
        /// </summary>
        private void ResetSessionNotices()
        {
            recordingActiveInRoom = false;
            transcriptionActiveInRoom = false;
            transcriptionAvailable = false;
            ClearSubtitles();
            UpdateSessionNoticeBanner();
            UpdateSubtitlesButton();
        }

        private void ShowSubtitleLine(Guid speakerId, long segmentId, string text, bool final)
        {
            // The speaker's name is the own displayName for our own id, the connected client's
            // name when known, and "?" otherwise.
            var speakerName = speakerId == MyClientId
                ? displayName
                : (connectedClients.TryGetValue(speakerId, out var resolvedName) ? resolvedName : "?");

            // Each speaker has at most one line. A later segment from the same speaker replaces
            // that line's text instead of adding a new line.
            if (!subtitleLines.TryGetValue(speakerId, out var line))
            {
                // At most two lines at the same time.
                while (subtitleLines.Count >= 2)
                {
                    // The oldest line is the one with the lowest index among the overlay's
                    // children, since new lines are appended at the end. Updating a line does not
                    // move it, so "oldest" means first added. Example: A and B are shown and C
                    // arrives, so A's line is removed.
                    var oldestSpeaker = subtitleLines.OrderBy(entry => subtitleOverlay.Children.IndexOf(entry.Value.Container)).First().Key;
                    RemoveSubtitleLine(oldestSpeaker);
                }

                var textBlock = new TextBlock
                {
                    Foreground = Brushes.White,
                    FontSize = 20,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 900,
                    TextAlignment = TextAlignment.Center
                };

                // The background alpha of 192 out of 255 makes the box about 75% opaque.
                var container = new Border
                {
                    Background = new SolidColorBrush(Color.FromArgb(192, 43, 43, 43)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(38, 255, 255, 255)), // rgba(255,255,255,.15)
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(16, 8, 16, 8),
                    Margin = new Thickness(0, 4, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Child = textBlock
                };

                // Each line has its own timer, so every speaker's line expires independently,
                // SUBTITLE_LINGER after that speaker's last update.
                var expiry = new DispatcherTimer { Interval = SUBTITLE_LINGER };
                expiry.Tick += (_, _) => RemoveSubtitleLine(speakerId);

                line = new SubtitleLine { Container = container, Text = textBlock, Expiry = expiry };
                subtitleLines[speakerId] = line;
                subtitleOverlay.Children.Add(container);
            }

            line.SegmentId = segmentId;
            line.Text.Text = speakerName + ": " + text;

            // Stopping and restarting the timer resets its countdown, so a speaker who keeps
            // talking keeps the line visible.
            line.Expiry.Stop();
            line.Expiry.Start();
        }

        private void RemoveSubtitleLine(Guid speakerId)
        {
            // An unknown speaker id does nothing, so a timer tick after the line was already
            // removed or cleared has no effect.
            if (!subtitleLines.Remove(speakerId, out var line))
            {
                return;
            }

            // The timer is stopped so the removed line's tick cannot fire again.
            line.Expiry.Stop();
            subtitleOverlay.Children.Remove(line.Container);
        }

        private void ClearSubtitles()
        {
            // All timers are stopped before the dictionary is dropped; otherwise they would keep
            // ticking with nothing left to remove.
            foreach (var line in subtitleLines.Values)
            {
                line.Expiry.Stop();
            }

            subtitleLines.Clear();
            // Clears every child of the overlay, including any element not tracked in
            // subtitleLines.
            subtitleOverlay.Children.Clear();
        }

        private void UpdateSubtitlesButton()
        {
            if (btnSubtitles == null)
            {
                return;
            }

            // IsChecked is reset to the room flag, which overrides the toggle that the click
            // itself made. The button therefore only changes state once transcriptionActiveInRoom
            // changes.
            btnSubtitles.Visibility = isRoomOwner && transcriptionAvailable ? Visibility.Visible : Visibility.Collapsed;
            btnSubtitles.IsChecked = transcriptionActiveInRoom;
            btnSubtitles.ToolTip = transcriptionActiveInRoom
                ? "Live subtitles are on. Click to switch them off for everyone in this room."
                : "Turn on live subtitles and translation for everyone in this room. Room audio and chat messages are then processed by an external service.";
            UpdateTranslateChatButton();
        }

        private void UpdateTranslateChatButton()
        {
            if (btnTranslateChat == null)
            {
                return;
            }

            // Translation depends on the live subtitles: without them the switch
            // disappears.
            btnTranslateChat.Visibility = transcriptionActiveInRoom ? Visibility.Visible : Visibility.Collapsed;

            // The translate switch's state lives only in the button's own IsChecked; a null value
            // counts as off.
            var on = btnTranslateChat.IsChecked == true;
            txtTranslateChatState.Text = on ? "On" : "Off";
            translateChatStateBadge.Background = (Brush)FindResource(on ? "Success" : "Surface3");
            btnTranslateChat.ToolTip = on
                ? "Translate: your messages are translated for participants who speak another language. Code, quotes and links stay as written. Click to send in the original; Ctrl+Enter sends a single message in the original."
                : "Translate is off: your messages go out in the original. Click to have them translated for participants who speak another language.";
        }

        private void TranslateChat_Click(object sender, RoutedEventArgs e)
        {
            // The toggle button flips IsChecked itself, so this handler only refreshes the label,
            // badge colour and tooltip to match.
            UpdateTranslateChatButton();
        }

        private void Subtitles_Click(object sender, RoutedEventArgs e)
        {
            // Only the owner can switch subtitles, and only when transcription is available.
            if (!isRoomOwner || !transcriptionAvailable)
            {
                return;
            }

            // Sends the opposite of the current room state and does not change
            // transcriptionActiveInRoom here. The refresh that follows therefore puts the button
            // back to the unchanged state.
            SendMessage(transcriptionActiveInRoom ? "TRANSCRIPTION_STOPPED" : "TRANSCRIPTION_STARTED", string.Empty);
            UpdateSubtitlesButton();
        }

        private void UpdateRecordingButton()
        {
            if (btnRecording == null)
            {
                return;
            }

            // A demo room shows the button even without recording available; the click is then
            // blocked by BlockedByDemoMode.
            btnRecording.Visibility = isRoomOwner && (sessionRecordingAvailable || isDemoRoom) ? Visibility.Visible : Visibility.Collapsed;

            if (sessionVideoRecorder.IsRecording)
            {
                btnRecording.Style = (Style)FindResource("BtnIconDanger");
                // The elapsed time is recomputed on each call, so the label advances only as often
                // as this method is called.
                var elapsed = DateTime.UtcNow - recordingStartedAtUtc;
                btnRecording.ToolTip = $"Stop recording this session ({FormatRecordingElapsed(elapsed)}).";

                // The running time is shown live next to the red dot.
                txtRecordingElapsed.Text = FormatRecordingElapsed(elapsed);
                txtRecordingElapsed.Visibility = Visibility.Visible;

                // The recordingPulseActive guard starts the pulse once, instead of restarting it
                // on every refresh. The opacity runs from 1 to 0.25 over 0.8 s and back, forever.
                if (!recordingPulseActive)
                {
                    recordingPulseActive = true;
                    iconRecording.Source = LoadSvgIcon("record-active.svg", 16).Source;
                    var pulse = new System.Windows.Media.Animation.DoubleAnimation(1, 0.25, TimeSpan.FromSeconds(0.8))
                    {
                        AutoReverse = true,
                        RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever
                    };
                    iconRecording.BeginAnimation(UIElement.OpacityProperty, pulse);
                }
            }
            else
            {
                btnRecording.Style = (Style)FindResource("BtnIcon");
                btnRecording.ToolTip = isDemoRoom
                    ? "Recording a session as an MP4 file is available with a licence."
                    : "Record this session as a video file.";
                txtRecordingElapsed.Visibility = Visibility.Collapsed;

                if (recordingPulseActive)
                {
                    recordingPulseActive = false;
                    // Passing null removes the running animation; the opacity is then set back to
                    // 1 and the idle icon is restored.
                    iconRecording.BeginAnimation(UIElement.OpacityProperty, null);
                    iconRecording.Opacity = 1;
                    iconRecording.Source = LoadSvgIcon("record.svg", 16).Source;
                }
            }
        }

        /// <summary>
        /// Negative durations are clamped to zero. Below one hour the minutes are not padded: 75 s
        /// gives "1:15". From one hour on, hours are added: 3725 s gives "1:02:05".
        /// </summary>
        private static string FormatRecordingElapsed(TimeSpan elapsed)
        {
            if (elapsed < TimeSpan.Zero)
            {
                elapsed = TimeSpan.Zero;
            }

            return elapsed.TotalHours >= 1
                ? $"{(int)elapsed.TotalHours}:{elapsed.Minutes:D2}:{elapsed.Seconds:D2}"
                : $"{elapsed.Minutes}:{elapsed.Seconds:D2}";
        }

        private void btnRecording_Click(object sender, RoutedEventArgs e)
        {
            // The demo check comes first, so a demo room can neither start nor stop a recording
            // from this button.
            if (BlockedByDemoMode("session-recording", "Recording a session as an MP4 file is available with a licence."))
            {
                return;
            }

            if (sessionVideoRecorder.IsRecording)
            {
                StopSessionRecordingIfActive("You stopped recording this session.", showErrorDialog: true, announceStop: true);
            }
            else
            {
                StartSessionRecording();
            }
        }

        private string BuildRecordingOverlayText()
        {
            // Falls back to the machine name when the display name is blank. The room part appears
            // only when there is a room id and a client.
            var who = string.IsNullOrWhiteSpace(displayName) ? Environment.MachineName : displayName;
            var roomPart = connectedRoomId.Length > 0 && client != null ? " · Room " + FormatRoomIdForDisplay(connectedRoomId) : string.Empty;
            return $"{who}{roomPart} · {DateTime.Now:yyyy-MM-dd HH:mm:ss}";
        }

        private void UpdateRecordingFrameSource()
        {
            // While sharing, the recorder takes its frames from
            // CaptureLocalScreenFrameForRecording; null returns it to its own frame source.
            sessionVideoRecorder.SetFrameOverride(isSharing ? CaptureLocalScreenFrameForRecording : null);
        }

        /// <summary>
        /// The capture rectangle and target size are read once into locals, so the whole frame uses
        /// one set of values. The method copies the physical screen area, lets
        /// recordingFrameRestorer process it, and scales it onto a black target with letterboxing.
        /// It then returns the pixels as tightly packed 32-bit rows.
        /// </summary>
        private byte[] CaptureLocalScreenFrameForRecording()
        {
            var physX = _capturePhysX;
            var physY = _capturePhysY;
            var physW = _capturePhysW;
            var physH = _capturePhysH;
            var targetW = sessionVideoRecorder.TargetWidth;
            var targetH = sessionVideoRecorder.TargetHeight;
            using var source = new System.Drawing.Bitmap(physW, physH, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            using (var g = System.Drawing.Graphics.FromImage(source))
            {
                g.CopyFromScreen(physX, physY, 0, 0, new System.Drawing.Size(physW, physH), System.Drawing.CopyPixelOperation.SourceCopy);
            }

            recordingFrameRestorer.Restore(source);

            using var target = new System.Drawing.Bitmap(targetW, targetH, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            using (var g = System.Drawing.Graphics.FromImage(target))
            {
                g.Clear(System.Drawing.Color.Black);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                var rect = Video.SessionVideoRecorder.ComputeLetterboxRect(physW, physH, targetW, targetH);
                g.DrawImage(source, (float)rect.X, (float)rect.Y, (float)rect.Width, (float)rect.Height);
            }

            var data = target.LockBits(new System.Drawing.Rectangle(0, 0, targetW, targetH), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppRgb);
            try
            {
                // Four bytes per pixel. For a 1280x720 target this gives 5120 bytes per row and
                // 3,686,400 bytes in total.
                var stride = targetW * 4;
                var buffer = new byte[stride * targetH];
                // When the bitmap's stride equals the packed row size, one block copy is enough;
                // otherwise each row is copied separately, leaving out the padding at the end of
                // each bitmap row.
                if (data.Stride == stride)
                {
                    Marshal.Copy(data.Scan0, buffer, 0, buffer.Length);
                }
                else
                {
                    for (var y = 0; y < targetH; y++)
                    {
                        Marshal.Copy(data.Scan0 + y * data.Stride, buffer, y * stride, stride);
                    }
                }

                return buffer;
            }
            finally
            {
                // Unlocking in finally releases the bitmap bits even if a copy throws, before the
                // bitmap itself is disposed.
                target.UnlockBits(data);
            }
        }

        private void WriteRecordingChatHtml()
        {
            var path = recordingChatPath;
            // The path is cleared before anything else, so the export runs at most once per
            // recording, even when writing fails.
            recordingChatPath = null;
            if (path == null)
            {
                return;
            }
            // Collecting starts at recordingChatStartIndex, so only chat added after the recording
            // began is included.
            var entries = CollectChatExportEntries(recordingChatStartIndex);
            if (entries.Count == 0)
            {
                // No chat during the recording: no empty file is created.
                return;
            }

            try
            {
                // The heading time is the recording start converted to local time; write errors
                // are only logged.
                ChatHtmlExport.Write(path, connectedRoomId, recordingStartedAtUtc.ToLocalTime(), entries, "Aufnahme vom", ChatThumbnailEncoder.Encode);
                AddLog("Chat saved: " + path);
            }
            catch (Exception ex)
            {
                AddLog("The chat file could not be written: " + ex.Message);
            }
        }

        private List<ChatExportEntry> CollectChatExportEntries(int startIndex)
        {
            var entries = new List<ChatExportEntry>();
            // Items that are not a ChatEntry are skipped. A startIndex at or past the end gives an
            // empty list.
            for (var index = startIndex; index < lstChat.Items.Count; index++)
            {
                if (lstChat.Items[index] is ChatEntry chatEntry)
                {
                    // The translated text is preferred when present. The original text is attached
                    // only when HasTranslation is set, and a file path only for images.
                    entries.Add(new ChatExportEntry(chatEntry.Timestamp, chatEntry.TranslatedText ?? chatEntry.Text, chatEntry.IsImage ? chatEntry.FilePath : null, ChatExportKind.Chat, chatEntry.HasTranslation ? chatEntry.OriginalText : null));
                }
            }

            return entries;
        }

        private void btnSaveChat_Click(object sender, RoutedEventArgs e)
        {
            chatMenuPopup.IsOpen = false;
            TrySaveChatExport();
        }

        private void btnChatMenu_Click(object sender, RoutedEventArgs e)
        {
            chatMenuPopup.IsOpen = true;
        }

        private void chatMenuPopup_Opened(object sender, EventArgs e)
        {
            // Only chat entries count as content.
            btnCopyChat.IsEnabled = lstChat.Items.OfType<ChatEntry>().Any();
            // The subtitles copy button is enabled when any transcript entries exist.
            btnCopySubtitles.IsEnabled = transcriptExportEntries.Count > 0;
        }

        private void btnCopyChat_Click(object sender, RoutedEventArgs e)
        {
            chatMenuPopup.IsOpen = false;
            CopyConversationToClipboard("Chat", CollectChatExportEntries(0));
        }

        private void btnCopySubtitles_Click(object sender, RoutedEventArgs e)
        {
            chatMenuPopup.IsOpen = false;
            // ToList takes a copy of the current transcript entries for the export.
            CopyConversationToClipboard("Untertitel", transcriptExportEntries.ToList());
        }

        /// <summary>
        /// An empty list does nothing. The title adds the room id when there is one. One Build call
        /// produces plain text, HTML and RTF, which all go into a single DataObject.
        /// </summary>
        private void CopyConversationToClipboard(string kind, List<ChatExportEntry> entries)
        {
            if (entries.Count == 0)
            {
                return;
            }

            var title = string.IsNullOrWhiteSpace(connectedRoomId) ? kind : $"{kind} – Raum {connectedRoomId}";
            try
            {
                ChatClipboardImageEncoder.DeleteStaleFiles();
                var content = ChatClipboardExport.Build(title, entries, ChatClipboardImageEncoder.Encode);
                var data = new DataObject();
                data.SetData(DataFormats.UnicodeText, content.PlainText);
                // The HTML is wrapped in the Windows clipboard HTML format before it is stored;
                // the other formats are stored as they are.
                data.SetData(DataFormats.Html, ChatClipboardExport.ToWindowsHtmlFormat(content.Html));
                data.SetData(DataFormats.Rtf, content.Rtf);
                // Passing true keeps the data on the clipboard after the application exits.
                System.Windows.Clipboard.SetDataObject(data, true);
                FlashChatMenuDone();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "The " + (kind == "Chat" ? "chat" : "subtitles") + " could not be copied:\n" + ex.Message, "Copy", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Short confirmation: the "..." icon briefly shows a checkmark, then switches
        // back.
        private void FlashChatMenuDone()
        {
            iconChatMenu.Source = LoadSvgIcon("checkmark.svg", 14).Source;
            // The previous timer is stopped first, so a quick second copy is not switched back
            // early by the earlier timer.
            chatMenuDoneTimer?.Stop();
            chatMenuDoneTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            chatMenuDoneTimer.Tick += (_, _) =>
            {
                // The tick stops its timer, so the icon switches back once.
                chatMenuDoneTimer?.Stop();
                iconChatMenu.Source = LoadSvgIcon("more.svg", 14).Source;
            };
            chatMenuDoneTimer.Start();
        }

        // Merges the room's chat and subtitles (sorted by time) and saves them as HTML.
        private bool TrySaveChatExport()
        {
            // OrderBy is stable, so when a chat entry and a subtitle entry have the same timestamp
            // the chat entry stays first.
            var entries = CollectChatExportEntries(0).Concat(transcriptExportEntries).OrderBy(entry => entry.Timestamp).ToList();
            if (entries.Count == 0)
            {
                // Having nothing to save counts as success, so closing goes ahead; chatExportDirty
                // is left unchanged.
                return true;
            }

            var roomPart = string.IsNullOrWhiteSpace(connectedRoomId) ? string.Empty : connectedRoomId + "_";
            var dialog = new SaveFileDialog
            {
                FileName = SanitizeReceivedFileName($"AlreDex_Chat_{roomPart}{DateTime.Now:yyyyMMdd_HHmmss}.html"),
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                Filter = "HTML page (*.html)|*.html|All files (*.*)|*.*",
                DefaultExt = ".html"
            };
            // Cancelling the dialog returns false, which keeps the window open when this runs from
            // the closing prompt.
            if (dialog.ShowDialog(this) != true)
            {
                return false;
            }

            try
            {
                // The heading time is the earliest entry's timestamp; chatExportDirty is cleared
                // only after a successful write.
                ChatHtmlExport.Write(dialog.FileName, connectedRoomId, entries[0].Timestamp, entries, "Chatverlauf vom", ChatThumbnailEncoder.Encode);
                AddLog("Chat saved: " + dialog.FileName);
                chatExportDirty = false;
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "The chat could not be saved:\n" + ex.Message, "Save chat", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// A true result lets the window close. "Yes" closes only if saving succeeds, "No" closes
        /// without saving, and "Cancel" or dismissing the box keeps the window open.
        /// </summary>
        private bool ConfirmChatExportBeforeClosing()
        {
            if (!chatExportDirty)
            {
                return true;
            }

            var choice = MessageBox.Show(
                this,
                "This session's chat and subtitles have not been saved.\n\nSave them before closing?",
                "Close AlreDex",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);

            return choice switch
            {
                MessageBoxResult.Yes => TrySaveChatExport(),
                MessageBoxResult.No => true,
                _ => false
            };
        }

        private void AppendRecordingTranscriptLine(RalbeZo transcript)
        {
            // Writes only when a transcript path is set and the segment is final, so interim
            // segments never reach the file.
            if (recordingTranscriptPath == null || !transcript.TranscriptFinal)
            {
                return;
            }

            var speakerName = transcript.ClientId == MyClientId
                ? displayName
                : (connectedClients.TryGetValue(transcript.ClientId, out var resolvedName) ? resolvedName : "?");
            // Each final segment becomes one line with a local day.month.year timestamp, the
            // speaker's name and the text, and is appended as UTF-8.
            var line = $"{DateTime.Now:dd.MM.yyyy HH:mm:ss} {speakerName}: {transcript.TranscriptText}{Environment.NewLine}";
            try
            {
                File.AppendAllText(recordingTranscriptPath, line, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // The transcript is secondary: after an error it is stopped for
                // this recording.
                AddLog("The transcript file could not be written: " + ex.Message);
                // Clearing the path makes every later call return at the first check.
                recordingTranscriptPath = null;
            }
        }
    }
}
