namespace GalreLor.Core.Chat;

/// <summary>
/// One exported chat or subtitle line. A class, so that equal lines stay separate dictionary keys.
/// </summary>
public sealed class ChatExportEntry
{
    public ChatExportEntry(DateTime timestamp, string text, string? imagePath, ChatExportKind kind, string? original)
    {
        Timestamp = timestamp;
        Text = text;
        ImagePath = imagePath;
        Kind = kind;
        Original = original;
    }

    public DateTime Timestamp { get; }
    public string Text { get; }
    public string? ImagePath { get; }
    public ChatExportKind Kind { get; }
    public string? Original { get; }
}

/// <summary>A chat image as JPEG bytes for the clipboard, with its source file and pixel size.</summary>
public sealed record ChatClipboardImage(string FilePath, int PixelWidth, int PixelHeight, byte[] Jpeg);

/// <summary>The clipboard formats built from a chat.</summary>
public sealed record ChatClipboardContent(string PlainText, string Html, string Rtf);
