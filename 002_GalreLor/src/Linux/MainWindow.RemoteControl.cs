using System.Text;
using Avalonia.Input;
using Avalonia.Interactivity;
using GalreLor.Linux.Platform;
using QuavoVex;

namespace GalreLor.Linux;

/// <summary>
/// Remote control, as the WPF client does it. The controller's pointer and keys over the shared
/// screen go to the sharer as RC_* messages: positions as fractions (0 to 1) of the shared
/// picture, buttons "Left", "Right" or "Middle", keys as Windows virtual-key codes. The sharer
/// obeys only the participant it handed control to and injects the input through
/// <see cref="IRemoteInputService"/>. Ctrl+C and Ctrl+X also fetch the sharer's clipboard
/// (RC_COPY_REQUEST, RC_COPY_RESPONSE); Ctrl+V sends this clipboard instead of the key
/// (RC_PASTE_TEXT), which the sharer pastes with its own Ctrl+V.
/// </summary>
public sealed partial class MainWindow
{
    private const int VirtualKeyX = 0x58;
    private static readonly TimeSpan RemoteMouseMoveInterval = TimeSpan.FromMilliseconds(33);
    private DateTime _lastRemoteMouseMoveUtc;

    /// <summary>Wires the file, audio and remote-control controls; called by the constructor.</summary>
    private void WireControlButtons()
    {
        _sendFileButton.Click += OnSendFileClick;
        _cancelFileTransferButton.Click += (_, _) => _fileTransfers.Cancel();
        _muteButton.Click += (_, _) => ToggleMicrophoneMute();
        _speakerButton.Click += (_, _) => ToggleSpeakerMute();

        // The screen takes the keyboard focus when clicked, so keys reach it while controlling.
        _screenSurface.Focusable = true;
        _screenSurface.PointerPressed += OnRemotePointerPressed;
        _screenSurface.PointerMoved += OnRemotePointerMoved;
        _screenSurface.PointerReleased += OnRemotePointerReleased;
        _screenSurface.PointerWheelChanged += OnRemotePointerWheelChanged;
        _screenSurface.PointerCaptureLost += (_, _) => ReleaseRemoteMouseButtons();
        _screenSurface.KeyDown += (_, e) => SendRemoteKey("RC_KEYDOWN", e);
        _screenSurface.KeyUp += (_, e) => SendRemoteKey("RC_KEYUP", e);
        // Keys held when the focus goes would stay down on the shared computer.
        _screenSurface.LostFocus += (_, _) => ReleaseRemoteKeys();
        Deactivated += (_, _) => ReleaseRemoteKeys();
    }

    #region The sharer's side

    partial void HandleRemoteControlMessage(RalbeZo message)
    {
        switch (message.Action)
        {
            case "RC_GRANT" or "RC_REVOKE":
                ApplyRemoteControlGrant(message);
                return;
            case "RC_COPY_RESPONSE":
                _ = ApplyRemoteCopyResponseAsync(message);
                return;
        }

        // Only the participant this sharer handed control to is obeyed.
        if (!_isSharing || _remoteControllerId == Guid.Empty || message.ClientId != _remoteControllerId)
            return;
        switch (message.Action)
        {
            case "RC_COPY_REQUEST":
                // Only the requester targeted here gets this computer's clipboard.
                if (message.TargetClientId == _connection.ClientId && message.ClipboardRequestId != Guid.Empty)
                    _ = AnswerRemoteCopyRequestAsync(message.ClientId, message.ClipboardRequestId);
                return;
            case "RC_PASTE_TEXT" or "RC_PASTE_FORMATTED":
                // The formatted paste carries its plain-text form as well; that is what is pasted here.
                if (!string.IsNullOrEmpty(message.ChatMessage) && Encoding.UTF8.GetByteCount(message.ChatMessage) <= MaxRemotePasteBytes)
                    _ = PasteRemoteTextAsync(message.ChatMessage);
                return;
            default:
                _ = InjectRemoteInputAsync(message);
                return;
        }
    }

    /// <summary>The participant holding control left: nothing it pressed may stay down here.</summary>
    private void OnRemoteControllerLeft(Guid clientId)
    {
        if (clientId != _remoteControllerId)
            return;
        _remoteControllerId = Guid.Empty;
        _ = ReleaseInjectedInputAsync();
    }

    /// <summary>
    /// The controller asked for what its Ctrl+C or Ctrl+X copied here. The program gets a moment
    /// to fill the clipboard, then the text goes back to the requester alone.
    /// </summary>
    private async Task AnswerRemoteCopyRequestAsync(Guid requesterId, Guid requestId)
    {
        await Task.Delay(RemoteCopySettleDelay);
        string? text = null;
        string? error = null;
        try
        {
            text = await _systemClipboard.GetTextAsync();
        }
        catch (Exception exception)
        {
            error = "The clipboard of the shared computer could not be read: " + exception.Message;
        }
        if (error is null && string.IsNullOrEmpty(text))
            error = "The clipboard of the shared computer holds no text.";
        else if (error is null && Encoding.UTF8.GetByteCount(text!) > MaxRemotePasteBytes)
            error = "The copied content is too large to send.";
        await SendMessageAsync(new RalbeZo
        {
            Action = "RC_COPY_RESPONSE",
            TargetClientId = requesterId,
            ClipboardRequestId = requestId,
            ChatMessage = error is null ? text! : string.Empty,
            ClipboardError = error!
        });
    }

    /// <summary>Puts what the controller pasted on this clipboard and presses Ctrl+V here.</summary>
    private async Task PasteRemoteTextAsync(string text)
    {
        try
        {
            await _systemClipboard.SetTextAsync(text);
            await _inputInjection.PressCtrlCombinationAsync(VirtualKeyV);
        }
        catch (Exception error)
        {
            SetStatus("The pasted text could not be inserted: " + error.Message, true);
        }
    }

    #endregion

    #region The controller's side

    /// <summary>The current sharer hands control to this client or takes it back.</summary>
    private void ApplyRemoteControlGrant(RalbeZo message)
    {
        if (message.ClientId != _currentSharerId || message.ClientId == _connection.ClientId)
            return;
        _remoteControlActive = message.Action == "RC_GRANT";
        if (!_remoteControlActive)
        {
            _pressedRemoteKeys.Clear();
            _pressedRemoteMouseButtons.Clear();
            _pendingRemoteCopyRequestId = Guid.Empty;
        }
        _screenSurface.Cursor = null;
        _screenViewport.FollowSuspended = _remoteControlActive;
        PlaceRemoteCursorMarker();
        SetStatus(_remoteControlActive
            ? _currentSharerName + " gave you control of the shared screen. Click into it to use it."
            : _currentSharerName + " took back the control of the shared screen.", false);
    }

    private void OnRemotePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        _screenSurface.Focus();
        // A click right after a pan is the end of that pan, not a click on the shared screen.
        if (!_remoteControlActive || e.Handled
            || Environment.TickCount64 - _screenViewLastDragEndTicks < ScreenViewClickAfterDragGuardMs
            || !TryGetRemotePointer(e, out var x, out var y))
            return;
        var button = e.GetCurrentPoint(_screenSurface).Properties.PointerUpdateKind.GetMouseButton();
        if (button is not (MouseButton.Left or MouseButton.Right or MouseButton.Middle))
            return;
        e.Pointer.Capture(_screenSurface);
        _capturedRemotePointer = e.Pointer;
        _pressedRemoteMouseButtons.Add(button.ToString());
        SendRemoteControl("RC_MOUSEDOWN", x, y, mouseButton: button.ToString());
        e.Handled = true;
    }

    private void OnRemotePointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_remoteControlActive || e.Handled)
            return;
        var now = DateTime.UtcNow;
        if (now - _lastRemoteMouseMoveUtc < RemoteMouseMoveInterval || !TryGetRemotePointer(e, out var x, out var y))
            return;
        _lastRemoteMouseMoveUtc = now;
        SendRemoteControl("RC_MOUSEMOVE", x, y);
    }

    private void OnRemotePointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_remoteControlActive || e.Handled || !_pressedRemoteMouseButtons.Remove(e.InitialPressMouseButton.ToString()))
            return;
        TryGetRemotePointer(e, out var x, out var y);
        SendRemoteControl("RC_MOUSEUP", Math.Clamp(x, 0, 1), Math.Clamp(y, 0, 1), mouseButton: e.InitialPressMouseButton.ToString());
        if (_pressedRemoteMouseButtons.Count == 0)
        {
            _capturedRemotePointer = null!;
            e.Pointer.Capture(null);
        }
        e.Handled = true;
    }

    private void OnRemotePointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        if (!_remoteControlActive || e.Handled || !TryGetRemotePointer(e, out var x, out var y))
            return;
        // One notch is 1 here and 120 on Windows.
        SendRemoteControl("RC_MOUSEWHEEL", x, y, wheelDelta: (int)Math.Round(e.Delta.Y * 120));
        e.Handled = true;
    }

    /// <summary>Buttons still held when the pointer capture goes are let go on the shared computer.</summary>
    private void ReleaseRemoteMouseButtons()
    {
        _capturedRemotePointer = null!;
        var (x, y) = (_lastRemotePointerPosition?.X ?? 0, _lastRemotePointerPosition?.Y ?? 0);
        foreach (var button in _pressedRemoteMouseButtons)
            SendRemoteControl("RC_MOUSEUP", x, y, mouseButton: button);
        _pressedRemoteMouseButtons.Clear();
    }

    private void ReleaseRemoteKeys()
    {
        foreach (var key in _pressedRemoteKeys)
            SendRemoteControl("RC_KEYUP", keyCode: key);
        _pressedRemoteKeys.Clear();
    }

    private void SendRemoteKey(string action, KeyEventArgs e)
    {
        if (!_remoteControlActive)
            return;
        var virtualKey = WindowsVirtualKeys.FromKey(e.Key);
        if (virtualKey == 0)
            return;
        e.Handled = true;
        var control = e.KeyModifiers.HasFlag(KeyModifiers.Control);
        if (action == "RC_KEYDOWN" && control && virtualKey == VirtualKeyV)
        {
            _ = SendRemotePasteAsync();
            return;
        }
        if (action == "RC_KEYDOWN")
            _pressedRemoteKeys.Add(virtualKey);
        else if (!_pressedRemoteKeys.Remove(virtualKey))
            return;
        SendRemoteControl(action, keyCode: virtualKey);
        if (action == "RC_KEYDOWN" && control && virtualKey is VirtualKeyC or VirtualKeyX)
            RequestRemoteCopy();
    }

    /// <summary>
    /// Asks for the sharer's clipboard after its Ctrl+C; an answer that has not come within
    /// RemoteCopyTimeout is given up.
    /// </summary>
    private async void RequestRemoteCopy()
    {
        var requestId = Guid.NewGuid();
        _pendingRemoteCopyRequestId = requestId;
        await Task.Delay(RemoteCopySettleDelay);
        if (_pendingRemoteCopyRequestId != requestId)
            return;
        SendRemoteControl("RC_COPY_REQUEST", clipboardRequestId: requestId);
        await Task.Delay(RemoteCopyTimeout);
        if (_pendingRemoteCopyRequestId != requestId)
            return;
        _pendingRemoteCopyRequestId = Guid.Empty;
        SetStatus("The shared computer did not send what was copied.", true);
    }

    /// <summary>What the sharer copied lands on this clipboard.</summary>
    private async Task ApplyRemoteCopyResponseAsync(RalbeZo response)
    {
        if (response.ClipboardRequestId == Guid.Empty || response.ClipboardRequestId != _pendingRemoteCopyRequestId)
            return;
        _pendingRemoteCopyRequestId = Guid.Empty;
        if (!string.IsNullOrEmpty(response.ClipboardError))
        {
            SetStatus(response.ClipboardError, true);
            return;
        }
        try
        {
            await _systemClipboard.SetTextAsync(response.ChatMessage ?? string.Empty);
            SetStatus("Copied from the shared screen.", false);
        }
        catch (Exception error)
        {
            SetStatus("The copied text could not be put on the clipboard: " + error.Message, true);
        }
    }

    /// <summary>Ctrl+V on the shared screen sends this clipboard's text, which the sharer pastes.</summary>
    private async Task SendRemotePasteAsync()
    {
        string? text;
        try
        {
            text = await _systemClipboard.GetTextAsync();
        }
        catch (Exception error)
        {
            SetStatus("The clipboard could not be read: " + error.Message, true);
            return;
        }
        if (string.IsNullOrEmpty(text) || Encoding.UTF8.GetByteCount(text) > MaxRemotePasteBytes)
        {
            SetStatus("The clipboard holds no text that can be pasted on the shared screen.", true);
            return;
        }
        SendRemoteControl("RC_PASTE_TEXT", chatMessage: text);
    }

    /// <summary>The pointer as fractions (0 to 1) of the shared picture; false outside it.</summary>
    private bool TryGetRemotePointer(PointerEventArgs e, out double x, out double y)
    {
        x = y = 0;
        var size = _remoteImage.Bounds.Size;
        if (_remoteImage.Source is null || !_remoteImage.IsVisible || size.Width <= 0 || size.Height <= 0)
            return false;
        var position = e.GetPosition(_remoteImage);
        x = position.X / size.Width;
        y = position.Y / size.Height;
        _lastRemotePointerPosition = new(Math.Clamp(x, 0, 1), Math.Clamp(y, 0, 1));
        return x is >= 0 and <= 1 && y is >= 0 and <= 1;
    }

    /// <summary>One RC_* message to the current sharer while this client controls its screen.</summary>
    private void SendRemoteControl(string action, double x = 0, double y = 0, string mouseButton = "", int wheelDelta = 0, int keyCode = 0,
        string chatMessage = "", Guid clipboardRequestId = default)
    {
        if (!_remoteControlActive || _currentSharerId == Guid.Empty || !_connection.IsConnected)
            return;
        _ = SendMessageAsync(new RalbeZo
        {
            Action = action,
            ComputerName = Environment.MachineName,
            TargetClientId = _currentSharerId,
            CursorX = Math.Round(x, 4),
            CursorY = Math.Round(y, 4),
            MouseButton = mouseButton,
            MouseWheelDelta = wheelDelta,
            KeyCode = keyCode,
            ChatMessage = chatMessage,
            ClipboardRequestId = clipboardRequestId
        });
    }

    #endregion
}
