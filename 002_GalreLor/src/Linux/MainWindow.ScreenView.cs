/*
 * Builds the participant rows, handles closing and disposal, and drives a pannable view of the
 * shared remote screen with a navigator band above it. The participant list is thrown away and
 * rebuilt on every refresh from the name, language, web-viewer and owner-mute collections, and
 * each button carries the participant id in its Tag for its click handler. The screen view passes
 * image and content sizes to _screenViewport, then ApplyScreenViewLayout positions the controls,
 * and EnsureScreenViewAnimation keeps a single frame-callback chain alive while the viewport
 * reports it is animating. Pointer drags, wheel notches, band buttons and remote cursor reports
 * all change that same viewport and then repeat the layout and animation steps. Closing cancels
 * the first close request, saves settings, disposes resources and then calls Close again with
 * _closeConfirmed set.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GalreLor.Core;
using GalreLor.Core.Media;
using Svg.Skia;

namespace GalreLor.Linux
{
    public sealed partial class MainWindow : Window, IAsyncDisposable
    {
        /// <summary>
        /// Every call rebuilds all rows from scratch, so it must be called again after any change
        /// to participants, sharing, connection, ownership or mute state.
        /// </summary>
        private void RefreshParticipantList()
        {
            // A null coordinator makes the comparison false, so the placeholder is treated as
            // having no remote camera.
            UpdateBroadcastPlaceholder(_mediaCoordinator?.Participants.Any(participant => participant.CameraSending && !participant.IsLocal) == true);
            // The old buttons are about to be discarded, so any pulse started for them is
            // cancelled and its token dropped before new rows are built.
            _remoteControlHintPulseCts?.Cancel();
            _remoteControlHintPulseCts?.Dispose();
            _remoteControlHintPulseCts = null;
            _participantItems.Children.Clear();
            // With no other participants, only a hint line is shown and no buttons are created.
            if (_participantNames.Count == 0)
            {
                _participantItems.Children.Add(new TextBlock
                {
                    Text = "No other participants in the room.",
                    Foreground = Avalonia.Media.Brush.Parse("#718096"),
                    Margin = new Thickness(2d, 6d)
                });
                return;
            }

            // Computed once for all rows: handing over control needs a connection, an active
            // share, available input injection and no control change already under way.
            var canTransferControl = _connection.IsConnected && _isSharing && _inputInjection.IsAvailable && !_remoteControlChangeInProgress;
            foreach (var (participantId, participantName) in _participantNames)
            {
                var isController = participantId == _remoteControllerId;
                var isWebViewer = _webViewerParticipants.Contains(participantId);
                var isAllowed = _communicatingWebViewerParticipants.Contains(participantId);

                // The name takes the remaining width, and columns 1 to 5 hold the web chat, screen
                // control, microphone, speaker and kick buttons. A row uses column 1 or 2, never
                // both, so the unused Auto column collapses.
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto,Auto,Auto,Auto") };
                var language = _participantLanguages.GetValueOrDefault(participantId, string.Empty);
                // A web viewer with language "de" shows as "Name (web, de)". A participant with
                // neither tag shows just the name.
                var tags = new List<string>(2);
                if (isWebViewer)
                {
                    tags.Add("web");
                }
                if (language.Length > 0)
                {
                    tags.Add(language);
                }
                row.Children.Add(new TextBlock
                {
                    Text = tags.Count == 0 ? participantName : $"{participantName} ({string.Join(", ", tags)})",
                    FontWeight = FontWeight.SemiBold,
                    Foreground = Brushes.White,
                    VerticalAlignment = VerticalAlignment.Center
                });

                // Web viewers get a chat and microphone access toggle instead of the screen
                // control button.
                if (isWebViewer)
                {
                    // Only the room owner can toggle access, and only while connected. Green means
                    // access is currently allowed.
                    var communicationButton = new Button
                    {
                        Tag = participantId,
                        Content = LoadSvgIcon("globe.svg", iconSize: 15d),
                        Background = Avalonia.Media.Brush.Parse(isAllowed ? PositiveButtonColor : NeutralButtonColor),
                        Foreground = Brushes.White,
                        Width = 34d,
                        Padding = new Thickness(0d),
                        IsEnabled = _connection.IsConnected && _isRoomOwner
                    };
                    ToolTip.SetTip(communicationButton, isAllowed ? "Click to revoke chat and microphone access." : "Click to allow chat and microphone access.");
                    communicationButton.Click += OnWebCommunicationClick;
                    Grid.SetColumn(communicationButton, 1);
                    row.Children.Add(communicationButton);
                }
                else
                {
                    var screenControlButton = new Button
                    {
                        Tag = participantId,
                        Content = LoadSvgIcon("cast.svg", iconSize: 15d),
                        Background = Avalonia.Media.Brush.Parse(isController ? PositiveButtonColor : NeutralButtonColor),
                        Foreground = Brushes.White,
                        Width = 34d,
                        Padding = new Thickness(0d),
                        IsEnabled = canTransferControl
                    };
                    // The tooltip checks sharing first, so a non-sharing user gets the "start
                    // sharing first" text even for the current controller.
                    ToolTip.SetTip(
                        screenControlButton,
                        !_isSharing ? "While you are not sharing your screen, there is nothing to hand over - start sharing first." :
                        isController ? "Click to take remote control of your screen away from this participant again." : "Click to let this participant control your shared screen.");
                    screenControlButton.Click += OnParticipantClick;
                    Grid.SetColumn(screenControlButton, 2);
                    row.Children.Add(screenControlButton);
                    // The hint pulse runs only on enabled buttons of participants who do not
                    // already have control.
                    if (canTransferControl && !isController)
                    {
                        StartRemoteControlPulse(screenControlButton);
                    }
                }

                if (_isRoomOwner)
                {
                    // An owner mute is one-way from here: once muted, the button is disabled and
                    // only the participant can undo it.
                    var microphoneMutedByOwner = _ownerMutedMicrophones.Contains(participantId);
                    var microphoneButton = new Button
                    {
                        Tag = participantId,
                        Content = LoadSvgIcon("mic.svg", iconSize: 15d),
                        Background = Avalonia.Media.Brush.Parse(microphoneMutedByOwner ? NeutralButtonColor : PositiveButtonColor),
                        Foreground = Brushes.White,
                        Width = 34d,
                        Padding = new Thickness(0d),
                        Margin = new Thickness(6d, 0d, 0d, 0d),
                        IsEnabled = _connection.IsConnected && !microphoneMutedByOwner
                    };
                    ToolTip.SetTip(microphoneButton, microphoneMutedByOwner ? "You muted this participant's microphone. Only they can switch it back on." : "Mute this participant's microphone. You cannot switch it back on afterwards.");
                    microphoneButton.Click += OnMuteParticipantMicrophoneClick;
                    Grid.SetColumn(microphoneButton, 3);
                    row.Children.Add(microphoneButton);

                    var speakerMutedByOwner = _ownerMutedSpeakers.Contains(participantId);
                    var speakerButton = new Button
                    {
                        Tag = participantId,
                        Content = LoadSvgIcon("speaker.svg", iconSize: 15d),
                        Background = Avalonia.Media.Brush.Parse(speakerMutedByOwner ? NeutralButtonColor : PositiveButtonColor),
                        Foreground = Brushes.White,
                        Width = 34d,
                        Padding = new Thickness(0d),
                        Margin = new Thickness(6d, 0d, 0d, 0d),
                        IsEnabled = _connection.IsConnected && !speakerMutedByOwner
                    };
                    ToolTip.SetTip(speakerButton, speakerMutedByOwner ? "You muted this participant's room audio. Only they can switch it back on." : "Stop sending room audio to this participant. You cannot switch it back on afterwards.");
                    speakerButton.Click += OnMuteParticipantSpeakerClick;
                    Grid.SetColumn(speakerButton, 4);
                    row.Children.Add(speakerButton);
                }

                // The kick button is also owner-only. It is placed in the last column, after the
                // mute buttons.
                if (_isRoomOwner)
                {
                    var kickButton = new Button
                    {
                        Tag = participantId,
                        Content = LoadSvgIcon("close.svg", iconSize: 13d),
                        Background = Avalonia.Media.Brush.Parse(DangerButtonColor),
                        Foreground = Brushes.White,
                        Width = 34d,
                        Padding = new Thickness(0d),
                        Margin = new Thickness(6d, 0d, 0d, 0d),
                        IsEnabled = _connection.IsConnected
                    };
                    ToolTip.SetTip(kickButton, "Remove this participant from the room for about 1 hour.");
                    kickButton.Click += OnKickClick;
                    Grid.SetColumn(kickButton, 5);
                    row.Children.Add(kickButton);
                }

                // The grid is wrapped in a rounded dark card so that each participant reads as one
                // entry.
                var entry = new Border
                {
                    Background = Avalonia.Media.Brush.Parse("#1c2431"),
                    CornerRadius = new CornerRadius(6d),
                    Padding = new Thickness(10d, 7d),
                    Child = row
                };
                _participantItems.Children.Add(entry);
            }
        }


        /// <summary>
        /// The room id is trimmed, and a null text box value is stored as an empty string.
        /// </summary>
        private async Task SaveSettingsAsync()
        {
            _settings.RoomId = _roomTextBox.Text?.Trim() ?? string.Empty;
            await _settingsStore.SaveAsync(_settings);
        }

        /// <summary>
        /// Runs twice per close: the first pass cancels, confirms, saves and disposes, then calls
        /// Close, and the second pass returns early because _closeConfirmed is set.
        /// </summary>
        private async void OnClosing(object? sender, WindowClosingEventArgs e)
        {
            if (_closeConfirmed)
            {
                return;
            }

            // Cancel must be set before the first await, because the window reads the event args
            // as soon as this async void handler yields.
            e.Cancel = true;
            // If the user backs out of the chat export prompt, the close stays cancelled and
            // nothing is saved or disposed.
            if (!await ConfirmChatExportBeforeClosingAsync())
            {
                return;
            }
            // Best effort: a failed save must not prevent the window from closing.
            try
            {
                // In the normal state the live size is stored. When maximized, the remembered
                // normal size is stored instead, so restoring does not reopen at full screen. A
                // minimized window keeps the previously saved size.
                if (WindowState == WindowState.Normal)
                {
                    _settings.WindowWidth = Width;
                    _settings.WindowHeight = Height;
                }
                else if (WindowState == WindowState.Maximized)
                {
                    _settings.WindowWidth = _normalClientSize.Width;
                    _settings.WindowHeight = _normalClientSize.Height;
                }
                _settings.WindowMaximized = WindowState == WindowState.Maximized;
                // Negative positions are clamped, so a window at X = -8 is saved at 0.
                _settings.WindowLeft = Math.Max(0, Position.X);
                _settings.WindowTop = Math.Max(0, Position.Y);
                await SaveSettingsAsync();
            }
            catch (Exception error)
            {
                Trace.WriteLine("alreDex Avalonia settings could not be saved while closing: " + error);
            }

            // Set before Close so that the re-entered OnClosing returns immediately instead of
            // cancelling again.
            _closeConfirmed = true;
            await DisposeAsync();
            Close();
        }

        /// <summary>
        /// Media is disposed first, then file transfers, audio and the connection, each awaited in
        /// turn, and input injection last.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await DisposeMediaCoordinatorAsync();
            await _fileTransfers.DisposeAsync();
            await _audio.DisposeAsync();
            await _connection.DisposeAsync();
            _inputInjection.Dispose();
            GC.SuppressFinalize(this);
        }

        private async Task InjectRemoteInputAsync(QuavoVex.RalbeZo message)
        {
            try
            {
                // The shared picture is the whole X screen (x11grab), so positions are fractions of
                // all monitors together; Screens.Primary is null where no monitor is marked primary.
                var screen = Screens.All.Select(monitor => monitor.Bounds).Aggregate(default(PixelRect), (all, next) => all.Union(next));
                // Two 1920x1080 monitors at X 0 and 1920 union to 3840 by 1080. That size is
                // passed so the injector can scale the message's positions.
                await _inputInjection.InjectAsync(message, screen.Width, screen.Height);
            }
            catch (Exception error)
            {
                Trace.WriteLine("alreDex Avalonia remote input could not be injected: " + error);
                // After a failed injection, held input is released before the error is shown, so a
                // partial sequence does not leave anything pressed.
                await ReleaseInjectedInputAsync();
                // This may run off the UI thread, so the status text is set through the
                // dispatcher.
                await Dispatcher.UIThread.InvokeAsync(() => SetStatus("Remote input could not be injected: " + error.Message, false));
            }
        }

        private async Task ReleaseInjectedInputAsync()
        {
            try
            {
                // ConfigureAwait(false) lets the continuation run on any thread, which is why the
                // failure status goes through the dispatcher.
                await _inputInjection.ReleaseAllAsync().ConfigureAwait(false);
            }
            catch (Exception error)
            {
                await Dispatcher.UIThread.InvokeAsync(() => SetStatus("Remote input could not be released completely: " + error.Message, true));
            }
        }

        /// <summary>
        ///     Band above the remote screen with the thumbnail navigator and the fit/follow buttons.
        /// </summary>
        private Canvas BuildScreenViewBand()
        {
            // The saved fill preference is applied before any layout runs, so the first frame
            // already uses it.
            _screenViewport.SetFillPreferred(_settings.ScreenViewFillPreferred);

            _screenViewOverviewHit.Cursor = new Cursor(StandardCursorType.SizeWestEast);
            ToolTip.SetTip(_screenViewOverviewHit, "Overview - drag to move the visible part");
            _screenViewOverviewHit.PointerPressed += OnScreenViewOverviewPressed;
            _screenViewOverviewHit.PointerMoved += OnScreenViewOverviewMoved;
            _screenViewOverviewHit.PointerReleased += OnScreenViewOverviewReleased;
            // Losing capture ends an overview drag, even if no release event arrives.
            _screenViewOverviewHit.PointerCaptureLost += (_, _) => _screenViewOverviewDragging = false;

            ConfigureBandIconButton(_screenFitButton, FitIconData, 18d);
            ToolTip.SetTip(_screenFitButton, "Show the whole screen");
            // Fit and fill both go through SetScreenViewFillAsync, which stores the choice when it
            // changes.
            _screenFitButton.Click += (_, _) => SetScreenViewFillAsync(false);

            ConfigureBandIconButton(_screenFollowButton, PointerIconData, 17d);
            AddOffBadge(_screenFollowButton);
            _screenFollowButton.Click += (_, _) => ToggleScreenViewFollow();
            UpdateScreenFollowButton();

            _screenFillButton.Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children = { _screenFillIcon, _screenFillLabel }
            };
            _screenFillButton.Height = 32d;
            _screenFillButton.Padding = new Thickness(12d, 0d);
            _screenFillButton.CornerRadius = new CornerRadius(5d);
            _screenFillButton.Background = Avalonia.Media.Brush.Parse(NeutralButtonColor);
            _screenFillButton.Foreground = Brushes.White;
            _screenFillButton.VerticalContentAlignment = VerticalAlignment.Center;
            _screenFillButton.Opacity = 0.9d;
            _screenFillButton.Click += (_, _) => SetScreenViewFillAsync(true);

            // Canvas children draw in insertion order, so the hit area sits above the overview and
            // dim layers to receive pointer input, and the buttons sit above the hit area.
            _screenViewBand.Children.Add(_screenViewBandBackground);
            _screenViewBand.Children.Add(_screenViewOverview);
            _screenViewBand.Children.Add(_screenViewDimBefore);
            _screenViewBand.Children.Add(_screenViewDimAfter);
            _screenViewBand.Children.Add(_screenViewWindow);
            _screenViewBand.Children.Add(_screenViewOverviewHit);
            _screenViewBand.Children.Add(_screenFitButton);
            _screenViewBand.Children.Add(_screenFollowButton);
            _screenViewBand.Children.Add(_screenFillButton);

            // A new source resets or refreshes the navigator. A visibility change only recomputes
            // the layout.
            _remoteImage.PropertyChanged += (_, e) =>
            {
                if (e.Property == Image.SourceProperty)
                {
                    OnScreenViewSourceChanged();
                }
                else if (e.Property == Visual.IsVisibleProperty)
                {
                    UpdateScreenView();
                }
            };
            _screenContent.SizeChanged += (_, _) => UpdateScreenView();

            return _screenViewBand;
        }

        /// <summary>
        /// Gives band buttons a uniform 36x36 size and a white vector icon scaled to iconSize
        /// inside a Viewbox.
        /// </summary>
        private static void ConfigureBandIconButton(Button button, string iconData, double iconSize)
        {
            button.Content = new Viewbox
            {
                Width = iconSize,
                Height = iconSize,
                Child = new Avalonia.Controls.Shapes.Path { Fill = Brushes.White, Data = Geometry.Parse(iconData) }
            };
            button.Width = 36d;
            button.Height = 36d;
            button.Padding = new Thickness(0d);
            button.CornerRadius = new CornerRadius(5d);
            button.Background = Avalonia.Media.Brush.Parse(NeutralButtonColor);
            button.Foreground = Brushes.White;
            button.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center;
            button.VerticalContentAlignment = VerticalAlignment.Center;
        }

        private void OnScreenViewSourceChanged()
        {
            // When the picture goes away, the viewport is reset and the last cursor position is
            // forgotten, so a later picture starts unpanned and without a stale marker.
            if (_remoteImage.Source is null)
            {
                _screenViewport.Reset();
                _lastRemoteCursorPercent = null;
                UpdateScreenFollowButton();
            }
            // The navigator shows the same image source as the main picture.
            _screenViewOverview.Source = _remoteImage.Source;
            UpdateScreenView();
        }

        private void InvalidateScreenImage()
        {
            // Both controls display the same source, so both are redrawn when its pixels change.
            _remoteImage.InvalidateVisual();
            _screenViewOverview.InvalidateVisual();
        }

        private void UpdateScreenView()
        {
            // A null or non-Bitmap source gives a 0x0 size.
            var imageSize = (_remoteImage.Source as Bitmap)?.PixelSize ?? new PixelSize();
            _screenViewport.Update(imageSize.Width, imageSize.Height, _screenContent.Bounds.Width, _screenContent.Bounds.Height);
            ApplyScreenViewLayout();
            EnsureScreenViewAnimation();
        }

        /// <summary>
        /// Positions a control on a canvas, optionally relative to origin, and clamps negative
        /// sizes to zero. For example, rect X 50 with origin X 20 gives Left 30.
        /// </summary>
        private static void SetCanvasRect(Control control, ViewRect rect, ViewRect? origin = null)
        {
            Canvas.SetLeft(control, rect.X - (origin?.X ?? 0d));
            Canvas.SetTop(control, rect.Y - (origin?.Y ?? 0d));
            control.Width = Math.Max(0d, rect.Width);
            control.Height = Math.Max(0d, rect.Height);
        }

        /// <summary>
        /// An empty rectangle hides the control and leaves its previous position untouched.
        /// </summary>
        private static void PlaceInBand(Control control, ViewRect rect)
        {
            control.IsVisible = !rect.IsEmpty;
            if (!rect.IsEmpty)
            {
                SetCanvasRect(control, rect);
            }
        }

        private void UpdateScreenFollowButton()
        {
            var following = _screenViewport.FollowPointer;
            SetToggleButtonState(_screenFollowButton, following);
            ToolTip.SetTip(
                _screenFollowButton,
                following ? "Following the presenter's mouse pointer (paused while you control the screen). Click to stop." : "Follow the presenter's mouse pointer");
        }

        private void UpdateRemoteCursorMarker(double percentX, double percentY)
        {
            // The marker uses a position clamped to 0..1, while the viewport receives the raw
            // values.
            _lastRemoteCursorPercent = (Math.Clamp(percentX, 0d, 1d), Math.Clamp(percentY, 0d, 1d));
            PlaceRemoteCursorMarker();
            // Following is suspended while the local user controls the remote screen, so the view
            // does not move under their own pointer.
            _screenViewport.FollowSuspended = _remoteControlActive;
            _screenViewport.ReportPointer(percentX, percentY);
            EnsureScreenViewAnimation();
        }

        private void PlaceRemoteCursorMarker()
        {
            // The marker is hidden during remote control, before any position is known, and while
            // no image is laid out.
            if (_remoteControlActive || _lastRemoteCursorPercent is not var (percentX, percentY) || _screenViewport.Layout.Image.IsEmpty)
            {
                _remoteCursorMarker.IsVisible = false;
                return;
            }
            // The marker is offset by one pixel so that it centres on the point. For example, 0.5
            // on an 800-wide canvas gives Left 399.
            Canvas.SetLeft(_remoteCursorMarker, (percentX * _remoteCursorCanvas.Width) - 1d);
            Canvas.SetTop(_remoteCursorMarker, (percentY * _remoteCursorCanvas.Height) - 1d);
            _remoteCursorMarker.IsVisible = true;
        }

        private void EnsureScreenViewAnimation()
        {
            // The flag keeps at most one frame-callback chain active, however often this method is
            // called.
            if (_screenViewAnimationRequested || !_screenViewport.IsAnimating)
            {
                return;
            }

            _screenViewAnimationRequested = true;
            _screenViewLastFrameTime = null;
            RequestAnimationFrame(OnScreenViewAnimationFrame);
        }

        private void OnScreenViewAnimationFrame(TimeSpan time)
        {
            // The first frame assumes 1/60 s. Later gaps are capped at 0.1 s, so a 2 s stall
            // advances the view by only 0.1 s.
            var deltaSeconds = _screenViewLastFrameTime is { } lastFrameTime
                ? Math.Clamp((time - lastFrameTime).TotalSeconds, 0d, 0.1d)
                : 1d / 60d;
            _screenViewLastFrameTime = time;
            // The layout is reapplied only when the viewport reports that this step changed
            // something.
            if (_screenViewport.Advance(deltaSeconds))
            {
                ApplyScreenViewLayout();
            }

            // The chain re-requests a frame while animation continues, and clears the flag when it
            // stops so the next call can start a new chain.
            if (_screenViewport.IsAnimating)
            {
                RequestAnimationFrame(OnScreenViewAnimationFrame);
            }
            else
            {
                _screenViewAnimationRequested = false;
            }
        }

        private async Task SetScreenViewFillAsync(bool fill)
        {
            // The view switches immediately, even if the stored preference already matches.
            // Settings are written only when the preference actually changes.
            _screenViewport.SetFillPreferred(fill);
            ApplyScreenViewLayout();
            if (_settings.ScreenViewFillPreferred == fill)
            {
                return;
            }

            _settings.ScreenViewFillPreferred = fill;
            await SaveSettingsAsync();
        }

        private void ToggleScreenViewFollow()
        {
            _screenViewport.SetFollowPointer(!_screenViewport.FollowPointer);
            UpdateScreenFollowButton();
            EnsureScreenViewAnimation();
        }

        private void ApplyManualScreenViewPan(bool changed)
        {
            // Only a pan the viewport reports as a change triggers a relayout and a refresh of the
            // follow button state.
            if (!changed)
            {
                return;
            }

            ApplyScreenViewLayout();
            UpdateScreenFollowButton();
        }

        private void BeginScreenViewDrag(PointerPressedEventArgs e)
        {
            var position = e.GetPosition(_screenContent);
            var layout = _screenViewport.Layout;
            // A drag can only start with the left button, in fill mode, with the band visible and
            // inside the visible picture. Otherwise the press point stays null and later moves are
            // ignored.
            _screenViewDragPressPoint = e.GetCurrentPoint(_screenContent).Properties.IsLeftButtonPressed &&
                                        layout.IsFilled && _screenViewBand.IsVisible && layout.VisibleImage.Contains(position.X, position.Y)
                ? position
                : null;
            // The last point is set even when no drag is armed, because ContinueScreenViewDrag
            // measures from it.
            _screenViewDragLastPoint = position;
        }

        private void ContinueScreenViewDrag(PointerEventArgs e)
        {
            if (_screenViewDragPressPoint is not { } press)
            {
                return;
            }

            var current = e.GetPosition(_screenContent);
            if (!_screenViewDragging)
            {
                var travel = current - press;
                // Moves shorter than ScreenViewDragThreshold are ignored. A travel of (3, 4)
                // counts as distance 5.
                if (Math.Sqrt((travel.X * travel.X) + (travel.Y * travel.Y)) < ScreenViewDragThreshold)
                {
                    return;
                }

                _screenViewDragging = true;
                // Capturing the pointer keeps the drag going when the pointer leaves the surface;
                // the cursor shows the one axis the view can pan along: a picture filling the
                // height (Vertical) pans left and right.
                e.Pointer.Capture(_screenSurface);
                _screenSurface.Cursor = new Cursor(_screenViewport.Layout.Axis == ScreenPanAxis.Vertical ? StandardCursorType.SizeWestEast : StandardCursorType.SizeNorthSouth);
            }

            // The last point is not updated while the pointer is below the threshold, so the first
            // applied delta covers the whole travel since the press.
            var delta = current - _screenViewDragLastPoint;
            _screenViewDragLastPoint = current;
            ApplyManualScreenViewPan(_screenViewport.PanByDrag(delta.X, delta.Y));
            // The move is marked handled so it is not also treated as ordinary pointer input.
            e.Handled = true;
        }

        /// <summary>
        /// True when the press that ends here was a drag, so its release is no click. The end
        /// time is kept so a click arriving right after the drag can be told apart.
        /// </summary>
        private bool EndScreenViewDrag()
        {
            var wasDragging = _screenViewDragging;
            // The armed press is cleared on every release, whether or not a drag started.
            _screenViewDragPressPoint = null;
            if (!wasDragging)
            {
                return false;
            }

            _screenViewDragging = false;
            // The end time in ticks lets a click arriving right after the drag be ignored.
            _screenViewLastDragEndTicks = Environment.TickCount64;
            // While the remote screen is controlled, its cursor shape is left alone.
            if (!_remoteControlActive)
            {
                _screenSurface.Cursor = null;
            }
            return true;
        }

        /// <summary>
        /// In fill mode the wheel pans over the band, and over the picture unless the remote
        /// screen is controlled (then the wheel belongs to it). Scrolling down moves the view
        /// down or right by ScreenViewWheelStep per notch.
        /// </summary>
        private bool TryPanScreenViewByWheel(PointerWheelEventArgs e)
        {
            var layout = _screenViewport.Layout;
            var position = e.GetPosition(_screenContent);
            // A wheel event pans only in fill mode with the band visible, and only over the band
            // or over the picture. It does not pan over the picture during remote control.
            if (!layout.IsFilled || !_screenViewBand.IsVisible
                || (!layout.Band.Contains(position.X, position.Y) && (_remoteControlActive || !layout.VisibleImage.Contains(position.X, position.Y))))
            {
                return false;
            }

            // Wheel-down gives a negative Delta.Y, so it is negated. One notch down pans forward
            // by ScreenViewWheelStep.
            ApplyManualScreenViewPan(_screenViewport.PanByScroll(-e.Delta.Y * ScreenViewWheelStep));
            return true;
        }
    }
}
