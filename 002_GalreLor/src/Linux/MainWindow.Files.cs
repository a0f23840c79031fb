using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using QuavoVex;

namespace GalreLor.Linux;

/// <summary>
/// The session's start and end for files, audio and remote control, and the send-file button.
/// Received files are saved by the file service in the Downloads folder; OnFileReceived then
/// offers to open them.
/// </summary>
public sealed partial class MainWindow
{
    partial void OnSessionReady(RalbeZo ready)
    {
        // Receiving files is available with a licence; a demo room refuses them.
        _fileTransfers.ReceivingBlocked = ready.IsDemoRoom;
        _ = StartAudioAsync(ready);
    }

    partial void OnSessionEnded()
    {
        _fileTransfers.Cancel();
        _ = StopAudioAsync();
        _remoteControlActive = false;
        _remoteControllerId = Guid.Empty;
        _pressedRemoteKeys.Clear();
        _pressedRemoteMouseButtons.Clear();
        _pendingRemoteCopyRequestId = Guid.Empty;
        _ = ReleaseInjectedInputAsync();
    }

    /// <summary>Picks one or more files and sends them to the room, one after another.</summary>
    private async void OnSendFileClick(object? sender, RoutedEventArgs e)
    {
        _chatMenuFlyout.Hide();
        if (!_connection.IsConnected || _fileTransfers.IsSending)
            return;
        if (BlockedByDemoMode("file-transfer", "Sending and receiving files is available with a licence."))
            return;

        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Select file(s)", AllowMultiple = true });
        var paths = files.Select(file => file.TryGetLocalPath()).OfType<string>().ToList();
        if (paths.Count == 0)
            return;
        _sendFileButton.IsEnabled = false;
        try
        {
            await _fileTransfers.SendFilesAsync(paths);
        }
        finally
        {
            _sendFileButton.IsEnabled = _connection.IsConnected;
        }
    }
}
