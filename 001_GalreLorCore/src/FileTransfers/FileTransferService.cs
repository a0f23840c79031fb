using System.Buffers.Binary;
using System.Security.Cryptography;
using GalreLor.Core.Connection;
using QuavoVex;

namespace GalreLor.Core.FileTransfers;

/// <summary>A file another participant is sending to this client, as its start packet announced it.</summary>
public sealed record FileTransferOffer(long TransferId, string SenderName, string FileName, long Size);

/// <summary>
/// Sends and receives files over the room connection with <c>QuavoVex.FileTransferProtocol</c>
/// packets, by the WPF client's rules: a random transfer id, a start packet, 64 KiB chunks and an
/// end packet with the SHA-256 of the chunks; any side may cancel. A received file grows in a
/// temporary file and moves to <paramref name="downloadDirectory"/> (the user's Downloads folder
/// when it is null) only once it is complete and its SHA-256 matches.
/// </summary>
public sealed class FileTransferService : IAsyncDisposable
{
    /// <summary>Progress is reported only for files of at least this size, as in the WPF client.</summary>
    private const long ProgressMinimumBytes = 1024 * 1024;

    /// <summary>A receive that got no data for this long is dropped and its sender told.</summary>
    private static readonly TimeSpan ReceiveTimeout = TimeSpan.FromMinutes(10);

    private readonly AlreDexConnection _connection;
    private readonly Func<string> _displayName;
    private readonly object _gate = new();
    private readonly Dictionary<long, ReceiveState> _receives = [];
    private readonly Timer _expiryTimer;
    private CancellationTokenSource? _sendCts;
    private long _activeSendTransferId;
    private bool _sendCancelledByPeer;
    private bool _busy;

    public FileTransferService(AlreDexConnection connection, Func<string> displayName, string? downloadDirectory)
    {
        _connection = connection;
        _displayName = displayName;
        DownloadDirectory = downloadDirectory
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        _connection.FileTransferPacketReceived += OnPacket;
        _expiryTimer = new Timer(_ => DropExpiredReceives(), null, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    public string DownloadDirectory { get; }

    /// <summary>
    /// Incoming files are refused (a demo room: receiving files is available with a licence); the
    /// sender is told with a cancel.
    /// </summary>
    public bool ReceivingBlocked { get; set; }

    /// <summary>A batch of files is being sent; only one batch runs at a time.</summary>
    public bool IsSending => _sendCts is not null;

    /// <summary>A transfer's file name and its progress from 0 to 100.</summary>
    public event Action<string, double>? ProgressChanged;
    /// <summary>The path a received file was saved to.</summary>
    public event Action<string>? FileReceived;
    /// <summary>The name of a file that was sent completely.</summary>
    public event Action<string>? FileSent;
    /// <summary>A message for the user and whether it reports an error.</summary>
    public event Action<string, bool>? Notice;
    /// <summary>True when a transfer starts, false when none runs any more.</summary>
    public event Action<bool>? StateChanged;

    /// <summary>
    /// Sends the files one after another. Missing paths and repeats are left out; a cancel (here or
    /// by a receiver) or a failure ends the whole batch after telling the receivers.
    /// </summary>
    public async Task SendFilesAsync(IEnumerable<string> filePaths)
    {
        string[] paths = filePaths.Where(File.Exists).Distinct(StringComparer.Ordinal).ToArray();
        using var sendCts = new CancellationTokenSource();
        lock (_gate)
        {
            if (paths.Length == 0 || _sendCts is not null)
            {
                return;
            }
            _sendCts = sendCts;
        }
        UpdateState();
        try
        {
            foreach (string path in paths)
            {
                if (!await SendFileAsync(path, sendCts.Token).ConfigureAwait(false))
                {
                    break;
                }
            }
        }
        finally
        {
            lock (_gate)
            {
                _sendCts = null;
            }
            UpdateState();
        }
    }

    /// <summary>False when the batch must stop.</summary>
    private async Task<bool> SendFileAsync(string path, CancellationToken token)
    {
        string fileName = Path.GetFileName(path);
        long transferId = 0;
        try
        {
            long fileSize = new FileInfo(path).Length;
            if (fileSize > FileTransferProtocol.MaximumFileSize)
            {
                throw new InvalidDataException("Files must not exceed 2 GiB.");
            }

            // Random so that receivers can tell transfers apart; zero means "no transfer".
            transferId = BinaryPrimitives.ReadInt64LittleEndian(RandomNumberGenerator.GetBytes(8));
            if (transferId == 0)
            {
                transferId = DateTime.UtcNow.Ticks;
            }
            lock (_gate)
            {
                _activeSendTransferId = transferId;
                _sendCancelledByPeer = false;
            }
            await WriteAsync(FileTransferProtocol.CreateStart(transferId, _displayName(), fileName, fileSize), token).ConfigureAwait(false);

            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                FileTransferProtocol.ChunkSize, useAsync: true);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            byte[] buffer = new byte[FileTransferProtocol.ChunkSize];
            long bytesSent = 0;
            int lastPercent = -1;
            int read;
            while ((read = await stream.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
            {
                hash.AppendData(buffer, 0, read);
                await WriteAsync(FileTransferProtocol.CreateChunk(transferId, buffer.AsSpan(0, read)), token).ConfigureAwait(false);
                bytesSent += read;
                ReportProgress(fileName, bytesSent, fileSize, ref lastPercent);
            }
            await WriteAsync(FileTransferProtocol.CreateEnd(transferId, hash.GetHashAndReset()), token).ConfigureAwait(false);
            FileSent?.Invoke(fileName);
            return true;
        }
        catch (OperationCanceledException)
        {
            TrySendCancel(transferId);
            bool byPeer;
            lock (_gate)
            {
                byPeer = _sendCancelledByPeer;
            }
            Notice?.Invoke($"The transfer of {fileName} was cancelled{(byPeer ? " by the receiver" : string.Empty)}.", false);
            return false;
        }
        catch (Exception error)
        {
            TrySendCancel(transferId);
            Notice?.Invoke($"{fileName} could not be sent: {error.Message}", true);
            return false;
        }
        finally
        {
            lock (_gate)
            {
                _activeSendTransferId = 0;
            }
        }
    }

    /// <summary>
    /// One packet after another; a cancel is noticed between packets, never inside one, so the
    /// connection's framing stays whole.
    /// </summary>
    private async Task WriteAsync(byte[] packet, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (!_connection.IsConnected)
        {
            throw new IOException("The connection to the room has ended.");
        }
        await _connection.SendPacketAsync(packet).ConfigureAwait(false);
    }

    /// <summary>
    /// Stops the running send and every receive, and tells the other side of each; used by the
    /// cancel button and when the session ends.
    /// </summary>
    public void Cancel()
    {
        long[] incoming;
        lock (_gate)
        {
            _sendCts?.Cancel();
            incoming = _receives.Keys.ToArray();
        }
        foreach (long transferId in incoming)
        {
            TrySendCancel(transferId);
            AbortReceive(transferId, "cancelled", report: true);
        }
    }

    /// <summary>One packet from the connection's receive loop: start, chunk, end or cancel.</summary>
    private void OnPacket(byte[] data)
    {
        if (!FileTransferProtocol.TryGetCommand(data, out FileTransferCommand command))
        {
            return;
        }
        if (command == FileTransferCommand.Start)
        {
            if (FileTransferProtocol.TryParseStart(data, out FileTransferStart start))
            {
                BeginReceive(start);
            }
            return;
        }
        if (!FileTransferProtocol.TryGetTransferId(data, out long transferId))
        {
            return;
        }
        if (command == FileTransferCommand.Cancel)
        {
            lock (_gate)
            {
                if (_activeSendTransferId == transferId)
                {
                    _sendCancelledByPeer = true;
                    _sendCts?.Cancel();
                    return;
                }
            }
            AbortReceive(transferId, "cancelled by the sender", report: true);
            return;
        }

        ReceiveState? state;
        lock (_gate)
        {
            _receives.TryGetValue(transferId, out state);
        }
        if (state is null)
        {
            return;
        }
        try
        {
            if (command == FileTransferCommand.Chunk)
            {
                ReadOnlySpan<byte> chunk = data.AsSpan(FileTransferProtocol.TransferHeaderLength);
                if (state.BytesReceived + chunk.Length > state.Offer.Size)
                {
                    throw new InvalidDataException("more data arrived than announced");
                }
                state.TempFile.Write(chunk);
                state.Hash.AppendData(chunk);
                state.BytesReceived += chunk.Length;
                state.LastActivityUtc = DateTime.UtcNow;
                ReportProgress(state.Offer.FileName, state.BytesReceived, state.Offer.Size, ref state.LastPercent);
                if (!state.RequiresEndPacket && state.BytesReceived == state.Offer.Size)
                {
                    CompleteReceive(transferId, state);
                }
            }
            else if (command == FileTransferCommand.End)
            {
                if (data.Length != FileTransferProtocol.EndPacketLength || state.BytesReceived != state.Offer.Size)
                {
                    throw new InvalidDataException("the file is incomplete");
                }
                byte[] expected = data.AsSpan(FileTransferProtocol.TransferHeaderLength).ToArray();
                if (!CryptographicOperations.FixedTimeEquals(state.Hash.GetHashAndReset(), expected))
                {
                    throw new InvalidDataException("the file arrived damaged (checksum mismatch)");
                }
                CompleteReceive(transferId, state);
            }
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            TrySendCancel(transferId);
            AbortReceive(transferId, error.Message, report: true);
        }
    }

    private void BeginReceive(FileTransferStart start)
    {
        AbortReceive(start.TransferId, "replaced by a new transfer", report: false);
        if (ReceivingBlocked)
        {
            TrySendCancel(start.TransferId);
            Notice?.Invoke(start.SenderName + " tried to send a file. Receiving files is available with a licence.", false);
            return;
        }

        var offer = new FileTransferOffer(start.TransferId, start.SenderName, SanitizeFileName(start.FileName), start.TotalSize);
        string tempPath;
        FileStream tempFile;
        try
        {
            string directory = Path.Combine(Path.GetTempPath(), "GalreLor", "Incoming");
            Directory.CreateDirectory(directory);
            tempPath = Path.Combine(directory, $"{start.TransferId:X16}-{Guid.NewGuid():N}.part");
            tempFile = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            TrySendCancel(start.TransferId);
            Notice?.Invoke($"A file from {start.SenderName} could not be received: {error.Message}", true);
            return;
        }

        var state = new ReceiveState(offer, tempPath, tempFile, start.RequiresEndPacket);
        lock (_gate)
        {
            _receives[start.TransferId] = state;
        }
        UpdateState();
        Notice?.Invoke($"Receiving {offer.FileName} from {offer.SenderName}.", false);
        if (offer.Size == 0 && !state.RequiresEndPacket)
        {
            CompleteReceive(start.TransferId, state);
        }
    }

    private void CompleteReceive(long transferId, ReceiveState state)
    {
        lock (_gate)
        {
            _receives.Remove(transferId);
        }
        state.TempFile.Flush();
        state.Dispose();
        Directory.CreateDirectory(DownloadDirectory);
        string destination = GetUniqueDestinationPath(DownloadDirectory, state.Offer.FileName);
        File.Move(state.TempPath, destination);
        UpdateState();
        FileReceived?.Invoke(destination);
    }

    private void AbortReceive(long transferId, string reason, bool report)
    {
        ReceiveState? state;
        lock (_gate)
        {
            if (!_receives.Remove(transferId, out state))
            {
                return;
            }
        }
        state.Dispose();
        try
        {
            File.Delete(state.TempPath);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
        UpdateState();
        if (report)
        {
            Notice?.Invoke($"Receiving {state.Offer.FileName} from {state.Offer.SenderName} stopped: {reason}.", true);
        }
    }

    private void DropExpiredReceives()
    {
        DateTime limit = DateTime.UtcNow - ReceiveTimeout;
        long[] expired;
        lock (_gate)
        {
            expired = _receives.Where(entry => entry.Value.LastActivityUtc < limit).Select(entry => entry.Key).ToArray();
        }
        foreach (long transferId in expired)
        {
            TrySendCancel(transferId);
            AbortReceive(transferId, "no data arrived for too long", report: true);
        }
    }

    /// <summary>Best effort: a lost connection must not raise a second error from an error path.</summary>
    private void TrySendCancel(long transferId)
    {
        if (transferId == 0 || !_connection.IsConnected)
        {
            return;
        }
        _ = _connection.SendPacketAsync(FileTransferProtocol.CreateCancel(transferId)).ContinueWith(
            task => _ = task.Exception, TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>Reported when the whole percentage changes, for files of 1 MiB or more.</summary>
    private void ReportProgress(string fileName, long done, long total, ref int lastPercent)
    {
        if (total < ProgressMinimumBytes)
        {
            return;
        }
        int percent = (int)(done * 100 / total);
        if (percent != lastPercent)
        {
            lastPercent = percent;
            ProgressChanged?.Invoke(fileName, percent);
        }
    }

    /// <summary>Raises StateChanged when the service turns busy or idle.</summary>
    private void UpdateState()
    {
        bool busy;
        lock (_gate)
        {
            busy = _sendCts is not null || _receives.Count > 0;
            if (busy == _busy)
            {
                return;
            }
            _busy = busy;
        }
        StateChanged?.Invoke(busy);
    }

    /// <summary>
    /// A name from another participant made safe as a bare file name: no folders, no control or
    /// invalid characters, no trailing dots or spaces, at most 200 characters.
    /// </summary>
    private static string SanitizeFileName(string fileName)
    {
        string name = fileName.Replace('\\', '/');
        name = name[(name.LastIndexOf('/') + 1)..];
        char[] invalid = Path.GetInvalidFileNameChars();
        name = new string(name.Select(character => invalid.Contains(character) || char.IsControl(character) ? '_' : character).ToArray());
        name = name.Trim().TrimEnd('.', ' ');
        if (name.Length == 0)
        {
            name = "file";
        }
        if (name.Length > 200)
        {
            string extension = Path.GetExtension(name);
            name = extension.Length < 20 ? name[..(200 - extension.Length)] + extension : name[..200];
        }
        return name;
    }

    /// <summary>The path in the folder, with " (2)", " (3)", ... before the extension when taken.</summary>
    private static string GetUniqueDestinationPath(string directory, string fileName)
    {
        string path = Path.Combine(directory, fileName);
        string stem = Path.GetFileNameWithoutExtension(fileName);
        string extension = Path.GetExtension(fileName);
        for (int number = 2; File.Exists(path); number++)
        {
            path = Path.Combine(directory, $"{stem} ({number}){extension}");
        }
        return path;
    }

    public ValueTask DisposeAsync()
    {
        _connection.FileTransferPacketReceived -= OnPacket;
        _expiryTimer.Dispose();
        Cancel();
        return ValueTask.CompletedTask;
    }

    private sealed class ReceiveState(FileTransferOffer offer, string tempPath, FileStream tempFile, bool requiresEndPacket) : IDisposable
    {
        public FileTransferOffer Offer { get; } = offer;
        public string TempPath { get; } = tempPath;
        public FileStream TempFile { get; } = tempFile;
        /// <summary>A legacy sender without end packets completes on its last chunk.</summary>
        public bool RequiresEndPacket { get; } = requiresEndPacket;
        public IncrementalHash Hash { get; } = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        public long BytesReceived { get; set; }
        public int LastPercent = -1;
        public DateTime LastActivityUtc { get; set; } = DateTime.UtcNow;

        public void Dispose()
        {
            try { TempFile.Dispose(); } catch { }
            try { Hash.Dispose(); } catch { }
        }
    }
}
