using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using GalreLor.Core.Media;
using GalreLor.Linux.Platform;
using QuavoVex;

namespace GalreLor.Linux;

/// <summary>
/// Screen and camera sharing: the media coordinator's events, the shared screen with the
/// presenter's cursor, the camera grid, the sharer's pointer sent to the viewers, and the share,
/// camera, screenshot, full-screen and sidebar buttons. Coordinator events arrive on background
/// threads and are posted to the UI thread, where those of a coordinator replaced meanwhile are
/// dropped.
/// </summary>
public sealed partial class MainWindow
{
    private WindowState _windowStateBeforeFullScreen;

    /// <summary>Wires the media buttons and the screen view's pointer handling; called by the constructor.</summary>
    private void WireMediaControls()
    {
        _shareButton.Click += async (_, _) => await ToggleScreenShareAsync();
        _shareCameraButton.Click += async (_, _) => await ToggleCameraAsync();
        _screenshotButton.Click += (_, _) => SaveScreenshot();
        _miniScreenshotButton.Click += (_, _) => SaveScreenshot();
        _fullScreenButton.Click += (_, _) => SetFullScreen(!_isFullScreen);
        _miniRestoreButton.Click += (_, _) => SetFullScreen(false);
        _sidebarToggleButton.Click += (_, _) => SetSidebarCollapsed(!_sidebarCollapsed);
        // While the remote screen is controlled, presses belong to it and start no pan.
        _screenSurface.PointerPressed += (_, e) =>
        {
            if (!_remoteControlActive)
                BeginScreenViewDrag(e);
        };
        _screenSurface.PointerMoved += (_, e) => ContinueScreenViewDrag(e);
        _screenSurface.PointerReleased += (_, e) =>
        {
            if (!EndScreenViewDrag())
                return;
            e.Pointer.Capture(null);
            e.Handled = true;
        };
        _screenSurface.PointerCaptureLost += (_, _) => EndScreenViewDrag();
        _screenSurface.PointerWheelChanged += (_, e) => e.Handled |= TryPanScreenViewByWheel(e);
    }

    partial void OnMediaCoordinatorCreated()
    {
        var coordinator = _mediaCoordinator;
        void Post(Action action) => Dispatcher.UIThread.Post(() =>
        {
            if (ReferenceEquals(_mediaCoordinator, coordinator))
                action();
        });

        coordinator.SetScreenCapture(_screenCapture);
        coordinator.MediaStateChanged += () => Post(OnMediaStateChanged);
        coordinator.ScreenFrameReceived += (jpeg, _, _) =>
        {
            var frame = jpeg.ToArray();
            Post(() => ShowScreenKeyFrame(frame));
        };
        coordinator.ScreenDeltaReceived += (delta, _, _) => Post(() => ApplyScreenDelta(delta));
        coordinator.ScreenShareRejected += _ => Post(() => SetStatus("Another participant has just started sharing the screen; it can be taken over once it is shown.", true));
        coordinator.CameraCaptureStatusChanged += (status, error) => Post(() =>
        {
            if (status == CameraCaptureStatus.Error)
                SetStatus("Camera: " + error, true);
            SetToggleButtonState(_shareCameraButton, coordinator.CameraDesired);
        });
        coordinator.ScreenCaptureStatusChanged += error => Post(() => SetStatus("Screen sharing stopped: " + error, true));
        coordinator.ScreenShareNotice += notice => Post(() => SetStatus(notice, false));
        coordinator.ScreenCapturePausedChanged += (paused, message) => Post(() =>
            SetStatus(paused ? "Screen sharing paused: " + message : "Screen sharing continues - the screen can be captured again.", paused));
        _ = coordinator.StartAsync();
    }

    /// <summary>
    /// Brings the view in line with the room's media state: who shares, the local share (window
    /// minimized, border, pointer sent) and the camera grid. With no coordinator (after the
    /// session) nobody shares and no camera shows.
    /// </summary>
    private void OnMediaStateChanged()
    {
        var coordinator = _mediaCoordinator;
        var sharerId = coordinator?.Mode == RoomMediaMode.ScreenShare ? coordinator.ScreenSharerId : Guid.Empty;
        var wasSharing = _isSharing;
        _isSharing = sharerId != Guid.Empty && sharerId == _connection.ClientId;
        if (sharerId != _currentSharerId)
        {
            // A new sharer's picture starts from its own key frame; control of the old one ends.
            _currentSharerId = sharerId;
            _currentSharerName = _participantNames.GetValueOrDefault(sharerId, "Participant");
            _remoteControlActive = false;
            _lastRemoteCursorPercent = null;
            _remoteImage.Source = null;
            _remoteImage.IsVisible = false;
            _currentBitmap?.Dispose();
            _currentBitmap = null!;
            _currentJpegBytes = null!;
            _screenBaselineValid = false;
            if (sharerId != Guid.Empty && !_isSharing)
                SetStatus(_currentSharerName + " started sharing the screen.", false);
        }
        if (_isSharing != wasSharing)
            OnLocalShareChanged();

        UpdateCameraGrid(coordinator);
        SetToggleButtonState(_shareButton, _isSharing);
        SetToggleButtonState(_shareCameraButton, coordinator?.CameraDesired == true);
        RefreshParticipantList();
        UpdateUiState();
    }

    private void OnLocalShareChanged()
    {
        if (_isSharing)
        {
            _windowStateBeforeSharing = WindowState;
            _minimizedForSharing = true;
            WindowState = WindowState.Minimized;
            // x11grab shares the whole X screen, so the border goes around all monitors.
            if (Screens.All.Count > 0)
            {
                var bounds = Screens.All.Select(screen => screen.Bounds).Aggregate((all, next) => all.Union(next));
                _sharingBorderOverlay = new SharingBorderOverlay(bounds, Screens.Primary?.Scaling ?? 1);
                _sharingBorderOverlay.Show();
            }
            _cursorBroadcastCts = new CancellationTokenSource();
            var token = _cursorBroadcastCts.Token;
            _ = Task.Run(() => BroadcastCursorAsync(token));
            SetStatus("You are sharing your screen.", false);
            return;
        }

        _cursorBroadcastCts?.Cancel();
        _cursorBroadcastCts = null!;
        _sharingBorderOverlay?.Close();
        _sharingBorderOverlay = null!;
        if (_minimizedForSharing && WindowState == WindowState.Minimized)
            WindowState = _windowStateBeforeSharing;
        _minimizedForSharing = false;
        // Nobody controls a screen that is no longer shared.
        _remoteControllerId = Guid.Empty;
        _ = ReleaseInjectedInputAsync();
        SetStatus("Screen sharing ended.", false);
    }

    /// <summary>
    /// The grid shows the participants sending camera, in the coordinator's order: while cameras
    /// are the room's mode, and for the sharer (whose own screen is not shown) while others send.
    /// </summary>
    private void UpdateCameraGrid(RoomMediaCoordinator? coordinator)
    {
        var sending = (coordinator?.Participants ?? []).Where(participant => participant.CameraSending).Take(VideoGridLayout.MaxTilesPerPage).ToList();
        var showGrid = coordinator is not null && (coordinator.Mode == RoomMediaMode.Cameras || (_isSharing && sending.Any(participant => !participant.IsLocal)));
        var shown = showGrid ? sending : [];
        foreach (var id in _cameraTiles.Keys.Except(shown.Select(participant => participant.ClientId)).ToList())
        {
            _cameraTiles[id].Detach();
            _cameraTiles.Remove(id);
        }
        _cameraGrid.Children.Clear();
        foreach (var participant in shown)
        {
            if (!_cameraTiles.TryGetValue(participant.ClientId, out var tile))
                _cameraTiles[participant.ClientId] = tile = new CameraTileControls(participant);
            _cameraGrid.Children.Add(tile.Root);
        }
        _cameraGrid.IsVisible = showGrid;
        _noCamerasText.IsVisible = showGrid && shown.Count == 0;
    }

    /// <summary>A whole picture of the shared screen; the deltas that follow are drawn into it.</summary>
    private void ShowScreenKeyFrame(byte[] jpeg)
    {
        WriteableBitmap bitmap;
        try
        {
            bitmap = WriteableBitmap.Decode(new MemoryStream(jpeg));
        }
        catch (Exception error)
        {
            Trace.WriteLine("alreDex Avalonia screen frame could not be decoded: " + error.Message);
            return;
        }

        var previous = _currentBitmap;
        _currentBitmap = bitmap;
        _currentJpegBytes = jpeg;
        _screenBaselineValid = true;
        _remoteImage.Source = bitmap;
        _remoteImage.IsVisible = true;
        previous?.Dispose();
        UpdateUiState();
    }

    /// <summary>
    /// Draws the changed tiles into the shown picture. Without a picture, with a tile that does not
    /// decode or one reaching past the picture, it is out of step with the sharer, and a key frame
    /// is asked for instead.
    /// </summary>
    private void ApplyScreenDelta(ScreenTileDelta delta)
    {
        if (_screenBaselineValid && _currentBitmap is WriteableBitmap picture && TryDrawTiles(picture, delta))
        {
            _currentJpegBytes = null!;
            InvalidateScreenImage();
            return;
        }

        _screenBaselineValid = false;
        _ = _mediaCoordinator.RequestScreenKeyFrameAsync();
    }

    private static bool TryDrawTiles(WriteableBitmap picture, ScreenTileDelta delta)
    {
        using var target = picture.Lock();
        foreach (var tile in delta.Tiles)
        {
            Bitmap source;
            try
            {
                source = new Bitmap(new MemoryStream(tile.Jpeg.ToArray()));
            }
            catch (Exception error)
            {
                Trace.WriteLine("alreDex Avalonia screen tile could not be decoded: " + error.Message);
                return false;
            }

            using (source)
            {
                var x = tile.TileX * delta.TileSize;
                var y = tile.TileY * delta.TileSize;
                var size = source.PixelSize;
                if (x + size.Width > target.Size.Width || y + size.Height > target.Size.Height)
                    return false;
                var offset = (y * target.RowBytes) + (x * 4);
                source.CopyPixels(new PixelRect(size), target.Address + offset, (target.RowBytes * target.Size.Height) - offset, target.RowBytes);
            }
        }
        return true;
    }

    /// <summary>
    /// CURSOR from the server: the presenter's pointer over the shown screen. It is kept while no
    /// picture is shown yet (the sharer sends it only when it moves) and shows with the picture.
    /// </summary>
    private void UpdateRemoteCursor(RalbeZo message)
    {
        if (message.ClientId != _currentSharerId || message.ClientId == _connection.ClientId)
            return;
        UpdateRemoteCursorMarker(message.CursorX, message.CursorY);
    }

    /// <summary>
    /// While this client shares, its pointer goes to the viewers as CURSOR every
    /// CursorBroadcastInterval when it moved, as fractions of the shared screen (only inside it).
    /// </summary>
    private async Task BroadcastCursorAsync(CancellationToken cancellationToken)
    {
        var display = X11Native.XOpenDisplay(IntPtr.Zero);
        if (display == IntPtr.Zero)
            return;
        try
        {
            using var timer = new PeriodicTimer(CursorBroadcastInterval);
            (double X, double Y)? last = null;
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                if (!X11Native.TryGetPointer(display, out var x, out var y) || (x, y) == last || x < 0 || y < 0 || x > 1 || y > 1)
                    continue;
                last = (x, y);
                await _connection.SendDtoAsync(new RalbeZo
                {
                    Action = "CURSOR",
                    ClientId = _connection.ClientId,
                    RoomId = _lastRoomId,
                    CursorX = Math.Round(x, 4),
                    CursorY = Math.Round(y, 4)
                }, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (IOException error)
        {
            Trace.WriteLine("alreDex Avalonia cursor position could not be sent: " + error.Message);
        }
        finally
        {
            X11Native.XCloseDisplay(display);
        }
    }

    private async Task ToggleScreenShareAsync()
    {
        if (_mediaCoordinator is not { } coordinator)
            return;
        try
        {
            if (_isSharing)
                await coordinator.StopScreenShareAsync();
            else
                await coordinator.RequestScreenShareAsync();
        }
        catch (Exception error)
        {
            SetStatus("Screen sharing could not be changed: " + error.Message, true);
        }
    }

    /// <summary>Turning the camera on opens the camera the settings name at that moment.</summary>
    private async Task ToggleCameraAsync()
    {
        if (_mediaCoordinator is not { } coordinator)
            return;
        try
        {
            if (!coordinator.CameraDesired)
                coordinator.SetCameraCapture(new LinuxCameraCapture(_settings.CameraDeviceName));
            await coordinator.SetCameraDesiredAsync(!coordinator.CameraDesired);
        }
        catch (Exception error)
        {
            SetStatus("The camera could not be changed: " + error.Message, true);
        }
    }

    /// <summary>
    /// Saves the shown screen as a PNG in Pictures/Screenshots/GalreLor, named after the sharer and
    /// the time. Demo rooms offer no screenshots: the first try shows the licence dialog.
    /// </summary>
    private void SaveScreenshot()
    {
        if (BlockedByDemoMode("screenshot", "Saving screenshots of the shared screen is available with a licence."))
            return;
        if (_currentBitmap is not { } picture)
        {
            SetStatus("No shared screen to save.", true);
            return;
        }

        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures, Environment.SpecialFolderOption.DoNotVerify), "Screenshots", "GalreLor");
            Directory.CreateDirectory(folder);
            // The sharer's name comes from another participant, so it is made safe as a file name.
            var fileName = string.Join("_", $"{_currentSharerName} {DateTime.Now:yyyyMMdd_HHmmss}.png".Split(Path.GetInvalidFileNameChars()));
            var path = Path.Combine(folder, fileName);
            picture.Save(path);
            ShowToast("Screenshot saved as " + path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            SetStatus("The screenshot could not be saved: " + error.Message, true);
        }
    }

    /// <summary>
    /// Full screen shows the screen area alone, with the mini header bar instead of the header;
    /// leaving it brings the sidebar back if it was open before.
    /// </summary>
    private void SetFullScreen(bool fullScreen)
    {
        if (fullScreen == _isFullScreen)
            return;
        _isFullScreen = fullScreen;
        if (fullScreen)
        {
            _sidebarCollapsedBeforeFullScreen = _sidebarCollapsed;
            _windowStateBeforeFullScreen = WindowState;
            SetSidebarCollapsed(true);
            WindowState = WindowState.FullScreen;
        }
        else
        {
            if (!_sidebarCollapsedBeforeFullScreen)
                SetSidebarCollapsed(false);
            WindowState = _windowStateBeforeFullScreen;
        }
        _connectionPanel!.IsVisible = !fullScreen;
        _miniHeaderBar.IsVisible = fullScreen;
        UpdateUiState();
    }

    private void SetSidebarCollapsed(bool collapsed)
    {
        _sidebarCollapsed = collapsed;
        _sidebarPanel!.IsVisible = !collapsed;
    }
}
