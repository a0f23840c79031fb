/*
 * Renders a room transcript as one standalone HTML page and, through Write, saves it to disk.
 * Write takes the document name from the target file name and hands everything to Build. Build
 * emits a fixed stylesheet, a heading and a caption with line counts, then one list item per entry
 * in the given order. For each image, AppendImage calls the caller-supplied encoder and writes the
 * result as a data URI. AppendImage catches any failure of that encoder, so one unreadable file
 * only replaces its own picture with a note. Build has no side effects and can be called on its
 * own.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace GalreLor.Core.Chat;

/// <summary>
/// Writes a room transcript as one self-contained HTML page. Each entry's image is embedded
/// as a base64 JPEG data URI, so the file can be opened, mailed or archived on its own.
/// </summary>
public static class ChatHtmlExport
{
    /// <summary>Width the embedded image is shown at.</summary>
    public const int EmbeddedImageWidth = 200;

    /// <param name="path">Full path of the HTML file to write (overwritten).</param>
    /// <param name="encodeThumbnailBase64">Returns the image at the given path as a base64
    ///     JPEG payload for a data URI.</param>
    public static void Write(
        string path,
        string roomId,
        DateTime startedAt,
        IReadOnlyList<ChatExportEntry> entries,
        string periodCaption,
        Func<string, string> encodeThumbnailBase64)
    {
        // File.WriteAllText replaces an existing file. The page title uses the file name without
        // its extension, so "chat-42.html" gives "Chat - chat-42".
        File.WriteAllText(
            path,
            Build(Path.GetFileNameWithoutExtension(path), roomId, startedAt, entries, periodCaption, encodeThumbnailBase64),
            Encoding.UTF8);
    }

    /// <summary>Renders the transcript document without touching the file system.</summary>
    public static string Build(
        string documentName,
        string roomId,
        DateTime startedAt,
        IReadOnlyList<ChatExportEntry> entries,
        string periodCaption,
        Func<string, string> encodeThumbnailBase64)
    {
        // Both are used for every entry below, so a null fails here before any markup is built;
        // documentName, roomId and periodCaption are not checked and would throw inside Escape.
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(encodeThumbnailBase64);

        var html = new StringBuilder();
        html.AppendLine("<!DOCTYPE html>");
        html.AppendLine("<html lang=\"de\">");
        html.AppendLine("<head>");
        html.AppendLine("<meta charset=\"utf-8\">");
        html.AppendLine(CultureInfo.InvariantCulture, $"<title>Chat - {Escape(documentName)}</title>");
        html.AppendLine("<style>");
        html.AppendLine("body{font-family:Segoe UI,Arial,sans-serif;max-width:800px;margin:2rem auto;padding:0 1rem;color:#1e293b}");
        html.AppendLine("h1{font-size:1.3rem;margin-bottom:.2rem}");
        html.AppendLine(".meta{color:#64748b;font-size:.85rem;margin-top:0}");
        html.AppendLine("ol{list-style:none;padding:0}");
        html.AppendLine("li{padding:.45rem 0;border-bottom:1px solid #e2e8f0}");
        html.AppendLine("time{color:#64748b;font-variant-numeric:tabular-nums;margin-right:.6rem}");
        html.AppendLine("img{display:block;margin-top:.4rem;border:1px solid #cbd5e1;border-radius:4px}");
        html.AppendLine(".missing{color:#b91c1c;font-style:italic}");
        html.AppendLine(".original{color:#64748b;font-size:.85rem;margin-top:.2rem;white-space:pre-wrap}");
        html.AppendLine("li.subtitle{color:#0f766e;border-left:3px solid #14b8a6;padding-left:.6rem}");
        html.AppendLine(".legend{font-size:.8rem;color:#64748b;margin:0 0 1rem}");
        html.AppendLine(".legend span{margin-right:1rem}");
        html.AppendLine(".swatch{display:inline-block;width:.7rem;height:.7rem;border-radius:2px;margin-right:.35rem;vertical-align:baseline}");
        html.AppendLine("</style>");
        html.AppendLine("</head>");
        html.AppendLine("<body>");
        // Any kind other than Chat counts as a subtitle line: with 5 chat and 2 subtitle entries
        // the heading becomes "Chat & Untertitel" and the count reads "5 Nachricht(en), 2
        // Untertitelzeile(n)".
        int chatLineCount = entries.Count(entry => entry.Kind == ChatExportKind.Chat);
        int subtitleLineCount = entries.Count - chatLineCount;
        string heading = subtitleLineCount == 0 ? "Chat" : "Chat &amp; Untertitel";
        html.AppendLine(CultureInfo.InvariantCulture, $"<h1>{heading} &ndash; Raum {Escape(roomId)}</h1>");
        string count = subtitleLineCount == 0
            ? string.Create(CultureInfo.InvariantCulture, $"{chatLineCount} Nachricht(en)")
            : string.Create(CultureInfo.InvariantCulture, $"{chatLineCount} Nachricht(en), {subtitleLineCount} Untertitelzeile(n)");
        // The end time is the clock at the moment of rendering, not the last entry's timestamp, so
        // the caption runs from startedAt to the time of export.
        html.AppendLine(CultureInfo.InvariantCulture, $"<p class=\"meta\">{Escape(periodCaption)} {FormatTime(startedAt, "dd.MM.yyyy")}, {FormatTime(startedAt, "HH:mm:ss")} &ndash; {FormatTime(DateTime.Now, "HH:mm:ss")} &middot; {count}</p>");
        if (subtitleLineCount > 0)
        {
            // Shown only when subtitle lines exist; the teal swatch matches the left border of
            // li.subtitle.
            html.AppendLine("<p class=\"legend\"><span><span class=\"swatch\" style=\"background:#1e293b\"></span>Chat</span><span><span class=\"swatch\" style=\"background:#14b8a6\"></span>Gesprochen (Untertitel)</span></p>");
        }
        html.AppendLine("<ol>");
        foreach (var entry in entries)
        {
            html.Append(entry.Kind == ChatExportKind.Subtitle ? "<li class=\"subtitle\">" : "<li>")
                .Append("<time>").Append(FormatTime(entry.Timestamp, "HH:mm:ss")).Append("</time>");
            // The text is written whole, sender prefix included, with only escaping applied, so
            // any newline in it renders as a plain space.
            html.Append(Escape(entry.Text));
            if (entry.Original is not null)
            {
                // Unlike the main text, the original keeps its line breaks, through the pre-wrap
                // rule on .original.
                html.Append("<div class=\"original\">Original: ").Append(Escape(entry.Original)).Append("</div>");
            }
            if (entry.ImagePath is not null)
            {
                AppendImage(html, entry.ImagePath, encodeThumbnailBase64);
            }
            html.AppendLine("</li>");
        }
        html.AppendLine("</ol>");
        html.AppendLine("</body>");
        html.AppendLine("</html>");

        return html.ToString();
    }

    private static void AppendImage(StringBuilder html, string imagePath, Func<string, string> encodeThumbnailBase64)
    {
        // Any exception from the encoder lands in the catch, not only file errors; its message is
        // escaped because it is arbitrary text placed into the page.
        try
        {
            // Only the width is set, so the browser scales the height to keep the aspect ratio.
            string base64Jpeg = encodeThumbnailBase64(imagePath);
            html.Append(CultureInfo.InvariantCulture, $"<img src=\"data:image/jpeg;base64,{base64Jpeg}\" width=\"{EmbeddedImageWidth}\" ")
                .Append(CultureInfo.InvariantCulture, $"alt=\"{Escape(Path.GetFileName(imagePath))}\">");
        }
        catch (Exception ex)
        {
            // The file has been deleted or is locked: keep the filename in the transcript but do not fail the whole export.
            html.Append("<span class=\"missing\">[Bild nicht mehr verfügbar: ")
                .Append(Escape(Path.GetFileName(imagePath)))
                .Append(" - ")
                .Append(Escape(ex.Message))
                .Append("]</span>");
        }
    }

    /// <summary>
    /// Invariant culture keeps ':' as the time separator even on locales that use another one.
    /// </summary>
    private static string FormatTime(DateTime value, string format)
        => value.ToString(format, CultureInfo.InvariantCulture);

    /// <summary>
    /// '&amp;' must be replaced first; otherwise the '&amp;' of each new entity would be escaped
    /// again, turning "&lt;" into "&amp;amp;lt;" instead of "&amp;lt;".
    /// </summary>
    private static string Escape(string value)
        => value.Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal);

}
