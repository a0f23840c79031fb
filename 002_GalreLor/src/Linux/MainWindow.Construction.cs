/*
 * Builds the Linux client's main window: its field initializers create the controls, platform
 * services, timers and tracking collections that the other parts of this partial class share, and
 * the constructor assembles them into one visual tree. The constructor creates the file-transfer
 * service and countdown timer, sets the window's size and title, builds the layout, and calls the
 * three Wire methods. It then subscribes to connection, file-transfer and audio events and starts
 * loading settings. BuildLayout stacks a header row over a session row that holds the screen panel
 * and sidebar, and lays a toast over both. When the window opens, OnOpened loads settings again,
 * may auto-start a session and queue an update check, and shows certain exceptions in a dialog.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Interactivity;
using System.Buffers.Binary;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using System.Collections.ObjectModel;
using GalreLor.Core.Configuration;
using System.IO;
using System.Net.Sockets;
using System.Threading.Channels;
using GalreLor.Core.Chat;
using GalreLor.Core.FileTransfers;
using GalreLor.Core.Media;
using GalreLor.Core.Connection;
using QuavoVex;
using GalreLor.Linux.Platform;
using Path = Avalonia.Controls.Shapes.Path;

namespace GalreLor.Linux;

public sealed partial class MainWindow : Window, IAsyncDisposable
{
    /// <summary>
    /// Maps each toggle button to an extra control kept alongside it; keyed by the Button instance,
    /// so each button has at most one entry.
    /// </summary>
    private readonly Dictionary<Button, Control> _toggleOffBadges = new();
    /// <summary>
    /// Per toggle button, the badge border and the letter text inside it are stored together, so
    /// both can be reached from the button in one lookup.
    /// </summary>
    private readonly Dictionary<Button, (Border Badge, TextBlock Letter)> _toggleLanguageBadges = new();
    /// <summary>
    /// These services are created by field initializers, so they already exist when the constructor
    /// body runs; the constructor relies on this when it passes _connection to FileTransferService.
    /// </summary>
    private readonly AlreDexConnection _connection = new();
    private readonly SettingsStore _settingsStore = new();
    private readonly LinuxScreenCaptureService _screenCapture = new();
    private readonly SharedClickIndicatorRenderer _clickIndicatorRenderer = new();
    /// <summary>
    /// The input implementation is chosen once by the factory at construction and kept for the
    /// window's lifetime.
    /// </summary>
    private readonly IRemoteInputService _inputInjection = RemoteInputServiceFactory.Create();
    private readonly LinuxClipboardService _systemClipboard = new();
    /// <summary>
    /// Remote key codes currently held down. A set means a repeated key-down for the same key is
    /// stored only once. A focus-loss release synthesizes a matching key-up for each one, avoiding
    /// stuck Ctrl/Alt/Shift on the remote.
    /// </summary>
    private readonly HashSet<int> _pressedRemoteKeys = new();
    /// <summary>
    /// Sets of participant ids, so muting the same participant twice records the id only once.
    /// </summary>
    private readonly HashSet<Guid> _ownerMutedMicrophones = new();
    private readonly HashSet<Guid> _ownerMutedSpeakers = new();
    private readonly PipeWireAudioService _audio = new();
    // name by controller id, from ParticipantJoined, so chat can say who sent remote input.
    private readonly Dictionary<Guid, string> _participantNames = new();
    /// <summary>
    /// Language per participant id, kept next to _participantNames under the same keys.
    /// </summary>
    private readonly Dictionary<Guid, string> _participantLanguages = new();
    /// <summary>
    /// Each typing participant's name is stored with the UTC time of their latest update, so
    /// entries can be compared by age.
    /// </summary>
    private readonly Dictionary<Guid, (string Name, DateTime UpdatedUtc)> _typingParticipants = [];
    private readonly TextBlock _typingIndicator = new();
    private readonly DispatcherTimer _typingIdleTimer = new();
    private readonly DispatcherTimer _remoteTypingExpiryTimer = new();
    /// <summary>
    /// Time the last typing signal was sent. It is compared against TypingHeartbeatInterval to
    /// throttle repeats.
    /// MinValue means no local typing signal has been sent yet, so the first comparison against it
    /// always finds it old.
    /// </summary>
    private DateTime _lastTypingSignalUtc = DateTime.MinValue;
    // participants who have joined as web viewers; shown with a web badge in the list.
    private readonly HashSet<Guid> _webViewerParticipants = [];
    private readonly HashSet<Guid> _communicatingWebViewerParticipants = [];
    /// <summary>
    /// Starts as default settings, so code reading _settings before a load finishes never sees
    /// null.
    /// </summary>
    private ClientSettings _settings = new();
    private readonly FileTransferService _fileTransfers;
    private readonly AutoCompleteBox _roomTextBox = new();
    private readonly TextBox _roomPinTextBox = new();
    private readonly Button _generateRoomPinButton = new();
    private readonly Button _connectButton = new();
    private readonly Button _generateRoomIdButton = new();
    private readonly Button _shareButton = new();
    private readonly Button _shareCameraButton = new();
    private readonly Button _webViewersButton = new();
    private readonly TextBlock _webViewersButtonLabel = new();
    private readonly Button _settingsButton = new();
    private readonly Button _sidebarToggleButton = new();
    private readonly Button _fullScreenButton = new();
    private readonly Button _muteButton = new();
    private readonly Button _speakerButton = new();
    /// <summary>
    /// The interval comes from the AudioLevelInterval constant; the constructor attaches
    /// OnAudioLevelTick, but nothing here starts the timer.
    /// </summary>
    private readonly DispatcherTimer _audioLevelTimer = new()
    {
        Interval = AudioLevelInterval
    };
    private readonly TextBlock _shareButtonLabel = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _shareCameraButtonLabel = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _muteButtonLabelText = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _speakerButtonLabelText = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _qrCodeButtonLabel = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _screenshotButtonLabel = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _fullScreenButtonLabel = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _sendFileButtonLabel = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _saveChatButtonLabel = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _qrCodeButton = new();
    private readonly Button _screenshotButton = new();
    private readonly Button _miniRestoreButton = new();
    private readonly Button _miniScreenshotButton = new();
    private readonly Border _miniHeaderBar = new();
    private readonly Border _toast = new();
    private readonly TextBlock _toastText = new();
    private readonly TextBlock _statusText = new();
    private readonly TextBlock _connectionSummaryText = new();
    private readonly Border _roomCountdownBadge = new();
    private readonly TextBlock _roomCountdownText = new();
    private readonly Border _demoBadge = new();
    private readonly TextBlock _demoBadgeText = new();
    private readonly Panel _demoWatermark = new();
    private readonly TextBlock _demoWatermarkText = new();
    // Translated captions overlaid on the viewer picture.
    private readonly Border _viewerCaptionBadge = new();
    private readonly TextBlock _viewerCaption = new();
    /// <summary>
    /// The chat lines shown in the panel, laid out vertically with 5 pixels between them.
    /// </summary>
    private readonly StackPanel _chatItems = new() { Spacing = 5 };
    /// <summary>
    /// Chat and transcript entries are collected in arrival order in separate lists, apart from the
    /// visible controls.
    /// </summary>
    private readonly List<ChatExportEntry> _chatExportEntries = [];
    private readonly List<ChatExportEntry> _transcriptExportEntries = [];
    private readonly List<FileTransferOffer> _pendingFileOffers = [];
    /// <summary>
    /// Empty until a room id is stored here.
    /// </summary>
    private string _lastRoomId = string.Empty;

    /// <summary>
    /// An ObservableCollection raises change notifications on add and remove, so any view bound to
    /// LogEntries updates without being refreshed by hand.
    /// </summary>
    public ObservableCollection<string> LogEntries { get; } = [];

    private readonly TextBox _chatTextBox = new();
    private readonly Button _sendChatButton = new();
    private readonly Button _sendFileButton = new();
    private readonly Button _saveChatButton = new();
    // ----- Chat translation ------------------------------------------------------------------
    private readonly Button _translateChatButton = new();
    // overflow (hamburger) menu in the chat input row; hosts copy-chat, copy-subtitles and send-file.
    private readonly Button _chatMenuButton = new();
    private readonly Flyout _chatMenuFlyout = new();
    /// <summary>
    /// LoadSvgIcon is called from a field initializer, and C# forbids instance members there, so it
    /// has to be static; the icon is requested at size 15.
    /// </summary>
    private readonly ContentControl _chatMenuIcon = new() { Content = LoadSvgIcon("more.svg", 15) };
    private readonly Button _copyChatButton = new();
    private readonly Button _copySubtitlesButton = new();
    /// <summary>
    /// Not readonly, unlike most controls here, so this text block and the badge below can be
    /// replaced with new instances later.
    /// </summary>
    private TextBlock _translateChatStateText = new()
    {
        FontSize = 11,
        Foreground = Brushes.White,
        VerticalAlignment = VerticalAlignment.Center
    };
    private Border _translateChatStateBadge = new()
    {
        Margin = new Thickness(12, 0, 0, 0),
        Padding = new Thickness(8, 1),
        CornerRadius = new CornerRadius(8),
        VerticalAlignment = VerticalAlignment.Center
    };
    /// <summary>
    /// Starts true: chat translation is on until something sets it to false.
    /// </summary>
    private bool _translateChat = true;
    // chat lines kept with their original text and author so translation can be toggled back.
    private readonly Dictionary<Guid, TranslatableChatLine> _translatableChatLines = [];
    /// <summary>
    /// Keeps the order in which translatable lines were added. The dictionary only gives lookup by
    /// id. The oldest ids come out first, which allows old lines to be trimmed in the order they
    /// arrived.
    /// </summary>
    private readonly Queue<Guid> _translatableChatOrder = new();
    private readonly Button _cancelFileTransferButton = new();
    private readonly Border _fileTransferPanel = new();
    private readonly TextBlock _fileTransferText = new();
    private readonly ProgressBar _fileTransferProgress = new();
    /// <summary>
    /// Participant rows stacked vertically with 7 pixels between them.
    /// </summary>
    private readonly StackPanel _participantItems = new() { Spacing = 7 };
    private readonly Image _remoteImage = new();
    /// <summary>
    /// Placeholder logo shown over the viewer area when no remote screen frames are available.
    /// BuildIdleLogo must be static for the same reason as LoadSvgIcon: it runs in a field
    /// initializer.
    /// </summary>
    private readonly Panel _idleLogo = BuildIdleLogo();
    /// <summary>
    /// The camera grid and the no-cameras message both start hidden and are shown only when set
    /// visible elsewhere.
    /// </summary>
    private readonly CameraTilePanel _cameraGrid = new() { IsVisible = false };
    private readonly TextBlock _noCamerasText = new()
    {
        Text = "No camera is active and no screen is being shared",
        Foreground = Brush.Parse("#94A3B8"),
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        IsVisible = false
    };
    /// <summary>
    /// One set of tile controls per participant id, so a participant never gets two camera tiles.
    /// </summary>
    private readonly Dictionary<Guid, CameraTileControls> _cameraTiles = [];
    // Broadcast state placeholder; _broadcastViewerCountText holds the "N viewer(s)" line.
    private readonly Panel _broadcastPlaceholder = new()
    {
        IsVisible = false,
        IsHitTestVisible = false,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center
    };
    private readonly TextBlock _broadcastViewerCountText = new()
    {
        Text = "Nobody is watching yet",
        Foreground = Brush.Parse("#94A3B8"),
        FontSize = 13,
        HorizontalAlignment = HorizontalAlignment.Center,
        Margin = new Thickness(0, 12, 0, 0)
    };
    // Hint tooltip just above the remote-control toggle.
    private readonly Border _remoteControlHint = new();
    private readonly Border _recordingBanner = new();
    private readonly TextBlock _recordingBannerText = new();
    private readonly Button _subtitlesButton = new();
    private readonly TextBlock _subtitlesButtonLabel = new();
    /// <summary>
    /// IsHitTestVisible false lets pointer input reach the viewer beneath the subtitles; the bottom
    /// margin of 28 keeps the captions off the lower edge.
    /// </summary>
    private readonly StackPanel _subtitleOverlay = new()
    {
        IsHitTestVisible = false,
        VerticalAlignment = VerticalAlignment.Bottom,
        HorizontalAlignment = HorizontalAlignment.Center,
        Margin = new Thickness(24, 0, 24, 28)
    };
    /// <summary>
    /// Subtitle lines keyed by id, so a later update with the same id can find its existing line.
    /// </summary>
    private readonly Dictionary<Guid, SubtitleLineEntry> _subtitleLines = [];
    private readonly Border _screenSurface = new();
    /// <summary>
    /// Not hit-testable, so the cursor overlay never takes pointer events meant for the remote
    /// screen.
    /// </summary>
    private readonly Canvas _remoteCursorCanvas = new() { IsHitTestVisible = false };
    /// <summary>
    /// Stretch Fill scales the PointerIconData geometry into the fixed 21 by 26 box whatever its
    /// native size; the marker starts hidden.
    /// </summary>
    private readonly Path _remoteCursorMarker = new()
    {
        Width = 21,
        Height = 26,
        Stretch = Stretch.Fill,
        Fill = Brush.Parse(MicrophoneMutedColor),
        Stroke = Brush.Parse("#FFF1F5F9"),
        StrokeThickness = 1.2,
        Data = Geometry.Parse(PointerIconData),
        IsVisible = false
    };
    private readonly TabControl _sidebarTabs = new();
    private readonly TextBlock _participantsHeaderText = new();
    private readonly ScrollViewer _participantScroller = new();
    private readonly GridSplitter _sidebarSplitter = new();
    private readonly ScrollViewer _chatScroller = new();
    private readonly ScrollViewer _transcriptScroller = new();
    private readonly StackPanel _transcriptItems = new() { Spacing = 5 };
    private readonly Popup _mentionPopup = new();
    private readonly ListBox _mentionList = new();
    /// <summary>
    /// These three panels are null until BuildLayout assigns them, so code that may run earlier has
    /// to handle null.
    /// </summary>
    private Panel? _connectionPanel;
    private Panel? _sidebarPanel;
    private Panel? _screenPanel;
    private string _webViewerUrl = string.Empty;
    /// <summary>
    /// Guid.Empty is the starting value, before any presenter id is stored.
    /// </summary>
    private Guid _activePresenterId = Guid.Empty;
    private bool _demoModeEnabled;
    private bool _demoModeAvailable = true;
    // The License page URL carried by the server's license status.
    private string _licenseInfoUrl = "https://vendor.example/remote/Lizenz.aspx";
    /// <summary>
    /// MinValue is the starting value for these timestamps, so a MinValue check tells whether one
    /// has been set.
    /// </summary>
    private DateTime _connectedUtc = DateTime.MinValue;
    private DateTime _hostCurrentTimeReceivedUtc = DateTime.MinValue;
    /// <summary>
    /// Host time in Unix milliseconds, kept with the local UTC time it was received in the field
    /// above.
    /// </summary>
    private long _hostCurrentTimeUnixMilliseconds;
    private TrialSessionLimits? _demoLimits;
    private DateTime _demoSessionStartedUtc;
    /// <summary>
    /// The start time of the room countdown and the duration in seconds it counts from are stored
    /// as a pair.
    /// </summary>
    private DateTime _roomCountdownStartedUtc = DateTime.MinValue;
    private int _roomDurationAnchorSeconds;
    /// <summary>
    /// Demo notices already shown, keyed by text, so each is displayed at most once.
    /// Ordinal comparison, so notice keys must match exactly, including case, to count as already
    /// shown.
    /// </summary>
    private readonly HashSet<string> _shownDemoNotices = new(StringComparer.Ordinal);
    private string _currentSharerName = string.Empty;
    /// <summary>
    /// Remote mouse buttons currently held. They are released on capture loss, the same way keys
    /// are.
    /// Case-insensitive, so "Left" and "left" count as the same held button and a release in either
    /// spelling clears it.
    /// </summary>
    private readonly HashSet<string> _pressedRemoteMouseButtons = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Readonly but assigned in the constructor, which C# allows; it ticks once per second and
    /// calls OnRoomCountdownTick.
    /// </summary>
    private readonly DispatcherTimer _roomCountdownTimer;
    /// <summary>
    /// A set, so adding the same warning value again leaves a single entry.
    /// </summary>
    private readonly HashSet<int> _roomCountdownWarningsShown = [];
    private readonly ScreenViewport _screenViewport = new();
    private readonly Panel _screenContent = new();
    /// <summary>
    /// ClipToBounds keeps content that is panned past the stage edge from being drawn; Left and Top
    /// alignment pins the stage to the top-left corner instead of centering it.
    /// </summary>
    private readonly Canvas _screenStage = new()
    {
        ClipToBounds = true,
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Top
    };
    /// <summary>
    /// The view band and its overview, dim and window parts start hidden and ignore pointer input,
    /// except the hit area below.
    /// </summary>
    private readonly Canvas _screenViewBand = new()
    {
        IsVisible = false
    };
    private readonly Border _screenViewBandBackground = new()
    {
        Background = Brush.Parse(LanguageBadgeColor),
        BorderBrush = Brush.Parse("#263447"),
        IsHitTestVisible = false
    };
    private readonly Image _screenViewOverview = new()
    {
        Stretch = Stretch.Fill,
        IsHitTestVisible = false
    };
    /// <summary>
    /// The ARGB value A0 for alpha gives black at about 63 percent opacity (160 of 255); the same
    /// dim is used before and after the visible window.
    /// </summary>
    private readonly Border _screenViewDimBefore = new()
    {
        Background = Brush.Parse("#A0000000"),
        IsHitTestVisible = false
    };
    private readonly Border _screenViewDimAfter = new()
    {
        Background = Brush.Parse("#A0000000"),
        IsHitTestVisible = false
    };
    /// <summary>
    /// A 2-pixel blue frame with slightly rounded corners marks the visible part on the overview.
    /// </summary>
    private readonly Border _screenViewWindow = new()
    {
        BorderBrush = Brush.Parse("#3B82F6"),
        BorderThickness = new Thickness(2),
        CornerRadius = new CornerRadius(2),
        IsHitTestVisible = false
    };
    /// <summary>
    /// In Avalonia a Transparent background, unlike a null one, makes the whole border area respond
    /// to hit testing, so clicks anywhere on the overview reach this border.
    /// </summary>
    private readonly Border _screenViewOverviewHit = new()
    {
        Background = Brushes.Transparent
    };
    private readonly Button _screenFitButton = new();
    private readonly Button _screenFollowButton = new();
    private readonly Button _screenFillButton = new();
    private readonly TextBlock _screenFillLabel = new()
    {
        Text = "Fill height",
        Margin = new Thickness(7, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Center
    };
    /// <summary>
    /// The Viewbox scales the FillIconData path to a 16 by 16 icon whatever the size of its
    /// geometry.
    /// </summary>
    private readonly Viewbox _screenFillIcon = new()
    {
        Width = 16,
        Height = 16,
        Child = new Path { Fill = Brushes.White, Data = Geometry.Parse(FillIconData) }
    };

    public MainWindow()
    {
        // Assigned here instead of in a field initializer because it needs the instance field
        // _connection and the instance member OwnName. The lambda reads OwnName each time it is
        // called, so later changes to the name are picked up.
        _fileTransfers = new FileTransferService(_connection, () => OwnName, null);
        _roomCountdownTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _roomCountdownTimer.Tick += OnRoomCountdownTick;
        Title = "GalreLor for Linux · 1.2610.6.6-linux";
        Width = 1280;
        Height = 800;
        MinWidth = 920;
        MinHeight = 600;
        Background = Brush.Parse("#10151d");
        // The layout is built and assigned as Content before the Wire methods run, so every panel
        // already sits in the visual tree when controls are wired.
        Content = BuildLayout();
        WireMediaControls();
        WireSessionControls();
        WireControlButtons();

        _connection.MessageReceived += OnMessageReceived;
        _connection.ScreenReceived += OnScreenReceived;
        _connection.ConnectionLost += OnConnectionLost;
        _fileTransfers.ProgressChanged += OnFileTransferProgress;
        _fileTransfers.FileReceived += OnFileReceived;
        _fileTransfers.FileSent += OnFileSent;
        _fileTransfers.Notice += OnFileTransferNotice;
        _fileTransfers.StateChanged += OnFileTransferStateChanged;
        _audio.StatusChanged += OnAudioStatusChanged;
        // Levels are forwarded only if _mediaCoordinator is set; until then the null-conditional
        // call drops them.
        _audio.RoomAudioLevelMeasured += (speakerId, rms) =>
            _mediaCoordinator?.ReportAudioLevel(speakerId, rms);
        // Microphone levels are reported under this client's own ClientId, so local speech goes
        // through the same path as room speakers.
        _audio.MicrophoneLevelMeasured += rms => _mediaCoordinator?.ReportAudioLevel(_connection.ClientId, rms);
        _audioLevelTimer.Tick += OnAudioLevelTick;
        Closing += OnClosing;
        Opened += OnOpened;
        // The returned task is not awaited, so the constructor goes on to UpdateUiState before
        // loading ends; OnOpened loads the settings again and awaits that call.
        LoadSettingsAsync();
        // Sets the initial enabled and visible state of the controls for the current state.
        UpdateUiState();
    }

    /// <summary>
    /// Row 0 is Auto, sized to the tallest header, and row 1 takes the remaining height; the
    /// 18-pixel margin surrounds everything.
    /// </summary>
    private Grid BuildLayout()
    {
        var grid = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*"),
            ColumnDefinitions = new ColumnDefinitions("*"),
            Margin = new Thickness(18)
        };

        _connectionPanel = BuildConnectionPanel();
        Grid.SetRow(_connectionPanel, 0);
        grid.Children.Add(_connectionPanel);
        // The mini header bar shares row 0 with the connection panel; in a Grid, later children
        // draw on top of earlier ones in the same cell.
        var miniHeaderBar = BuildMiniHeaderBar();
        Grid.SetRow(miniHeaderBar, 0);
        grid.Children.Add(miniHeaderBar);

        // The screen panel sets no column and so falls in column 0, which takes the width left
        // over; the Auto column fits the sidebar's fixed SidebarWidth.
        var sessionGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 14, 0, 0)
        };
        Grid.SetRow(sessionGrid, 1);
        sessionGrid.Children.Add(BuildScreenPanel());
        _sidebarPanel = BuildSidebar();
        _sidebarPanel.Width = SidebarWidth;
        Grid.SetColumn(_sidebarPanel, 1);
        sessionGrid.Children.Add(_sidebarPanel);
        grid.Children.Add(sessionGrid);
        // Added last and spanning both rows, so the toast draws on top of the header and the
        // session area.
        var toast = BuildToast();
        Grid.SetRow(toast, 0);
        Grid.SetRowSpan(toast, 2);
        grid.Children.Add(toast);
        return grid;
    }

    /// <summary>
    /// async void is the shape an event handler needs. Only the four exception types below are
    /// caught and shown; an exception of any other type leaves the handler uncaught.
    /// </summary>
    private async void OnOpened(object? sender, EventArgs eventArgs)
    {
        try
        {
            ClientSettings? settings = await LoadSettingsAsync();
            // A null result stops here, so no session auto-start and no update check happen
            // without settings.
            if (settings is null)
            {
                return;
            }

            // Awaited first, so the update check is queued only after the auto-start attempt
            // finishes without throwing.
            await AutoStartStartupSessionAsync(settings);
            QueueStartupUpdateCheck(settings);
        }
        catch (OperationCanceledException exception)
        {
            // ToString includes the exception type, message and stack trace, and all of it is
            // shown in the dialog.
            ShowInformationDialogAfterMessageHandler(exception.ToString(), "Application error!");
        }
        catch (TimeoutException exception)
        {
            ShowInformationDialogAfterMessageHandler(exception.ToString(), "Application error!");
        }
        catch (IOException exception)
        {
            ShowInformationDialogAfterMessageHandler(exception.ToString(), "Application error!");
        }
        catch (SocketException exception)
        {
            ShowInformationDialogAfterMessageHandler(exception.ToString(), "Application error!");
        }
    }
}
