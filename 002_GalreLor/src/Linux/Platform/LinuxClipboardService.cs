using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Threading;

namespace GalreLor.Linux.Platform;

/// <summary>
/// The desktop clipboard of this session (the X11 CLIPBOARD selection through Avalonia), read and
/// written for a remote copy or paste. Calls may come from any thread; the clipboard is used on
/// the UI thread.
/// </summary>
internal sealed class LinuxClipboardService
{
    private static IClipboard Clipboard =>
        (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.Clipboard
        ?? throw new InvalidOperationException("No clipboard is available.");

    /// <summary>The clipboard's text; null when it holds none.</summary>
    public Task<string?> GetTextAsync() => Dispatcher.UIThread.InvokeAsync(() => Clipboard.TryGetTextAsync());

    public Task SetTextAsync(string text) => Dispatcher.UIThread.InvokeAsync(() => Clipboard.SetTextAsync(text));
}
