using GalreLor.Core.Connection;

namespace GalreLor.Core.FileTransfers;

/// <summary>A file another participant offers to this client.</summary>
public sealed record FileTransferOffer(Guid TransferId, Guid SenderId, string SenderName, string FileName, long Size);

/// <summary>
/// Sends and receives files over the room connection with <c>QuavoVex.FileTransferProtocol</c>
/// packets. Received files go to <paramref name="downloadDirectory"/>, or to the user's
/// Downloads folder when it is null.
/// </summary>
public sealed class FileTransferService(AlreDexConnection connection, Func<string> displayName, string? downloadDirectory)
    : IAsyncDisposable
{
    private readonly AlreDexConnection _connection = connection;
    private readonly Func<string> _displayName = displayName;

    public string DownloadDirectory { get; } = downloadDirectory
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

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

    /// <summary>No transfer runs before sending and receiving exist, so there is nothing to stop.</summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
