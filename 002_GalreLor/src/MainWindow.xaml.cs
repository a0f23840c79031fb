/*
 * Builds and drives the rooms tab of the main window. It makes participant rows with owner
 * moderation buttons, a "..." menu per room for the browser password and name release, a cached
 * password editor, and the footer where a room name and an optional PIN are typed. Footer input is
 * filtered per keystroke, reformatted on every text change and validated again before any action.
 * Actions go out as unawaited messages through TryWriteDto or as awaited server requests, and the
 * shared roomsRequestRunning flag makes a second request return at once while one is running.
 * Entering a room while disconnected stores the room and PIN and connects; while connected it
 * reconnects to the new room, can fall back to the previous one, then sorts out recording and
 * camera.
 */
using QuavoVex;
using GalreLor.Core.Rooms;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GalreLor
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The row has two columns: the name stretches and the moderation panel takes its natural
        /// width on the right. Controls appear only when connected and the row is not the local
        /// client. The room must also be either the current room with this client as owner, or an
        /// Open room while CanOpenFurtherRooms is true.
        /// </summary>
        private Grid CreateRoomParticipantRow(RoomListEntry room, OwnedRoomParticipant participant)
        {
            // isMe both adds the " (you)" suffix and keeps the moderation panel off the local
            // client's own row.
            var isMe = participant.ClientId == MyClientId;
            var row = new Grid
            {
                Margin = new Thickness(24, 0, 4, 4),
                MinHeight = 26
            };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Example: a participant named "Guest" who is a browser viewer and not the local
            // client shows as "Guest · Browser". The ellipsis trimming keeps a long name from
            // pushing the buttons in column 1 out of view.
            row.Children.Add(new TextBlock
            {
                Text = participant.DisplayName + (isMe ? " (you)" : string.Empty) +
                    (participant.IsWebViewer ? " · Browser" : string.Empty),
                Foreground = (Brush)FindResource("TextSec"),
                FontSize = 12.5,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            });

            // Owner buttons - never on the own row.
            if (client != null && !isMe &&
                ((room.State == RoomListState.Current && isRoomOwner) ||
                 (CanOpenFurtherRooms && room.State == RoomListState.Open)))
            {
                var controls = new StackPanel { Orientation = Orientation.Horizontal, Tag = RoomControlsTag };
                // Live while the owner has not muted this microphone. The button only ever sends
                // the mute action, so once the flag is set it is disabled and the tooltip reports
                // the state instead.
                controls.Children.Add(CreateModerationButton("IconMicSmall", !participant.MicrophoneMutedByOwner,
                    participant.MicrophoneMutedByOwner ? "Microphone switched off" : "Switch the microphone off",
                    () => SendRoomModeration("MUTE_PARTICIPANT_MICROPHONE", room, participant)));
                // Same pattern as the microphone button, driven by SpeakerMutedByOwner and sending
                // the speaker mute action.
                controls.Children.Add(CreateModerationButton("IconSpeakerSmall", !participant.SpeakerMutedByOwner,
                    participant.SpeakerMutedByOwner ? "Room sound switched off" : "Switch the room sound off",
                    () => SendRoomModeration("MUTE_PARTICIPANT_SPEAKER", room, participant)));
                // Always live. The click goes through KickRoomParticipant, which asks for
                // confirmation before anything is sent.
                var kick = CreateModerationButton("IconClose", true,
                    "Remove this participant from the room for about 1 hour.",
                    () => KickRoomParticipant(room, participant));
                // Overrides the Success brush that CreateModerationButton gave this live button,
                // so kick stands out from the mute buttons.
                kick.Background = (Brush)FindResource("Danger");
                controls.Children.Add(kick);
                // Column 1 is the Auto-width column, so the panel sits right of the name.
                Grid.SetColumn(controls, 1);
                row.Children.Add(controls);
            }

            return row;
        }

        /// <summary>
        /// live sets both IsEnabled and the green Success background. A disabled button keeps the
        /// style's own background and receives no clicks, so the action cannot run for it.
        /// </summary>
        private Button CreateModerationButton(string iconKey, bool live, string toolTip, Action click)
        {
            var button = new Button
            {
                Style = (Style)FindResource("BtnIcon"),
                Width = 26,
                Height = 24,
                Margin = new Thickness(5, 0, 0, 0),
                IsEnabled = live,
                ToolTip = toolTip,
                Content = new Image
                {
                    Width = 12, Height = 12,
                    Source = (ImageSource)FindResource(iconKey)
                }
            };
            if (live) button.Background = (Brush)FindResource("Success");
            button.Click += (_, _) => click();
            return button;
        }

        /// <summary>
        /// Every click first clears the rooms error line so a message from an earlier action does
        /// not linger; the action itself may then show a new one.
        /// </summary>
        private Button CreateRoomsTabButton(string text, string styleKey, string toolTip, Action click)
        {
            var button = new Button
            {
                Content = text,
                Style = (Style)FindResource(styleKey),
                Padding = new Thickness(10, 3, 10, 3),
                FontSize = 12,
                Margin = new Thickness(5, 0, 0, 0),
                ToolTip = toolTip
            };
            button.Click += (_, _) => { ClearRoomsError(); click(); };
            return button;
        }

        /// <summary>
        /// '...' next to a room row: everything about the room's name and password
        /// on one place, so the row itself stays about going in.
        /// </summary>
        private Button CreateRoomMenuButton(RoomListEntry row)
        {
            // The menu is built each time the row is rendered and captures this row's state. Its
            // labels and enabled flags reflect the state at render time, and the next render
            // builds a fresh menu.
            var menu = new ContextMenu();
            AddMenuItem(row.HasPassword ? "Change browser password…" : "Set browser password…",
                () => OpenRoomPasswordEditor(row.RoomId), enabled: true);
            if (row.HasPassword)
            {
                // Passing null as the password clears the room's owner secret. The task is not
                // awaited; SetRoomPasswordFromTabAsync catches its own failures and shows them in
                // the error line.
                AddMenuItem("Remove browser password", () => _ = SetRoomPasswordFromTabAsync(row.RoomId, null), enabled: true);
            }

            menu.Items.Add(new Separator());
            // Only a Closed room can have its name released. For any other state the item stays
            // visible but disabled, with a hint in its label.
            var releasable = row.State == RoomListState.Closed; // otherwise: switch offline first
            AddMenuItem(releasable ? "Release name" : "Release name (switch it offline first)",
                () => _ = ReleaseRoomNameFromTabAsync(row.RoomId), releasable);

            var more = new Button
            {
                Style = (Style)FindResource("BtnIcon"),
                Width = 26,
                Height = 26,
                Margin = new Thickness(5, 0, 0, 0),
                Background = Brushes.Transparent,
                ToolTip = "More",
                Content = LoadSvgIcon("more.svg", 14)
            };
            // The menu is not attached through the ContextMenu property, so a left click opens it
            // by hand and anchors it to this button.
            more.Click += (_, _) =>
            {
                menu.PlacementTarget = more;
                menu.IsOpen = true;
            };
            return more;

            // A local function so every item lands in the menu created above; enabled false leaves
            // the item shown but not clickable.
            void AddMenuItem(string text, Action action, bool enabled)
            {
                var item = new MenuItem { Header = text, IsEnabled = enabled };
                item.Click += (_, _) => action();
                menu.Items.Add(item);
            }
        }

        /// <summary>
        /// While roomPasswordEditor is set, the cached panel is returned as is, together with the
        /// roomId captured when it was first built. CloseRoomPasswordEditor clears the cache, so
        /// the next call builds a fresh editor.
        /// </summary>
        private StackPanel GetRoomPasswordEditor(string roomId)
        {
            if (roomPasswordEditor != null) return roomPasswordEditor;

            var editor = new StackPanel { Margin = new Thickness(24, 0, 6, 6) };
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // MaxLength only caps what can be typed. The real rule is checked by
            // TryNormalizeRoomPassword when Save runs.
            var txtPassword = new PasswordBox
            {
                Height = 28,
                MaxLength = 32,
                Background = (Brush)FindResource("AppBg"),
                Foreground = (Brush)FindResource("TextPri"),
                CaretBrush = (Brush)FindResource("TextPri"),
                BorderBrush = (Brush)FindResource("Surface2"),
                VerticalContentAlignment = VerticalAlignment.Center,
                ToolTip = "At least 8 digits."
            };
            // If validation fails, the error is shown and nothing is sent. Otherwise the password
            // is set without awaiting, and the busy guard in SetRoomPasswordFromTabAsync drops
            // repeated clicks while a save runs.
            var btnSave = CreateRoomsTabButton("Save", "BtnAccent", "Set this room's browser password.", () =>
            {
                if (!TryNormalizeRoomPassword(txtPassword.Password, out var password, out var passwordError))
                {
                    ShowRoomsError(passwordError);
                    return;
                }

                _ = SetRoomPasswordFromTabAsync(roomId, password);
            });
            var btnCancel = CreateRoomsTabButton("Cancel", "BtnNeutral", "Keep the password as it is.", CloseRoomPasswordEditor);

            // Raising the Click event sends Enter through the same handler as the button,
            // including the error clearing done in CreateRoomsTabButton.
            void SubmitPassword()
            {
                btnSave.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }

            txtPassword.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Enter)
                    return;

                // Marked handled so the Enter key is not processed any further once the save has
                // been triggered.
                e.Handled = true;
                SubmitPassword();
            };

            row.Children.Add(txtPassword);
            Grid.SetColumn(btnSave, 1);
            row.Children.Add(btnSave);
            Grid.SetColumn(btnCancel, 2);
            row.Children.Add(btnCancel);
            editor.Children.Add(row);
            editor.Children.Add(new TextBlock
            {
                Text = "Whoever enters it in the browser co-owns this room - and only this one.",
                Foreground = (Brush)FindResource("TextMut"),
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 3, 0, 0)
            });

            // The caller places the panel in the visual tree only after this method returns, so
            // focusing right away would have nothing to focus. Deferring to Input priority runs it
            // once the editor is laid out.
            Dispatcher.BeginInvoke(new Func<bool>(() => txtPassword.Focus()), System.Windows.Threading.DispatcherPriority.Input);
            roomPasswordEditor = editor;
            return editor;
        }

        /// <summary>
        /// Clearing both the room id and the cached panel before re-rendering makes the editor
        /// disappear, and the next GetRoomPasswordEditor call builds a new one.
        /// </summary>
        private void CloseRoomPasswordEditor()
        {
            roomPasswordEditorRoomId = null;
            roomPasswordEditor = null;
            RenderRoomsTab();
        }

        /// <summary>
        /// Adds event handlers and children to the footer controls, so it must run once; a second
        /// call would double every handler and child.
        /// </summary>
        private void BuildRoomsTabFooter()
        {
            txtRoomsTyped.ToolTip = "Another room: a name or number, letters and digits.";
            // Any typed chunk containing a character that is not an ASCII letter or digit is
            // rejected whole. Text that reaches the box another way, such as setting Text in code,
            // is tidied by RoomsTyped_TextChanged instead.
            txtRoomsTyped.PreviewTextInput += (_, e) =>
                e.Handled = string.IsNullOrEmpty(e.Text) || !e.Text.All(char.IsAsciiLetterOrDigit);
            txtRoomsTyped.TextChanged += RoomsTyped_TextChanged;
            txtRoomsTyped.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Enter)
                    return;

                e.Handled = true;
                EnterTypedRoom();
            };

            // Gives the five footer buttons the same padding, font size and left spacing as the
            // buttons made by CreateRoomsTabButton.
            foreach (var button in new[] { btnRoomsRandom, btnRoomsTypedOpen, btnRoomsTypedEnter, btnRoomsReserve, btnRoomsRandomPin })
            {
                button.Padding = new Thickness(10, 3, 10, 3);
                button.FontSize = 12;
                button.Margin = new Thickness(5, 0, 0, 0);
            }
            btnRoomsRandom.Style = (Style)FindResource("BtnNeutral");
            btnRoomsRandom.ToolTip = "Ask the server for a free random room number.";
            btnRoomsRandom.Click += async (_, _) => await GenerateTypedRoomAsync();
            btnRoomsTypedOpen.Style = (Style)FindResource("BtnSuccess");
            btnRoomsTypedOpen.ToolTip = "Open this room for a group and stay where you are.";
            // Opens the room for others without leaving the current one. UpdateRoomsTabFooter
            // shows this button only when connected and CanOpenFurtherRooms is true.
            btnRoomsTypedOpen.Click += (_, _) =>
            {
                if (!TryGetTypedRoom(out var roomId))
                    return;

                SendOwnedRoomAction("OWNED_ROOM_OPEN", roomId);
                txtRoomsTyped.Clear();
            };
            btnRoomsTypedEnter.Style = (Style)FindResource("BtnAccent");
            btnRoomsTypedEnter.ToolTip = "Go into this room.";
            btnRoomsTypedEnter.Click += (_, _) => EnterTypedRoom();
            btnRoomsReserve.Style = (Style)FindResource("BtnNeutral");
            btnRoomsReserve.Margin = new Thickness(0, 5, 0, 0);
            btnRoomsReserve.HorizontalAlignment = HorizontalAlignment.Left;
            btnRoomsReserve.ToolTip = "Nobody else can use a reserved name. It stays in your list.";
            // The handler is async void. ReserveTypedRoomAsync catches its own exceptions, so none
            // escape into the dispatcher.
            btnRoomsReserve.Click += async (_, _) => await ReserveTypedRoomAsync();

            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(txtRoomsTyped);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            buttons.Children.Add(btnRoomsRandom);
            buttons.Children.Add(btnRoomsTypedOpen);
            buttons.Children.Add(btnRoomsTypedEnter);
            Grid.SetColumn(buttons, 1);
            row.Children.Add(buttons);

            // The optional PIN sits under the room name; it only matters when going into a room.
            txtRoomsPin.ToolTip = "Optional 4-digit PIN for the room you go into - a new room gets it, a protected room needs it.";
            // Only digits get through here. The 4-digit length is enforced later by
            // TryNormalizePin in EnterRoom.
            txtRoomsPin.PreviewTextInput += (_, e) =>
                e.Handled = string.IsNullOrEmpty(e.Text) || !e.Text.All(char.IsAsciiDigit);
            btnRoomsRandomPin.Style = (Style)FindResource("BtnNeutral");
            btnRoomsRandomPin.ToolTip = "Fill in a random 4-digit PIN.";
            btnRoomsRandomPin.Click += (_, _) => txtRoomsPin.Text = RoomIdText.GenerateRandomPin();
            roomsPinRow.Margin = new Thickness(0, 8, 0, 0);
            roomsPinRow.Children.Add(new TextBlock
            {
                Text = "PIN",
                Foreground = (Brush)FindResource("TextSec"),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });
            roomsPinRow.Children.Add(txtRoomsPin);
            roomsPinRow.Children.Add(btnRoomsRandomPin);

            txtRoomsError.Foreground = (Brush)FindResource("Danger");
            txtRoomsError.FontSize = 12;
            txtRoomsError.TextWrapping = TextWrapping.Wrap;
            txtRoomsError.Margin = new Thickness(0, 6, 0, 0);
            txtRoomsError.Visibility = Visibility.Collapsed;

            // Footer order from top to bottom: heading, name row with buttons, reserve button, PIN
            // row, error line.
            roomsTabFooter.Children.Add(new TextBlock
            {
                Text = "ANOTHER ROOM",
                Foreground = (Brush)FindResource("TextSec"),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(2, 0, 0, 5)
            });
            roomsTabFooter.Children.Add(row);
            roomsTabFooter.Children.Add(btnRoomsReserve);
            roomsTabFooter.Children.Add(roomsPinRow);
            roomsTabFooter.Children.Add(txtRoomsError);
        }

        /// <summary>
        /// Runs after every edit of the room name. Open and Enter need a valid name. Reserve is
        /// hidden when the normalized id is already reserved, compared without case, so "abc"
        /// matches a reserved "ABC". The PIN row shows only while disconnected, because EnterRoom
        /// reads the PIN only in that case.
        /// </summary>
        private void UpdateRoomsTabFooter()
        {
            var onServer = client != null;
            var roomValid = TryNormalizeRoomId(txtRoomsTyped.Text, out var roomId);
            btnRoomsTypedOpen.Visibility = onServer && CanOpenFurtherRooms ? Visibility.Visible : Visibility.Collapsed;
            btnRoomsTypedOpen.IsEnabled = roomValid;
            btnRoomsTypedEnter.IsEnabled = roomValid;
            btnRoomsReserve.Visibility = roomValid && !reservedRoomIds.Contains(roomId, StringComparer.OrdinalIgnoreCase)
                ? Visibility.Visible
                : Visibility.Collapsed;
            roomsPinRow.Visibility = onServer ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Setting Text below raises TextChanged again from inside this handler. The
        /// normalizingRoomsTypedText flag makes that nested call return at once instead of
        /// recursing.
        /// </summary>
        private void RoomsTyped_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (normalizingRoomsTypedText) return;

            var oldText = txtRoomsTyped.Text ?? string.Empty;
            var newText = RoomIdText.SanitizeEditorText(oldText);

            if (!string.Equals(oldText, newText, StringComparison.Ordinal))
            {
                // The caret is stored as a count of letters and digits before it, so it can be
                // placed again in the reformatted text. Example: in "ab c" with the caret at index
                // 4 the count is 3, and DisplayCaretIndex receives 3. Clamp keeps Take within the
                // text when the caret index is out of range.
                var alphanumericCountBeforeCaret = oldText
                    .Take(Math.Clamp(txtRoomsTyped.CaretIndex, 0, oldText.Length))
                    .Count(char.IsAsciiLetterOrDigit);

                normalizingRoomsTypedText = true;
                try
                {
                    // The try/finally makes sure the guard flag is reset even if setting the text
                    // or caret throws.
                    txtRoomsTyped.Text = newText;
                    txtRoomsTyped.CaretIndex = RoomIdText.DisplayCaretIndex(newText, alphanumericCountBeforeCaret);
                }
                finally
                {
                    normalizingRoomsTypedText = false;
                }
            }

            // Runs for every user edit, even when no reformatting happened, so errors clear and
            // button states follow the text.
            ClearRoomsError();
            UpdateRoomsTabFooter();
        }

        /// <summary>
        /// Validates and normalizes the typed name. On failure it shows the standard invalid-id
        /// message, so callers only need to return.
        /// </summary>
        private bool TryGetTypedRoom(out string roomId)
        {
            if (TryNormalizeRoomId(txtRoomsTyped.Text, out roomId))
                return true;

            ShowRoomsError(RoomIdText.InvalidRoomIdMessage);
            return false;
        }

        private void EnterTypedRoom()
        {
            // The normalized id is already held in roomId, so the box can be cleared before
            // entering.
            if (!TryGetTypedRoom(out var roomId)) return;
            txtRoomsTyped.Clear();
            EnterRoom(roomId);
        }

        /// <summary>
        /// Shares the busy flag with the other server requests, so it does nothing while any of
        /// them runs.
        /// </summary>
        private async Task GenerateTypedRoomAsync()
        {
            if (roomsRequestRunning) return;

            roomsRequestRunning = true;
            btnRoomsRandom.IsEnabled = false;
            ClearRoomsError();

            try
            {
                var answer = await SendRoomReservationRequestAsync(
                    new RalbeZo { Action = "GENERATE_ROOM_ID" });

                // Success needs both the expected reply action and a non-empty id. Any other
                // answer is treated as a refusal, and the server's chat message is shown when it
                // has one.
                if (answer.Action == "GENERATED_ROOM_ID" && !string.IsNullOrEmpty(answer.RoomId))
                {
                    // Assigning Text raises RoomsTyped_TextChanged, which sanitizes the text and
                    // refreshes the footer buttons. The caret is then put at the end.
                    txtRoomsTyped.Text = FormatRoomIdForDisplay(answer.RoomId);
                    txtRoomsTyped.Focus();
                    txtRoomsTyped.CaretIndex = txtRoomsTyped.Text.Length;
                }
                else
                {
                    ShowRoomsError(string.IsNullOrWhiteSpace(answer.ChatMessage)
                        ? "The server did not hand out a room number."
                        : answer.ChatMessage);
                }
            }
            catch (Exception ex)
            {
                // Covers connection or protocol failures thrown by the request itself, as opposed
                // to a refusal that arrives as a normal answer.
                ShowRoomsError("Could not get a random room: " + ex.Message);
            }
            finally
            {
                // Reset in finally so the flag and button come back even after an exception.
                roomsRequestRunning = false;
                btnRoomsRandom.IsEnabled = true;
            }
        }

        /// <summary>
        /// When disconnected, the PIN is validated and stored with the room for ToggleConnection to
        /// connect with. When connected, the switch path is used with an empty PIN, so a typed PIN
        /// is ignored there.
        /// </summary>
        private void EnterRoom(string roomId)
        {
            if (client == null)
            {
                if (!RoomIdText.TryNormalizePin(txtRoomsPin.Text, out var pin))
                {
                    ShowRoomsError("The PIN has 4 digits.");
                    return;
                }

                requestedRoomId = roomId;
                requestedRoomPin = pin;
                ToggleConnection();
                return;
            }

            SwitchToRoom(roomId, string.Empty);
        }

        /// <summary>
        /// Closing an owned room is an explicit action, with a confirmation when
        /// participants are still inside.
        /// </summary>
        private bool CloseOwnedRoom(RoomListEntry room)
        {
            // A confirmation is asked only when participants are present; an empty room closes at
            // once. Declining returns false and sends nothing.
            if (room.Participants.Count > 0 &&
                MessageBox.Show(this,
                    $"Close room {FormatRoomIdForDisplay(room.RoomId)}? " +
                    $"The {room.Participants.Count} participant(s) in it are disconnected.",
                    "Close room", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return false;
            }

            SendOwnedRoomAction("OWNED_ROOM_CLOSE", room.RoomId);
            return true;
        }

        private void SendOwnedRoomAction(string action, string roomId)
        {
            // RoomId carries the room this client is connected to, while TargetRoomId names the
            // room being acted on, which may be a different one.
            TryWriteDto(new RalbeZo
            {
                Action = action,
                ClientId = MyClientId,
                RoomId = connectedRoomId,
                ComputerName = Environment.MachineName,
                DisplayName = displayName,
                TargetRoomId = roomId
            });
        }

        private void SendRoomModeration(string action, RoomListEntry room, OwnedRoomParticipant participant)
        {
            // Does nothing without a live connection, so a click on a stale row while offline
            // sends nothing.
            if (client?.Connected != true)
            {
                return;
            }

            // TargetRoomId stays null for the current room and names the room only for other open
            // rooms.
            TryWriteDto(new RalbeZo
            {
                Action = action,
                ClientId = MyClientId,
                RoomId = connectedRoomId,
                ComputerName = Environment.MachineName,
                DisplayName = displayName,
                TargetClientId = participant.ClientId,
                TargetRoomId = room.State == RoomListState.Current ? null : room.RoomId
            });
        }

        private void KickRoomParticipant(RoomListEntry room, OwnedRoomParticipant participant)
        {
            // The kick is sent only on an explicit Yes; closing the dialog counts as No.
            if (MessageBox.Show(this,
                $"Remove {participant.DisplayName} from room {FormatRoomIdForDisplay(room.RoomId)} for about 1 hour?",
                "Kick participant", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                SendRoomModeration("KICK_PARTICIPANT", room, participant);
            }
        }

        /// <summary>
        /// The busy check comes before validation. An invalid name therefore shows its error
        /// without setting the flag or disabling the button.
        /// </summary>
        private async Task ReserveTypedRoomAsync()
        {
            if (roomsRequestRunning) return;
            if (!TryGetTypedRoom(out var roomId)) return;

            roomsRequestRunning = true;
            btnRoomsReserve.IsEnabled = false;
            ClearRoomsError();

            try
            {
                var outcome = await ReserveRoomNameAsync(roomId);
                if (outcome.Success)
                {
                    // The name box is cleared only on success, so a refused name stays in the box
                    // to be corrected.
                    ApplyReservationOutcome(outcome);
                    txtRoomsTyped.Clear();
                }
                else
                {
                    ShowRoomsError(outcome.ErrorMessage ?? "Could not reserve this room name.");
                }
            }
            catch (Exception ex)
            {
                ShowRoomsError("Could not reserve this room name: " + ex.Message);
            }
            finally
            {
                roomsRequestRunning = false;
                btnRoomsReserve.IsEnabled = true;
            }
        }

        /// <summary>
        /// Unlike the reserve and random actions, this disables no button; the busy flag alone
        /// stops overlapping requests.
        /// </summary>
        private async Task ReleaseRoomNameFromTabAsync(string roomId)
        {
            if (roomsRequestRunning) return;
            roomsRequestRunning = true;

            try
            {
                var outcome = await ReleaseRoomNameAsync(roomId);
                if (outcome.Success)
                {
                    ApplyReservationOutcome(outcome);
                    return;
                }

                ShowRoomsError(outcome.ErrorMessage ?? "Could not release this room name.");
            }
            catch (Exception ex)
            {
                ShowRoomsError("Could not release this room name: " + ex.Message);
            }
            finally
            {
                roomsRequestRunning = false;
            }
        }

        /// <summary>
        /// Returns false right away, without any message, while another rooms request runs. A null
        /// password removes the owner secret and sends a null salt and secret.
        /// </summary>
        private async Task<bool> SetRoomPasswordFromTabAsync(string roomId, string? password)
        {
            if (roomsRequestRunning) return false;
            roomsRequestRunning = true;

            try
            {
                // The variable named hash holds a freshly generated salt. The password is then
                // hashed with that salt, and the salt and hash are sent together.
                var hash = password == null ? null : OwnerSecretHasher.GenerateSalt();
                var secret = password == null ? null : OwnerSecretHasher.Hash(password, hash);
                var outcome = await SetRoomOwnerSecretAsync(roomId, secret, hash);
                if (!outcome.Success)
                {
                    ShowRoomsError(outcome.ErrorMessage ?? "The browser password could not be saved.");
                    return false;
                }

                // The server's list of rooms with an owner secret replaces the local one. The
                // re-render then rebuilds every room menu, so labels switch between Set and
                // Change.
                roomIdsWithPassword = outcome.RoomIdsWithOwnerSecret.ToList();
                RenderRoomsTab();
                return true;
            }
            catch (Exception ex)
            {
                ShowRoomsError("The browser password could not be saved: " + ex.Message);
                return false;
            }
            finally
            {
                roomsRequestRunning = false;
            }
        }

        /// <summary>
        /// Returns at once when disconnected or when the target is the current room, compared
        /// without case. Otherwise it leaves the current room, joins the target and, if joining
        /// fails, may rejoin the previous room.
        /// </summary>
        private void SwitchToRoom(string roomId, string pin)
        {
            if (client == null || string.Equals(roomId, connectedRoomId, StringComparison.OrdinalIgnoreCase)) return;

            var previousRoomId = connectedRoomId!;
            var previousPin = requestedRoomPin;
            // Falling back to the previous room is allowed only for a supporter who owns the
            // current room, and never from demo or trial rooms. The same flag tells the leave to
            // keep that room open, so it can be rejoined.
            var rejoinPrevious = isSupporter && isRoomOwner && !isDemoRoom && !isTrialRoom;
            // Captured before leaving, because the camera state goes away with the connection. It
            // stays null unless the camera was wanted.
            var restoreCamera = mediaCoordinator?.CameraDesired == true ? activeCameraDeviceIndex : null;
            switchingRooms = true;
            leaveKeepsRoomOpen = rejoinPrevious;

            try
            {
                // The first toggle disconnects. If the client is still set, leaving failed and the
                // switch stops, still connected to the old room.
                ToggleConnection();
                if (client != null) return;

                requestedRoomId = roomId;
                requestedRoomPin = pin;
                ToggleConnection();

                // Only a failed join to the new room leads here. The previous room is rejoined
                // with the PIN it was entered with.
                if (client == null && rejoinPrevious)
                {
                    AddLog($"Back to room {FormatRoomIdForDisplay(previousRoomId)}.");
                    requestedRoomId = previousRoomId;
                    requestedRoomPin = previousPin;
                    ToggleConnection();
                }
            }
            finally
            {
                // Both flags are reset in finally, so a failed or thrown switch does not leave
                // them set for later disconnects.
                switchingRooms = false;
                leaveKeepsRoomOpen = false;
            }

            // When the switch ends with no connection, both mute flags are reset and the buttons
            // are refreshed to match.
            if (client == null)
            {
                microphoneMuted = false;
                speakerMuted = false;
                UpdateMuteMicrophoneButton();
                UpdateMuteSpeakerButton();
            }

            ContinueRecordingAfterRoomSwitch();

            // The camera is restored only when a connection exists after the switch, and the
            // restore is not awaited.
            if (client != null && restoreCamera is { } cameraIndex)
            {
                _ = RestoreCameraAfterRoomSwitchAsync(cameraIndex);
            }
        }

        /// <summary>
        /// A running recording goes on after a room switch when the new room may be
        /// recorded; otherwise it stops.
        /// </summary>
        private void ContinueRecordingAfterRoomSwitch()
        {
            // Does nothing when no recording runs. Otherwise it keeps the recording only in an
            // owned, non-demo room where recording is available and a connection exists.
            if (!sessionVideoRecorder.IsRecording)
                return;

            if (client == null || !isRoomOwner || !sessionRecordingAvailable || isDemoRoom)
            {
                // The stop message tells apart a failed switch (no connection) from a room that
                // may not be recorded.
                StopSessionRecordingIfActive(client == null
                    ? "Recording stopped because the room switch did not succeed."
                    : "Recording stopped: you may only record in your own rooms, and room " +
                      FormatRoomIdForDisplay(connectedRoomId) + " is not one of them.");
                return;
            }

            // The frame source is updated so the recording follows the new room, and the new room
            // is told that recording is on.
            UpdateRecordingFrameSource();
            UpdateRecordingButton();
            SendMessage("RECORDING_STARTED", string.Empty);
            AddLog($"The recording continues in room {FormatRoomIdForDisplay(connectedRoomId)}.");
        }
    }
}
