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

    private const string PrimaryButtonColor = "#2d77ff";
    private const string PositiveButtonColor = "#1f9d72";
    private const string DangerButtonColor = "#b91c1c";
    private const string NeutralButtonColor = "#334155";

    // ----- Off-state toggle badges ------------------------------------------------------------
    // Fixed bright-red "OFF" pill and a language-code pill, each parented to its own toggle.
    private const string OffBadgeColor = "#ef4444";
    private const string LanguageBadgeColor = "#0f172a";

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
    /// <summary>
    /// Id of the remote copy request currently awaited. Replies carrying any other id belong to an
    /// older request.
    /// </summary>
    private Guid _pendingRemoteCopyRequestId;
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

    // Typing indicator (mirrors the web client).
    private static readonly TimeSpan TypingIdleTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan TypingHeartbeatInterval = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan RemoteTypingTimeout = TimeSpan.FromSeconds(5);
    private bool _isLocalTyping;
    private TextBox _roomIdEditableTextBox;
    /// <summary>
    /// Generated room PINs are exactly four characters long.
    /// </summary>
    private const int RoomPinLength = 4;
    private bool _microphoneMuted;
    private bool _speakerMuted;
    private bool _ownMicrophoneMutedByOwner;
    // Last (capturing, playing) state announced to the connection, used to send AudioState only on change.
    private (bool Capturing, bool Playing)? _lastReportedAudioState;
    /// <summary>
    /// Polling period for the mic level meter, which is 20 updates per second.
    /// </summary>
    private static readonly TimeSpan AudioLevelInterval = TimeSpan.FromMilliseconds(50);
    private bool _chatExportDirty;
    private bool _closePromptOpen;
    private bool _ownSpeakerMutedByOwner;
    private static readonly FilePickerFileType[] ChatExportFileTypes =
    [
        new("HTML") { Patterns = ["*.html", "*.htm"] },
        new("CSV") { Patterns = ["*.csv"] },
        new("JSON") { Patterns = ["*.json"] }
    ];
    /// <summary>
    /// Sidebar width in device-independent pixels.
    /// </summary>
    private const double SidebarWidth = 480.0;
    private CancellationTokenSource _remoteControlHintPulseCts;
    private bool _recordingActiveInRoom;
    private bool _transcriptionActiveInRoom;
    private bool _transcriptionAvailable;
    /// <summary>
    /// Time a subtitle line stays on screen after its last update.
    /// </summary>
    private static readonly TimeSpan SubtitleLinger = TimeSpan.FromSeconds(8);
    private TabItem _chatTab;
    private TabItem _transcriptTab;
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
    // Set once the close has saved and disposed everything, so the repeated Close goes through.
    private bool _closeConfirmed;
    private bool _isSupporter;
    private bool _isRoomOwner;
    // Whether the connected server is able to host web viewers.
    private bool _webGatewayAvailable;
    // Demo-mode state.
    private bool _isDemoRoom;
    // Marks a license-free built-in trial room.
    private bool _isTrialRoom;
    private int _demoJoinWindowMinutes;
    private int _demoRoomDurationMinutes;
    private int _demoMaxParticipants;
    /// <summary>
    /// Demo room id and token held until the join they belong to completes.
    /// </summary>
    private string _pendingDemoRoomId;
    private string _pendingDemoRoomToken;
    private bool _webViewersAllowed;
    private bool _autoAllowCommunication;
    /// <summary>
    /// Re-entrancy guard. It is set while the room id text is being rewritten, so the resulting
    /// TextChanged event is ignored.
    /// </summary>
    private bool _normalizingRoomIdText;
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
