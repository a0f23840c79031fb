using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GalreLor.Core.Chat;
using GalreLor.Core.Media;
using GalreLor.Core.Configuration;
using GalreLor.Core.Connection;
using GalreLor.Linux.Platform;
using QRCoder;
using Svg.Skia;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Sockets;
using BrowserProcess = System.Diagnostics.Process;

namespace GalreLor.Linux;

public sealed partial class MainWindow : Window, IAsyncDisposable
{
    // Owns and coordinates the Avalonia connection, downscale stream, remote-input relay, and chat UI.
    internal ObservableCollection<string> LogEntries { get; } = [];

    private const string PrimaryButtonColor = "#2d77ff";
    private const string PositiveButtonColor = "#1f9d72";
    private const string DangerButtonColor = "#b91c1c";
    private const string NeutralButtonColor = "#334155";

    // ----- Off-state toggle badges ------------------------------------------------------------
    // Fixed bright-red "OFF" pill and a language-code pill, each parented to its own toggle.
    private const string OffBadgeColor = "#ef4444";
    private const string LanguageBadgeColor = "#0f172a";
    private readonly Dictionary<Button, Control> _toggleOffBadges;
    private readonly Dictionary<Button, (Border Badge, TextBlock Text)> _toggleLanguageBadges;

    // Microphone / speaker glyph geometry.
    private const string MicrophoneGeometry =
        "F1 M 5 3 a 3 3 0 0 1 6 0 v 5 a 3 3 0 0 1 -6 0 z M 3.5 6.5 A 0.5 0.5 0 0 1 4 7 v 1 a 4 4 0 0 0 8 0 V 7 a 0.5 0.5 0 0 1 1 0 v 1 a 5 5 0 0 1 -4.5 4.975 V 15 h 3 a 0.5 0.5 0 0 1 0 1 h -7 a 0.5 0.5 0 0 1 0 -1 h 3 v -2.025 A 5 5 0 0 1 3 8 V 7 a 0.5 0.5 0 0 1 0.5 -0.5";
    /// <summary>
    /// The speaker body and its two waves are separate geometries. This lets the waves be shown or
    /// hidden on their own.
    /// </summary>
    private const string SpeakerBodyGeometry =
        "M 2.5 6 h 2.5 L 8.5 3 a 0.6 0.6 0 0 1 1 0.5 v 9 a 0.6 0.6 0 0 1 -1 0.5 L 5 10 H 2.5 a 1 1 0 0 1 -1 -1 V 7 a 1 1 0 0 1 1 -1 z";
    private const string SpeakerWave1Geometry = "M 11.4 6.3 a 3 3 0 0 1 0 3.4";
    private const string SpeakerWave2Geometry = "M 13.2 4.6 a 5.5 5.5 0 0 1 0 6.8";
    // Drawn over the microphone glyph when the room-owner audio policy has disabled remote participant
    // microphones.
    private const string MicrophoneSlashGeometry = "M 2.5 1.5 L 13.5 14.5";

    // Button-specific state colors used when the mic/speaker buttons are idle.
    private const string MicrophoneLiveColor = "#22C55E";
    private const string MicrophoneMutedColor = "#EF4444";
    // Bright/dim greens for the mic level glyph.
    private static readonly Color MicrophoneLevelBright = Color.Parse("#7FFD9F");
    private static readonly Color MicrophoneLevelDim = Color.Parse("#16803D");
    private readonly GalreLor.Core.Connection.AlreDexConnection _connection;
    private readonly SettingsStore _settingsStore;
    private readonly LinuxScreenCaptureService _screenCapture;
    private readonly SharedClickIndicatorRenderer _clickIndicatorRenderer;
    private readonly IRemoteInputService _inputInjection;
    private readonly LinuxClipboardService _systemClipboard;
    // Tracks which remote virtual-key codes are currently held so a focus-loss release can
    // synthesize a matching key-up for each one, avoiding stuck Ctrl/Alt/Shift on the remote.
    private readonly HashSet<int> _pressedRemoteKeys = [];
    /// <summary>
    /// Id of the remote copy request currently awaited. Replies carrying any other id belong to an
    /// older request.
    /// </summary>
    private Guid _pendingRemoteCopyRequestId;
    /// <summary>
    /// Participant ids whose microphone or speaker the room owner has muted. Membership is a set,
    /// so repeated mute events for the same id have no further effect.
    /// </summary>
    private readonly HashSet<Guid> _ownerMutedMicrophones = [];
    private readonly HashSet<Guid> _ownerMutedSpeakers = [];
    /// <summary>
    /// Upper bound on clipboard text forwarded for a remote paste: 4 * 1024 * 1024 = 4,194,304
    /// bytes.
    /// </summary>
    private const int MaxRemotePasteBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Windows-style virtual-key codes for C and V (0x43 and 0x56, matching ASCII 'C' and 'V').
    /// These are sent to the remote side to drive copy and paste.
    /// </summary>
    private const int VirtualKeyC = 0x43;
    private const int VirtualKeyV = 0x56;
    /// <summary>
    /// Wait after sending the remote copy keystroke before its clipboard result is requested. This
    /// gives the remote application time to fill its clipboard.
    /// </summary>
    private static readonly TimeSpan RemoteCopySettleDelay = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Limit on how long a pending remote copy, tracked by _pendingRemoteCopyRequestId, is awaited
    /// before it is abandoned.
    /// </summary>
    private static readonly TimeSpan RemoteCopyTimeout = TimeSpan.FromSeconds(3);
    private readonly PipeWireAudioService _audio;
    private readonly FileTransferService _fileTransfers;
    // name by controller id, from ParticipantJoined, so chat can say who sent remote input.
    private readonly Dictionary<Guid, string> _participantNames = [];
    private readonly Dictionary<Guid, string> _participantLanguages = [];

    // Typing indicator (mirrors the web client).
    private static readonly TimeSpan TypingIdleTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan TypingHeartbeatInterval = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan RemoteTypingTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Entries hold a UTC expiry. An entry past its expiry is stale even if it has not yet been
    /// removed.
    /// </summary>
    private readonly Dictionary<Guid, (string Name, DateTime UntilUtc)> _typingParticipants = [];
    private readonly TextBlock _typingIndicator;
    private readonly DispatcherTimer _typingIdleTimer;
    private readonly DispatcherTimer _remoteTypingExpiryTimer;
    private bool _isLocalTyping;
    /// <summary>
    /// Time the last typing signal was sent. It is compared against TypingHeartbeatInterval to
    /// throttle repeats.
    /// </summary>
    private DateTime _lastTypingSignalUtc;

    // participants who have joined as web viewers; shown with a web badge in the list.
    private readonly HashSet<Guid> _webViewerParticipants = [];
    private readonly HashSet<Guid> _communicatingWebViewerParticipants = [];
    private ClientSettings _settings;
    private readonly AutoCompleteBox _roomTextBox;
    private TextBox _roomIdEditableTextBox;
    private readonly TextBox _roomPinTextBox;
    private readonly Button _generateRoomPinButton;
    /// <summary>
    /// Generated room PINs are exactly four characters long.
    /// </summary>
    private const int RoomPinLength = 4;
    private readonly Button _connectButton;
    private readonly Button _generateRoomIdButton;
    private readonly Button _shareButton;
    private readonly Button _shareCameraButton;
    private readonly Button _webViewersButton;
    private readonly TextBlock _webViewersButtonLabel;
    private readonly Button _settingsButton;
    private readonly Button _sidebarToggleButton;
    private readonly Button _fullScreenButton;
    private readonly Button _muteButton;
    private readonly Button _speakerButton;
    private bool _microphoneMuted;
    private bool _speakerMuted;
    private bool _ownMicrophoneMutedByOwner;
    // Last (capturing, playing) state announced to the connection, used to send AudioState only on change.
    private (bool Capturing, bool Playing)? _lastReportedAudioState;
    /// <summary>
    /// Polling period for the mic level meter, which is 20 updates per second.
    /// </summary>
    private static readonly TimeSpan AudioLevelInterval = TimeSpan.FromMilliseconds(50);
    private readonly DispatcherTimer _audioLevelTimer;
    private bool _chatExportDirty;
    private bool _closePromptOpen;
    private bool _ownSpeakerMutedByOwner;
    private readonly TextBlock _shareButtonLabel;
    private readonly TextBlock _shareCameraButtonLabel;
    private readonly TextBlock _muteButtonLabelText;
    private readonly TextBlock _speakerButtonLabelText;
    private readonly TextBlock _qrCodeButtonLabel;
    private readonly TextBlock _screenshotButtonLabel;
    private readonly TextBlock _fullScreenButtonLabel;
    private readonly TextBlock _sendFileButtonLabel;
    private readonly TextBlock _saveChatButtonLabel;
    private readonly Button _qrCodeButton;
    private readonly Button _screenshotButton;
    private readonly Button _miniRestoreButton;
    private readonly Button _miniScreenshotButton;
    private readonly Border _miniHeaderBar;
    private readonly Border _toast;
    private readonly TextBlock _toastText;
    private readonly TextBlock _statusText;
    private readonly TextBlock _connectionSummaryText;
    private readonly Border _roomCountdownBadge;
    private readonly TextBlock _roomCountdownText;
    private readonly Border _demoBadge;
    private readonly TextBlock _demoBadgeText;
    private readonly Panel _demoWatermark;
    private readonly TextBlock _demoWatermarkText;
    // Translated captions overlaid on the viewer picture.
    private readonly Border _viewerCaptionBadge;
    private readonly TextBlock _viewerCaption;
    private readonly StackPanel _chatItems;
    private readonly List<ChatExportEntry> _chatExportEntries;
    private readonly List<ChatExportEntry> _transcriptExportEntries;
    private string _lastRoomId;
    private static readonly FilePickerFileType[] ChatExportFileTypes =
    [
        new("HTML") { Patterns = ["*.html", "*.htm"] },
        new("CSV") { Patterns = ["*.csv"] },
        new("JSON") { Patterns = ["*.json"] }
    ];
    private readonly TextBox _chatTextBox;
    private readonly Button _sendChatButton;
    private readonly Button _sendFileButton;
    private readonly Button _saveChatButton;
    // ----- Chat translation ------------------------------------------------------------------
    private readonly Button _translateChatButton;
    // overflow (hamburger) menu in the chat input row; hosts copy-chat, copy-subtitles and send-file.
    private readonly Button _chatMenuButton;
    private readonly Flyout _chatMenuFlyout;
    private readonly ContentControl _chatMenuIcon;
    private readonly Button _copyChatButton;
    private readonly Button _copySubtitlesButton;
    private readonly TextBlock _translateChatStateText;
    private readonly Border _translateChatStateBadge;
    private bool _translateChat;
    // chat lines kept with their original text and author so translation can be toggled back.
    private readonly Dictionary<Guid, TranslatableChatLine> _translatableChatLines = [];
    /// <summary>
    /// Insertion order of _translatableChatLines. The oldest ids come out first, which allows old
    /// lines to be trimmed in the order they arrived.
    /// </summary>
    private readonly Queue<Guid> _translatableChatOrder = new();
    private readonly Button _cancelFileTransferButton;
    private readonly Border _fileTransferPanel;
    private readonly TextBlock _fileTransferText;
    private readonly ProgressBar _fileTransferProgress;
    private readonly StackPanel _participantItems;
    /// <summary>
    /// Sidebar width in device-independent pixels.
    /// </summary>
    private const double SidebarWidth = 480.0;
    private readonly Image _remoteImage;
    // Placeholder logo shown over the viewer area when no remote screen frames are available.
    private readonly Border _idleLogo;
    private readonly CameraTilePanel _cameraGrid;
    private readonly TextBlock _noCamerasText;
    private readonly Dictionary<Guid, CameraTileControls> _cameraTiles = [];
    // Broadcast state placeholder; _broadcastViewerCountText holds the "N viewer(s)" line.
    private readonly Panel _broadcastPlaceholder;
    private readonly TextBlock _broadcastViewerCountText;
    // Hint tooltip just above the remote-control toggle.
    private readonly Border _remoteControlHint;
    private CancellationTokenSource _remoteControlHintPulseCts;
    private readonly Border _recordingBanner;
    private readonly TextBlock _recordingBannerText;
    private bool _recordingActiveInRoom;
    private bool _transcriptionActiveInRoom;
    private readonly Button _subtitlesButton;
    private readonly TextBlock _subtitlesButtonLabel;
    private bool _transcriptionAvailable;
    private readonly StackPanel _subtitleOverlay;
    /// <summary>
    /// Time a subtitle line stays on screen after its last update.
    /// </summary>
    private static readonly TimeSpan SubtitleLinger = TimeSpan.FromSeconds(8);
    private readonly Dictionary<Guid, SubtitleLineEntry> _subtitleLines = [];
    private readonly Border _screenSurface;
    private readonly Canvas _remoteCursorCanvas;
    private readonly Avalonia.Controls.Shapes.Path _remoteCursorMarker;
    private readonly TabControl _sidebarTabs;
    private readonly TextBlock _participantsHeaderText;
    private readonly ScrollViewer _participantScroller;
    private readonly GridSplitter _sidebarSplitter;
    private readonly ScrollViewer _chatScroller;
    private readonly ScrollViewer _transcriptScroller;
    private readonly StackPanel _transcriptItems;
    private readonly DispatcherTimer _roomCountdownTimer;
    private TabItem _chatTab;
    private TabItem _transcriptTab;
    private readonly Popup _mentionPopup;
    private readonly ListBox _mentionList;
    private CancellationTokenSource _toastCts;
    private Bitmap _currentBitmap;
    /// <summary>
    /// Raw encoded bytes of the frame currently shown, kept alongside the decoded bitmap.
    /// </summary>
    private byte[] _currentJpegBytes;
    /// <summary>
    /// False until a full frame has arrived. Until then, partial updates have no base to apply to.
    /// </summary>
    private bool _screenBaselineValid;
    private Border _connectionPanel;
    private Border _sidebarPanel;
    private bool _isFullScreen;
    // Whether the sidebar was collapsed when full screen was entered, so it can be restored on exit.
    private bool _sidebarCollapsedBeforeFullScreen;
    private SharingBorderOverlay _sharingBorderOverlay;

    // Media-sharing coordination.
    private RoomMediaCoordinator _mediaCoordinator;
    private AlreDexConnectionMediaTransport _mediaTransport;
    // Media state. _currentSharerId is the screen_view sharer; _remoteControllerId is whoever currently
    // owns input (zero unless we are sharing). _isSharing is true only while THIS client is sharing.
    private Guid _currentSharerId;
    /// <summary>
    /// Guid.Empty means no controller.
    /// </summary>
    private Guid _remoteControllerId;
    private bool _isSharing;
    // Window state before sharing started, restored when sharing stops.
    private WindowState _windowStateBeforeSharing;
    // True only while a share has minimized the window for the sharer.
    private bool _minimizedForSharing;
    /// <summary>
    /// _remoteControlChangeInProgress blocks overlapping toggles while a change is still pending.
    /// </summary>
    private bool _remoteControlActive;
    private bool _remoteControlChangeInProgress;
    private bool _sidebarCollapsed;
    private bool _closing;
    private bool _isSupporter;
    private bool _isRoomOwner;
    // Whether the connected server is able to host web viewers.
    private bool _webGatewayAvailable;
    private string _webViewerUrl;
    // Demo-mode state.
    private bool _demoModeAvailable;
    private bool _isDemoRoom;
    // Marks a license-free built-in trial room.
    private bool _isTrialRoom;
    private int _demoJoinWindowMinutes;
    private int _demoRoomDurationMinutes;
    private int _demoMaxParticipants;
    // The License page URL carried by the server's license status.
    private string _licenseInfoUrl;
    /// <summary>
    /// Demo room id and token held until the join they belong to completes.
    /// </summary>
    private string _pendingDemoRoomId;
    private string _pendingDemoRoomToken;
    /// <summary>
    /// Demo notices already shown, keyed by text, so each is displayed at most once.
    /// </summary>
    private readonly HashSet<string> _shownDemoNotices = [];
    private bool _webViewersAllowed;
    private bool _autoAllowCommunication;
    /// <summary>
    /// Re-entrancy guard. It is set while the room id text is being rewritten, so the resulting
    /// TextChanged event is ignored.
    /// </summary>
    private bool _normalizingRoomIdText;
    private string _currentSharerName;
    /// <summary>
    /// Remote mouse buttons currently held. They are released on capture loss, the same way keys
    /// are.
    /// </summary>
    private readonly HashSet<string> _pressedRemoteMouseButtons = [];
    private Point? _lastRemotePointerPosition;
    private IPointer _capturedRemotePointer;
    private DateTimeOffset? _activeRoomExpiresAtUtc;
    /// <summary>
    /// _lastRoomCountdownSeconds stops the badge from redrawing when the displayed second has not
    /// changed.
    /// </summary>
    private DateTimeOffset? _roomCountdownDeadlineUtc;
    private int? _lastRoomCountdownSeconds;
    /// <summary>
    /// Warning thresholds already announced for the current room, so each fires only once.
    /// </summary>
    private readonly HashSet<int> _roomCountdownWarningsShown = [];
    /// <summary>
    /// Cursor position is broadcast at most every 100 ms, which is 10 updates per second.
    /// </summary>
    private static readonly TimeSpan CursorBroadcastInterval = TimeSpan.FromMilliseconds(100);
    private CancellationTokenSource _cursorBroadcastCts;

    // fill-mode toggle: cover (true) vs contain (false); pointer icon for the remote-control toggle.
    private const double ScreenViewDragThreshold = 4.0;
    /// <summary>
    /// Guard window after a drag ends, in milliseconds. A click landing within 500 ms of the last
    /// pan is treated as the tail of that drag rather than a fresh click.
    /// </summary>
    private const long ScreenViewClickAfterDragGuardMs = 500;
    /// <summary>
    /// Pan distance applied per wheel notch on the screen view.
    /// </summary>
    private const double ScreenViewWheelStep = 90.0;
    private const string FillIconData = "M12 1 L16.5 5.5 H13 V18.5 H16.5 L12 23 L7.5 18.5 H11 V5.5 H7.5 Z";
    private const string FitIconData = "M12 10 L8 6 H11 V1 H13 V6 H16 Z M12 14 L16 18 H13 V23 H11 V18 H8 Z M3 11 H21 V13 H3 Z";
    private const string PointerIconData = "M 1,1 L 1,21 L 6.5,15.5 L 11,25 L 15,23 L 10.5,14 L 19,14 Z";
    private static readonly Thickness SubtitleOverlayBaseMargin = new(12, 8, 12, 16);
    private readonly ScreenViewport _screenViewport;
    private readonly Panel _screenContent;
    private readonly Canvas _screenStage;
    private readonly Canvas _screenViewBand;
    private readonly Border _screenViewBandBackground;
    private readonly Image _screenViewOverview;
    private readonly Border _screenViewDimBefore;
    private readonly Border _screenViewDimAfter;
    private readonly Border _screenViewWindow;
    private readonly Border _screenViewOverviewHit;
    private readonly Button _screenFitButton;
    private readonly Button _screenFollowButton;
    private readonly Button _screenFillButton;
    private readonly TextBlock _screenFillLabel;
    private readonly Viewbox _screenFillIcon;
    /// <summary>
    /// Last remote cursor position as fractions of the remote screen. This keeps it independent of
    /// the local zoom and pan.
    /// </summary>
    private (double X, double Y)? _lastRemoteCursorPercent;
    private bool _screenViewAnimationRequested;
    /// <summary>
    /// Frame time of the previous animation step. It is used to compute the elapsed time per frame,
    /// and null means the next frame is the first.
    /// </summary>
    private TimeSpan? _screenViewLastFrameTime;
    private Point? _screenViewDragPressPoint;
    private Point _screenViewDragLastPoint;
    private bool _screenViewDragging;
    private Point _screenViewOverviewLastPoint;
    private bool _screenViewOverviewDragging;
    // Wall-clock tick count of the last completed screen-drag pan, so a click after a drag does not
    // re-center the view on the cursor.
    private long _screenViewLastDragEndTicks;
}
