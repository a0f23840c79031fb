/*
 * Runs the room host's session recording and the local mute controls inside the main window.
 * Starting a recording opens a save dialog, sets a stopwatch start mark for a 16 kHz audio
 * timeline and then starts the segmented video recorder. While recording, captured audio is placed
 * on that timeline and a 100 ms dispatcher timer drains it into the recorder. Stopping hands the
 * recorder's stop task to a modal progress window, whose background worker merges the segments and
 * reports the outcome. Mute toggles combine local and owner-imposed state, and window closing
 * stops the recording first, then arms a kill watchdog before tearing down.
 */
using QuavoVex;
using GalreLor.Core.Audio;
using GalreLor.Core.Media;
using GalreLor.Video;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace GalreLor
{
    public partial class MainWindow : Window
    {
        #region Recording control

        /// <summary>
        /// Opens the save dialog and starts recording. Meant for the room host.
        /// </summary>
        private void StartSessionRecording()
        {
            // Only the room owner may start a recording, only when recording is available, and a
            // second start while the recorder already runs is ignored.
            if (!isRoomOwner || !sessionRecordingAvailable || sessionVideoRecorder.IsRecording)
            {
                return;
            }

            // The suggested name joins the room id and a local timestamp, and runs through the
            // same sanitizer used for received file names before the dialog shows it.
            string defaultFileName = SanitizeReceivedFileName(
                $"AlreDex_{connectedRoomId}_{DateTime.Now:yyyyMMdd_HHmmss}.mp4"
            );
            SaveFileDialog dialog = new SaveFileDialog
            {
                FileName = defaultFileName,
                InitialDirectory = GetVideosFolder(),
                Filter = "MP4 video (*.mp4)|*.mp4|" + "All files (*.*)|*.*",
                DefaultExt = ".mp4",
            };

            // ShowDialog returns a nullable bool, so both Cancel (false) and a dialog closed
            // without a choice (null) leave without touching any recording state.
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            // The audio start mark is set before the recorder starts, so the
            // audioTimelineIndexProvider callback already returns a nonzero position when the
            // recorder first asks for one.
            StartRecordingAudioTimeline();
            UpdateRecordingFrameSource();
            try
            {
                // The recorder captures displayGrid at 5 frames per second and calls back into
                // this window for overlay text, for the current audio sample position and for a
                // final audio flush.
                sessionVideoRecorder.Start(
                    dialog.FileName,
                    connectedRoomId,
                    displayGrid,
                    framesPerSecond: 5,
                    overlayTextProvider: BuildRecordingOverlayText,
                    audioTimelineIndexProvider: CurrentRecordingAudioSampleIndex,
                    audioTailFlush: FlushRecordingAudioTail);
            }
            catch (Exception startException)
            {
                // Undoes the start mark. With the stamp back at 0,
                // CurrentRecordingAudioSampleIndex returns 0 and CaptureRecordingAudio drops every
                // incoming block, and the frame override is cleared again.
                Interlocked.Exchange(ref recordingAudioStartTimestamp, 0);
                recordingAudioTimeline.Reset();
                sessionVideoRecorder.SetFrameOverride(null);
                MessageBox.Show(
                    this,
                    $"The recording could not be started:\n{startException.Message}",
                    "Session recording",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }
            // The mix timer is only created after a successful start, so a failed start leaves no
            // timer pushing audio into an idle recorder.
            StartRecordingAudioMixTimer();
            // The transcript and chat export sit beside the video under the same base name, so
            // choosing session.mp4 gives session.txt and session.html. A null directory becomes an
            // empty string and yields a bare relative name.
            recordingTranscriptPath = Path.Combine(
                Path.GetDirectoryName(dialog.FileName) ?? string.Empty,
                Path.GetFileNameWithoutExtension(dialog.FileName) + ".txt");
            recordingChatPath = Path.Combine(
                Path.GetDirectoryName(dialog.FileName) ?? string.Empty,
                Path.GetFileNameWithoutExtension(dialog.FileName) + ".html");
            // The current chat item count is stored as the starting point in the chat list for
            // this recording.
            recordingChatStartIndex = lstChat.Items.Count;

            recordingStartedAtUtc = DateTime.UtcNow;

            // A one-second timer refreshes the recording button while recording.
            // StopSessionRecordingIfActive stops the timer and drops it.
            recordingDurationTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            recordingDurationTimer.Tick += (_, _) => UpdateRecordingButton();
            recordingDurationTimer.Start();

            UpdateRecordingButton();
            // Tells the other participants that this session is now being recorded.
            SendMessage("RECORDING_STARTED", string.Empty);
            AddLog("You started recording this session.");
        }

        /// <summary>
        /// Stops an active recording. No-op when none is running.
        /// </summary>
        private void StopSessionRecordingIfActive(string logMessage, bool showErrorDialog = false, bool announceStop = true)
        {
            // The IsRecording guard lets callers such as Window_Closing call this unconditionally.
            if (!sessionVideoRecorder.IsRecording)
            {
                return;
            }

            if (recordingDurationTimer != null)
            {
                recordingDurationTimer.Stop();
                recordingDurationTimer = null;
            }

            // The transcript path is only logged if that file actually exists on disk. The field
            // is cleared either way.
            string? savedTranscriptPath = recordingTranscriptPath != null && File.Exists(recordingTranscriptPath) ? recordingTranscriptPath : null;
            recordingTranscriptPath = null;
            if (savedTranscriptPath != null)
            {
                AddLog(
                    $"Transcript saved: {savedTranscriptPath}");
            }
            // The chat export is written before the recorder is asked to stop.
            WriteRecordingChatHtml();

            // The mix timer stops first, so no tick pushes audio once stopping begins. StopAsync
            // is not awaited here; its task is handed on to post-processing.
            StopRecordingAudioMixTimer();
            Task<SegmentedSessionRecorder.StopResult> stopTask = sessionVideoRecorder.StopAsync();
            // This runs after StopAsync has been called. Once it zeroes the start mark,
            // FlushRecordingAudioTail and CaptureRecordingAudio see index 0 and do nothing.
            StopRecordingAudioTimeline();
            UpdateRecordingButton();

            // The stop is announced only when the caller asks for it and the connection is still
            // up. A failing send is swallowed so the stop and post-processing still run.
            if (announceStop
                && client != null
                && client.Connected)
            {
                try
                {
                    SendMessage("RECORDING_STOPPED", string.Empty);
                }
                catch
                {
                }
            }

            AddLog(logMessage);

            // Blocks in a modal progress window until the merge chain has finished or failed.
            RunRecordingPostProcessing(stopTask, showErrorDialog);
        }

        /// <summary>
        /// Shows the post-processing progress window for the just-stopped recording and waits
        /// until the worker has run the whole finalize-and-merge chain. The potentially slow
        /// steps (final re-encodes of the segments plus the merge into the session file) run on
        /// a background thread; the progress window pumps its own modal message loop, so the UI
        /// keeps repainting while we wait. A recording that produced no readable video keeps
        /// its working folder and each segment file on disk instead of deleting them, so the
        /// operator never loses the whole session to one bug. The post-processing failure
        /// leaves a row in the diagnostic log file too.
        /// </summary>
        private void RunRecordingPostProcessing(Task<SegmentedSessionRecorder.StopResult> stopTask, bool showErrorDialog)
        {
            // Owning the window by the main window keeps the progress dialog centred on it and
            // modal to it.
            MergeProgressWindow progress = new MergeProgressWindow { Owner = this };

            // These locals are written by the worker thread and read after ShowDialog returns. The
            // worker closes the dialog only in its finally block, so every write happens before
            // the reads below.
            Exception? failure = null;
            SegmentedSessionRecorder.StopResult result = default;
            GalreLor.Video.MergeResult mergeInfo = default;
            bool merged = false;

            // The work starts on Loaded, so the dialog is visible before the worker blocks on
            // stopTask. GetAwaiter().GetResult() rethrows the task's own exception rather than
            // wrapping it in an AggregateException.
            progress.Loaded += (_, _) => Task.Run(() =>
            {
                try
                {
                    result = stopTask.GetAwaiter().GetResult();
                    // With zero segment paths nothing is merged, merged stays false, and the
                    // no-usable-segments branch below reports it.
                    if (result.SegmentPaths.Count > 0)
                    {
                        mergeInfo = SessionRecordingMerger.Merge(result.IntendedFinalPath, result.SegmentPaths);
                        merged = true;
                    }
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
                finally
                {
                    // Closing in finally guarantees that ShowDialog returns on success and on
                    // failure alike. Without it the UI would wait forever. Invoke marshals the
                    // close onto the UI thread.
                    Dispatcher.Invoke(progress.CloseFromCode);
                }
            });

            progress.ShowDialog();

            if (failure != null)
            {
                // Keep the working folder: stitching the individual segments back together is
                // often still possible.
                RecordingLog.Write($"Post-processing: FAILED: {failure}");
                // If stopTask itself threw, result is still the default value, so Store can be
                // null here.
                string folderNote = result.Store != null
                    ? "\nThey were kept individually at:\n" + result.Store.FolderPath
                    : "";
                if (showErrorDialog)
                {
                    MessageBox.Show(this,
                        $"The recording segments could not be merged into one file.{folderNote}\n\n{failure.Message}\n\n" +
                        $"Details: {RecordingLog.LogPath}",
                        "Session recording",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }

                return;
            }

            if (!merged)
            {
                // The pattern matches only a non-null list with at least one entry. A null or
                // empty list gets a fixed placeholder text.
                string sessionErrors = result.FinalizationErrors is { Count: > 0 } list
                    ? string.Join("\n", list)
                    : "(no error details were captured)";
                // Nothing is deleted on this path, so any working folder stays on disk.
                RecordingLog.Write($"Post-processing: NO usable segments - {sessionErrors}");
                AddLog(
                    $"The recording could not be saved - " +
                    $"no usable video segments were produced.");
                if (showErrorDialog)
                {
                    MessageBox.Show(this,
                        "The recording could not be saved because no usable video segments were produced.\n\n" +
                        sessionErrors +
                        (result.Store != null
                            ? "\n\nThe working folder was kept at:\n" + result.Store.FolderPath
                            : "") +
                        $"\n\nDetails: {RecordingLog.LogPath}",
                        "Session recording",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }

                return;
            }

            // Only now - with a finished file on disk - is it safe to drop the segments and the
            // working folder. Before this point the segments were the only recording there was.
            result.Store!.Complete();

            RecordingLog.Write($"Post-processing: done, saved to {result.IntendedFinalPath}");
            // SkippedSegmentCount comes from the merger. With 2 skipped segments the log line ends
            // with a note that 2 corrupted segments could not be recovered.
            AddLog(mergeInfo.SkippedSegmentCount > 0
                ? $"Recording saved to {result.IntendedFinalPath} " +
                  $"({mergeInfo.SkippedSegmentCount} corrupted segment(s) could not be recovered)."
                : $"Recording saved to {result.IntendedFinalPath}.");

            // The file exists, but not every segment could be finalized into it.
            if (result.FinalizationErrors is { Count: > 0 } errors)
            {
                // The log line gets the count plus every error text joined by semicolons. The
                // dialog below lists them one per line.
                RecordingLog.Write($"Post-processing: WARNING - {errors.Count} segment(s) missing from the video: {string.Join("; ", errors)}");
                AddLog(
                    $"Warning: {errors.Count} segment(s) of the recording could not be finalized - " +
                    $"parts of the session are missing from the video.");
                if (showErrorDialog)
                {
                    MessageBox.Show(this,
                        "The recording was saved, but parts of the session are missing from the video:\n\n" +
                        string.Join("\n", errors) + "\n\n" +
                        $"Details: {RecordingLog.LogPath}",
                        "Session recording",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
        }

        /// <summary>
        /// Absolute position on the 16 kHz timeline, measured from the same stopwatch reference
        /// the video frames use. The audio and the video are two independent capture clocks; both
        /// are wall-clock based, so reading them off a shared, sample-accurate timeline is what
        /// keeps a slight clock skew from accumulating into a growing desync over the session.
        /// </summary>
        private long CurrentRecordingAudioSampleIndex()
        {
            // Interlocked.Read gives an atomic 64-bit read, because capture callbacks on other
            // threads read this stamp while the UI thread sets it. A value of 0 means no recording
            // timeline is running.
            long start = Interlocked.Read(ref recordingAudioStartTimestamp);
            if (start == 0)
            {
                return 0;
            }

            // Multiplying before dividing keeps precision. For example, with Frequency at
            // 10,000,000 and 25,000,000 ticks elapsed (2.5 s), this gives 25,000,000 × 16,000 /
            // 10,000,000 = 40,000 samples.
            return (Stopwatch.GetTimestamp() - start)
                * AUDIO_SAMPLE_RATE / Stopwatch.Frequency;
        }

        private void CaptureRecordingAudio(GalreLor.Core.Audio.RecordingAudioSource source, ReadOnlySpan<short> samples)
        {
            // Index 0 means the timeline is stopped, so the samples are dropped. Empty spans are
            // also ignored.
            long index = CurrentRecordingAudioSampleIndex();
            if (index == 0 || samples.IsEmpty)
            {
                return;
            }

            // Each block is stored at the absolute position where it arrived, so later drains line
            // up with the video clock.
            recordingAudioTimeline.Add(source, samples, index);
        }

        private void StartRecordingAudioTimeline()
        {
            // The timeline is reset before the new stamp is published, so blocks arriving after
            // the exchange land in an empty timeline.
            recordingAudioTimeline.Reset();
            Interlocked.Exchange(
                ref recordingAudioStartTimestamp,
                Stopwatch.GetTimestamp());
        }

        private void StartRecordingAudioMixTimer()
        {
            // Background priority runs the ticks below input and rendering. At 100 ms, each tick
            // drains about 1,600 samples at 16 kHz.
            recordingAudioMixTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(100),
            };
            recordingAudioMixTimer.Tick += RecordingAudioMixTimer_Tick;
            recordingAudioMixTimer.Start();
        }

        private void StopRecordingAudioMixTimer()
        {
            if (recordingAudioMixTimer == null)
            {
                return;
            }

            // Unsubscribing and nulling the field make a repeated stop call a no-op.
            recordingAudioMixTimer.Stop();
            recordingAudioMixTimer.Tick -= RecordingAudioMixTimer_Tick;
            recordingAudioMixTimer = null;
        }

        private void FlushRecordingAudioTail()
        {
            // The recorder calls this through its audioTailFlush callback. Once the timeline has
            // stopped, the index is 0 and nothing is pushed.
            long index = CurrentRecordingAudioSampleIndex();
            if (index <= 0)
            {
                return;
            }

            PushRecordingAudio(recordingAudioTimeline.DrainTail(index));
        }

        private void StopRecordingAudioTimeline()
        {
            // Exchange clears the stamp and tests the old value in one step, so only the first of
            // several concurrent stops logs the statistics and resets the timeline.
            if (Interlocked.Exchange(ref recordingAudioStartTimestamp, 0) == 0)
            {
                return;
            }

            // The seconds figure divides by a fixed 16000, so 48,000 drained samples are logged as
            // 3.00 s.
            RecordingLog.Write(
                "Audio timeline: " +
                $"{recordingAudioTimeline.DrainedSampleCount} samples pushed " +
                $"({recordingAudioTimeline.DrainedSampleCount / 16000d:F2} s), " +
                $"late={recordingAudioTimeline.LateSampleCount}, " +
                $"skipped={recordingAudioTimeline.SkippedSampleCount}, " +
                $"resyncs={recordingAudioTimeline.ResyncCount}");
            recordingAudioTimeline.Reset();
        }

        private void RecordingAudioMixTimer_Tick(object? sender, EventArgs e)
        {
            // Each tick drains everything buffered up to the current timeline position and hands
            // it to the recorder.
            PushRecordingAudio(recordingAudioTimeline.Drain(CurrentRecordingAudioSampleIndex()));
        }

        private void PushRecordingAudio(GalreLor.Core.Audio.RecordingAudioTimeline.AudioBlock block)
        {
            // Empty blocks are skipped, so the recorder only receives real audio together with its
            // start index.
            if (block.IsEmpty)
            {
                return;
            }

            sessionVideoRecorder.PushAudioSamples(block.Samples, block.StartSampleIndex);
        }
        #endregion

        #region Audio

        private void MuteMicrophone_Click(object sender, RoutedEventArgs e)
        {
            ToggleMicrophoneMute();
        }

        private void ToggleMicrophoneMute()
        {
            // An owner-imposed mute takes precedence. Clicking clears it together with the local
            // mute and asks the server to lift it, if connected, instead of just toggling.
            if (ownMicrophoneMutedByOwner)
            {
                ownMicrophoneMutedByOwner = false;
                ownerMutedMicrophones.Remove(MyClientId);
                microphoneMuted = false;
                if (client?.Connected == true)
                {
                    SendMessage("UNMUTE_SELF_MICROPHONE", string.Empty);
                }
                UpdateMuteMicrophoneButton();
                RefreshClientList();
                AddLog("Microphone switched back on.");
                return;
            }
            // Without an owner mute the click simply flips the local microphone mute.
            microphoneMuted = !microphoneMuted;
            UpdateMuteMicrophoneButton();
            AddLog(microphoneMuted ? "Microphone muted." : "Microphone unmuted.");
        }

        private void ApplyParticipantAudioState(Guid targetClientId, bool microphoneMutedByOwner, bool speakerMutedByOwner)
        {
            // These sets hold the ids the owner has muted. The client list reads them when it
            // refreshes.
            if (microphoneMutedByOwner)
            {
                ownerMutedMicrophones.Add(targetClientId);
            }
            else
            {
                ownerMutedMicrophones.Remove(targetClientId);
            }
            if (speakerMutedByOwner)
            {
                ownerMutedSpeakers.Add(targetClientId);
            }
            else
            {
                ownerMutedSpeakers.Remove(targetClientId);
            }
            // For this client, the owner flags are mirrored too. The change flags make the log
            // messages appear only on a transition into the muted state, not on repeated updates.
            if (targetClientId == MyClientId)
            {
                bool microphoneChanged = ownMicrophoneMutedByOwner != microphoneMutedByOwner;
                bool speakerChanged = ownSpeakerMutedByOwner != speakerMutedByOwner;
                ownMicrophoneMutedByOwner = microphoneMutedByOwner;
                ownSpeakerMutedByOwner = speakerMutedByOwner;
                // Playback is silenced at once under audioPlaybackLock when the owner mutes this
                // client's speaker. Unmuting needs no step here.
                if (speakerMutedByOwner)
                {
                    lock (audioPlaybackLock)
                    {
                        SilencePlaybackForMuteLocked();
                    }
                }
                UpdateMuteMicrophoneButton();
                UpdateMuteSpeakerButton();
                if (microphoneChanged && microphoneMutedByOwner)
                {
                    AddLog("The room owner muted your microphone. Click the microphone button to switch it back on.");
                }
                if (speakerChanged && speakerMutedByOwner)
                {
                    AddLog("The room owner muted the room audio for you. Click the sound button to switch it back on.");
                }
            }
            RefreshClientList();
        }

        private void MuteSpeaker_Click(object sender, RoutedEventArgs e)
        {
            ToggleSpeakerMute();
        }

        private void ToggleSpeakerMute()
        {
            // As with the microphone, an owner-imposed speaker mute is cleared as a whole and the
            // server is told when connected.
            if (ownSpeakerMutedByOwner)
            {
                ownSpeakerMutedByOwner = false;
                ownerMutedSpeakers.Remove(MyClientId);
                speakerMuted = false;
                if (client?.Connected == true)
                {
                    SendMessage("UNMUTE_SELF_SPEAKER", string.Empty);
                }
                UpdateMuteSpeakerButton();
                RefreshClientList();
                AddLog("Room audio switched back on.");
                return;
            }
            speakerMuted = !speakerMuted;
            // Only muting silences current playback. Unmuting just lets new audio play again.
            if (speakerMuted)
            {
                lock (audioPlaybackLock)
                {
                    SilencePlaybackForMuteLocked();
                }
            }
            UpdateMuteSpeakerButton();
            AddLog(speakerMuted ? "Room audio muted." : "Room audio unmuted.");
        }

        private void UpdateMuteSpeakerButton()
        {
            if (btnMuteSpeaker == null)
            {
                return;
            }
            // Checked means audio is on. Both the local mute and the owner mute must be off.
            btnMuteSpeaker.IsChecked = !speakerMuted && !ownSpeakerMutedByOwner;
            // ReportOwnAudioState only forwards an actual change, so calling it on every button
            // refresh is cheap.
            ReportOwnAudioState();
            btnMuteSpeaker.ToolTip = ownSpeakerMutedByOwner
                ? "The room owner muted the room audio for you. Click to switch it back on."
                : speakerMuted
                    ? "The room audio is muted. Click to hear the room again."
                    : "Mute the room audio for yourself.";
        }

        private void UpdateMuteMicrophoneButton()
        {
            if (btnMuteMicrophone == null)
            {
                return;
            }

            // The microphone counts as active only when neither the local nor the owner mute is
            // set. The same rule is used in ReportOwnAudioState.
            bool microphoneActive = !microphoneMuted && !ownMicrophoneMutedByOwner;
            ReportOwnAudioState();
            btnMuteMicrophone.IsChecked = microphoneActive;
            btnMuteMicrophone.ToolTip = ownMicrophoneMutedByOwner
                ? "The room owner muted your microphone. Click to switch it back on."
                : microphoneMuted
                    ? "Your microphone is muted. Click to unmute."
                    : "Mute your microphone.";
            if (micLanguageBadge != null)
            {
                // The language badge is shown only when the microphone is active, transcription
                // runs in the room and a badge text exists. It then also replaces the tooltip set
                // just above.
                bool showBadge = microphoneActive && transcriptionActiveInRoom && ownLanguageBadge.Length > 0;
                micLanguageBadge.Visibility = showBadge ? Visibility.Visible : Visibility.Collapsed;
                if (showBadge)
                {
                    txtMicLanguageBadge.Text = ownLanguageBadge;
                    btnMuteMicrophone.ToolTip = "Your microphone is on. You are being transcribed as " + OwnLanguageName() + ". Click to mute.";
                }
            }
        }

        private void AudioLevelTimer_Tick(object? sender, EventArgs e)
        {
            // The null-conditional skips the update while no media coordinator exists.
            mediaCoordinator?.UpdateAudioLevels(audioLevelTimer.Interval);
        }

        private void ReportOwnAudioState()
        {
            RoomMediaCoordinator? coordinator = mediaCoordinator;
            if (coordinator == null)
            {
                return;
            }
            (bool microphoneActive, bool speakerActive) state = (!microphoneMuted && !ownMicrophoneMutedByOwner, !speakerMuted && !ownSpeakerMutedByOwner);
            if (lastReportedAudioState is { } previousState &&
                previousState.MicrophoneActive == state.microphoneActive &&
                previousState.SpeakerActive == state.speakerActive)
            {
                return;
            }
            lastReportedAudioState = state;
            coordinator.SetLocalAudioStateAsync(state.microphoneActive, state.speakerActive);
        }

        private string OwnLanguageName()
        {
            // The badge is lowercased to match the protocol's language codes. If no code matches,
            // the raw badge text is used as the name.
            string code = ownLanguageBadge.ToLowerInvariant();
            QuavoVex.AlreDexProtocol.SubtitleLanguage? language = QuavoVex.AlreDexProtocol.SubtitleLanguages.FirstOrDefault(language => language.Code == code);
            return language?.NativeName ?? ownLanguageBadge;
        }
        #endregion

        private void SetAutoAllowCommunication(bool enabled)
        {
            // The flag is stored and the matching command is sent without first checking the
            // connection.
            autoAllowCommunication = enabled;
            SendMessage(autoAllowCommunication ? "AUTO_ALLOW_COMMUNICATION_ALLOW" : "AUTO_ALLOW_COMMUNICATION_REVOKE", string.Empty);
            AddLog(autoAllowCommunication
                ? "New web viewers will be allowed to communicate automatically."
                : "New web viewers will no longer be allowed to communicate automatically.");
        }

        private void ApplyRememberedAutoAllowCommunicationPreference()
        {
            // Only a room owner with the web gateway available re-applies the remembered choice,
            // and only while auto-allow is still off, which avoids a duplicate command.
            if (!isRoomOwner || !webGatewayAvailable || autoAllowCommunication)
            {
                return;
            }
            if (!UserSettings.LoadAutoAllowCommunicationPreferred())
            {
                return;
            }
            SetAutoAllowCommunication(enabled: true);
        }

        private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // The chat export confirmation can veto the close entirely.
            if (!ConfirmChatExportBeforeClosing())
            {
                e.Cancel = true;
                return;
            }
            try
            {
                // If handing over to the elevated client fails, the close is cancelled and the
                // error is shown.
                elevatedRestartLease?.Commit();
            }
            catch (Exception exception)
            {
                e.Cancel = true;
                App.ReportError("Could not hand over to the elevated client", exception, showMessage: true);
                return;
            }
            // Stop the session recording before anything else is torn down, so the file is
            // complete on disk.
            StopSessionRecordingIfActive("Recording stopped because the window was closed.", showErrorDialog: false, announceStop: true);

            // From here the session is over: arm the watchdog that makes sure the process
            // cannot linger with nobody watching.
            StartShutdownWatchdog();

            // The teardown steps below run in order: timers, saved layout, remote input and
            // control, media, the mouse hook, and then the connection.
            roomCountdownTimer.Stop();

            RememberChatSidebarWidth();
            UserSettings.SaveChatSidebarWidth((int)Math.Round(chatSidebarWidth));

            // Held remote-control keys, pending remote pastes and injected input are released
            // before the media coordinator is disposed and the mouse hook removed.
            ReleaseAllRcInput();
            CancelRemotePastes();
            ReleaseInjectedRemoteInput();
            ResetRemoteController();
            DisposeMediaCoordinator();
            UninstallLocalMouseHook();

            // The farewell is sent only on a live connection, after pending typing is flushed. A
            // failing send is ignored so closing continues.
            if (client?.Connected == true)
            {
                StopLocalTyping(flush: true);
                try
                {
                    SendMessage("BYEBYE", MyClientId.ToString());
                }
                catch
                {
                }
            }
            // The flag is raised before the main stream is released and the socket is closed.
            // Injected input is released once more at this point.
            isDisconnectingMainConnection = true;
            ReleaseInjectedRemoteInput();
            ReleaseMainStream();
            try
            {
                client?.Close();
            }
            catch
            {
            }
            // The watchdog includes this text as the last completed step if it has to kill the
            // process.
            shutdownPhase = "main connection closed";
        }

        /// <summary>
        /// Arms the "did the process actually exit?" watchdog exactly once. A background thread
        /// that sleeps past the grace period and then terminates the process is the last line of
        /// defence against a shutdown that never finishes: nobody is watching a closed window, so
        /// a hang has to be dealt with automatically and leave evidence behind instead of silence.
        /// </summary>
        /// <remarks>
        /// The thread is a background thread, so it never keeps the process alive by itself:
        /// once the process is gone it never wakes up. If it does wake up, the normal shutdown
        /// has stalled and the process is killed.
        /// </remarks>
        private void StartShutdownWatchdog()
        {
            // The exchange lets only the first caller create the thread, so repeated closing
            // attempts arm a single watchdog.
            if (Interlocked.Exchange(ref shutdownWatchdogStarted, 1) != 0)
            {
                return;
            }

            Thread watchdog = new Thread(() =>
            {
                // If the process is still alive after the grace period, the stall is reported with
                // the last completed shutdown step and the process is killed.
                Thread.Sleep(ShutdownGracePeriod);
                App.ReportError(
                    "The client did not finish closing and was terminated",
                    new TimeoutException(
                        $"Still running {ShutdownGracePeriod.TotalSeconds:0} s after the window closed. " +
                        $"Last completed step: {shutdownPhase}."),
                    showMessage: false);
                Process.GetCurrentProcess().Kill();
            })
            {
                IsBackground = true,
                Name = "GalreLor Shutdown Watchdog",
            };
            watchdog.Start();
        }

        private string GetCurrentCursorType()
        {
            // GetCursorInfo needs cbSize set to the structure size before the call, or the call
            // fails.
            CURSORINFO cursorInfo = new CURSORINFO
            {
                cbSize = Marshal.SizeOf<CURSORINFO>()
            };
            // A failed call and a cursor handle missing from CursorHandleMap both fall back to
            // "arrow".
            if (!GetCursorInfo(out cursorInfo))
            {
                return "arrow";
            }

            if (!CursorHandleMap.TryGetValue(cursorInfo.hCursor, out string? cursorType) || cursorType == null)
            {
                return "arrow";
            }

            return cursorType;
        }

        private static System.Windows.Input.Cursor MapCursorType(string cursorType)
        {
            // Turns the same string names back into WPF cursors. Any unknown name, including
            // "arrow", gives the standard arrow.
            return cursorType switch
            {
                "ibeam" => System.Windows.Input.Cursors.IBeam,
                "wait" => System.Windows.Input.Cursors.Wait,
                "cross" => System.Windows.Input.Cursors.Cross,
                "sizens" => System.Windows.Input.Cursors.SizeNS,
                "sizewe" => System.Windows.Input.Cursors.SizeWE,
                "sizenwse" => System.Windows.Input.Cursors.SizeNWSE,
                "sizenesw" => System.Windows.Input.Cursors.SizeNESW,
                "sizeall" => System.Windows.Input.Cursors.SizeAll,
                "no" => System.Windows.Input.Cursors.No,
                "hand" => System.Windows.Input.Cursors.Hand,
                _ => System.Windows.Input.Cursors.Arrow,
            };
        }
    }
}
