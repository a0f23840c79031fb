using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GalreLor.Audio;
using GalreLor.Core.Audio;
using GalreLor.Core.Chat;
using GalreLor.Core.LocalControl;
using GalreLor.Core.Media;
using GalreLor.Media;
using GalreLor.Video;
using NAudio.Wave;
using QuavoVex;

namespace GalreLor;

/// <summary>
/// The main window's construction: its constants, its state and the start-up steps up to the
/// first room.
/// </summary>
public partial class MainWindow : Window
{
    #region Constants

    private static readonly string VERSION = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// The production servers' shared secret is not part of this repository; servers this build
    /// talks to accept an empty one.
    /// </summary>
    private const string SERVER_SECRET = "";

    /// <summary>
    /// The production certificate's pinned thumbprint is not part of this repository. Empty means
    /// the production host must present a fully valid certificate.
    /// </summary>
    private const string SERVER_CERT_THUMBPRINT = "";

    private const int AUDIO_SAMPLE_RATE = 16000;
    private const int AUDIO_BITS_PER_SAMPLE = 16;
    private const int AUDIO_CAPTURE_BUFFER_MS = 20;

    /// <summary>
    /// Step of the playback latency target, in milliseconds.
    /// </summary>
    private const int AUDIO_LATENCY_STEP_MS = 50;
    private const int AUDIO_LATENCY_CEILING_MS = 600;

    /// <summary>
    /// Send and receive time-out of the main and audio sockets; it must outlast the 20 s ping
    /// interval.
    /// </summary>
    private const int CONNECTION_TIMEOUT_MS = 60000;

    /// <summary>
    /// Send and receive time-out of one-shot room requests such as reservations.
    /// </summary>
    private const int ROOM_REQUEST_TIMEOUT_MS = 15000;

    /// <summary>
    /// RMS of an incoming packet (full scale 32768) from which the microphone is ducked.
    /// </summary>
    private const int MIC_DUCK_RMS_THRESHOLD = 600;

    /// <summary>
    /// Type byte, sender id and up to one second of wire audio.
    /// </summary>
    private const int MAX_AUDIO_PACKET_SIZE = 1 + 16 + 32000;

    private const int FILE_CHUNK_SIZE = FileTransferProtocol.ChunkSize;
    private const long MAX_FILE_SIZE = FileTransferProtocol.MaximumFileSize;
    private const int MAX_FILE_NAME_BYTES = FileTransferProtocol.MaximumFileNameBytes;
    private const long MAX_UPDATE_DOWNLOAD_BYTES = UpdateManifestSecurity.MaximumArtifactBytes;

    /// <summary>
    /// Files from this size on show the progress bar.
    /// </summary>
    private const long PROGRESS_MIN_BYTES = 1024 * 1024;
    private const int MAX_REMOTE_PASTE_BYTES = 1024 * 1024;

    /// <summary>
    /// Pixels one wheel notch pans the filled screen.
    /// </summary>
    private const double ScreenViewWheelStep = 90;
    private const long ScreenViewClickAfterDragGuardMs = 300;

    #endregion

    #region Settings and session state

    private string displayName = string.Empty;
    private string? microphoneDeviceName;
    private string? speakerDeviceName;
    private string? cameraDeviceName;
    private string serverHost = UserSettings.DefaultServerHost;
    private int mainPort = UserSettings.DefaultMainPort;
    private int audioPort = UserSettings.DefaultAudioPort;
    private string? supporterKey;
    private readonly Guid clientInstallationId;
    private double chatSidebarWidth = UserSettings.DefaultChatSidebarWidth;
    private readonly ElevatedRestartState? resumingElevation;
    private ElevatedRestartHandoff.Lease? elevatedRestartLease;

    private TcpClient? client;
    private Stream stream = Stream.Null;
    private readonly object streamLock = new();
    private Guid MyClientId;
    private string connectedRoomId = string.Empty;
    private string requestedRoomId = string.Empty;
    private string requestedRoomPin = string.Empty;
    private string activeServerHost = string.Empty;
    private int activeMainPort;
    private string? audioSessionToken;
    private volatile bool isDisconnectingMainConnection;
    private TcpClient? mainConnectionLossScheduledFor;
    private long lastPongTicks;
    private Thread? pingThread;
    private Thread? receiveServerThread;
    private bool roomExpirationHandled;
    private bool switchingRooms;
    private bool leaveKeepsRoomOpen;

    private string? serverVersion;
    private string? licensedTo;
    private string? licenseState;
    private DateTimeOffset? licenseValidUntilUtc;
    private DateTimeOffset? licenseConfirmedAtUtc;
    private int? licenseMaxConcurrentRooms;
    private int? licenseMaxParticipantsPerRoom;
    private int? licenseMaxRoomDurationMinutes;
    private int? licenseRoomSlotCooldownMinutes;
    private string licenseInfoUrl = string.Empty;
    private string supporterLicenseState = "none";
    private string? activeSupporterId;
    private bool isSupporter;
    private bool isRoomOwner;
    private string? awayRoomOwnerName;
    private bool isDemoRoom;
    private bool isTrialRoom;
    private bool demoModeAvailable;
    private string? pendingDemoRoomId;
    private string? pendingDemoRoomToken;
    private int? demoJoinWindowMinutes;
    private int? demoRoomDurationMinutes;
    private int? demoMaxParticipants;
    private readonly HashSet<string> shownDemoNotices = new(StringComparer.Ordinal);
    private DateTimeOffset? roomExpiresAtUtc;
    private readonly DispatcherTimer roomCountdownTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private bool roomTimeWarningShown;
    private bool roomTimeWarningOpen;
    private string? pendingRoomExpiredAlert;

    private bool webGatewayAvailable;
    private bool webViewersAllowed;
    private bool autoAllowCommunication;
    private string webViewerUrl = string.Empty;
    private int broadcastViewerCount;
    private bool sessionRecordingAvailable;
    private bool transcriptionAvailable;
    private bool transcriptionActiveInRoom;
    private bool recordingActiveInRoom;

    private readonly Dictionary<Guid, string> connectedClients = new();
    private readonly HashSet<Guid> guestAutoShareOwners = new();
    private readonly HashSet<Guid> webViewerClients = new();
    private readonly HashSet<Guid> communicatingWebViewerClients = new();
    private readonly Dictionary<Guid, string> participantLanguages = new();
    private readonly HashSet<Guid> ownerMutedMicrophones = new();
    private readonly HashSet<Guid> ownerMutedSpeakers = new();
    private bool ownMicrophoneMutedByOwner;
    private bool ownSpeakerMutedByOwner;
    private string ownLanguageBadge = string.Empty;

    #endregion

    #region Rooms tab

    private List<string> reservedRoomIds = new();
    private List<string> roomIdsWithPassword = new();
    private List<OwnedRoomInfo>? ownedRooms = new();
    private bool roomsRequestRunning;
    private bool normalizingRoomsTypedText;
    private string? roomPasswordEditorRoomId;
    private StackPanel? roomPasswordEditor;
    private readonly TextBox txtRoomsTyped = new() { MaxLength = 40, Height = 28, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly TextBox txtRoomsPin = new() { MaxLength = 4, Width = 60, Height = 28, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly Button btnRoomsRandom = new() { Content = "Random" };
    private readonly Button btnRoomsTypedOpen = new() { Content = "Open" };
    private readonly Button btnRoomsTypedEnter = new() { Content = "Enter" };
    private readonly Button btnRoomsReserve = new() { Content = "Reserve this name" };
    private readonly Button btnRoomsRandomPin = new() { Content = "Random PIN" };
    private readonly StackPanel roomsPinRow = new() { Orientation = Orientation.Horizontal };
    private readonly TextBlock txtRoomsError = new();

    private readonly ObservableCollection<string> roomIdSuggestions = new();
    private TextBox? roomIdEditableTextBox;
    private ToggleButton? roomIdToggleButton;
    private ToggleButton? roomPinToggleButton;
    private bool _normalizingRoomIdText;

    #endregion

    #region Chat, files and subtitles

    private readonly Queue<ChatEntry> _debugLogEntries = new();
    private readonly List<ChatExportEntry> transcriptExportEntries = new();
    private bool chatExportDirty;
    private DispatcherTimer? chatMenuDoneTimer;
    private bool isChatExpanded = true;
    private bool chatExpandedBeforeFullScreen;
    private bool isFullScreenMode;
    private CancellationTokenSource? toastCts;
    private readonly Dictionary<Guid, SubtitleLine> subtitleLines = new();
    private readonly Dictionary<Guid, (string Name, DateTime Timeout)> typingClients = new();
    private readonly DispatcherTimer typingTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private DateTime lastLocalKeystrokeUtc;
    private DateTime lastTypingSentUtc;
    private bool localTyping;
    private readonly ObservableCollection<MentionCandidate> mentionCandidates = new();
    private int mentionStart = -1;
    private readonly HashSet<Guid> pendingMentions = new();

    private readonly object _fileReceiveLock = new();
    private readonly Dictionary<long, FileReceiveState> _activeReceives = new();
    private readonly ConcurrentDictionary<long, bool> _cancelledOutgoingTransfers = new();
    private long _activeSendTransferId;
    private CancellationTokenSource? _fileSendCts;

    #endregion

    #region Media, screen view and recording

    private WindowsMediaTransport? mediaTransport;
    private RoomMediaCoordinator? mediaCoordinator;
    private Task? mediaCoordinatorDisposal;
    private readonly DispatcherTimer audioLevelTimer = new() { Interval = TimeSpan.FromMilliseconds(50) };
    private bool audioLevelTimerWired;
    private readonly ObservableCollection<ParticipantVideoModel> cameraTiles = new();
    private int? activeCameraDeviceIndex;
    private WindowsScreenCapture? activeScreenCapture;
    private OverlayWindow? overlay;
    private bool isSharing;
    private bool isViewing;
    private bool isReceivingScreen;
    private Guid currentSharerId;
    private WriteableBitmap? receivedScreenBitmap;
    private int senderScreenWidth;
    private int senderScreenHeight;
    private volatile int _capturePhysX;
    private volatile int _capturePhysY;
    private volatile int _capturePhysW;
    private volatile int _capturePhysH;
    private CancellationTokenSource? cursorCts;
    private Thread? sendCursorThread;
    private WindowState windowStateBeforeSharing = WindowState.Normal;
    private bool minimizedForSharing;

    private readonly ScreenViewport screenViewport = new();
    private bool screenViewAnimating;
    private TimeSpan screenViewLastRenderTime;
    private Point? screenViewDragPressPoint;
    private Point screenViewDragLastPoint;
    private bool screenViewDragging;
    private long screenViewLastDragEndTicks;
    private bool screenViewOverviewDragging;
    private Point screenViewOverviewLastPoint;
    private (double, double)? lastRemoteCursorPercent;

    private bool isRemoteControlEnabled;
    private bool remoteControlActive;
    private Guid remoteControllerClientId;
    private string remoteControllerName = string.Empty;
    private Guid pendingAutoControlClientId;
    private int inputElevationAttempted;

    private readonly SegmentedSessionRecorder sessionVideoRecorder = new();
    private readonly RecordingAudioTimeline recordingAudioTimeline = new();
    private readonly SharingFrameRestorer recordingFrameRestorer = new();
    private long recordingAudioStartTimestamp;
    private DispatcherTimer? recordingAudioMixTimer;
    private DispatcherTimer? recordingDurationTimer;
    private DateTime recordingStartedAtUtc;
    private string? recordingTranscriptPath;
    private string? recordingChatPath;
    private int recordingChatStartIndex;
    private bool recordingPulseActive;

    private volatile string shutdownPhase = "closing";
    private int shutdownWatchdogStarted;
    private CancellationTokenSource? localRoomRequestCts;

    #endregion

    #region Audio

    private readonly object audioPlaybackLock = new();
    private readonly object audioStreamLock = new();
    private WaveInEvent? audioCapture;
    private WaveOutEvent? audioPlayer;
    private BufferedWaveProvider? audioBuffer;
    private bool audioPlaybackStarted;
    private int audioTargetLatencyMs = 150;
    private long lastAudioLatencyChangeTicks;
    private long lastAudioPacketArrivalTicks;
    private double maxAudioPacketGapMs;
    private long lastAudioRecvLogTicks;
    private long lastAudioSendLogTicks;
    private int audioRecvPacketCount;
    private int audioSendPacketCount;
    private long audioJitterWindowStartTicks;
    private int audioJitterEventCount;
    private long lastAudioJitterHintTicks;
    private long microphoneDuckedUntilTicks;
    private EchoSuppressionMode echoSuppressionMode = EchoSuppressionMode.HalfDuplexDucking;
    private Thread? echoCancellerThread;
    private volatile bool stoppingEchoCanceller;
    private TcpClient? audioClient;
    private Stream? audioStream;
    private volatile bool audioChannelConnected;
    private volatile bool stoppingAudioChannel;
    private Thread? audioReceiveThread;
    private int activeAudioPort;
    private bool microphoneMuted;
    private bool speakerMuted;
    private (bool MicrophoneActive, bool SpeakerActive)? lastReportedAudioState;
    private ProcessLoopbackCapture? soundShareCapture;
    private SoundSourceOption? soundShareChoice;
    private SoundSourceOption? soundShareSource;
    private readonly PcmFifo sharedSoundFifo = new(AudioFormat.Wire.SampleRate);
    private short[] sharedSoundBlock = [];
    private short[] mixedSoundBlock = [];

    #endregion

    public MainWindow()
    {
        InitializeComponent();

        resumingElevation = ElevatedRestartHandoff.Pending;
        displayName = UserSettings.LoadDisplayName();
        microphoneDeviceName = UserSettings.LoadMicrophoneDeviceName();
        speakerDeviceName = UserSettings.LoadSpeakerDeviceName();
        cameraDeviceName = UserSettings.LoadCameraDeviceName();
        serverHost = UserSettings.LoadServerHost();
        mainPort = UserSettings.LoadMainPort();
        audioPort = UserSettings.LoadAudioPort();
        supporterKey = UserSettings.LoadSupporterKey();
        clientInstallationId = UserSettings.LoadClientInstallationId();
        chatSidebarWidth = UserSettings.LoadChatSidebarWidth();
        // A restart with administrator rights continues with the session's own values.
        if (resumingElevation is { } resume)
        {
            displayName = resume.DisplayName;
            serverHost = resume.ServerHost;
            mainPort = resume.MainPort;
            audioPort = resume.AudioPort;
            supporterKey = resume.SupporterKey;
            clientInstallationId = resume.InstallationId;
            microphoneDeviceName = resume.MicrophoneDevice;
            speakerDeviceName = resume.SpeakerDevice;
            cameraDeviceName = resume.CameraDevice;
            microphoneMuted = resume.MicrophoneMuted;
            speakerMuted = resume.SpeakerMuted;
        }
        reservedRoomIds = UserSettings.LoadReservedRoomNames(serverHost, mainPort).ToList();
        UserSettings.SaveExecutablePath();

        StartupPosition();
        chatColumn.Width = new GridLength(chatSidebarWidth);
        txtRoomId.ItemsSource = roomIdSuggestions;
        cameraGrid.ItemsSource = cameraTiles;
        lstMentions.ItemsSource = mentionCandidates;
        typingTimer.Tick += (_, _) => UpdateTypingIndicator();
        roomCountdownTimer.Tick += (_, _) => UpdateRoomCountdown();
        BuildRoomsTabFooter();
        InitializeIcons();
        InitializeScreenView();
        SetRoomIdState(RoomIdBoxState.NotConnected);
        UpdateParticipantsHeader();
        UpdateRoomButtons();
        UpdateMuteMicrophoneButton();
        UpdateMuteSpeakerButton();
        UpdateWebViewersButton();
        UpdateRecordingButton();
        UpdateSubtitlesButton();
        LoadCachedServerLicense();
        UpdateWindowTitle(false);

        Loaded += MainWindow_Loaded;
        Closed += (_, _) => localRoomRequestCts?.Cancel();
    }

    /// <summary>
    /// After the window is shown: the first-run settings, the local room requests, the update
    /// check, and the room of a restart with administrator rights.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(displayName))
        {
            if (!await ShowSettings(isFirstRun: true))
            {
                // The first-run dialog has no Cancel button; closing it still needs a name.
                displayName = Environment.UserName;
                UpdateWindowTitle(false);
            }
        }

        StartLocalRoomRequestServer();
        _ = RefreshReservedRoomsAsync();

        if (resumingElevation is { } resume)
        {
            pendingDemoRoomId = resume.DemoRoomId;
            pendingDemoRoomToken = resume.DemoRoomToken;
            requestedRoomId = resume.RoomId;
            requestedRoomPin = resume.RoomPin;
            ToggleConnection();
            return;
        }

        // A room named on the command line (/Room:ID /Pin:PIN) is entered as a local request.
        LocalRoomRequest startRequest = SingleInstance.ReadRoomRequest(Environment.GetCommandLineArgs().Skip(1));
        if (startRequest.RoomId is not null)
        {
            HandleLocalRoomRequest(startRequest);
            return;
        }

        if (await CheckAndOfferUpdateAsync(this, userRequested: false))
        {
            ShutdownForUpdate();
        }
    }

    #region Native methods

    [StructLayout(LayoutKind.Sequential)]
    internal struct POINT
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct CURSORINFO
    {
        public int cbSize;
        public int flags;
        public IntPtr hCursor;
        public POINT ptScreenPos;
    }

    private const int IDC_IBEAM = 32513;
    private const int IDC_WAIT = 32514;
    private const int IDC_CROSS = 32515;
    private const int IDC_SIZENWSE = 32642;
    private const int IDC_SIZENESW = 32643;
    private const int IDC_SIZEWE = 32644;
    private const int IDC_SIZENS = 32645;
    private const int IDC_SIZEALL = 32646;
    private const int IDC_NO = 32648;
    private const int IDC_HAND = 32649;

    private const int TokenIntegrityLevel = 25;
    private const uint TOKEN_QUERY = 0x0008;

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetCursorPos(out POINT lpPoint);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetCursorInfo(out CURSORINFO pci);

    [DllImport("user32.dll")]
    private static extern IntPtr LoadCursor(IntPtr hInstance, int lpCursorName);

    [DllImport("shell32.dll")]
    private static extern int SHGetKnownFolderPath(ref Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr ppszPath);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetTokenInformation(IntPtr tokenHandle, int tokenInformationClass, IntPtr tokenInformation, int tokenInformationLength, out int returnLength);

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// The mandatory integrity level of a process (0x2000 medium, 0x3000 high); 0 when it cannot
    /// be read.
    /// </summary>
    private static int GetIntegrityLevel(IntPtr processHandle)
    {
        if (!OpenProcessToken(processHandle, TOKEN_QUERY, out IntPtr token))
        {
            return 0;
        }

        IntPtr buffer = IntPtr.Zero;
        try
        {
            GetTokenInformation(token, TokenIntegrityLevel, IntPtr.Zero, 0, out int length);
            buffer = Marshal.AllocHGlobal(length);
            if (!GetTokenInformation(token, TokenIntegrityLevel, buffer, length, out _))
            {
                return 0;
            }

            // TOKEN_MANDATORY_LABEL starts with the SID pointer; the level is the SID's last
            // sub-authority.
            var sid = new SecurityIdentifier(Marshal.ReadIntPtr(buffer));
            string value = sid.Value;
            return int.Parse(value[(value.LastIndexOf('-') + 1)..]);
        }
        finally
        {
            if (buffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(buffer);
            }
            CloseHandle(token);
        }
    }

    #endregion
}
