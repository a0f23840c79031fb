using QuavoVex;
using GalreLor.Core.Audio;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Buffers.Binary;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using Application = System.Windows.Application;
using Orientation = System.Windows.Controls.Orientation;
using Path = System.Windows.Shapes.Path;
using Rectangle = System.Windows.Shapes.Rectangle;
using WpfDrawingSettings = SharpVectors.Renderers.Wpf.WpfDrawingSettings;

namespace GalreLor;

public partial class MainWindow : Window
{
    /// <summary>
    /// Evaluated once, when the type is first initialized.
    /// </summary>
    private static readonly int CurrentIntegrityLevel = GetIntegrityLevel(GetCurrentProcess());
    private static readonly Thickness SubtitleOverlayBaseMargin = new(24.0, 0, 24.0, 28.0);
    private static readonly Guid FOLDERID_Screenshots = new("B7BEDE81-DF94-4682-A7D3-63B3D4A94F74");
    private static readonly Guid FOLDERID_Videos = new("1B3EA5DC-B587-4786-B4EF-BD1DC332AEAE");
    private static readonly Dictionary<IntPtr, string> CursorHandleMap = BuildCursorHandleMap();
    /// <summary>
    /// These virtual-key codes need the extended-key flag when sent as input. Without it they map
    /// to their numeric-keypad or left-hand counterparts.
    /// </summary>
    private static readonly HashSet<int> ExtendedKeys =
    [
        0x21, // Page Up
        0x22, // Page Down
        0x23, // End
        0x24, // Home
        0x25, // Left
        0x26, // Up
        0x27, // Right
        0x28, // Down
        0x2D, // Insert
        0x2E, // Delete
        0x6F, // NumPad Divide
        0x90, // Num Lock
        0xA3, // Right Ctrl
        0xA5, // Right Alt
    ];
    private static readonly Uri UPDATE_MANIFEST_URI = new("https://updates.example/AlreDex/Downloads/Windows/manifest.json");
    private static readonly Uri UPDATE_SETUP_URI = new("https://updates.example/AlreDex/Downloads/Windows/Setup_GalreLor.exe");
    private static readonly TimeSpan SUBTITLE_LINGER = TimeSpan.FromSeconds(8);
    private static readonly Guid AwayRoomOwnerMentionId = new("6b0d8f4e-2a51-4c3e-9d1f-0a7e5c3b2f19");
    /// <summary>
    /// The idle timeout (1.5 s) is shorter than the heartbeat (2 s), and both are under the remote
    /// timeout (5 s). A peer that keeps typing refreshes the indicator before it expires.
    /// </summary>
    private static readonly TimeSpan TYPING_IDLE_TIMEOUT = TimeSpan.FromSeconds(1.5);
    private static readonly TimeSpan TYPING_HEARTBEAT_INTERVAL = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan REMOTE_TYPING_TIMEOUT = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan FILE_RECEIVE_TIMEOUT = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Malformed UTF-8 throws here instead of being silently replaced with U+FFFD.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    /// <summary>
    /// Both buffers are static and shared by every instance. They are sized from the wire format:
    /// 400 ms and 750 ms of audio.
    /// </summary>
    private static readonly byte[] AudioPrebufferSilence = new byte[AudioFormat.Wire.BytesForDuration(400)];
    private static readonly byte[] AudioTrimScratch = new byte[AudioFormat.Wire.BytesForDuration(750)];
    private static readonly WpfDrawingSettings SvgIconSettings = new();

    private static readonly TimeSpan ShutdownGracePeriod = TimeSpan.FromSeconds(10);
    private void OnLocalMouseHookInstallRequested(object sender, EventArgs e)
    {
        InstallLocalMouseHook();
    }

    private void OnLocalMouseHookUninstallRequested(object sender, EventArgs e)
    {
        UninstallLocalMouseHook();
    }

    private void BringWindowToFront()
    {
        // Restore from minimize first. SW_RESTORE un-minimizes *and* makes the
        // window visible, so a MainWindow hidden by the system tray's Close_Click
        // (Hide, no minimize) is brought back the same way. WindowState is
        // updated asynchronously so it cannot be read back here, hence the flag.
        if (WindowState == WindowState.Minimized)
        {
            // This puts back the state saved before sharing minimized the window, such as
            // Maximized. Otherwise it falls back to Normal.
            WindowState = minimizedForSharing ? windowStateBeforeSharing : WindowState.Normal;
        }
        else if (!IsVisible)
        {
            // The system tray's Close_Click (and the update-check restart) Hide the
            // window with it left in normal state, and calling Activate() on a hidden
            // window does not reliably show it again. Show it explicitly first -- this
            // is what brings back a tray-hidden window, even when a screenshot /
            // recording / sharing already forced it visible but left it unfocused.
            Show();
        }
        // Cleared on every path so a later minimize and restore does not reuse a stale pre-sharing
        // state.
        minimizedForSharing = false;

        // Turning Topmost on and then straight off raises the window above others even when
        // Activate alone would only flash the taskbar. Resetting it keeps the window from staying
        // pinned above other apps.
        Topmost = true;
        Activate();
        Focus();
        Topmost = false;
    }
    private sealed class SubtitleLine
    {
        public required Border Container { get; init; }
        public required TextBlock Text { get; init; }
        public long SegmentId { get; set; }
        public required DispatcherTimer Expiry { get; init; }
    }
    private sealed class FileReceiveState : IDisposable
    {
        /// <summary>
        /// Empty strings until the transfer header fills them in.
        /// </summary>
        public string SenderName = ""; public string FileName = ""; public string TempPath = "";
        /// <summary>
        /// LastPct starts at -1 so the first computed percentage, even 0, differs and is reported.
        /// </summary>
        public FileStream? TempFile; public long TotalSize, BytesReceived; public int LastPct = -1;
        public DateTime LastActivityUtc = DateTime.UtcNow;
        // SHA-256 accumulated over the streamed bytes and compared to the sender's advertised hash.
        public IncrementalHash Hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        // Once the receiver has written everything it still waits for the END packet before a
        // transfer with a known size becomes complete.
        // A legacy v1 MCS sender (no fileTransferPort) never sets this and still completes on final chunk.
        public bool RequiresEndPacket;
        /// <summary>
        /// Each disposal is guarded on its own, so a failing temp file still lets the hash be
        /// released.
        /// </summary>
        public void Dispose() { try { TempFile?.Dispose(); } catch { } try { Hash.Dispose(); } catch { } }
    }
    internal sealed class ChatEntry : INotifyPropertyChanged
    {
        public string? FilePath { get; }
        public bool IsImage { get; }
        // A received image is rendered inline. Decoded once, at construction, and frozen so it
        // is usable cross-thread and avoids a live file lock.
        public ImageSource? Thumbnail { get; }
        public string? ThumbnailError { get; }
        public DateTime Timestamp { get; } = DateTime.Now;
        // Wire id (stable across translation versions, not visually rendered) and sender id.
        public Guid ChatMessageId { get; }
        public Guid SenderId { get; }
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// The translation is shown unless the user toggled back to the original. The prefix is
        /// never translated.
        /// </summary>
        public string Text => prefix + ((translation != null && !showOriginal) ? translation : body);
        public string OriginalText => prefix + body;
        public string? TranslatedText => translation is null ? null : prefix + translation;
        public bool HasTranslation => translation is not null;
        private readonly string prefix;
        private readonly string body;
        private string? translation;
        private bool showOriginal;
        public string TranslationToggleText =>
            showOriginal ? "Original · show translation" : "Translated · show original";

        /// <summary>
        /// Plain entries carry Guid.Empty for both the message id and the sender id.
        /// </summary>
        public ChatEntry(string text, string? filePath = null)
            : this(string.Empty, text, Guid.Empty, Guid.Empty, filePath)
        {
        }

        public ChatEntry(string prefix, string body, Guid chatMessageId, Guid senderId, string? filePath = null)
        {
            this.prefix = prefix;
            this.body = body;
            ChatMessageId = chatMessageId;
            SenderId = senderId;
            FilePath = filePath;
            // Decide the rendering once, here, so a translation toggle (Text changing) never flips a
            // file entry back into a plain text row or back again.
            IsImage = filePath is not null && AlreDexProtocol.IsImageFileName(filePath);
            string? error = null;
            if (IsImage)
                Thumbnail = TryLoadThumbnail(filePath!, out error);
            // An error is set only for an image whose decode failed. Non-image entries always have
            // null here.
            ThumbnailError = IsImage && Thumbnail is null ? error : null;
        }

        // Decodes the (locally written) attachment into a frozen bitmap, fully consumed here so
        // the file is never left locked. Any failure (removed file, undecodable bytes) falls back
        // to the plain-text row, so a bad image can never throw out of chat rendering.
        private static ImageSource? TryLoadThumbnail(string path, out string? error)
        {
            try
            {
                using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                BitmapImage image = new();
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the stream can be disposed when
                // the using block ends.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                // Freezing makes the bitmap read-only and shareable across threads.
                image.Freeze();
                error = null;
                return image;
            }
            catch (Exception ex)
            {
                // Only the message is kept. The caller shows it in place of the thumbnail.
                error = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// No separator is inserted. With no file path this is just Text.
        /// </summary>
        public string CopyText => Text + FilePath;

        public void SetTranslation(string translated)
        {
            translation = translated;
            // A newly arrived translation always switches the view back to translated.
            showOriginal = false;
            RaiseTranslationChanged();
        }

        public void ToggleOriginal()
        {
            // Without a translation there is nothing to toggle, and no change event is raised.
            if (translation is null)
                return;
            showOriginal = !showOriginal;
            RaiseTranslationChanged();
        }

        private void RaiseTranslationChanged()
        {
            // Text, HasTranslation and TranslationToggleText all derive from translation and
            // showOriginal, so they are raised together.
            foreach (string name in new[] { nameof(Text), nameof(HasTranslation), nameof(TranslationToggleText) })
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
