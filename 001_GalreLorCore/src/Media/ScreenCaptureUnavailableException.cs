namespace GalreLor.Core.Media;

/// <summary>
/// The screen cannot be captured for now (a lock screen, a UAC prompt, a display change); the
/// share pauses and capture is tried again.
/// </summary>
public sealed class ScreenCaptureUnavailableException : Exception
{
    public ScreenCaptureUnavailableException(string message, Exception? innerException)
        : base(message, innerException)
    {
    }
}
