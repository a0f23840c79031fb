using Avalonia.Controls;

namespace GalreLor.Linux;

/// <summary>One speaker's subtitle line over the picture, updated as the segment grows.</summary>
internal sealed class SubtitleLineEntry(Border container, TextBlock text)
{
    public Border Container { get; } = container;
    public TextBlock Text { get; } = text;
    public long SegmentId { get; set; }
    /// <summary>The line is removed once SubtitleLinger has passed since this time.</summary>
    public DateTime UpdatedUtc { get; set; }
}
