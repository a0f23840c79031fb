/*
 * Builds and runs the settings dialog: the constructor fills every tab from the caller's current
 * values and stored preferences, and locks the name and connection fields during a room session.
 * Save_Click validates name, host, ports, supporter key and owner-secret in that order, stops any
 * running device test, persists the preferences and publishes the results through the public
 * properties before closing with a true dialog result. Microphone and speaker tests pause the
 * caller's live audio and resume it only once both have stopped. The camera test runs on its own
 * thread and hands frames back through the dispatcher. Window_Closed sets isClosing so that late
 * callbacks change nothing.
 */
using QuavoVex;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GalreLor
{
    /// <summary>
    /// Dialog for editing personal options and the room-session setup.
    ///
    /// Outside of a room session this is
    /// - <b>first run</b> (<paramref name="isFirstRun"/>): a welcome dialog without a Cancel
    ///   button; or
    /// - a normal settings dialog reachable through the "Settings" button.
    ///
    /// <paramref name="inRoomSession"/> restricts the dialog to the settings that can be
    /// changed while a room session is active: the spoken language, the web-viewer switch
    /// and all audio and camera devices. The name and connection settings are read-only
    /// then, and the license tab is hidden.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Sample rate shared by the microphone capture format, the speaker provider format and the
        /// generated test tone; CreateTestTone's 12800 samples equal 0.8 s only at this rate.
        /// </summary>
        private const int TestSampleRate = 16000;

        /// <summary>
        /// Set from the constructor; it hides Cancel and stops Escape from closing the welcome
        /// dialog.
        /// </summary>
        private readonly bool isFirstRun;
        /// <summary>
        /// The host and key at dialog start. Save_Click compares them to reject an unchanged
        /// supporter key that is kept after the server host changes.
        /// </summary>
        private readonly string initialServerHost;
        private readonly string initialSupporterKey;
        /// <summary>
        /// Set by the Remove button and cleared as soon as a new owner-secret is typed. While it is
        /// set, Save deletes the stored secret instead of saving one.
        /// </summary>
        private bool ownerSecretRemovalRequested;
        /// <summary>
        /// Callbacks from the caller that stop and restart its live audio while a device test holds
        /// the microphone or speaker.
        /// </summary>
        private readonly Action pauseLiveAudio;
        private readonly Action resumeLiveAudio;
        /// <summary>
        /// Guards the pause and resume callbacks so each runs once per pause, however many tests
        /// are started.
        /// </summary>
        private bool liveAudioPaused;
        /// <summary>
        /// Non-null exactly while the matching test runs. The test buttons toggle on these, and
        /// ResumeLiveAudio waits until both audio fields are null.
        /// </summary>
        private WaveInEvent? microphoneTest;
        private WaveOutEvent? speakerTest;
        /// <summary>
        /// Non-null while the camera thread runs; StopCameraTest cancels and disposes it.
        /// </summary>
        private CancellationTokenSource? cameraTestCts;
        /// <summary>
        /// Set only in Window_Closed. Late device callbacks then return early and the status texts
        /// are left alone.
        /// </summary>
        private bool isClosing;

        public bool AutoAllowCommunication { get; private set; }

        public bool WebViewersAllowed { get; private set; }

        public string? MicrophoneDeviceName { get; private set; }

        public string? SpeakerDeviceName { get; private set; }

        public string? CameraDeviceName { get; private set; }

        public string? SupporterKey { get; private set; }

        public bool OwnerSecretChanged { get; private set; }

        public string DisplayName { get; private set; } = string.Empty;

        public string SpokenLanguage { get; private set; } = string.Empty;

        public string ServerHost { get; private set; } = UserSettings.DefaultServerHost;

        public int MainPort { get; private set; } = UserSettings.DefaultMainPort;

        public int AudioPort { get; private set; } = UserSettings.DefaultAudioPort;

        /// <summary>
        /// Optional callback for the update button; without it the button does nothing.
        /// </summary>
        internal Func<Window, Task>? CheckForUpdates { get; init; }

        internal SettingsWindow(
            string currentDisplayName,
            bool isFirstRun,
            bool inRoomSession,
            string? currentMicrophoneDeviceName,
            string? currentSpeakerDeviceName,
            string? currentCameraDeviceName,
            string currentServerHost,
            int currentMainPort,
            int currentAudioPort,
            string currentSupporterKey,
            string infoVersion,
            string infoServer,
            string? infoServerVersion,
            string infoConnectionState,
            string? infoRoomId,
            string? infoLicensedTo,
            DateTimeOffset? infoValidUntilUtc,
            string? infoLicenseState,
            DateTimeOffset? infoConfirmedAtUtc,
            int? infoMaxConcurrentRooms,
            int? infoMaxParticipantsPerRoom,
            int? infoMaxRoomDurationMinutes,
            int? infoRoomSlotCooldownMinutes,
            bool autoAllowCommunication,
            bool webViewersAllowed,
            ObservableCollection<MainWindow.ChatEntry> logEntries,
            Action pauseLiveAudio,
            Action resumeLiveAudio)
        {
            // InitializeComponent must run first, because every later step writes to controls
            // created from the XAML.
            InitializeComponent();
            this.isFirstRun = isFirstRun;
            this.pauseLiveAudio = pauseLiveAudio;
            this.resumeLiveAudio = resumeLiveAudio;

            // Shares the caller's live log collection, so entries added while the dialog is open
            // appear here; the view scrolls to the newest one.
            lstLog.ItemsSource = logEntries;
            if (logEntries.Count > 0)
                lstLog.ScrollIntoView(logEntries[logEntries.Count - 1]);

            PopulateInfoTab(infoVersion, infoServer, infoServerVersion, infoConnectionState, infoRoomId,
                infoLicensedTo, infoValidUntilUtc, infoLicenseState, infoConfirmedAtUtc,
                infoMaxConcurrentRooms, infoMaxParticipantsPerRoom, infoMaxRoomDurationMinutes,
                infoRoomSlotCooldownMinutes);

            initialServerHost = currentServerHost;
            initialSupporterKey = currentSupporterKey;
            txtDisplayName.Text = currentDisplayName;

            foreach (var language in AlreDexProtocol.SubtitleLanguages)
            {
                cmbSpokenLanguage.Items.Add(new ComboBoxItem
                {
                    Content = language.NativeName,
                    Tag = language.Code
                });
            }

            // The stored language code picks the combo entry. If FindIndex returns -1 for an
            // unknown code, Math.Max turns it into 0, so the first listed language is chosen.
            var storedLanguage = UserSettings.LoadSpokenLanguage();
            cmbSpokenLanguage.SelectedIndex = Math.Max(0,
                AlreDexProtocol.SubtitleLanguages.ToList().FindIndex(language => language.Code == storedLanguage));

            chkAutoAllowCommunication.IsChecked = autoAllowCommunication;
            chkWebViewersAllowed.IsChecked = webViewersAllowed;
            chkGuestAutoShare.IsChecked = UserSettings.LoadGuestAutoSharePreferred();

            txtServerHost.Text = currentServerHost;
            txtMainPort.Text = currentMainPort.ToString();
            txtAudioPort.Text = currentAudioPort.ToString();

            // The handlers below are attached after the initial password is set, so loading the
            // stored key does not run them; the Remove button's state is set here directly
            // instead.
            pwdSupporterLicense.Password = currentSupporterKey ?? string.Empty;
            btnRemoveSupporterLicense.IsEnabled = !string.IsNullOrWhiteSpace(currentSupporterKey);
            // Typing or clearing the key re-enables or disables Remove and shows or hides the
            // owner-secret and guest-sharing sections at once.
            pwdSupporterLicense.PasswordChanged += (_, _) =>
            {
                btnRemoveSupporterLicense.IsEnabled = !string.IsNullOrWhiteSpace(pwdSupporterLicense.Password);
                UpdateSupporterOnlySectionsVisibility();
            };

            // Shows the stored-secret status before any typing. Typing a non-empty secret cancels
            // a pending removal, so the last action the user took decides what Save does.
            UpdateOwnerSecretState();
            pwdOwnerSecret.PasswordChanged += (_, _) =>
            {
                if (!string.IsNullOrEmpty(pwdOwnerSecret.Password))
                    ownerSecretRemovalRequested = false;
                UpdateOwnerSecretState();
            };

            // Applies the initial visibility for the loaded key; with no key this also clears the
            // owner-secret box.
            UpdateSupporterOnlySectionsVisibility();

            var microphones = AudioDeviceService.GetMicrophones();
            var speakers = AudioDeviceService.GetSpeakers();
            cmbMicrophone.ItemsSource = microphones;
            cmbSpeaker.ItemsSource = speakers;
            // Restores the saved devices by their persistent names, falling back to the first
            // entry of each list when no saved name matches.
            cmbMicrophone.SelectedItem = FindSavedDevice(microphones, currentMicrophoneDeviceName);
            cmbSpeaker.SelectedItem = FindSavedDevice(speakers, currentSpeakerDeviceName);

            var cameras = CameraDeviceService.GetCameras();
            cmbCamera.ItemsSource = cameras;
            cmbCamera.SelectedItem = FindSavedCamera(cameras, currentCameraDeviceName);

            // With no camera both the picker and the test button are disabled, so TestCamera_Click
            // is not reached without a selection.
            var hasCamera = cameras.Count > 0;
            cmbCamera.IsEnabled = hasCamera;
            btnTestCamera.IsEnabled = hasCamera;
            if (!hasCamera)
                txtCameraStatus.Text = "No camera detected.";

            // The welcome variant has no Cancel button; Window_PreviewKeyDown ignores Escape for
            // the same case.
            if (isFirstRun)
            {
                Title = "Welcome to GalreLor";
                txtHeading.Text = "Welcome";
                txtDescription.Text = "Enter your name, connection settings, and audio devices.";
                btnCancel.Visibility = Visibility.Collapsed;
            }

            // During a room session only devices, spoken language and the web-viewer switch stay
            // editable; the license tab is hidden and the dialog opens on the device tab.
            if (inRoomSession)
            {
                txtDisplayName.IsEnabled = false;
                txtServerHost.IsEnabled = false;
                txtMainPort.IsEnabled = false;
                txtAudioPort.IsEnabled = false;
                tabLicenseSettings.Visibility = Visibility.Collapsed;
                tabControl.SelectedItem = tabDeviceSettings;
                txtDescription.Text = "Devices, your spoken language and the web viewer settings can be changed during the session. Name, connection and license settings are available outside of a room.";
            }
        }

        /// <summary>
        /// Fills the read-only info tab. Every nullable value has its own placeholder text, so a
        /// server that has reported nothing yet still gives a complete tab.
        /// </summary>
        private void PopulateInfoTab(
            string version,
            string server,
            string? serverVersion,
            string connectionState,
            string? roomId,
            string? licensedTo,
            DateTimeOffset? validUntilUtc,
            string? licenseState,
            DateTimeOffset? confirmedAtUtc,
            int? maxConcurrentRooms,
            int? maxParticipantsPerRoom,
            int? maxRoomDurationMinutes,
            int? roomSlotCooldownMinutes)
        {
            txtInfoVersion.Text = "Version " + version;
            txtInfoServer.Text = server;
            txtInfoServer.ToolTip = server;
            txtInfoServerVersion.Text = string.IsNullOrWhiteSpace(serverVersion)
                ? "Version unknown"
                : "Version " + serverVersion;

            txtInfoConnection.Text = connectionState;
            // Only the exact text "Connected" gets the highlight colour; every other state uses
            // the neutral grey.
            txtInfoConnection.Foreground = connectionState == "Connected"
                ? new SolidColorBrush(Color.FromRgb(74, 222, 128))
                : new SolidColorBrush(Color.FromRgb(148, 163, 184));

            txtInfoRoom.Text = string.IsNullOrWhiteSpace(roomId) ? "No active room" : "Room: " + roomId;

            // The licensee name is shown only when a validity date also exists; a name without a
            // date counts as unconfirmed.
            var isConfirmed = !string.IsNullOrWhiteSpace(licensedTo) && validUntilUtc.HasValue;
            txtInfoLicensedTo.Text = isConfirmed ? licensedTo : "Not yet confirmed by the server";
            txtInfoLicensedTo.ToolTip = txtInfoLicensedTo.Text;

            // Both dates are converted from UTC to local time; a missing date shows a dash.
            txtInfoValidUntil.Text = validUntilUtc?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? "—";
            txtInfoLicenseStatus.Text = string.IsNullOrWhiteSpace(licenseState) ? "Unknown" : licenseState;
            txtInfoConfirmedAt.Text = confirmedAtUtc?.ToLocalTime().ToString("dd.MM.yyyy HH:mm") ?? "—";

            txtInfoMaxRooms.Text = FormatLimit(maxConcurrentRooms);
            txtInfoMaxParticipants.Text = FormatLimit(maxParticipantsPerRoom);
            txtInfoMaxRoomDuration.Text = FormatRoomDuration(maxRoomDurationMinutes);
            txtInfoRoomSlotCooldown.Text = FormatRoomSlotCooldown(roomSlotCooldownMinutes);

            // The status is matched case-insensitively: for example "Grace Period" and "expires
            // soon" share one colour. A null status falls through to the grey default.
            txtInfoLicenseStatus.Foreground = licenseState?.ToLowerInvariant() switch
            {
                "valid" => new SolidColorBrush(Color.FromRgb(74, 222, 128)),
                "expires soon" or "grace period" => new SolidColorBrush(Color.FromRgb(251, 191, 36)),
                "expired" => new SolidColorBrush(Color.FromRgb(248, 113, 113)),
                _ => new SolidColorBrush(Color.FromRgb(148, 163, 184))
            };
        }

        /// <summary>
        /// Null means the server has not confirmed a limit; int.MaxValue is shown as the legacy
        /// unlimited value, and any other number is shown as is, for example 5 gives "5".
        /// </summary>
        private static string FormatLimit(int? value)
        {
            if (!value.HasValue)
                return "Not confirmed";
            if (value.Value == int.MaxValue)
                return "Unlimited (legacy)";
            return value.Value.ToString();
        }

        /// <summary>
        /// For the duration, 0 means no limit, for example 0 gives "Unlimited" and 90 gives "90
        /// minute(s)".
        /// </summary>
        private static string FormatRoomDuration(int? value)
        {
            if (!value.HasValue)
                return "Not confirmed";
            if (value.Value == 0)
                return "Unlimited";
            return $"{value.Value} minute(s)";
        }

        /// <summary>
        /// For the cooldown, 0 means switched off rather than unlimited, so 0 gives "Disabled".
        /// </summary>
        private static string FormatRoomSlotCooldown(int? value)
        {
            if (!value.HasValue)
                return "Not confirmed";
            if (value.Value == 0)
                return "Disabled";
            return $"{value.Value} minute(s)";
        }

        /// <summary>
        /// The owner-secret and guest auto-share controls exist only for supporter clients; their
        /// visibility follows whether the key box has any non-blank text.
        /// </summary>
        private void UpdateSupporterOnlySectionsVisibility()
        {
            var hasSupporterLicense = !string.IsNullOrWhiteSpace(pwdSupporterLicense.Password);
            var visibility = hasSupporterLicense ? Visibility.Visible : Visibility.Collapsed;

            txtReservedRoomsHint.Visibility = visibility;
            txtOwnerSecretLabel.Visibility = visibility;
            ownerSecretPanel.Visibility = visibility;
            txtOwnerSecretState.Visibility = visibility;
            chkGuestAutoShare.Visibility = visibility;
            txtGuestAutoShareHint.Visibility = visibility;

            // Removing the key also drops a typed owner-secret and a pending removal, so Save
            // cannot store or delete a secret for a client without a key.
            if (!hasSupporterLicense)
            {
                ownerSecretRemovalRequested = false;
                pwdOwnerSecret.Clear();
            }
        }

        /// <summary>
        /// Matches on the persistent name, case-insensitively, and skips devices without one.
        /// Without a match it returns the first entry of the list.
        /// </summary>
        private static AudioDeviceInfo FindSavedDevice(IReadOnlyList<AudioDeviceInfo> devices, string? savedName)
        {
            if (!string.IsNullOrWhiteSpace(savedName))
            {
                var saved = devices.FirstOrDefault(device =>
                    device.PersistentName != null &&
                    string.Equals(device.PersistentName, savedName, StringComparison.OrdinalIgnoreCase));
                if (saved != null)
                    return saved;
            }

            return devices[0];
        }

        /// <summary>
        /// Cameras match on their display name. An empty list gives null, which leaves the camera
        /// combo without a selection.
        /// </summary>
        private static CameraDeviceInfo? FindSavedCamera(IReadOnlyList<CameraDeviceInfo> cameras, string? savedName)
        {
            if (!string.IsNullOrWhiteSpace(savedName))
            {
                var saved = cameras.FirstOrDefault(camera =>
                    string.Equals(camera.Name, savedName, StringComparison.OrdinalIgnoreCase));
                if (saved != null)
                    return saved;
            }

            return cameras.Count > 0 ? cameras[0] : null;
        }

        /// <summary>
        /// In a room session the name box is disabled, so it gets no focus or selection then.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (!txtDisplayName.IsEnabled)
                return;

            txtDisplayName.Focus();
            txtDisplayName.SelectAll();
        }

        /// <summary>
        /// Each check stops at the first failure, shows its message in the shared error line and
        /// focuses the field at fault. Nothing is saved until every check has passed.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // The normalized values from these parsers, not the raw box texts, are what get
            // stored.
            if (!UserSettings.TryNormalizeDisplayName(txtDisplayName.Text, out var displayName))
            {
                txtValidationError.Text = "Please enter a name with no more than 50 characters.";
                txtValidationError.Visibility = Visibility.Visible;
                txtDisplayName.Focus();
                return;
            }

            if (!UserSettings.TryNormalizeServerHost(txtServerHost.Text, out var serverHost))
            {
                txtValidationError.Text = "Please enter a valid server name or IP address without a protocol or port.";
                txtValidationError.Visibility = Visibility.Visible;
                txtServerHost.Focus();
                return;
            }

            if (!UserSettings.TryParsePort(txtMainPort.Text, out var mainPort))
            {
                txtValidationError.Text = "The main port must be a number from 1 to 65535.";
                txtValidationError.Visibility = Visibility.Visible;
                txtMainPort.Focus();
                return;
            }

            if (!UserSettings.TryParsePort(txtAudioPort.Text, out var audioPort))
            {
                txtValidationError.Text = "The audio port must be a number from 1 to 65535.";
                txtValidationError.Visibility = Visibility.Visible;
                txtAudioPort.Focus();
                return;
            }

            // A blank key box means no license, so supporterKey stays null and every owner-secret
            // step below is skipped.
            string? supporterKey = null;
            if (!string.IsNullOrWhiteSpace(pwdSupporterLicense.Password))
            {
                if (!UserSettings.TryNormalizeSupporterKey(pwdSupporterLicense.Password, out supporterKey))
                {
                    txtValidationError.Text = "The supporter license must be a valid license key.";
                    txtValidationError.Visibility = Visibility.Visible;
                    pwdSupporterLicense.Focus();
                    return;
                }

                // Example: the dialog opened with host A and key K; the user changes the host to B
                // but leaves K, so the save is refused. A new key or the unchanged host passes.
                if (!string.Equals(serverHost, initialServerHost, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(supporterKey, initialSupporterKey, StringComparison.Ordinal))
                {
                    txtValidationError.Text = "The existing supporter license belongs to the previous server. Remove it or enter a license for the new server.";
                    txtValidationError.Visibility = Visibility.Visible;
                    pwdSupporterLicense.Focus();
                    return;
                }
            }

            // The owner-secret is only checked when a key exists, no removal is pending and
            // something was typed; an empty box leaves the stored secret as it is.
            var ownerSecret = supporterKey == null ? string.Empty : pwdOwnerSecret.Password;
            if (supporterKey != null &&
                !ownerSecretRemovalRequested &&
                !string.IsNullOrEmpty(ownerSecret) &&
                !UserSettings.TryNormalizeOwnerSecret(ownerSecret, out _))
            {
                txtValidationError.Text = "The owner-secret must be a number of at least 8 digits.";
                txtValidationError.Visibility = Visibility.Visible;
                pwdOwnerSecret.Focus();
                return;
            }

            // Stops all device tests before the dialog closes, which releases the devices and may
            // resume live audio.
            StopMicrophoneTest();
            StopSpeakerTest();
            StopCameraTest();

            // The language is only saved if the selected item carries a string code; otherwise
            // SpokenLanguage keeps its previous value.
            if ((cmbSpokenLanguage.SelectedItem as ComboBoxItem)?.Tag is string spokenLanguage)
            {
                UserSettings.SaveSpokenLanguage(spokenLanguage);
                SpokenLanguage = spokenLanguage;
            }

            AutoAllowCommunication = chkAutoAllowCommunication.IsChecked == true;
            UserSettings.SaveAutoAllowCommunicationPreferred(AutoAllowCommunication);
            WebViewersAllowed = chkWebViewersAllowed.IsChecked == true;
            UserSettings.SaveWebViewersAllowedPreferred(WebViewersAllowed);
            UserSettings.SaveGuestAutoSharePreferred(chkGuestAutoShare.IsChecked == true);

            DisplayName = displayName;
            MicrophoneDeviceName = (cmbMicrophone.SelectedItem as AudioDeviceInfo)?.PersistentName;
            SpeakerDeviceName = (cmbSpeaker.SelectedItem as AudioDeviceInfo)?.PersistentName;
            CameraDeviceName = (cmbCamera.SelectedItem as CameraDeviceInfo)?.Name;
            ServerHost = serverHost;
            MainPort = mainPort;
            AudioPort = audioPort;
            SupporterKey = supporterKey;

            // A pending removal needs a key to take effect. Otherwise a typed secret is saved;
            // when neither applies, OwnerSecretChanged stays false.
            if (ownerSecretRemovalRequested && supporterKey != null)
            {
                UserSettings.SaveOwnerSecret(null);
                OwnerSecretChanged = true;
            }
            else if (!string.IsNullOrEmpty(ownerSecret))
            {
                UserSettings.SaveOwnerSecret(ownerSecret);
                OwnerSecretChanged = true;
            }

            // Setting DialogResult closes the modal dialog and tells the caller to read the
            // properties above.
            DialogResult = true;
        }

        /// <summary>
        /// Picks one of four status texts in priority order: pending removal, then a typed secret,
        /// then a stored secret, then none. Remove is enabled only for a stored secret that is not
        /// already marked for removal.
        /// </summary>
        private void UpdateOwnerSecretState()
        {
            var hasTypedSecret = !string.IsNullOrEmpty(pwdOwnerSecret.Password);
            btnRemoveOwnerSecret.IsEnabled = UserSettings.HasOwnerSecret() && !ownerSecretRemovalRequested;

            txtOwnerSecretState.Text = ownerSecretRemovalRequested
                ? "Will be removed when you save."
                : hasTypedSecret
                    ? "Stored when you save (only its salted hash is kept)."
                    : UserSettings.HasOwnerSecret()
                        ? "Stored. Type a new one to replace it, or Remove to delete it."
                        : "Not set. Reserved rooms can still carry their own password.";
        }

        /// <summary>
        /// Does nothing when there is neither a stored nor a typed secret. Otherwise it only marks
        /// the removal; the stored secret is deleted in Save_Click.
        /// </summary>
        private void RemoveOwnerSecret_Click(object sender, RoutedEventArgs e)
        {
            if (!UserSettings.HasOwnerSecret() && string.IsNullOrEmpty(pwdOwnerSecret.Password))
                return;

            ownerSecretRemovalRequested = true;
            pwdOwnerSecret.Clear();
            UpdateOwnerSecretState();
        }

        /// <summary>
        /// Asks first, with No as the default answer. A confirmed removal only clears the box; the
        /// change reaches storage only on Save.
        /// </summary>
        private void RemoveSupporterLicense_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(pwdSupporterLicense.Password))
                return;

            var result = MessageBox.Show(
                this,
                "Do you really want to remove the supporter license from this client?\n\nThe client will connect as a guest in the future.",
                "Remove supporter license",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);
            if (result != MessageBoxResult.Yes)
                return;

            pwdSupporterLicense.Clear();
            btnRemoveSupporterLicense.IsEnabled = false;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Only the first of several test starts calls the caller's pause callback.
        /// </summary>
        private void PauseLiveAudio()
        {
            if (liveAudioPaused)
                return;

            liveAudioPaused = true;
            pauseLiveAudio();
        }

        /// <summary>
        /// Runs after each audio test stops, but only calls the resume callback once both the
        /// microphone and the speaker test are gone.
        /// </summary>
        private void ResumeLiveAudio()
        {
            if (!liveAudioPaused || microphoneTest is not null || speakerTest is not null)
                return;

            liveAudioPaused = false;
            resumeLiveAudio();
        }

        /// <summary>
        /// Double-clicking a log entry copies its text and marks the event handled.
        /// </summary>
        private void LogList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is ListBox listBox && listBox.SelectedItem is MainWindow.ChatEntry entry)
            {
                CopyLogLine(entry);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Ctrl+C on the log list copies only the selected entry's text.
        /// </summary>
        private void LogList_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                if (sender is ListBox listBox && listBox.SelectedItem is MainWindow.ChatEntry entry)
                {
                    CopyLogLine(entry);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Clipboard access can fail, for example while another program holds the clipboard, so the
        /// error is shown instead of being thrown.
        /// </summary>
        private void CopyLogLine(MainWindow.ChatEntry entry)
        {
            try
            {
                Clipboard.SetText(entry.Text);
            }
            catch (Exception exception)
            {
                MessageBox.Show(this, "The line could not be copied:\n" + exception.Message, "Copy log line",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The button stays disabled while the check runs and is re-enabled in finally, even if the
        /// callback throws.
        /// </summary>
        private async void CheckForUpdates_Click(object sender, RoutedEventArgs e)
        {
            if (CheckForUpdates is null)
                return;

            btnCheckForUpdates.IsEnabled = false;
            try
            {
                await CheckForUpdates(this);
            }
            finally
            {
                btnCheckForUpdates.IsEnabled = true;
            }
        }

        /// <summary>
        /// The same button starts and stops the test; a second click while recording stops it.
        /// </summary>
        private void TestMicrophone_Click(object sender, RoutedEventArgs e)
        {
            if (microphoneTest is not null)
            {
                StopMicrophoneTest();
                return;
            }

            if (cmbMicrophone.SelectedItem is not AudioDeviceInfo device)
                return;

            // Live audio is paused before the device is opened so that both never capture from the
            // microphone at the same time.
            PauseLiveAudio();
            try
            {
                // Captures 16 kHz, 16-bit mono in 50 ms buffers; each callback then holds about
                // 800 samples.
                microphoneTest = new WaveInEvent
                {
                    DeviceNumber = device.DeviceNumber,
                    WaveFormat = new WaveFormat(TestSampleRate, 16, 1),
                    BufferMilliseconds = 50,
                    NumberOfBuffers = 3
                };
                microphoneTest.DataAvailable += MicrophoneTest_DataAvailable;
                microphoneTest.RecordingStopped += MicrophoneTest_RecordingStopped;
                microphoneTest.StartRecording();

                btnTestMicrophone.Content = "Stop test";
                SetButtonColor(btnTestMicrophone, 185, 28, 28);
                txtMicrophoneStatus.Text = "Speak into the microphone…";
                txtMicrophoneStatus.Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184));
            }
            catch (Exception exception)
            {
                // A failed start still runs the full stop path, which resets the button and
                // resumes live audio.
                StopMicrophoneTest();
                ShowMicrophoneError(exception.Message);
            }
        }

        /// <summary>
        /// Runs on the capture thread. It finds the largest absolute 16-bit sample in the buffer
        /// and shows it on a square-root scale.
        /// </summary>
        private void MicrophoneTest_DataAvailable(object? sender, WaveInEventArgs e)
        {
            var peak = 0;
            // Reads little-endian 16-bit samples two bytes at a time; a trailing odd byte is
            // skipped.
            for (var offset = 0; offset + 1 < e.BytesRecorded; offset += 2)
            {
                var sample = Math.Abs((int)BitConverter.ToInt16(e.Buffer, offset));
                if (sample > peak)
                    peak = sample;
            }

            // The square root lifts quiet input: a peak of 8192 gives sqrt(0.25) × 100 = 50, while
            // 32768 from a sample of -32768 gives 100, the cap.
            var level = Math.Min(100d, Math.Sqrt(peak / 32768d) * 100d);
            // The progress bar belongs to the UI thread, so the value is posted through the
            // dispatcher.
            Dispatcher.BeginInvoke(new Action(() => pbMicrophoneLevel.Value = level));
        }

        /// <summary>
        /// Can arrive from the capture thread after an error or device loss, so cleanup and the
        /// error message run on the UI thread.
        /// </summary>
        private void MicrophoneTest_RecordingStopped(object? sender, StoppedEventArgs e)
        {
            if (isClosing)
                return;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                var error = e.Exception?.Message;
                StopMicrophoneTest();
                if (!string.IsNullOrEmpty(error))
                    ShowMicrophoneError(error);
            }));
        }

        /// <summary>
        /// Idempotent: it can run from the button, a selection change, an error, Save or closing.
        /// </summary>
        private void StopMicrophoneTest()
        {
            // The field is cleared before the device is stopped, so a repeated call finds nothing
            // left to stop and ResumeLiveAudio sees this test as gone.
            var test = microphoneTest;
            microphoneTest = null;

            if (test is not null)
            {
                // The handlers are detached before StopRecording, so the stop does not come back
                // through MicrophoneTest_RecordingStopped.
                test.DataAvailable -= MicrophoneTest_DataAvailable;
                test.RecordingStopped -= MicrophoneTest_RecordingStopped;
                try
                {
                    test.StopRecording();
                }
                catch
                {
                    // The device may already be gone.
                }
                test.Dispose();
            }

            btnTestMicrophone.Content = "Test microphone";
            SetButtonColor(btnTestMicrophone, 99, 102, 241);
            pbMicrophoneLevel.Value = 0;

            if (!isClosing)
                txtMicrophoneStatus.Text = "Select a microphone and start the test.";

            // Resumes live audio only if the speaker test is not still running.
            ResumeLiveAudio();
        }

        private void ShowMicrophoneError(string error)
        {
            txtMicrophoneStatus.Text = "Microphone test failed: " + error;
            txtMicrophoneStatus.Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113));
        }

        /// <summary>
        /// Plays a generated two-note chime on the selected output; a second click stops it early.
        /// </summary>
        private void TestSpeaker_Click(object sender, RoutedEventArgs e)
        {
            if (speakerTest is not null)
            {
                StopSpeakerTest();
                return;
            }

            if (cmbSpeaker.SelectedItem is not AudioDeviceInfo device)
                return;

            PauseLiveAudio();
            try
            {
                // Holds one second of 16 kHz 16-bit stereo, 64000 bytes, so the 51200-byte tone
                // fits. With ReadFully false the provider returns no more data once it is drained,
                // playback ends and PlaybackStopped follows.
                var provider = new BufferedWaveProvider(new WaveFormat(TestSampleRate, 16, 2))
                {
                    BufferDuration = TimeSpan.FromSeconds(1),
                    DiscardOnBufferOverflow = true,
                    ReadFully = false
                };
                // The whole tone is queued before playback starts; nothing is added later.
                var tone = CreateTestTone();
                provider.AddSamples(tone, 0, tone.Length);

                // Opens the selected output device with about 100 ms of latency split over two
                // buffers.
                speakerTest = new WaveOutEvent
                {
                    DeviceNumber = device.DeviceNumber,
                    DesiredLatency = 100,
                    NumberOfBuffers = 2
                };
                speakerTest.PlaybackStopped += SpeakerTest_PlaybackStopped;
                speakerTest.Init(provider);
                speakerTest.Play();

                btnTestSpeaker.Content = "Stop sound";
                SetButtonColor(btnTestSpeaker, 185, 28, 28);
                txtSpeakerStatus.Text = "Playing test sound…";
                txtSpeakerStatus.Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184));
            }
            catch (Exception exception)
            {
                // A failed start still runs the full stop path before the error text replaces the
                // status it writes.
                StopSpeakerTest();
                txtSpeakerStatus.Text = "Speaker test failed: " + exception.Message;
                txtSpeakerStatus.Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113));
            }
        }

        /// <summary>
        /// Fires when the tone has finished or playback failed; the UI work goes through the
        /// dispatcher, and the status reports whichever happened.
        /// </summary>
        private void SpeakerTest_PlaybackStopped(object? sender, StoppedEventArgs e)
        {
            if (isClosing)
                return;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                var error = e.Exception?.Message;
                StopSpeakerTest();
                txtSpeakerStatus.Text = string.IsNullOrEmpty(error)
                    ? "Test sound finished."
                    : "Speaker test failed: " + error;
                txtSpeakerStatus.Foreground = new SolidColorBrush(string.IsNullOrEmpty(error)
                    ? Color.FromRgb(148, 163, 184)
                    : Color.FromRgb(248, 113, 113));
            }));
        }

        /// <summary>
        /// Same pattern as StopMicrophoneTest: clear the field, detach the handler, stop, dispose,
        /// reset the button and try to resume live audio.
        /// </summary>
        private void StopSpeakerTest()
        {
            var test = speakerTest;
            speakerTest = null;

            if (test is not null)
            {
                test.PlaybackStopped -= SpeakerTest_PlaybackStopped;
                try
                {
                    test.Stop();
                }
                catch
                {
                    // The device may already be gone.
                }
                test.Dispose();
            }

            btnTestSpeaker.Content = "Play test sound";
            SetButtonColor(btnTestSpeaker, 99, 102, 241);

            if (!isClosing)
            {
                txtSpeakerStatus.Text = "The test sound is played through the selected speaker.";
                txtSpeakerStatus.Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139));
            }

            ResumeLiveAudio();
        }

        /// <summary>
        /// The camera test does not pause live audio; it only reads frames on its own thread.
        /// </summary>
        private void TestCamera_Click(object sender, RoutedEventArgs e)
        {
            if (cameraTestCts is not null)
            {
                StopCameraTest();
                return;
            }

            if (cmbCamera.SelectedItem is not CameraDeviceInfo device)
                return;

            // The thread gets this local token source, not the field, so a later test that creates
            // a new source cannot hand its token to an older thread.
            var cts = new CancellationTokenSource();
            cameraTestCts = cts;

            // A background thread does not keep the process alive if the window goes away while
            // the camera is still open.
            new Thread(() => RunCameraTest(device.DeviceIndex, cts.Token))
            {
                IsBackground = true,
                Name = "GalreLor Camera Test"
            }.Start();

            btnTestCamera.Content = "Stop test";
            SetButtonColor(btnTestCamera, 185, 28, 28);
            txtCameraStatus.Text = "Starting camera preview…";
            txtCameraStatus.Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184));
        }

        /// <summary>The IDisposable VideoCapture returned by the Windows camera helper is created and disposed on this thread.</summary>
        private void RunCameraTest(int deviceIndex, CancellationToken token)
        {
            // Null until OpenDevice succeeds; finally releases it on every exit path, including
            // cancellation and exceptions.
            OpenCvSharp.VideoCapture? capture = null;
            try
            {
                capture = GalreLor.Media.WindowsCameraCapture.OpenDevice(deviceIndex);
                if (capture is null)
                {
                    // All UI work from this thread goes through the dispatcher and is dropped once
                    // the window is closing or this test has been stopped.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (isClosing || token.IsCancellationRequested) return;
                        StopCameraTest();
                        ShowCameraError("The camera could not be opened.");
                    }));
                    return;
                }

                using var frame = new OpenCvSharp.Mat();
                while (!token.IsCancellationRequested)
                {
                    // A failed read or empty frame waits 200 ms and tries again; a cancel during
                    // that wait ends the loop.
                    if (!capture.Read(frame) || frame.Empty())
                    {
                        // Camera may still be warming up - back off briefly.
                        if (token.WaitHandle.WaitOne(200)) break;
                        continue;
                    }

                    // The frame is JPEG-encoded with quality 60 on this thread, and only the bytes
                    // cross to the UI thread.
                    var jpegBytes = GalreLor.Media.WindowsCameraCapture.EncodeFrame(frame, 60);
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (isClosing || token.IsCancellationRequested) return;
                        try
                        {
                            using var ms = new System.IO.MemoryStream(jpegBytes);
                            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                            bitmap.BeginInit();
                            // OnLoad reads the whole stream during EndInit, so the image stays
                            // valid after the using block disposes the MemoryStream.
                            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                            bitmap.StreamSource = ms;
                            bitmap.EndInit();
                            // Freezing makes the bitmap read-only and usable from any thread.
                            bitmap.Freeze();
                            imgCameraPreview.Source = bitmap;
                            txtCameraStatus.Text = "Live preview - you should see yourself.";
                            txtCameraStatus.Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184));
                        }
                        catch
                        {
                            // Drop a frame that failed to decode.
                        }
                    }));

                    // ~7 fps preview. Wait honours cancellation as soon as the token fires.
                    if (token.WaitHandle.WaitOne(150)) break;
                }
            }
            catch (Exception exception)
            {
                // A stop disposes the token source, so a wait on its handle can throw here; that
                // is no camera error.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (isClosing || token.IsCancellationRequested) return;
                    StopCameraTest();
                    ShowCameraError(exception.Message);
                }));
            }
            finally
            {
                // Release runs before Dispose so the device is closed even if Dispose alone would
                // leave it open.
                capture?.Release();
                capture?.Dispose();
            }
        }

        /// <summary>
        /// Cancelling the token ends the camera thread's wait at once; the thread then releases the
        /// capture itself, and the preview is cleared here.
        /// </summary>
        private void StopCameraTest()
        {
            // Clearing the field first lets TestCamera_Click start a new test right away while the
            // old thread is still shutting down.
            var cts = cameraTestCts;
            cameraTestCts = null;

            if (cts is not null)
            {
                cts.Cancel();
                cts.Dispose();
            }

            btnTestCamera.Content = "Test camera";
            SetButtonColor(btnTestCamera, 99, 102, 241);
            imgCameraPreview.Source = null;

            if (!isClosing)
                txtCameraStatus.Text = "Select a camera and start the test.";
        }

        private void ShowCameraError(string error)
        {
            txtCameraStatus.Text = "Camera test failed: " + error;
            txtCameraStatus.Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113));
        }

        /// <summary>
        /// SelectionChanged also fires while the constructor sets the saved camera; the IsLoaded
        /// check skips that case.
        /// </summary>
        private void Camera_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoaded) StopCameraTest();
        }

        /// <summary>
        /// A new brush per call sets each test button's running or idle colour.
        /// </summary>
        private static void SetButtonColor(Button button, byte red, byte green, byte blue)
        {
            button.Background = new SolidColorBrush(Color.FromRgb(red, green, blue));
        }

        /// <summary>Two short stereo chimes (C5, then E5) of 0.4 s each at the test sample rate.</summary>
        private static byte[] CreateTestTone()
        {
            // 12800 samples at 16 kHz is 0.8 s: the first 0.4 s uses 523.25 Hz and the rest 659.25
            // Hz. Each sample takes four bytes, two channels of 16 bits, so the buffer is 51200
            // bytes.
            const int sampleCount = 12800;
            var buffer = new byte[sampleCount * 2 * 2];

            for (var index = 0; index < sampleCount; index++)
            {
                // time runs over the whole tone for the sine phase; noteTime restarts at 0 for the
                // second note and drives the envelope.
                var time = index / (double)TestSampleRate;
                var noteTime = time % 0.4;
                var frequency = time < 0.4 ? 523.25 : 659.25;
                // Rises over 30 ms and falls from 0.30 s to 0.36 s of each note; the clamp turns
                // the negative tail up to 0.4 s into silence. At noteTime 0.015 the value is 0.5 ×
                // 1 = 0.5.
                var envelope = Math.Min(1d, noteTime / 0.03) * Math.Min(1d, (0.36 - noteTime) / 0.06);
                envelope = Math.Clamp(envelope, 0d, 1d);

                // Scaled to 18% of full 16-bit range, so the peak is about 5898.
                var sample = (short)(Math.Sin(2 * Math.PI * frequency * time) * envelope * 32767d * 0.18);
                var offset = index * 4;
                // Little-endian low byte then high byte, written once for the left and once for
                // the right channel.
                buffer[offset] = (byte)sample;
                buffer[offset + 1] = (byte)(sample >> 8);
                buffer[offset + 2] = (byte)sample;
                buffer[offset + 3] = (byte)(sample >> 8);
            }

            return buffer;
        }

        /// <summary>
        /// Changing the microphone ends a running test; the IsLoaded check skips selections set
        /// during construction.
        /// </summary>
        private void Microphone_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoaded) StopMicrophoneTest();
        }

        private void Speaker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoaded) StopSpeakerTest();
        }

        /// <summary>
        /// isClosing is set first so the stop calls leave the status texts alone and queued
        /// dispatcher callbacks return early.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            isClosing = true;
            StopMicrophoneTest();
            StopSpeakerTest();
            StopCameraTest();
        }

        /// <summary>
        /// Enter in the name box runs the same validation and save as the Save button. Escape
        /// cancels except on first run, where there is no Cancel button.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && Keyboard.FocusedElement == txtDisplayName)
            {
                Save_Click(sender, e);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Escape && !isFirstRun)
            {
                DialogResult = false;
                e.Handled = true;
            }
        }
    }
}
