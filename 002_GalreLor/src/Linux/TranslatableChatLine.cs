using Avalonia.Controls;

namespace GalreLor.Linux;

/// <summary>
/// A chat line shown in the chat list, kept with its author and original text so the view can
/// switch between the original and its translation.
/// </summary>
internal sealed class TranslatableChatLine(TextBlock text, string author, string original)
{
    public TextBlock Text { get; } = text;
    public string Author { get; } = author;
    public string Original { get; } = original;
    public string? Translation { get; set; }
    /// <summary>Where the line sits in the chat export, so a translation replaces its entry.</summary>
    public int ExportIndex { get; init; }
}
