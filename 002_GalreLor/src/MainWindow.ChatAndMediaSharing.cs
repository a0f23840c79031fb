/*
 * Handles room-name reservation replies, the chat, transcript and log lists, the camera and
 * screen-sharing controls that drive a shared media coordinator, the keep-alive ping and the
 * room-termination notices. Server replies are turned into outcome records. Chat and transcript
 * entries are built on the UI thread and mark the export as dirty. The toggle handlers pick a
 * device or monitor, give a capture object to the coordinator and ask it for the change. The
 * coordinator's MediaStateChanged event then runs HandleCoordinatorMediaStateChanged, which works
 * out the sharer and rebuilds the overlay, cursor thread, remote-control state and camera grid. A
 * background loop pings every 20 seconds and schedules connection-loss handling once per client
 * when pongs stop arriving or a write fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Documents;
using QuavoVex;
using GalreLor.Audio;
using GalreLor.Core.Chat;
using GalreLor.Core.Media;
using GalreLor.Core.Rooms;
using GalreLor.Media;

namespace GalreLor
{
    public partial class MainWindow : Window
    {
        private async Task<RoomNameReservationOutcome> ReleaseRoomNameAsync(string roomId)
        {
            // Uses the same reply converter as the other reservation requests, so a release counts
            // as successful only when the server answers RESERVED_ROOMS with the updated lists.
            return ToRoomNameReservationOutcome(await SendRoomReservationRequestAsync(new RalbeZo
            {
                Action = "RELEASE_ROOM_NAME",
                RoomId = roomId
            }));
        }

        private async Task<OwnerSecretOutcome> SetRoomOwnerSecretAsync(
            string roomId,
            string ownerSecretHash,
            string ownerSecretSalt)
        {
            var response = await SendRoomReservationRequestAsync(new RalbeZo
            {
                Action = "SET_OWNER_SECRET",
                RoomId = roomId,
                OwnerSecretHash = ownerSecretHash,
                OwnerSecretSalt = ownerSecretSalt
            });
            // Only an OWNER_SECRET_SAVED reply counts as success. Any other action becomes a
            // failure that carries the server's chat text, or a generic message when that text is
            // blank. A null room list in a successful reply becomes an empty list, so callers can
            // enumerate it without null checks.
            return response.Action == "OWNER_SECRET_SAVED"
                ? new OwnerSecretOutcome(true, null, response.OwnerSecretRoomIds ?? new List<string>())
                : new OwnerSecretOutcome(
                    false,
                    string.IsNullOrWhiteSpace(response.ChatMessage)
                        ? "The server rejected the request."
                        : response.ChatMessage,
                    Array.Empty<string>());
        }

        private static RoomNameReservationOutcome ToRoomNameReservationOutcome(RalbeZo response)
        {
            // Any action other than RESERVED_ROOMS is a rejection, and both lists are empty then.
            // For example, a RESERVED_ROOMS reply whose ReservedRoomIds is null still yields
            // success, with an empty reserved list.
            if (response.Action != "RESERVED_ROOMS")
            {
                return new RoomNameReservationOutcome(
                    false,
                    string.IsNullOrWhiteSpace(response.ChatMessage)
                        ? "The server rejected the request."
                        : response.ChatMessage,
                    Array.Empty<string>(),
                    Array.Empty<string>());
            }
            return new RoomNameReservationOutcome(
                true,
                null,
                response.ReservedRoomIds ?? new List<string>(),
                response.OwnerSecretRoomIds ?? new List<string>());
        }

        private static bool TryNormalizeRoomId(string value, out string roomId)
        {
            // Delegates to RoomIdText, so parsing and display formatting of room ids follow that
            // type's rules.
            return RoomIdText.TryNormalize(value, out roomId);
        }

        private static string FormatRoomIdForDisplay(string roomId)
        {
            return RoomIdText.FormatForDisplay(roomId);
        }

        private void AddChat(string msg, string filePath = null)
        {
            // A trailing space is added only when a file path is given. So "sent" with an
            // attachment becomes the text "sent ", followed by the file part of the entry.
            AddChatEntry(() => new ChatEntry(msg + (filePath == null ? "" : " "), filePath));
        }

        private void AddReceivedChat(string prefix, string body, Guid chatMessageId, Guid senderId)
        {
            // Received messages keep their message id and sender id, so ApplyChatTranslation can
            // later find this exact entry.
            AddChatEntry(() => new ChatEntry(prefix, body, chatMessageId, senderId, null));
        }

        private void ApplyChatTranslation(Guid chatMessageId, Guid senderId, string translation)
        {
            // Returns early when the id or the translation is empty, so nothing is searched and
            // the export is not marked dirty.
            if (chatMessageId == Guid.Empty || string.IsNullOrEmpty(translation))
            {
                return;
            }
            Dispatcher.Invoke(() =>
            {
                // Scans from the newest entry to the oldest and stops at the first entry whose
                // message id and sender id both match. Only one entry gets the translation, and
                // equal message ids from different senders stay apart.
                for (int i = lstChat.Items.Count - 1; i >= 0; i--)
                {
                    if (lstChat.Items[i] is ChatEntry entry && entry.ChatMessageId == chatMessageId && entry.SenderId == senderId)
                    {
                        entry.SetTranslation(translation);
                        // The translated text changes what an export would contain, so the export
                        // is flagged as needing to be saved again.
                        chatExportDirty = true;
                        break;
                    }
                }
            });
        }

        private void ChatTranslationToggle_Click(object sender, RoutedEventArgs e)
        {
            // The link's DataContext is the bound ChatEntry. Clicks from anything that is not a
            // Hyperlink bound to an entry are ignored.
            if (sender is Hyperlink hyperlink && hyperlink.DataContext is ChatEntry entry)
            {
                entry.ToggleOriginal();
            }
        }

        /// <summary>
        /// Takes a factory instead of a finished entry, so ChatEntry construction, which can report
        /// a ThumbnailError, runs on the UI thread inside Dispatcher.Invoke. The caller is blocked
        /// until the entry has been added.
        /// </summary>
        private void AddChatEntry(Func<ChatEntry> createEntry)
        {
            Dispatcher.Invoke(() =>
            {
                ChatEntry entry = createEntry();
                lstChat.Items.Add(entry);
                // Scrolls to the newly added last item so the newest message stays visible.
                lstChat.ScrollIntoView(lstChat.Items[lstChat.Items.Count - 1]);
                btnSaveChat.IsEnabled = true;
                chatExportDirty = true;
                // A thumbnail that fails to load is logged instead of thrown, and the entry is
                // still shown.
                if (entry.ThumbnailError != null)
                {
                    AddLog("[Thumbnail] Could not load '" + entry.FilePath + "': " + entry.ThumbnailError);
                }
            });
        }

        private void AddLog(string msg, bool isDebug = false)
        {
            // The timestamp is taken on the calling thread before any marshalling, so a queued
            // line keeps the time at which it was logged.
            string line = DateTime.Now.ToString("HH:mm:ss") + " " + msg;
            // On the UI thread the line is appended at once. From other threads BeginInvoke queues
            // it without blocking the caller, unlike chat entries, which use Invoke.
            if (Dispatcher.CheckAccess())
            {
                AppendLogEntry(line, isDebug);
                return;
            }
            Dispatcher.BeginInvoke(() =>
            {
                AppendLogEntry(line, isDebug);
            });
        }

        private void AppendLogEntry(string line, bool isDebug)
        {
            // Every line goes into LogEntries, but only debug lines are also kept in a first-in,
            // first-out queue capped at 500. When the 501st debug line arrives, the oldest debug
            // line is removed from LogEntries. Regular lines are never trimmed here.
            var entry = new ChatEntry(line, null);
            LogEntries.Add(entry);
            if (!isDebug)
            {
                return;
            }
            _debugLogEntries.Enqueue(entry);
            while (_debugLogEntries.Count > 500)
            {
                LogEntries.Remove(_debugLogEntries.Dequeue());
            }
        }

        private void AddDebugAudio(string msg)
        {
            // Each AddDebug helper logs only when its own App switch is on, and logs as debug, so
            // its lines fall under the 500-line cap.
            if (App.DebugMessagesAudio)
            {
                AddLog(msg, true);
            }
        }

        private void AddDebugConnect(string msg)
        {
            if (App.DebugMessagesConnect)
            {
                AddLog(msg, true);
            }
        }

        private void AddDebugRemote(string msg)
        {
            if (App.DebugMessagesRemote)
            {
                AddLog(msg, true);
            }
        }

        private void AddDebugScreen(string msg)
        {
            if (App.DebugMessagesScreen)
            {
                AddLog(msg, true);
            }
        }

        private void AddDebugCamera(string msg)
        {
            if (App.DebugMessagesCamera)
            {
                AddLog(msg, true);
            }
        }

        private void AddTranscript(RalbeZo transcript)
        {
            Dispatcher.Invoke(() =>
            {
                string sender;
                // The local client's transcript uses its own display name. A client id missing
                // from connectedClients is shown as "?".
                if (transcript.ClientId == MyClientId)
                {
                    sender = displayName;
                }
                else
                {
                    sender = connectedClients.TryGetValue(transcript.ClientId, out string senderName) ? senderName : "?";
                }
                lstTranscript.Items.Add(new ChatEntry(DateTime.Now.ToString("HH:mm:ss") + " " + sender + ": " + transcript.TranscriptText, null));
                lstTranscript.ScrollIntoView(lstTranscript.Items[lstTranscript.Items.Count - 1]);
                // The export entry leaves out the clock prefix because ChatExportEntry carries its
                // own DateTime. It is stored as the Subtitle kind so exports can tell it apart
                // from chat.
                transcriptExportEntries.Add(new ChatExportEntry(DateTime.Now, sender + ": " + transcript.TranscriptText, null, ChatExportKind.Subtitle, null));
                btnSaveChat.IsEnabled = true;
                chatExportDirty = true;
            });
        }

        private async void CameraToggle_Click(object sender, RoutedEventArgs e)
        {
            AddDebugCamera("[CAM] CameraToggle_Click");
            RoomMediaCoordinator coordinator = mediaCoordinator;
            // Without a coordinator or a live connection, SyncSharingButtons resets the toggle,
            // which WPF has already flipped, to the coordinator's real state.
            if (coordinator == null || client?.Connected != true)
            {
                AddDebugCamera($"[CAM] Aborted: coordinator={coordinator != null}, connected={client?.Connected ?? false}");
                SyncSharingButtons();
                return;
            }
            // If the camera is already wanted, the click turns it off. The button then follows the
            // coordinator's status events instead of being set here.
            if (coordinator.CameraDesired)
            {
                AddDebugCamera("[CAM] CameraDesired was true -> requesting off");
                await coordinator.SetCameraDesiredAsync(false);
                AddDebugCamera("[CAM] SetCameraDesiredAsync(false) completed");
                return;
            }
            int? deviceIndex = ChooseCameraForSharing();
            // A cancelled dialog or an empty device list leaves nothing to start, so the toggle is
            // synced back to unchecked.
            if (deviceIndex == null)
            {
                AddDebugCamera("[CAM] No camera selected (dialog cancelled or none available)");
                SyncSharingButtons();
                return;
            }
            AddDebugCamera($"[CAM] Selected camera device index {deviceIndex.Value}, requesting on");
            // The capture is installed before the camera is requested, so the coordinator already
            // holds the chosen device, at JPEG quality 55, when it acts on the request.
            activeCameraDeviceIndex = deviceIndex.Value;
            coordinator.SetCameraCapture(new WindowsCameraCapture(deviceIndex.Value, jpegQuality: 55));
            await coordinator.SetCameraDesiredAsync(true);
            AddDebugCamera("[CAM] SetCameraDesiredAsync(true) completed (CAMERA_INTENT_SET sent)");
        }

        private async void ScreenShareToggle_Click(object sender, RoutedEventArgs e)
        {
            RoomMediaCoordinator coordinator = mediaCoordinator;
            if (coordinator == null || client?.Connected != true)
            {
                SyncSharingButtons();
                return;
            }
            // A click stops sharing only when this client is the current sharer. When another
            // client shares, the click goes on to start a share of its own, which matches the
            // takeover tooltip.
            if (coordinator.Mode == RoomMediaMode.ScreenShare && coordinator.ScreenSharerId == MyClientId)
            {
                await coordinator.StopScreenShareAsync();
                return;
            }
            DisplayMonitor selectedMonitor = ChooseMonitorForSharing();
            if (selectedMonitor == null)
            {
                SyncSharingButtons();
                return;
            }
            // A share started from the button resets pendingAutoControlClientId to Guid.Empty
            // before GrantPendingAutoControl runs in the state handler.
            pendingAutoControlClientId = Guid.Empty;
            await StartScreenShareAsync(coordinator, selectedMonitor);
        }

        private async Task StartScreenShareAsync(RoomMediaCoordinator coordinator, DisplayMonitor selectedMonitor)
        {
            // Stops viewing the remote screen first, by sending STOPVIEWING with this client's id,
            // before the client starts sending its own screen.
            if (isReceivingScreen)
            {
                SendMessage("STOPVIEWING", MyClientId.ToString());
                isReceivingScreen = false;
            }
            // The capture region starts as the whole monitor in physical pixels.
            // UpdateCaptureFromOverlay later narrows it to the overlay bounds.
            _capturePhysX = selectedMonitor.Left;
            _capturePhysY = selectedMonitor.Top;
            _capturePhysW = selectedMonitor.Width;
            _capturePhysH = selectedMonitor.Height;
            // DrawSharedOverlay is handed to the capture as a drawing callback. Frames are encoded
            // at JPEG quality 50.
            activeScreenCapture = new WindowsScreenCapture(
                selectedMonitor.Left,
                selectedMonitor.Top,
                selectedMonitor.Width,
                selectedMonitor.Height,
                DrawSharedOverlay,
                jpegQuality: 50);
            coordinator.SetScreenCapture(activeScreenCapture);
            ShowOverlay(selectedMonitor);
            // When resuming after an elevated restart, the saved physical bounds are put back on
            // the overlay and pushed into the capture before the share is requested.
            ElevatedRestartState restore = resumingElevation;
            if (restore != null)
            {
                overlay?.SetPhysicalCaptureBounds(restore.Left, restore.Top, restore.Width, restore.Height);
                UpdateCaptureFromOverlay();
            }
            // The request is sent last, after the capture and the overlay are ready. The sharing
            // state itself arrives later through MediaStateChanged.
            await coordinator.RequestScreenShareAsync();
        }

        private void SyncSharingButtons()
        {
            RoomMediaCoordinator coordinator = mediaCoordinator;
            // The check states mirror the coordinator and isSharing. The share button stays
            // enabled whenever the client is connected, even while someone else shares, and only
            // its tooltip changes to the takeover wording.
            btnCameraToggle.IsChecked = coordinator?.CameraDesired == true;
            btnScreenShareToggle.IsChecked = isSharing;
            bool takeover = coordinator != null
                && coordinator.Mode == RoomMediaMode.ScreenShare
                && coordinator.ScreenSharerId != MyClientId;
            btnScreenShareToggle.IsEnabled = client?.Connected == true;
            btnScreenShareToggle.ToolTip = takeover
                ? "Take over screen sharing from the current sharer."
                : "Share your screen. Click again to stop.";
        }

        /// <summary>
        /// Picks a camera in this order: warn and return null when none exist, then the remembered
        /// name compared case-insensitively, then the only camera, then a dialog. For example, with
        /// cameras "Cam A" and "Cam B" and cameraDeviceName "cam b", Cam B's index is returned
        /// without a dialog. Any exception is reported and yields null.
        /// </summary>
        private int? ChooseCameraForSharing()
        {
            try
            {
                IReadOnlyList<CameraDeviceInfo> cameras = CameraDeviceService.GetCameras();
                if (cameras.Count == 0)
                {
                    MessageBox.Show(this, "No camera is available for sharing.", "Camera sharing", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return null;
                }
                if (!string.IsNullOrWhiteSpace(cameraDeviceName))
                {
                    CameraDeviceInfo remembered = cameras.FirstOrDefault(
                        camera => string.Equals(camera.Name, cameraDeviceName, StringComparison.OrdinalIgnoreCase));
                    if (remembered != null)
                    {
                        return remembered.DeviceIndex;
                    }
                }
                if (cameras.Count == 1)
                {
                    return cameras[0].DeviceIndex;
                }
                var selectionWindow = new CameraSelectionWindow(cameras) { Owner = this };
                // A cancelled dialog, or one closed with no selection, returns null.
                return selectionWindow.ShowDialog() != true ? null : selectionWindow.SelectedCamera?.DeviceIndex;
            }
            catch (Exception ex)
            {
                App.ReportError("Camera selection failed", ex, true);
                return null;
            }
        }

        private DisplayMonitor ChooseMonitorForSharing()
        {
            try
            {
                // The first query only counts the monitors. The list is fetched again with true
                // only when there are two or more, and that second list goes to the dialog.
                IReadOnlyList<DisplayMonitor> monitors = DisplayMonitorService.GetMonitors(false);
                if (monitors.Count == 0)
                {
                    MessageBox.Show(this, "No screen is available for sharing.", "Screen sharing", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return null;
                }
                if (monitors.Count == 1)
                {
                    return monitors[0];
                }
                monitors = DisplayMonitorService.GetMonitors(true);
                var selectionWindow = new ScreenSelectionWindow(monitors) { Owner = this };
                return selectionWindow.ShowDialog() != true ? null : selectionWindow.SelectedMonitor;
            }
            catch (Exception ex)
            {
                App.ReportError("Screen selection failed", ex, true);
                return null;
            }
        }

        private void ShowOverlay(DisplayMonitor selectedMonitor)
        {
            // Runs through Dispatcher.Invoke so it can be called from any thread. Any earlier
            // overlay is closed before the new one is created, so only the newest overlay's
            // handlers stay attached.
            Dispatcher.Invoke(() =>
            {
                overlay?.Close();
                overlay = new OverlayWindow(selectedMonitor);
                // The stop button stops the share only while this client is sharing, but always
                // brings the main window to the front.
                overlay.StopSharingRequested += () =>
                {
                    if (isSharing)
                    {
                        mediaCoordinator?.StopScreenShareAsync();
                    }
                    BringWindowToFront();
                };
                overlay.WebViewersToggleRequested += ToggleWebViewers;
                overlay.SoundSourcesProvider = GetSoundShareSources;
                overlay.SoundSourceSelected += SelectSoundShareSource;
                // Closing the overlay stops the sound share. Moving or resizing it moves the
                // capture region with it.
                overlay.Closed += delegate { StopSoundShare(true); };
                overlay.SizeChanged += delegate { UpdateCaptureFromOverlay(); };
                overlay.LocationChanged += delegate { UpdateCaptureFromOverlay(); };
                overlay.Show();
                // The web-viewers button's first argument is true only when this client owns the
                // room and a web gateway is available.
                overlay.UpdateWebViewersButton(isRoomOwner && webGatewayAvailable, webViewersAllowed);
                UpdateCaptureFromOverlay();
            });
        }

        private void UpdateCaptureFromOverlay()
        {
            // Copies the overlay's physical bounds into the capture fields and the active capture.
            // A width or height of zero or less is ignored, so the previous region stays in use.
            if (overlay == null)
            {
                return;
            }
            (int Left, int Top, int Width, int Height) = overlay.GetPhysicalBounds();
            if (Width <= 0 || Height <= 0)
            {
                return;
            }
            _capturePhysX = Left;
            _capturePhysY = Top;
            _capturePhysW = Width;
            _capturePhysH = Height;
            activeScreenCapture?.UpdateRegion(Left, Top, Width, Height);
        }

        private void DisposeMediaCoordinator()
        {
            // Clears the mediaCoordinator field before anything else, so coordinator events that
            // arrive later find null, and HandleCoordinatorMediaStateChanged returns early. All
            // sharing, overlay, cursor and camera-grid state is then reset on the calling thread.
            CancelInputElevation();
            RoomMediaCoordinator coordinator = mediaCoordinator;
            mediaCoordinator = null;
            mediaTransport = null;
            lastReportedAudioState = null;
            audioLevelTimer.Stop();
            StopCursorThread();
            overlay?.Close();
            overlay = null;
            activeScreenCapture = null;
            receivedScreenBitmap = null;
            isSharing = false;
            TaskbarVisibility.SetSharing(false);
            currentSharerId = Guid.Empty;
            cameraTiles.Clear();
            cameraGrid.Visibility = Visibility.Collapsed;
            txtNoCameras.Visibility = Visibility.Collapsed;
            if (coordinator != null)
            {
                // The coordinator is disposed on the thread pool and the task is kept in
                // mediaCoordinatorDisposal instead of being awaited here. Errors from the disposal
                // are discarded inside the task.
                mediaCoordinatorDisposal = Task.Run(async () =>
                {
                    try
                    {
                        await coordinator.DisposeAsync();
                    }
                    catch (Exception)
                    {
                    }
                });
            }
        }

        private void WireMediaCoordinatorEvents(RoomMediaCoordinator coordinator)
        {
            // Every coordinator event is marshalled to the UI thread. Most handlers use Invoke,
            // which blocks the raising thread until the handler finishes, while notices use
            // BeginInvoke.
            coordinator.MediaStateChanged += () => Dispatcher.Invoke(HandleCoordinatorMediaStateChanged);
            coordinator.ScreenFrameReceived += (jpeg, senderId, revision) => Dispatcher.Invoke(() =>
            {
                // The key frame is copied into a new array before it is displayed.
                DisplayScreenKeyFrame(jpeg.ToArray());
            });
            coordinator.ScreenDeltaReceived += (delta, senderId, revision) => Dispatcher.Invoke(() =>
            {
                ApplyScreenDelta(delta);
            });
            coordinator.ScreenShareRejected += reason => Dispatcher.Invoke(() =>
            {
                AddLog("Screen sharing is already active in this room (" + reason + ").");
            });
            coordinator.CameraCaptureStatusChanged += (status, error) => Dispatcher.Invoke(() =>
            {
                AddDebugCamera($"[CAM] CameraCaptureStatusChanged: {status}" + (error != null ? " (" + error + ")" : ""));
                if (status == CameraCaptureStatus.Error)
                {
                    AddLog("Camera error: " + error);
                }
                SyncSharingButtons();
            });
            coordinator.ScreenCaptureStatusChanged += error => Dispatcher.Invoke(() =>
            {
                AddLog("Screen sharing stopped: " + error);
            });
            coordinator.ScreenShareNotice += notice => Dispatcher.BeginInvoke(() =>
            {
                AddLog(notice);
            });
            coordinator.ScreenCapturePausedChanged += (paused, message) => Dispatcher.Invoke(() =>
            {
                AddLog(paused
                    ? "Screen sharing paused: " + message
                    : "Screen sharing continues - the screen can be captured again.");
            });
        }

        private void HandleCoordinatorMediaStateChanged()
        {
            // Works out the sharer, and whether it is this client, from the coordinator's mode.
            // The previous values are saved first, so each change can be handled exactly once
            // below.
            RoomMediaCoordinator coordinator = mediaCoordinator;
            if (coordinator == null)
            {
                return;
            }
            AddDebugCamera(
                $"[CAM] MediaStateChanged: Mode={coordinator.Mode}, Revision={coordinator.MediaRevision}, " +
                $"CameraDesired={coordinator.CameraDesired}, CameraSending={coordinator.CameraSending}, " +
                $"CameraParticipants=[{string.Join(",", coordinator.Participants.Where(p => p.CameraSending).Select(p => p.DisplayName))}]");
            Guid previousSharerId = currentSharerId;
            bool previousSharing = isSharing;
            // A sharer id is used only in ScreenShare mode. In any other mode, a stale
            // ScreenSharerId still counts as nobody sharing.
            Guid newSharerId = coordinator.Mode == RoomMediaMode.ScreenShare
                ? coordinator.ScreenSharerId
                : Guid.Empty;
            bool sharingNow = newSharerId != Guid.Empty && newSharerId == MyClientId;
            currentSharerId = newSharerId;
            isSharing = sharingNow;
            // When this client starts sharing with an overlay already open, the taskbar change is
            // wrapped so that the overlay keeps its bounds while the taskbar changes.
            if (sharingNow && !previousSharing && overlay != null)
            {
                overlay.PreserveBoundsDuringTaskbarChange(
                    () => TaskbarVisibility.SetSharing(true));
            }
            else
            {
                TaskbarVisibility.SetSharing(sharingNow);
            }
            // The client counts as receiving only when someone else shares.
            isReceivingScreen = newSharerId != Guid.Empty && !sharingNow;
            UpdateRecordingFrameSource();
            SyncSharingButtons();
            UpdateCameraGrid(coordinator);
            UpdateBroadcastPlaceholder();
            // The client list is refreshed only when this client's own sharing state flips.
            if (previousSharing != sharingNow)
            {
                RefreshClientList();
            }
            // Everything below runs only when the sharer changes. Repeated state events with the
            // same sharer only refresh the buttons, the grid and the placeholder. Remote-view and
            // remote-control input state is reset on every change of sharer.
            if (newSharerId != previousSharerId)
            {
                receivedScreenBitmap = null;
                CancelPendingRemoteCopyRequest();
                ReleaseAllRcInput();
                remoteControlActive = false;
                displayGrid.Cursor = null;
                // This client's share ended, either by a takeover or because the mode left
                // ScreenShare. The log names the new sharer, or says "another participant" for an
                // unknown id. Remote control is revoked if it was enabled, and otherwise reset,
                // and the overlay and cursor thread are torn down.
                if (previousSharing && !sharingNow)
                {
                    AddLog(newSharerId != Guid.Empty
                        ? $"Screen sharing ended: taken over by {connectedClients.GetValueOrDefault(newSharerId, "another participant")} (media revision {coordinator.MediaRevision})."
                        : $"Screen sharing ended (media revision {coordinator.MediaRevision}).");
                    CancelRemotePastes();
                    if (isRemoteControlEnabled)
                    {
                        RevokeRemoteControl(false);
                    }
                    else
                    {
                        ResetRemoteController();
                    }
                    RefreshRemoteControlState();
                    overlay?.Close();
                    overlay = null;
                    activeScreenCapture = null;
                    StopCursorThread();
                    BringWindowToFront();
                }
                if (sharingNow)
                {
                    // First-time setup for a new share: the elevation attempt flag is cleared, the
                    // remembered sound share starts and any remote controller is cleared.
                    if (!previousSharing)
                    {
                        Interlocked.Exchange(ref inputElevationAttempted, 0);
                        StartRememberedSoundShare();
                        isRemoteControlEnabled = false;
                        remoteControllerClientId = Guid.Empty;
                        remoteControllerName = "";
                        RefreshRemoteControlState();
                    }
                    // While sharing, the window is minimized, the local display is cleared and the
                    // cursor thread starts sending positions.
                    MinimizeForSharing();
                    imgDisplay.Source = null;
                    cursorCanvas.Visibility = Visibility.Hidden;
                    StartCursorThread();
                    GrantPendingAutoControl();
                    RestoreElevatedController();
                }
                // With nobody sharing, the viewer is cleared. When another client shares, its name
                // is logged, or "Participant" if its id is unknown.
                if (newSharerId == Guid.Empty)
                {
                    imgDisplay.Source = null;
                    cursorCanvas.Visibility = Visibility.Hidden;
                    isViewing = false;
                }
                else if (!sharingNow)
                {
                    string senderName = connectedClients.TryGetValue(newSharerId, out string name) ? name : "Participant";
                    AddLog(senderName + " started screen sharing");
                    BringWindowToFront();
                }
                UpdateViewedScreenOwner();
            }
        }

        private void UpdateCameraGrid(RoomMediaCoordinator coordinator)
        {
            // The grid shows in Cameras mode, or while this client shares its screen and other
            // clients send camera video. Showing the grid hides the screen image and the cursor.
            bool showCameraGrid = coordinator.Mode == RoomMediaMode.Cameras || (isSharing && HasRemoteCameraSenders());
            cameraGrid.Visibility = showCameraGrid ? Visibility.Visible : Visibility.Collapsed;
            imgDisplay.Visibility = showCameraGrid ? Visibility.Collapsed : Visibility.Visible;
            if (showCameraGrid)
            {
                cursorCanvas.Visibility = Visibility.Collapsed;
            }
            if (!showCameraGrid)
            {
                txtNoCameras.Visibility = Visibility.Collapsed;
                // Hiding the grid empties the tile collection, so it is rebuilt from scratch the
                // next time the grid is shown.
                cameraTiles.Clear();
                return;
            }
            // Shows page 0 with up to 9 participants. The bound collection is updated in place: a
            // tile is replaced only when the reference differs, extra tiles are added and the tail
            // is trimmed. For example, 5 tiles and a 3-entry page give three comparisons and two
            // removals from the end.
            var page = GalreLor.Core.Media.VideoGridLayout.GetPage(coordinator.Participants.ToList(), 0, 9).ToList();
            for (int index = 0; index < page.Count; index++)
            {
                if (index < cameraTiles.Count)
                {
                    if (!ReferenceEquals(cameraTiles[index], page[index]))
                    {
                        cameraTiles[index] = page[index];
                    }
                    continue;
                }
                cameraTiles.Add(page[index]);
            }
            while (cameraTiles.Count > page.Count)
            {
                cameraTiles.RemoveAt(cameraTiles.Count - 1);
            }
            // "No cameras" text shows only when the grid is visible but the page is empty.
            txtNoCameras.Visibility = page.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void StartCursorThread()
        {
            // The thread captures the current client, the room id and a fresh cancellation token
            // when it starts. It is a background thread, so it does not keep the process alive.
            TcpClient sharingClient = client;
            if (sharingClient == null)
            {
                return;
            }
            cursorCts = new CancellationTokenSource();
            CancellationToken token = cursorCts.Token;
            sendCursorThread = new Thread(() => SendCursorPosition(connectedRoomId, sharingClient, token))
            {
                IsBackground = true,
                Name = "GalreLor Cursor Capture"
            };
            sendCursorThread.Start();
        }

        private void StopCursorThread()
        {
            // Cancels the token and drops the references without waiting for the thread to exit.
            cursorCts?.Cancel();
            cursorCts = null;
            sendCursorThread = null;
        }

        private bool ReadExactWithTimeout(Stream stream, byte[] buffer, int size)
        {
            // Loops over partial reads until exactly size bytes have arrived. It returns false
            // when the stream ends, which is a zero-byte read, or when the socket read times out.
            // Other exceptions propagate, and on false the buffer may hold only part of the data.
            int read = 0;
            while (read < size)
            {
                try
                {
                    int n = stream.Read(buffer, read, size - read);
                    if (n == 0)
                    {
                        return false;
                    }
                    read += n;
                }
                catch (IOException ex) when (ex.InnerException is SocketException se && se.SocketErrorCode == SocketError.TimedOut)
                {
                    return false;
                }
            }
            return true;
        }

        private void PingLoop(TcpClient ownClient)
        {
            // The loop belongs to one connection and stops once the client field points elsewhere
            // or that connection drops. The state is checked again after each 20-second sleep.
            while (client == ownClient && ownClient.Connected)
            {
                Thread.Sleep(20000);
                if (client != ownClient || !ownClient.Connected)
                {
                    break;
                }
                CleanupExpiredFileReceives();
                // The connection counts as lost when the last pong is more than 45 seconds old.
                // With pings every 20 seconds, about two missed replies trigger it. For example, a
                // last pong 50 seconds ago schedules loss handling and ends the loop.
                if (DateTime.UtcNow.Ticks - Interlocked.Read(ref lastPongTicks) > TimeSpan.FromSeconds(45.0).Ticks)
                {
                    ScheduleMainConnectionLost(null, ownClient);
                    return;
                }
                try
                {
                    RalbeZo pingMessage = new RalbeZo
                    {
                        Action = "PING",
                        ClientId = MyClientId,
                        RoomId = connectedRoomId,
                        ComputerName = Environment.MachineName,
                        DisplayName = displayName
                    };
                    // Each frame is a 4-byte length in machine byte order, from BitConverter,
                    // followed by the UTF-8 JSON body.
                    byte[] bytes = Encoding.UTF8.GetBytes(pingMessage.JsonSerialize());
                    byte[] header = BitConverter.GetBytes(bytes.Length);
                    lock (streamLock)
                    {
                        // The client can be replaced during the sleep or the serialization. It is
                        // checked again under streamLock so that a ping is never written to a
                        // newer connection's stream, and the two writes cannot interleave with
                        // other writes that take streamLock.
                        if (client != ownClient)
                        {
                            break;
                        }
                        stream.Write(header, 0, 4);
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
                catch (Exception ex)
                {
                    // Any failed write is treated as connection loss for this specific client.
                    ScheduleMainConnectionLost(ex, ownClient);
                    break;
                }
            }
        }

        private void ScheduleMainConnectionLost(Exception exception = null, TcpClient owner = null)
        {
            TcpClient lost = owner ?? client;
            // Ignored during a deliberate disconnect, and for a client that is no longer current.
            if (isDisconnectingMainConnection || lost == null || lost != client)
            {
                return;
            }
            // Interlocked.Exchange records which client loss handling is scheduled for. A second
            // report for the same client, from the ping loop and the reader for example, returns
            // here, so HandleConnectionLost is queued once per client.
            if (Interlocked.Exchange(ref mainConnectionLossScheduledFor, lost) == lost)
            {
                return;
            }
            Dispatcher.BeginInvoke(() =>
            {
                // Checked again on the UI thread because a disconnect or reconnect may happen
                // before the queued call runs.
                if (!isDisconnectingMainConnection && client == lost)
                {
                    HandleConnectionLost();
                }
            });
        }

        private void ReleaseMainStream()
        {
            // Swaps in Stream.Null atomically, so later writes through the field go to a stream
            // that discards data instead of a disposed one. Errors from disposing the old stream
            // are ignored.
            Stream current = Interlocked.Exchange(ref stream, Stream.Null);
            try
            {
                current.Dispose();
            }
            catch
            {
            }
        }

        private void HandleRoomExpired(RalbeZo response)
        {
            // Each termination handler shows a 2600 ms toast, brings the window to the front and
            // passes a title and message to HandleRoomTermination. The final flag is true only for
            // expiry.
            ShowToast("The maximum room duration has been reached.", 2600);
            BringWindowToFront();
            HandleRoomTermination(response, "Room time expired", "The maximum room duration has been reached.", true);
        }

        private void HandleRoomClosed(RalbeZo response)
        {
            // Only the reason OwnerDisconnected gets the did-not-reconnect message. Any other
            // reason, or a null response, reads as a deliberate close.
            string message = response?.RoomCloseReason == "OwnerDisconnected"
                ? "The supporter did not reconnect. The room was closed."
                : "The supporter closed the room.";
            ShowToast(message, 2600);
            BringWindowToFront();
            HandleRoomTermination(response, "Room closed", message, false);
        }

        private void HandleKicked(RalbeZo response)
        {
            // Uses the server's text when it is present, and otherwise the default removal
            // message.
            string message = string.IsNullOrWhiteSpace(response?.ChatMessage)
                ? "You have been removed from this room by the owner."
                : response.ChatMessage;
            ShowToast(message, 2600);
            BringWindowToFront();
            HandleRoomTermination(response, "Removed from room", message, false);
        }
    }
}
