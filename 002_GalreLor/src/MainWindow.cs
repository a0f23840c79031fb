/*
 * Lays out and pans the shared-screen view, restores the camera after a room switch, asks before
 * an owner's disconnect closes their other rooms, shares one program's sound, and finds shell
 * folders and system cursor handles. Every screen-view input goes first to `screenViewport`, which
 * holds the pan, fill and follow state. `ApplyScreenViewLayout` then copies its `Layout`
 * rectangles onto the canvas elements, and `CompositionTarget.Rendering` drives frames while the
 * viewport animates. Shared sound samples go into `sharedSoundFifo` while the microphone runs, for
 * `TakeSharedSound` and `MixWithSharedSound` to add to microphone blocks. Otherwise they go
 * straight to `SendRoomAudio`.
 */
using QuavoVex;
using GalreLor.Audio;
using GalreLor.Core.Audio;
using GalreLor.Core.Media;
using GalreLor.Media;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GalreLor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Picks the width from the primary screen's width: above 5000 a third, above 2000 a half,
        /// otherwise the full width. The value is cast to int before dividing, so 5120 gives 1706,
        /// 3840 gives 1920 and 1920 stays 1920.
        /// </summary>
        public static int StartupWidth
        {
            get
            {
                if (System.Windows.SystemParameters.PrimaryScreenWidth > 5000) { return (int)System.Windows.SystemParameters.PrimaryScreenWidth / 3; }
                else if (System.Windows.SystemParameters.PrimaryScreenWidth > 2000) { return (int)System.Windows.SystemParameters.PrimaryScreenWidth / 2; }
                else {return (int)System.Windows.SystemParameters.PrimaryScreenWidth; }
            }
        }

        /// <summary>
        /// Always the full primary screen height, with any fraction cut off by the int cast.
        /// </summary>
        public static int StartupHeight
        {
            get
            {
                return (int)System.Windows.SystemParameters.PrimaryScreenHeight;
            }
        }

        // App-level error log that the user can share with support or developers
        internal ObservableCollection<ChatEntry> LogEntries { get; } = new();

        /// <summary>
        /// These two flags compare the same `echoSuppressionMode` against different values, so at
        /// most one of them is true.
        /// </summary>
        private bool MicrophoneDuckingActive => echoSuppressionMode == EchoSuppressionMode.HalfDuplexDucking;

        private bool EchoCancellerActive => echoSuppressionMode == EchoSuppressionMode.EchoCanceller;

        /// <summary>
        /// After switching rooms the new room's media coordinator is usually built while the old one is still
        /// shutting down, and the camera stays occupied until then. Wait for that before turning the camera
        /// back on.
        /// </summary>
        private async Task RestoreCameraAfterRoomSwitchAsync(int deviceIndex)
        {
            try
            {
                // Wait until the previous room's media has stopped and released the camera.
                Task? teardown = mediaCoordinatorDisposal;
                if (teardown is not null)
                {
                    await teardown;
                }

                RoomMediaCoordinator? coordinator = mediaCoordinator;
                // Gives up when there is no coordinator, no live connection, or the camera is
                // already wanted, so an existing capture is never replaced here.
                if (coordinator is null || client?.Connected != true || coordinator.CameraDesired)
                {
                    return;
                }

                activeCameraDeviceIndex = deviceIndex;
                // The capture is set before the camera is marked as wanted, so turning it on uses
                // this device index.
                coordinator.SetCameraCapture(new WindowsCameraCapture(deviceIndex, jpegQuality: 55));
                await coordinator.SetCameraDesiredAsync(true, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // Failures, including those from the awaited teardown, are logged rather than
                // thrown, because callers may not await this task.
                AddLog("The camera could not be switched back on: " + ex.Message, false);
            }
        }

        /// <summary>
        /// Disconnecting as the owner also closes the owner's other open rooms, which disconnects everyone
        /// in them, so ask first. Not asked while switching rooms.
        /// </summary>
        private bool ConfirmLeavingClosesOtherRooms()
        {
            // Nothing to confirm when switching rooms or when not the owner; true means go ahead.
            if (switchingRooms || !isRoomOwner)
            {
                return true;
            }

            // Lists owned rooms whose owner is not present, leaving out the current room by a
            // case-insensitive id match. `ownedRooms` is taken as non-null whenever `isRoomOwner`
            // is set.
            List<string> otherRooms = ownedRooms!
                .Where(room => !room.OwnerPresent
                    && !string.Equals(room.RoomId, connectedRoomId, StringComparison.OrdinalIgnoreCase))
                .Select(room => FormatRoomIdForDisplay(room.RoomId))
                .ToList();
            if (otherRooms.Count == 0)
            {
                return true;
            }

            // Only an explicit Yes allows the disconnect; any other result returns false.
            return MessageBox.Show(
                this,
                "Disconnecting closes your other open rooms as well: " + string.Join(", ", otherRooms) + ".\n"
                + "Everyone in them is disconnected.\n\nDisconnect anyway?",
                "Close all rooms",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        private void InitializeScreenView()
        {
            // Starts from the saved fill-or-fit preference.
            screenViewport.SetFillPreferred(UserSettings.LoadScreenViewFillPreferred());
            // `Image` has no change event for `Source`, so a property descriptor watches it
            // instead.
            DependencyPropertyDescriptor
                .FromProperty(Image.SourceProperty, typeof(Image))
                .AddValueChanged(imgDisplay, (_, _) => OnScreenViewSourceChanged());
            // Visibility and size changes recompute the layout, because the band and picture
            // rectangles depend on both.
            imgDisplay.IsVisibleChanged += (_, _) => UpdateScreenView();
            displayGrid.SizeChanged += (_, _) => UpdateScreenView();
            UpdateScreenFollowButton();
        }

        private void OnScreenViewSourceChanged()
        {
            if (imgDisplay.Source is null)
            {
                // No picture anymore: the next one starts from a fresh view.
                screenViewport.Reset();
                // The old pointer position is dropped so it is not drawn over the next picture.
                lastRemoteCursorPercent = null;
                UpdateScreenFollowButton();
            }
            // The overview thumbnail always shows the same source as the main picture.
            screenViewOverview.Source = imgDisplay.Source;
            UpdateScreenView();
        }

        private void UpdateScreenView()
        {
            // A source that is not a `BitmapSource`, or no source at all, is passed on as a 0x0
            // picture.
            BitmapSource? picture = imgDisplay.Source as BitmapSource;
            screenViewport.Update(
                picture?.PixelWidth ?? 0,
                picture?.PixelHeight ?? 0,
                displayGrid.ActualWidth,
                displayGrid.ActualHeight);
            // The layout is applied first, then an animation starts if the viewport reports one.
            ApplyScreenViewLayout();
            EnsureScreenViewAnimation();
        }

        private void ApplyScreenViewLayout()
        {
            ScreenViewLayout layout = screenViewport.Layout;
            ViewRect picture = layout.Picture;

            screenStage.Margin = new Thickness(picture.X, picture.Y, 0, 0);
            screenStage.Width = picture.Width;
            screenStage.Height = picture.Height;
            // The image and cursor canvases are placed relative to the picture's origin. When
            // filled, the image can be larger than the picture and start at a negative offset,
            // which is how panning shows.
            SetCanvasRect(imgDisplay, layout.Image, picture);
            SetCanvasRect(cursorCanvas, layout.Image, picture);
            PlaceRemoteCursor(); // follows the picture through every pan, drag and animation frame

            // The band appears only when the layout offers filling and a picture is actually
            // visible.
            bool bandVisible = layout.FillOffered && imgDisplay.Source is not null && imgDisplay.Visibility == Visibility.Visible;
            screenViewBand.Visibility = bandVisible ? Visibility.Visible : Visibility.Collapsed;
            // `Thickness` is a struct, so this copy can be changed without touching the base
            // margin.
            Thickness margin = SubtitleOverlayBaseMargin;
            if (bandVisible)
            {
                // Stay clear of the band.
                margin.Bottom = SubtitleOverlayBaseMargin.Bottom + (layout.Axis == ScreenPanAxis.Vertical ? layout.Band.Height : 0);
                margin.Right = SubtitleOverlayBaseMargin.Right + (layout.Axis == ScreenPanAxis.Horizontal ? layout.Band.Width : 0);
            }
            subtitleOverlay.Margin = margin;
            // When the band is hidden its children are left as they are, since the collapsed band
            // hides them anyway.
            if (!bandVisible)
            {
                return;
            }

            bool vertical = layout.Axis == ScreenPanAxis.Vertical;
            bool filled = layout.IsFilled;
            SetCanvasRect(screenViewBandBackground, layout.Band, null);
            // The border line sits on the band's edge facing the picture: top for a vertical axis,
            // left for a horizontal one.
            screenViewBandBackground.BorderThickness = vertical ? new Thickness(0, 1, 0, 0) : new Thickness(1, 0, 0, 0);
            screenViewBandBackground.Visibility = filled ? Visibility.Visible : Visibility.Collapsed;
            // `ViewRect.Empty` makes `PlaceInBand` collapse the element, so in the fit state none
            // of the overview parts show.
            PlaceInBand(screenViewOverview, filled ? layout.Overview : ViewRect.Empty);
            PlaceInBand(screenViewDimBefore, filled ? layout.OverviewDimBefore : ViewRect.Empty);
            PlaceInBand(screenViewDimAfter, filled ? layout.OverviewDimAfter : ViewRect.Empty);
            PlaceInBand(screenViewWindow, filled ? layout.OverviewWindow : ViewRect.Empty);
            PlaceInBand(screenViewOverviewHit, filled ? layout.Overview : ViewRect.Empty);
            screenViewOverviewHit.Cursor = vertical ? Cursors.SizeWE : Cursors.SizeNS;
            PlaceInBand(btnScreenFit, filled ? layout.FitButton : ViewRect.Empty);
            iconScreenFit.LayoutTransform = vertical ? Transform.Identity : new RotateTransform(90);
            PlaceInBand(btnScreenFollow, filled ? layout.FollowButton : ViewRect.Empty);

            // When filled, the fit, follow and overview controls replace the fill button.
            if (filled)
            {
                btnScreenFill.Visibility = Visibility.Collapsed;
                return;
            }
            txtScreenFill.Visibility = vertical ? Visibility.Visible : Visibility.Collapsed;
            iconScreenFill.LayoutTransform = vertical ? Transform.Identity : new RotateTransform(90);
            btnScreenFill.ToolTip = vertical ? "Fill height: enlarge the shared screen and choose which part you see" : "Fill width: enlarge the shared screen and choose which part you see";
            btnScreenFill.Visibility = Visibility.Visible;
            // The button is measured at its natural size first, because that size depends on
            // whether its text is shown. It is then centred in the slot: a slot at X=10, 40 wide,
            // with a 24-wide button gives a left of 18.
            btnScreenFill.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Size fillSize = btnScreenFill.DesiredSize;
            ViewRect slot = layout.FillButtonSlot;
            Canvas.SetLeft(btnScreenFill, slot.X + (slot.Width - fillSize.Width) / 2);
            Canvas.SetTop(btnScreenFill, slot.Y + (slot.Height - fillSize.Height) / 2);
        }

        /// <summary>
        /// Subtracting `origin` makes the position relative to a parent placed at that origin.
        /// Negative sizes are clamped to 0, since WPF rejects negative widths and heights.
        /// </summary>
        private static void SetCanvasRect(
            FrameworkElement element,
            ViewRect rect,
            ViewRect? origin = null)
        {
            Canvas.SetLeft(element, rect.X - (origin?.X ?? 0));
            Canvas.SetTop(element, rect.Y - (origin?.Y ?? 0));
            element.Width = Math.Max(0, rect.Width);
            element.Height = Math.Max(0, rect.Height);
        }

        private static void PlaceInBand(FrameworkElement element, ViewRect rect)
        {
            // An empty rectangle collapses the element and leaves its last position unchanged.
            element.Visibility = rect.IsEmpty ? Visibility.Collapsed : Visibility.Visible;
            if (!rect.IsEmpty)
            {
                SetCanvasRect(element, rect);
            }
        }

        private void UpdateScreenFollowButton()
        {
            bool following = screenViewport.FollowPointer;
            btnScreenFollow.Style = (Style)FindResource(following ? "BtnSuccess" : "BtnNeutralOff");
            btnScreenFollow.ToolTip = following
                ? "Following the presenter's mouse pointer (paused while you control the screen). Click to stop."
                : "Follow the presenter's mouse pointer";
        }

        private void EnsureScreenViewAnimation()
        {
            // The flag keeps the handler from being subscribed twice. Resetting the last time
            // makes the first frame use a default step.
            if (screenViewAnimating || !screenViewport.IsAnimating)
            {
                return;
            }
            screenViewAnimating = true;
            screenViewLastRenderTime = TimeSpan.Zero;
            CompositionTarget.Rendering += OnScreenViewRendering;
        }

        private void OnScreenViewRendering(object? sender, EventArgs e)
        {
            TimeSpan now = ((RenderingEventArgs)e).RenderingTime;
            // `Rendering` can fire more than once for the same frame time, and those repeats are
            // skipped.
            if (now == screenViewLastRenderTime)
            {
                return;
            }
            // The first frame assumes 1/60 s. Later steps are capped at 0.1 s, so a 250 ms stall
            // advances the animation by only 0.1 s instead of jumping.
            double elapsed = screenViewLastRenderTime == TimeSpan.Zero
                ? 1.0 / 60
                : Math.Min(0.1, (now - screenViewLastRenderTime).TotalSeconds);
            screenViewLastRenderTime = now;
            // The layout is reapplied only when `Advance` reports a change.
            if (screenViewport.Advance(elapsed))
            {
                ApplyScreenViewLayout();
            }
            // The handler unsubscribes once the animation settles; `EnsureScreenViewAnimation`
            // subscribes it again when needed.
            if (!screenViewport.IsAnimating)
            {
                CompositionTarget.Rendering -= OnScreenViewRendering;
                screenViewAnimating = false;
            }
        }

        private void ScreenFill_Click(object sender, RoutedEventArgs e)
        {
            SetScreenViewFill(true);
        }

        private void ScreenFit_Click(object sender, RoutedEventArgs e)
        {
            SetScreenViewFill(false);
        }

        private void SetScreenViewFill(bool fill)
        {
            // The preference is applied, saved for later sessions, and then laid out.
            screenViewport.SetFillPreferred(fill);
            UserSettings.SaveScreenViewFillPreferred(fill);
            ApplyScreenViewLayout();
        }

        private void ScreenFollow_Click(object sender, RoutedEventArgs e)
        {
            screenViewport.SetFollowPointer(!screenViewport.FollowPointer);
            UpdateScreenFollowButton();
            // Turning following on can start a move toward the pointer, so an animation is started
            // if the viewport now wants one.
            EnsureScreenViewAnimation();
        }

        private void ApplyManualScreenViewPan(bool changed)
        {
            // Does nothing unless the viewport reported that the pan changed something. Otherwise
            // it refreshes both the layout and the follow button.
            if (!changed)
            {
                return;
            }
            ApplyScreenViewLayout();
            UpdateScreenFollowButton();
        }

        private void BeginScreenViewDrag(MouseButtonEventArgs e)
        {
            Point position = e.GetPosition(displayGrid);
            // A press point is kept only when filled, with the band showing, and the press lands
            // on the visible image. Otherwise it is null and later moves are ignored.
            screenViewDragPressPoint = screenViewport.Layout.IsFilled
                && screenViewBand.Visibility == Visibility.Visible
                && screenViewport.Layout.VisibleImage.Contains(position.X, position.Y)
                    ? position
                    : null;
            screenViewDragLastPoint = position;
        }

        private void ContinueScreenViewDrag(MouseEventArgs e)
        {
            // There is no qualifying press, so the move is not a view drag.
            if (screenViewDragPressPoint is not { } press)
            {
                return;
            }
            // The button was released without this code seeing it, so the drag ends here.
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                EndScreenViewDrag();
                return;
            }
            Point position = e.GetPosition(displayGrid);
            if (!screenViewDragging)
            {
                // Moves under 4 units from the press stay a possible click; a 3-unit wobble pans
                // nothing.
                if ((position - press).Length < 4)
                {
                    return;
                }
                // The drag counts only if mouse capture succeeds. Capture keeps moves arriving
                // after the pointer leaves the grid.
                screenViewDragging = displayGrid.CaptureMouse();
                displayGrid.Cursor = screenViewport.Layout.Axis == ScreenPanAxis.Vertical
                    ? Cursors.SizeWE
                    : Cursors.SizeNS;
            }
            // `screenViewDragLastPoint` still holds the press point on the first drag step, so the
            // distance moved past the threshold is not lost.
            Vector delta = position - screenViewDragLastPoint;
            screenViewDragLastPoint = position;
            ApplyManualScreenViewPan(screenViewport.PanByDrag(delta.X, delta.Y));
            e.Handled = true;
        }

        /// <summary>True when a press-release cycle was a drag: so the click part of it is ignored.</summary>
        private bool EndScreenViewDrag()
        {
            // Clears the press in every case. Cleanup and the click guard apply only if a real
            // drag happened.
            bool wasDragging = screenViewDragging;
            screenViewDragPressPoint = null;
            if (!wasDragging)
            {
                return false;
            }
            screenViewDragging = false;
            // The end time feeds `ScreenViewDragJustEnded`, so the mouse-up that follows is not
            // taken as a click.
            screenViewLastDragEndTicks = Environment.TickCount64;
            if (!remoteControlActive)
            {
                // While remote control is active the grid cursor is left for that mode to manage.
                displayGrid.Cursor = null;
            }
            if (displayGrid.IsMouseCaptured)
            {
                displayGrid.ReleaseMouseCapture();
            }
            return true;
        }

        /// <summary>A drag just ended: the mouse-up is still on its way as a click and must not be read as one.</summary>
        private bool ScreenViewDragJustEnded => Environment.TickCount64 - screenViewLastDragEndTicks < ScreenViewClickAfterDragGuardMs;

        private bool TryPanScreenViewByWheel(MouseWheelEventArgs e)
        {
            ScreenViewLayout layout = screenViewport.Layout;
            // Wheel panning needs the filled state with the band showing. Returning false leaves
            // the wheel event to other handlers.
            if (!layout.IsFilled || screenViewBand.Visibility != Visibility.Visible)
            {
                return false;
            }
            Point position = e.GetPosition(displayGrid);
            bool inBand = layout.Band.Contains(position.X, position.Y);
            if (!inBand)
            {
                // Over the band the wheel always pans. Over the image it pans only without remote
                // control, and elsewhere it is not handled.
                if (remoteControlActive || !layout.VisibleImage.Contains(position.X, position.Y))
                {
                    return false;
                }
            }
            // One notch is 120 units, so Delta 120 pans by −`ScreenViewWheelStep` and −240 by two
            // steps forward.
            ApplyManualScreenViewPan(screenViewport.PanByScroll(-e.Delta / 120.0 * ScreenViewWheelStep));
            return true;
        }

        private void ScreenViewOverview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Point position = e.GetPosition(displayGrid);
            // A press inside the overview window does not jump; in either case dragging then
            // continues from this point.
            if (!screenViewport.Layout.OverviewWindow.Contains(position.X, position.Y))
            {
                // Click in the thumbnail outside the window: jump there immediately.
                ApplyManualScreenViewPan(screenViewport.CenterOnOverviewPoint(position.X, position.Y));
            }
            screenViewOverviewLastPoint = position;
            // Dragging starts only if capture succeeds, so moves outside the thumbnail still reach
            // the overview handlers.
            screenViewOverviewDragging = screenViewOverviewHit.CaptureMouse();
            e.Handled = true;
        }

        private void ScreenViewOverview_MouseMove(object sender, MouseEventArgs e)
        {
            if (!screenViewOverviewDragging)
            {
                return;
            }
            Point position = e.GetPosition(displayGrid);
            Vector delta = position - screenViewOverviewLastPoint;
            screenViewOverviewLastPoint = position;
            ApplyManualScreenViewPan(screenViewport.PanByOverviewDrag(delta.X, delta.Y));
            e.Handled = true;
        }

        private void ScreenViewOverview_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!screenViewOverviewDragging)
            {
                return;
            }
            screenViewOverviewDragging = false;
            screenViewOverviewHit.ReleaseMouseCapture();
            e.Handled = true;
        }

        private void ScreenViewOverview_LostMouseCapture(object sender, MouseEventArgs e)
        {
            // Capture can be lost without a mouse-up, so the drag flag is cleared here as well.
            screenViewOverviewDragging = false;
        }

        /// <summary>
        /// The microphone counts as running if either the plain capture or the echo-canceller
        /// thread exists.
        /// </summary>
        private bool MicrophoneCaptureRunning => audioCapture is not null || echoCancellerThread is not null;

        private IReadOnlyList<SoundSourceOption> GetSoundShareSources()
        {
            // The "all except this app" option is always first, and stays even when listing
            // programs fails.
            List<SoundSourceOption> options = new() { SoundSourceCatalog.AllExceptThisApp() };
            try
            {
                options.AddRange(SoundSourceCatalog.GetApps());
            }
            catch (Exception ex)
            {
                AddLog("The list of programs playing sound is unavailable: " + ex.Message, false);
            }
            return options;
        }

        private void SelectSoundShareSource(SoundSourceOption? source)
        {
            // Null forgets the choice and stops sharing, with the stop logged.
            if (source is null)
            {
                soundShareChoice = null;
                StopSoundShare();
                return;
            }
            // Choosing the source that is already being captured changes nothing.
            if (source.SameSourceAs(soundShareChoice) && soundShareCapture is not null)
            {
                return;
            }
            soundShareChoice = source;
            // The old capture is stopped without a log line before the new one starts.
            StopSoundShare(false);
            StartRememberedSoundShare();
        }

        private void StartRememberedSoundShare()
        {
            SoundSourceOption? wanted = soundShareChoice;
            // Starts nothing unless a choice exists, sharing is on and no capture runs; the button
            // is still refreshed.
            if (wanted is null || !isSharing || soundShareCapture is not null)
            {
                UpdateOverlaySoundButton();
                return;
            }
            // Maps the remembered choice to a process running now; null means it is not running.
            SoundSourceOption? running = SoundSourceCatalog.ResolveRunning(wanted);
            if (running is null)
            {
                AddLog(wanted.Label + " is not running, so its sound is not shared. Choose again from the speaker button once it plays.", false);
                UpdateOverlaySoundButton();
                return;
            }
            try
            {
                // The failure callback is posted to the dispatcher, so `OnSoundShareFailed` runs
                // on the window's thread.
                soundShareCapture = ProcessLoopbackCapture.Start(running.ProcessId, running.IncludeProcessTree, OnSharedSoundSamples,
                    ex => Dispatcher.BeginInvoke(() => OnSoundShareFailed(running, ex)));
                // The resolved option object is stored, and `OnSoundShareFailed` later compares
                // against it by reference.
                soundShareSource = running;
                AddLog("Sharing sound: " + running.Label + ".", false);
            }
            catch (Exception ex)
            {
                App.ReportError("Share computer sound", ex, false);
                AddLog("The computer sound could not be shared: " + ex.Message, false);
            }
            UpdateOverlaySoundButton();
        }

        private void StopSoundShare(bool logStop = true)
        {
            ProcessLoopbackCapture? capture = soundShareCapture;
            SoundSourceOption? source = soundShareSource;
            // The fields are cleared before disposing, so other code sees no capture from this
            // point on.
            soundShareCapture = null;
            soundShareSource = null;
            capture?.Dispose();
            // Buffered samples are dropped so they cannot be mixed into later microphone blocks.
            sharedSoundFifo.Clear();
            // A stop message is logged only when a capture was actually running.
            if (capture is not null && logStop)
            {
                AddLog("Stopped sharing sound (" + source?.Label + ").", false);
            }
            UpdateOverlaySoundButton();
        }

        private void OnSoundShareFailed(SoundSourceOption source, Exception ex)
        {
            // A capture that failed while running has ended; it is stopped here unless another
            // source has replaced it since.
            if (!ReferenceEquals(soundShareSource, source)) return;
            // The capture is stopped without its stop message, and the error is logged instead.
            StopSoundShare(false);
            AddLog("The computer sound could not be shared: " + ex.Message, false);
        }

        private void UpdateOverlaySoundButton()
        {
            // Tells the overlay which source is chosen and whether it is being captured at the
            // moment.
            overlay?.UpdateShareSoundButton(soundShareChoice, soundShareCapture is not null);
        }

        private void OnSharedSoundSamples(ReadOnlySpan<short> samples)
        {
            // Where the samples go depends on whether the microphone is running at the moment each
            // block arrives.
            if (MicrophoneCaptureRunning)
            {
                // The microphone path mixes in what is buffered here.
                sharedSoundFifo.Write(samples);
            }
            else if (!ownMicrophoneMutedByOwner)
            {
                // Without a running microphone, samples are sent directly unless the owner muted
                // this microphone. `AsBytes` reinterprets the 16-bit samples, so 480 samples go
                // out as 960 bytes.
                SendRoomAudio(System.Runtime.InteropServices.MemoryMarshal.AsBytes(samples));
            }
        }

        private ReadOnlySpan<short> TakeSharedSound(int sampleCount)
        {
            // Returns nothing when no share is running or no samples are asked for.
            if (soundShareCapture is null || sampleCount == 0)
            {
                return ReadOnlySpan<short>.Empty;
            }
            // The block is reused and grows only when too small, so the returned span is
            // overwritten by the next call.
            if (sharedSoundBlock.Length < sampleCount)
            {
                sharedSoundBlock = new short[sampleCount];
            }
            int read = sharedSoundFifo.Read(sharedSoundBlock.AsSpan(0, sampleCount));
            return sharedSoundBlock.AsSpan(0, read); // only what was buffered; nothing is made up for the rest
        }

        /// <summary>
        /// The result always has the microphone's length, and `shared` may be shorter when the FIFO
        /// ran low. With no shared sound the microphone span is returned unchanged; otherwise a
        /// copy is made in a reused block, which the next call overwrites.
        /// </summary>
        private ReadOnlySpan<short> MixWithSharedSound(ReadOnlySpan<short> microphone, ReadOnlySpan<short> shared)
        {
            if (shared.IsEmpty)
            {
                return microphone;
            }
            if (mixedSoundBlock.Length < microphone.Length)
            {
                mixedSoundBlock = new short[microphone.Length];
            }
            Span<short> block = mixedSoundBlock.AsSpan(0, microphone.Length);
            microphone.CopyTo(block);
            PcmMixer.MixInto(block, shared);
            return block;
        }

        /// <summary>
        /// Asks the shell for the Screenshots known folder, freeing the returned string with
        /// `FreeCoTaskMem` as the API requires. Any failure or exception falls back to
        /// Pictures\Screenshots.
        /// </summary>
        private static string GetScreenshotsFolder()
        {
            try
            {
                Guid folderId = FOLDERID_Screenshots;
                // A result of 0 is success, and only then is the path read and freed.
                if (SHGetKnownFolderPath(ref folderId, 0, IntPtr.Zero, out IntPtr path) == 0 && path != IntPtr.Zero)
                {
                    try
                    {
                        return Marshal.PtrToStringUni(path) ?? string.Empty;
                    }
                    finally
                    {
                        Marshal.FreeCoTaskMem(path);
                    }
                }
            }
            catch
            {
            }

            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Screenshots");
        }

        /// <summary>
        /// Same lookup for the Videos folder, falling back to the .NET My Videos path.
        /// </summary>
        private static string GetVideosFolder()
        {
            try
            {
                Guid folderId = FOLDERID_Videos;
                if (SHGetKnownFolderPath(ref folderId, 0, IntPtr.Zero, out IntPtr path) == 0 && path != IntPtr.Zero)
                {
                    try
                    {
                        return Marshal.PtrToStringUni(path) ?? string.Empty;
                    }
                    finally
                    {
                        Marshal.FreeCoTaskMem(path);
                    }
                }
            }
            catch
            {
            }
            return Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        }

        /// <summary>
        /// Maps handles of the shared system cursors, loaded with no module handle, to short names.
        /// Indexer-style initialisers overwrite rather than throw, so if two cursors returned the
        /// same handle, the later name would win.
        /// </summary>
        private static Dictionary<IntPtr, string> BuildCursorHandleMap()
        {
            return new Dictionary<IntPtr, string>
            {
                [LoadCursor(IntPtr.Zero, IDC_IBEAM)] = "ibeam",
                [LoadCursor(IntPtr.Zero, IDC_WAIT)] = "wait",
                [LoadCursor(IntPtr.Zero, IDC_CROSS)] = "cross",
                [LoadCursor(IntPtr.Zero, IDC_SIZENS)] = "sizens",
                [LoadCursor(IntPtr.Zero, IDC_SIZEWE)] = "sizewe",
                [LoadCursor(IntPtr.Zero, IDC_SIZENWSE)] = "sizenwse",
                [LoadCursor(IntPtr.Zero, IDC_SIZENESW)] = "sizenesw",
                [LoadCursor(IntPtr.Zero, IDC_SIZEALL)] = "sizeall",
                [LoadCursor(IntPtr.Zero, IDC_NO)] = "no",
                [LoadCursor(IntPtr.Zero, IDC_HAND)] = "hand"
            };
        }
    }
}
