using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using GalreLor.Core.Media;
using SkiaSharp;
using Svg.Skia;
using Path = Avalonia.Controls.Shapes.Path;

namespace GalreLor.Linux;

/// <summary>
/// The parts of the window built in code: header, mini header bar, screen area, sidebar and
/// toast, plus the icon loader and the toggle-button badges they use.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// Loads an SVG shipped in Icons/ as a square image. A missing icon throws rather than giving
    /// an empty image. The picture is rendered at twice the size so it stays sharp when scaled.
    /// </summary>
    private static Image LoadSvgIcon(string fileName, double iconSize)
    {
        using var resource = AssetLoader.Open(new Uri($"avares://GalreLor.Linux/Icons/{fileName}"));
        using var svg = new SKSvg();
        var picture = svg.Load(resource) ?? throw new InvalidOperationException($"SVG icon '{fileName}' could not be loaded.");
        // Twice the icon size, rounded up so a fractional size never loses a pixel: 15 gives a 30
        // × 30 bitmap.
        var pixels = (int)Math.Ceiling(iconSize * 2);
        using var surface = SKSurface.Create(new SKImageInfo(pixels, pixels));
        surface.Canvas.Clear(SKColors.Transparent);
        // Scaled by the picture's longer side so all of it fits the square; e.g. a 24-unit picture
        // at 30 px scales by 1.25. The floor of 1 keeps an empty cull rectangle from dividing by
        // zero.
        surface.Canvas.Scale(pixels / Math.Max(1f, Math.Max(picture.CullRect.Width, picture.CullRect.Height)));
        surface.Canvas.DrawPicture(picture);
        using var image = surface.Snapshot();
        // The stream owns the encoded data and is disposed on return, after the Bitmap has read
        // it.
        using var png = image.Encode(SKEncodedImageFormat.Png, 100).AsStream(streamDisposesData: true);
        return new Image { Source = new Bitmap(png), Width = iconSize, Height = iconSize, Stretch = Stretch.Uniform };
    }

    /// <summary>
    /// An icon with a 7-px gap before its label, both centred vertically.
    /// </summary>
    private static StackPanel IconTextContent(string iconFile, Control label, double iconSize = 15)
    {
        var icon = LoadSvgIcon(iconFile, iconSize);
        icon.Margin = new Thickness(0, 0, 7, 0);
        icon.VerticalAlignment = VerticalAlignment.Center;
        return new StackPanel { Orientation = Orientation.Horizontal, Children = { icon, label } };
    }

    private static void StyleButton(Button button, string color, object content, string toolTip)
    {
        button.Content = content;
        button.Background = Brush.Parse(color);
        button.Foreground = Brushes.White;
        button.Padding = new Thickness(12, 8);
        button.CornerRadius = new CornerRadius(6);
        button.VerticalAlignment = VerticalAlignment.Center;
        ToolTip.SetTip(button, toolTip);
    }

    /// <summary>A grid whose children fill its rows in order.</summary>
    private static Grid Rows(string rowDefinitions, params Control[] children)
    {
        var grid = new Grid { RowDefinitions = new RowDefinitions(rowDefinitions) };
        for (var row = 0; row < children.Length; row++)
        {
            Grid.SetRow(children[row], row);
            grid.Children.Add(children[row]);
        }
        return grid;
    }

    /// <summary>A glyph drawn from path data, for the microphone and speaker buttons.</summary>
    private static Viewbox Glyph(string geometry, bool stroke = false) => new()
    {
        Width = 16,
        Height = 16,
        Margin = new Thickness(0, 0, 7, 0),
        Child = stroke
            ? new Path { Stroke = Brushes.White, StrokeThickness = 1.2, Data = Geometry.Parse(geometry) }
            : new Path { Fill = Brushes.White, Data = Geometry.Parse(geometry) }
    };

    /// <summary>
    /// Header: room id, PIN and join controls on the first row, the session buttons on the
    /// second, status and summary on the third.
    /// </summary>
    private Panel BuildConnectionPanel()
    {
        _roomTextBox.Width = 220;
        _roomTextBox.Watermark = "Room ID";
        _roomTextBox.VerticalAlignment = VerticalAlignment.Center;
        ToolTip.SetTip(_roomTextBox, "The room to join; rooms you used before are offered as you type.");
        _roomPinTextBox.Width = 90;
        _roomPinTextBox.Watermark = "PIN";
        // Caps typing at the PIN length; JoinRoomAsync still checks the digits.
        _roomPinTextBox.MaxLength = RoomPinLength;
        _roomPinTextBox.VerticalAlignment = VerticalAlignment.Center;
        ToolTip.SetTip(_roomPinTextBox, "Optional room PIN");
        StyleButton(_generateRoomPinButton, NeutralButtonColor, "New PIN", "Generate a random room PIN");
        StyleButton(_generateRoomIdButton, NeutralButtonColor, "New room", "Ask the server for a new room ID");
        StyleButton(_connectButton, PrimaryButtonColor, "Join", "Join or leave the room");

        // Hidden until a room with a time limit is joined.
        _roomCountdownBadge.Child = IconTextContent("clock.svg", _roomCountdownText, 14);
        _roomCountdownBadge.Background = Brush.Parse(LanguageBadgeColor);
        _roomCountdownBadge.CornerRadius = new CornerRadius(8);
        _roomCountdownBadge.Padding = new Thickness(10, 5);
        _roomCountdownBadge.VerticalAlignment = VerticalAlignment.Center;
        _roomCountdownBadge.IsVisible = false;
        _demoBadge.Child = _demoBadgeText;
        _demoBadge.Background = Brush.Parse("#92400e");
        _demoBadge.CornerRadius = new CornerRadius(8);
        _demoBadge.Padding = new Thickness(10, 5);
        _demoBadge.VerticalAlignment = VerticalAlignment.Center;
        _demoBadge.IsVisible = false;
        StyleButton(_settingsButton, NeutralButtonColor, LoadSvgIcon("gear.svg", 16), "Settings");
        StyleButton(_sidebarToggleButton, NeutralButtonColor, "Sidebar", "Show or hide the participants and chat");

        // Without last-child fill the room controls keep their natural width instead of stretching
        // across the row.
        var roomRow = new DockPanel { LastChildFill = false };
        var title = new TextBlock
        {
            Text = "GalreLor",
            FontSize = 20,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 18, 0)
        };
        var right = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { _roomCountdownBadge, _demoBadge, _settingsButton, _sidebarToggleButton }
        };
        // The right-hand group is added first, so it claims the right edge before the room
        // controls dock left.
        DockPanel.SetDock(right, Dock.Right);
        roomRow.Children.Add(right);
        roomRow.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { title, _roomTextBox, _roomPinTextBox, _generateRoomPinButton, _generateRoomIdButton, _connectButton }
        });

        _shareButtonLabel.Text = "Share screen";
        StyleButton(_shareButton, NeutralButtonColor, IconTextContent("cast.svg", _shareButtonLabel), "Share your screen with the room");
        _shareCameraButtonLabel.Text = "Camera";
        StyleButton(_shareCameraButton, NeutralButtonColor, IconTextContent("camera.svg", _shareCameraButtonLabel), "Send your camera to the room");
        var microphoneGlyph = Glyph(MicrophoneGeometry);
        // Kept so the microphone glyph can be changed later; the cast holds because Glyph's child
        // is always a Path.
        _microphoneGlyphPath = (Path)microphoneGlyph.Child!;
        StyleButton(_muteButton, NeutralButtonColor, new StackPanel { Orientation = Orientation.Horizontal, Children = { microphoneGlyph, _muteButtonLabelText } }, "Mute or unmute your microphone");
        // Must follow StyleButton, because the badge wraps the content StyleButton has just set.
        AddOffBadge(_muteButton);
        // Three glyphs in one grid cell overlap into a single speaker: the filled body and two
        // outlined waves.
        var speakerGlyph = new Grid { Children = { Glyph(SpeakerBodyGeometry), Glyph(SpeakerWave1Geometry, true), Glyph(SpeakerWave2Geometry, true) } };
        StyleButton(_speakerButton, NeutralButtonColor, new StackPanel { Orientation = Orientation.Horizontal, Children = { speakerGlyph, _speakerButtonLabelText } }, "Switch the room audio on or off");
        AddOffBadge(_speakerButton);
        _subtitlesButtonLabel.Text = "Subtitles";
        _subtitlesButtonLabel.VerticalAlignment = VerticalAlignment.Center;
        StyleButton(_subtitlesButton, NeutralButtonColor, IconTextContent("subtitles.svg", _subtitlesButtonLabel), "Show live subtitles");
        _qrCodeButtonLabel.Text = "QR code";
        StyleButton(_qrCodeButton, NeutralButtonColor, IconTextContent("qr-code.svg", _qrCodeButtonLabel), "Show the room link as a QR code");
        _webViewersButtonLabel.Text = "Web viewers";
        _webViewersButtonLabel.VerticalAlignment = VerticalAlignment.Center;
        StyleButton(_webViewersButton, NeutralButtonColor, IconTextContent("globe.svg", _webViewersButtonLabel), "Allow or stop viewers in a web browser");
        _screenshotButtonLabel.Text = "Screenshot";
        StyleButton(_screenshotButton, NeutralButtonColor, IconTextContent("camera.svg", _screenshotButtonLabel), "Save a picture of the shown screen");
        _fullScreenButtonLabel.Text = "Full screen";
        StyleButton(_fullScreenButton, NeutralButtonColor, IconTextContent("fullscreen.svg", _fullScreenButtonLabel), "Show the screen area on the whole display");
        var toolbar = new WrapPanel
        {
            Margin = new Thickness(0, 10, 0, 0),
            Children = { _shareButton, _shareCameraButton, _muteButton, _speakerButton, _subtitlesButton, _qrCodeButton, _webViewersButton, _screenshotButton, _fullScreenButton }
        };
        // Each button carries an 8-px trailing gap, so the spacing also holds after the panel
        // wraps.
        foreach (var button in toolbar.Children)
            button.Margin = new Thickness(0, 0, 8, 0);

        _statusText.Foreground = Brush.Parse("#94A3B8");
        _statusText.TextTrimming = TextTrimming.CharacterEllipsis;
        _connectionSummaryText.Foreground = Brush.Parse("#CBD5E1");
        _connectionSummaryText.Margin = new Thickness(0, 0, 16, 0);
        // The summary is docked left and the status takes the rest of the row, trimmed with an
        // ellipsis when too long.
        var statusRow = new DockPanel { Margin = new Thickness(0, 8, 0, 0), Children = { _connectionSummaryText, _statusText } };
        DockPanel.SetDock(_connectionSummaryText, Dock.Left);

        return Rows("Auto,Auto,Auto", roomRow, toolbar, statusRow);
    }

    /// <summary>Compact bar shown instead of the header in full screen.</summary>
    private Border BuildMiniHeaderBar()
    {
        StyleButton(_miniRestoreButton, NeutralButtonColor, LoadSvgIcon("fullscreen-exit.svg", 15), "Leave full screen");
        StyleButton(_miniScreenshotButton, NeutralButtonColor, LoadSvgIcon("camera.svg", 15), "Save a picture of the shown screen");
        _miniHeaderBar.Background = Brush.Parse("#1c2431");
        _miniHeaderBar.CornerRadius = new CornerRadius(6);
        _miniHeaderBar.Padding = new Thickness(6);
        _miniHeaderBar.HorizontalAlignment = HorizontalAlignment.Right;
        _miniHeaderBar.IsVisible = false;
        _miniHeaderBar.Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { _miniScreenshotButton, _miniRestoreButton } };
        return _miniHeaderBar;
    }

    /// <summary>
    /// The screen area: idle logo, camera grid, the shared screen on its stage with the cursor
    /// layer, the fit/fill band, and the overlays (subtitles, captions, recording, demo, hint).
    /// </summary>
    private Panel BuildScreenPanel()
    {
        // ApplyScreenViewLayout computes the image rectangle; Fill makes the bitmap cover exactly
        // that rectangle.
        _remoteImage.Stretch = Stretch.Fill;
        _remoteImage.IsVisible = false;
        _screenStage.Children.Add(_remoteImage);
        _remoteCursorCanvas.Children.Add(_remoteCursorMarker);
        // Added after the image so the remote cursor is drawn above the picture.
        _screenStage.Children.Add(_remoteCursorCanvas);

        _broadcastPlaceholder.Children.Add(new StackPanel
        {
            Children =
            {
                new TextBlock { Text = "You are sharing your screen", Foreground = Brushes.White, FontSize = 18, HorizontalAlignment = HorizontalAlignment.Center },
                _broadcastViewerCountText
            }
        });

        _viewerCaption.Foreground = Brushes.White;
        _viewerCaption.TextWrapping = TextWrapping.Wrap;
        StyleOverlay(_viewerCaptionBadge, _viewerCaption, "#C0000000", HorizontalAlignment.Left, VerticalAlignment.Top);

        _recordingBannerText.Text = "This session is being recorded";
        _recordingBannerText.Foreground = Brushes.White;
        _recordingBannerText.VerticalAlignment = VerticalAlignment.Center;
        StyleOverlay(_recordingBanner, IconTextContent("record-active.svg", _recordingBannerText, 14), DangerButtonColor, HorizontalAlignment.Center, VerticalAlignment.Top);

        _demoWatermarkText.Text = "DEMO";
        _demoWatermarkText.FontSize = 64;
        _demoWatermarkText.FontWeight = FontWeight.Bold;
        _demoWatermarkText.Foreground = Brush.Parse("#30FFFFFF");
        _demoWatermarkText.HorizontalAlignment = HorizontalAlignment.Center;
        _demoWatermarkText.VerticalAlignment = VerticalAlignment.Center;
        _demoWatermark.Children.Add(_demoWatermarkText);
        // The watermark lets pointer input through to the picture below.
        _demoWatermark.IsHitTestVisible = false;
        _demoWatermark.IsVisible = false;

        var hint = new TextBlock
        {
            Text = "Hand over control of your screen from a participant's row.",
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap
        };
        StyleOverlay(_remoteControlHint, hint, PrimaryButtonColor, HorizontalAlignment.Right, VerticalAlignment.Bottom);

        _subtitleOverlay.Margin = SubtitleOverlayBaseMargin;
        // Later children are drawn on top: the content layers first, then the band, then the
        // overlays, with the control hint topmost.
        _screenContent.Children.Add(_idleLogo);
        _screenContent.Children.Add(_cameraGrid);
        _screenContent.Children.Add(_noCamerasText);
        _screenContent.Children.Add(_broadcastPlaceholder);
        _screenContent.Children.Add(_screenStage);
        _screenContent.Children.Add(BuildScreenViewBand());
        _screenContent.Children.Add(_subtitleOverlay);
        _screenContent.Children.Add(_viewerCaptionBadge);
        _screenContent.Children.Add(_recordingBanner);
        _screenContent.Children.Add(_demoWatermark);
        _screenContent.Children.Add(_remoteControlHint);

        _screenSurface.Background = Brush.Parse("#0b0f15");
        _screenSurface.CornerRadius = new CornerRadius(8);
        // Clipping keeps an enlarged picture inside the rounded surface.
        _screenSurface.ClipToBounds = true;
        _screenSurface.Child = _screenContent;
        _screenPanel = new Grid { Children = { _screenSurface } };
        return _screenPanel;
    }

    /// <summary>A hidden rounded box over the screen area, placed at one of its edges.</summary>
    private static void StyleOverlay(Border overlay, Control child, string background, HorizontalAlignment horizontal, VerticalAlignment vertical)
    {
        overlay.Child = child;
        overlay.Background = Brush.Parse(background);
        overlay.CornerRadius = new CornerRadius(6);
        overlay.Padding = new Thickness(10, 6);
        // The 12-px margin keeps each overlay off the edges of the screen area.
        overlay.Margin = new Thickness(12);
        overlay.HorizontalAlignment = horizontal;
        overlay.VerticalAlignment = vertical;
        overlay.IsVisible = false;
    }

    /// <summary>Shown in the screen area while nothing else is: the product name and a hint.</summary>
    private static Panel BuildIdleLogo()
    {
        var icon = LoadSvgIcon("monitor.svg", 64);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        return new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 8,
            Children =
            {
                icon,
                new TextBlock { Text = "GalreLor", FontSize = 32, FontWeight = FontWeight.Bold, Foreground = Brush.Parse("#334155"), HorizontalAlignment = HorizontalAlignment.Center },
                new TextBlock { Text = "Enter a room ID and join to start.", Foreground = Brush.Parse("#64748B"), HorizontalAlignment = HorizontalAlignment.Center }
            }
        };
    }

    /// <summary>
    /// Participants on top, then a splitter, then the chat and transcript tabs, then the file
    /// transfer progress.
    /// </summary>
    private Panel BuildSidebar()
    {
        _participantsHeaderText.Text = "PARTICIPANTS";
        _participantsHeaderText.FontSize = 12;
        _participantsHeaderText.FontWeight = FontWeight.SemiBold;
        _participantsHeaderText.Foreground = Brush.Parse("#94A3B8");
        _participantsHeaderText.Margin = new Thickness(0, 0, 0, 6);
        _participantScroller.Content = _participantItems;
        // Resizes the participants row against the tabs row, which are the rows on either side of
        // it.
        _sidebarSplitter.ResizeDirection = GridResizeDirection.Rows;
        _sidebarSplitter.Height = 6;
        _sidebarSplitter.Background = Brushes.Transparent;

        _chatScroller.Content = _chatItems;
        _typingIndicator.FontSize = 11;
        _typingIndicator.Foreground = Brush.Parse("#94A3B8");
        _chatTextBox.Watermark = "Write a message";
        _chatTextBox.AcceptsReturn = false;
        StyleButton(_sendChatButton, PrimaryButtonColor, LoadSvgIcon("send.svg", 15), "Send the message");
        _translateChatStateBadge.Child = _translateChatStateText;
        StyleButton(_translateChatButton, NeutralButtonColor, new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Children = { LoadSvgIcon("globe.svg", 15), _translateChatStateBadge }
        }, "Translate incoming chat messages");
        StyleButton(_copyChatButton, NeutralButtonColor, IconTextContent("copy.svg", new TextBlock { Text = "Copy chat" }), "Copy the chat to the clipboard");
        StyleButton(_copySubtitlesButton, NeutralButtonColor, IconTextContent("copy.svg", new TextBlock { Text = "Copy subtitles" }), "Copy the subtitles to the clipboard");
        _sendFileButtonLabel.Text = "Send file";
        StyleButton(_sendFileButton, NeutralButtonColor, IconTextContent("send-file.svg", _sendFileButtonLabel), "Send a file to the room");
        _saveChatButtonLabel.Text = "Save chat";
        StyleButton(_saveChatButton, NeutralButtonColor, IconTextContent("save.svg", _saveChatButtonLabel), "Save the chat as HTML, CSV or JSON");
        foreach (var button in new[] { _copyChatButton, _copySubtitlesButton, _sendFileButton, _saveChatButton })
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
        _chatMenuFlyout.Content = new StackPanel { Spacing = 6, Children = { _copyChatButton, _copySubtitlesButton, _sendFileButton, _saveChatButton } };
        StyleButton(_chatMenuButton, NeutralButtonColor, _chatMenuIcon, "More");
        _chatMenuButton.Flyout = _chatMenuFlyout;
        _mentionPopup.Child = new Border { Background = Brush.Parse("#1c2431"), Child = _mentionList };
        _mentionPopup.PlacementTarget = _chatTextBox;
        _mentionPopup.Placement = PlacementMode.Top;

        var inputRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"), Margin = new Thickness(0, 6, 0, 0) };
        _chatTextBox.Margin = new Thickness(6, 0);
        Grid.SetColumn(_chatTextBox, 1);
        Grid.SetColumn(_chatMenuButton, 2);
        Grid.SetColumn(_sendChatButton, 3);
        _chatMenuButton.Margin = new Thickness(0, 0, 6, 0);
        inputRow.Children.Add(_translateChatButton);
        inputRow.Children.Add(_chatTextBox);
        inputRow.Children.Add(_chatMenuButton);
        inputRow.Children.Add(_sendChatButton);
        inputRow.Children.Add(_mentionPopup);
        var chatPanel = Rows("*,Auto,Auto", _chatScroller, _typingIndicator, inputRow);
        _chatTab = new TabItem { Header = "Chat", FontSize = 15, Content = chatPanel };
        _transcriptScroller.Content = _transcriptItems;
        _transcriptTab = new TabItem { Header = "Transcript", FontSize = 15, Content = _transcriptScroller };
        _sidebarTabs.Items.Add(_chatTab);
        _sidebarTabs.Items.Add(_transcriptTab);

        _fileTransferText.Foreground = Brushes.White;
        _fileTransferProgress.Minimum = 0;
        _fileTransferProgress.Maximum = 100;
        StyleButton(_cancelFileTransferButton, DangerButtonColor, LoadSvgIcon("close.svg", 13), "Cancel the file transfer");
        var progressRow = new DockPanel { Children = { _cancelFileTransferButton, _fileTransferProgress } };
        DockPanel.SetDock(_cancelFileTransferButton, Dock.Right);
        _fileTransferPanel.Child = new StackPanel { Spacing = 6, Children = { _fileTransferText, progressRow } };
        _fileTransferPanel.Background = Brush.Parse("#1c2431");
        _fileTransferPanel.CornerRadius = new CornerRadius(6);
        _fileTransferPanel.Padding = new Thickness(10, 7);
        _fileTransferPanel.IsVisible = false;

        // The participants row starts at 180 px, and the tabs take whatever height remains.
        var sidebar = Rows("Auto,180,Auto,*,Auto", _participantsHeaderText, _participantScroller, _sidebarSplitter, _sidebarTabs, _fileTransferPanel);
        sidebar.Margin = new Thickness(14, 0, 0, 0);
        // Fills the participant list once at build time, before any room is joined.
        RefreshParticipantList();
        return sidebar;
    }

    /// <summary>A short message over the window's top edge; hidden until a toast is shown.</summary>
    private Border BuildToast()
    {
        _toastText.Foreground = Brushes.White;
        _toastText.TextWrapping = TextWrapping.Wrap;
        _toast.Child = _toastText;
        _toast.Background = Brush.Parse("#E01c2431");
        _toast.CornerRadius = new CornerRadius(8);
        _toast.Padding = new Thickness(14, 9);
        _toast.Margin = new Thickness(0, 8, 0, 0);
        _toast.MaxWidth = 520;
        _toast.HorizontalAlignment = HorizontalAlignment.Center;
        _toast.VerticalAlignment = VerticalAlignment.Top;
        // The toast ignores the pointer, so it never blocks clicks on the controls beneath it.
        _toast.IsHitTestVisible = false;
        _toast.IsVisible = false;
        return _toast;
    }

    /// <summary>Adds the red "OFF" pill to a toggle; SetToggleButtonState shows it while off.</summary>
    private void AddOffBadge(Button button)
    {
        var badge = new Border
        {
            Background = Brush.Parse(OffBadgeColor),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(4, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -6, -8, 0),
            IsHitTestVisible = false,
            IsVisible = false,
            Child = new TextBlock { Text = "OFF", FontSize = 9, FontWeight = FontWeight.Bold, Foreground = Brushes.White }
        };
        // Content that is not a control, such as a plain string, is wrapped in a TextBlock so the
        // grid can hold it.
        var content = button.Content as Control ?? new TextBlock { Text = button.Content?.ToString() };
        // The content leaves the button before it joins the grid; otherwise it would lose its new parent.
        button.Content = null;
        button.Content = new Grid { Children = { content, badge } };
        _toggleOffBadges[button] = badge;
    }

    /// <summary>
    /// On shows the positive colour and hides the OFF badge. A button without a badge only changes
    /// colour.
    /// </summary>
    private void SetToggleButtonState(Button button, bool on)
    {
        button.Background = Brush.Parse(on ? PositiveButtonColor : NeutralButtonColor);
        if (_toggleOffBadges.TryGetValue(button, out var badge))
            badge.IsVisible = !on;
    }

    /// <summary>
    /// Places the stage, picture and cursor layer from the viewport layout, then the fit/fill band
    /// when it applies.
    /// </summary>
    private void ApplyScreenViewLayout()
    {
        var layout = _screenViewport.Layout;
        var picture = layout.Picture;
        _screenStage.Margin = new Thickness(picture.X, picture.Y, 0, 0);
        _screenStage.Width = picture.Width;
        _screenStage.Height = picture.Height;
        // The picture and the cursor layer are placed relative to the stage, whose margin already
        // carries the picture offset.
        SetCanvasRect(_remoteImage, layout.Image, picture);
        SetCanvasRect(_remoteCursorCanvas, layout.Image, picture);
        PlaceRemoteCursorMarker();

        // The band only shows when filling is offered and a picture is actually shown.
        var bandVisible = layout.FillOffered && _remoteImage.Source is not null && _remoteImage.IsVisible;
        _screenViewBand.IsVisible = bandVisible;
        // Starts from the base margin every time, so the band's size is never added twice.
        var margin = SubtitleOverlayBaseMargin;
        if (bandVisible)
        {
            // The subtitles stay clear of the band.
            margin = new Thickness(margin.Left, margin.Top,
                margin.Right + (layout.Axis == ScreenPanAxis.Horizontal ? layout.Band.Width : 0),
                margin.Bottom + (layout.Axis == ScreenPanAxis.Vertical ? layout.Band.Height : 0));
        }
        _subtitleOverlay.Margin = margin;
        if (!bandVisible)
            return;

        var vertical = layout.Axis == ScreenPanAxis.Vertical;
        var filled = layout.IsFilled;
        SetCanvasRect(_screenViewBandBackground, layout.Band);
        // The border lies on the side facing the picture: on top for a band below it, on the left
        // for a band to its right.
        _screenViewBandBackground.BorderThickness = vertical ? new Thickness(0, 1, 0, 0) : new Thickness(1, 0, 0, 0);
        _screenViewBandBackground.IsVisible = filled;
        // In fit mode only the fill button shows; the rest get an empty rectangle.
        PlaceInBand(_screenViewOverview, filled ? layout.Overview : ViewRect.Empty);
        PlaceInBand(_screenViewDimBefore, filled ? layout.OverviewDimBefore : ViewRect.Empty);
        PlaceInBand(_screenViewDimAfter, filled ? layout.OverviewDimAfter : ViewRect.Empty);
        PlaceInBand(_screenViewWindow, filled ? layout.OverviewWindow : ViewRect.Empty);
        PlaceInBand(_screenViewOverviewHit, filled ? layout.Overview : ViewRect.Empty);
        _screenViewOverviewHit.Cursor = new Avalonia.Input.Cursor(vertical ? Avalonia.Input.StandardCursorType.SizeWestEast : Avalonia.Input.StandardCursorType.SizeNorthSouth);
        PlaceInBand(_screenFitButton, filled ? layout.FitButton : ViewRect.Empty);
        if (_screenFitButton.Content is Control fitIcon)
            fitIcon.RenderTransform = vertical ? null : new RotateTransform(90);
        PlaceInBand(_screenFollowButton, filled ? layout.FollowButton : ViewRect.Empty);
        // Filled: the overview controls show and the fill button hides. Fit: only the fill button
        // shows.
        if (filled)
        {
            _screenFillButton.IsVisible = false;
            return;
        }

        _screenFillLabel.IsVisible = vertical;
        _screenFillIcon.RenderTransform = vertical ? null : new RotateTransform(90);
        ToolTip.SetTip(_screenFillButton, vertical
            ? "Fill height: enlarge the shared screen and choose which part you see"
            : "Fill width: enlarge the shared screen and choose which part you see");
        _screenFillButton.IsVisible = true;
        // Measured here because its content just changed and it is centred in its slot before
        // layout runs.
        _screenFillButton.Measure(Size.Infinity);
        var fillSize = _screenFillButton.DesiredSize;
        var slot = layout.FillButtonSlot;
        // Centred in its slot; e.g. a 40-px slot at X 100 with a 24-px button puts the button's
        // left edge at 108.
        Canvas.SetLeft(_screenFillButton, slot.X + ((slot.Width - fillSize.Width) / 2));
        Canvas.SetTop(_screenFillButton, slot.Y + ((slot.Height - fillSize.Height) / 2));
    }

    /// <summary>
    /// A press outside the window rectangle first recentres the view on that point. Either way it
    /// starts a drag.
    /// </summary>
    private void OnScreenViewOverviewPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        var position = e.GetPosition(_screenContent);
        // A press inside the window rectangle only starts a drag, so the view does not jump.
        if (!_screenViewport.Layout.OverviewWindow.Contains(position.X, position.Y))
            ApplyManualScreenViewPan(_screenViewport.CenterOnOverviewPoint(position.X, position.Y));
        _screenViewOverviewLastPoint = position;
        // The capture keeps move and release events coming while the pointer leaves the hit area.
        e.Pointer.Capture(_screenViewOverviewHit);
        _screenViewOverviewDragging = true;
        e.Handled = true;
    }

    private void OnScreenViewOverviewMoved(object? sender, Avalonia.Input.PointerEventArgs e)
    {
        if (!_screenViewOverviewDragging)
            return;
        var position = e.GetPosition(_screenContent);
        // The delta is taken from the previous move, not from the press, so each move pans only by
        // its own increment.
        var delta = position - _screenViewOverviewLastPoint;
        _screenViewOverviewLastPoint = position;
        ApplyManualScreenViewPan(_screenViewport.PanByOverviewDrag(delta.X, delta.Y));
        e.Handled = true;
    }

    private void OnScreenViewOverviewReleased(object? sender, Avalonia.Input.PointerReleasedEventArgs e)
    {
        if (!_screenViewOverviewDragging)
            return;
        _screenViewOverviewDragging = false;
        e.Pointer.Capture(null);
        e.Handled = true;
    }
}
