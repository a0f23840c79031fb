using System.Globalization;
using System.Text;

namespace GalreLor.Core.Chat;

/// <summary>
/// Builds the three representations put on the clipboard for "Copy all":
///
/// <list type="bullet">
/// <item>CF_TEXT - plain <c>HH:mm:ss  Sender: message</c> lines.</item>
/// <item>HTML Format - a chat table that keeps columns aligned, with images referenced by
/// their file URI.</item>
/// <item>Rich Text - the same table in RTF, where embedded images are <c>{\pict\jpegblip}</c>
/// groups.</item>
/// </list>
/// </summary>
public static class ChatClipboardExport
{
    /// <summary>Largest width an image is drawn at. The pixels pasted with it may be bigger;
    /// see <see cref="ImageEncodedWidth"/>.</summary>
    public const int ImageDisplayWidth = 360;

    /// <summary>Width the pasted image is encoded at, a higher resolution than the width it
    /// is displayed at.</summary>
    public const int ImageEncodedWidth = 720;

    /// <summary>Explicit RTF column widths in twips (15 twips per pixel).</summary>
    private const int TimeColumnTwips = 1050;   // 70px
    private const int NameColumnTwips = 1950;   // 130px
    private const int MessageColumnTwips = 6070; // 404px

    /// <summary>The shared cell border as inline CSS: Word's HTML-to-DOCX conversion ignores
    /// <c>border-collapse</c>, so a bare <c>&lt;td&gt;</c> gets no borders at all in Word.</summary>
    private const string CellBorder = "border:1px solid #cbd5e1;";

    /// <summary>A <c>&lt;br&gt;</c> that shares the paragraph with the rest of the cell: the
    /// round-trip through an Office format collapses a bare <c>&lt;br&gt;</c> between inline
    /// content into a full line break between two paragraphs.</summary>
    private const string MessageBreak = "<br style=\"mso-data-placement:same-cell\">";

    private const string FragmentStart = "<!--StartFragment-->";
    private const string FragmentEnd = "<!--EndFragment-->";

    public static ChatClipboardContent Build(
        string title,
        IReadOnlyList<ChatExportEntry> entries,
        Func<string, ChatClipboardImage> loadImage)
    {
        // Title is not null-checked here; a null title appends nothing in plain text and fails in
        // the escape helpers further on.
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(loadImage);

        // Keyed by the entry object itself, so two entries that share one image path each get
        // their own load and their own slot.
        var images = new Dictionary<ChatExportEntry, ChatClipboardImage?>();
        foreach (var entry in entries)
        {
            // Entries without an image get no key at all; the builders test ImagePath first and
            // only then look up this map.
            if (entry.ImagePath is null) continue;
            try
            {
                // Every image is loaded once here, so the HTML and RTF outputs see the same result
                // even if the file changes in between.
                images[entry] = loadImage(entry.ImagePath);
            }
            catch
            {
                // The file has been deleted or is locked: keep the text lines, drop the image.
                images[entry] = null;
            }
        }

        return new ChatClipboardContent(
            BuildPlainText(title, entries),
            BuildHtml(title, entries, images),
            BuildRtf(title, entries, images));
    }

    public static string BuildPlainText(string title, IReadOnlyList<ChatExportEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);

        var text = new StringBuilder();
        // The header line is the title, then the period in brackets, then a blank line; with no
        // entries the brackets stay empty, as in "Room ()".
        text.Append(title).Append(" (").Append(Period(entries)).Append(')').Append('\n');
        text.Append('\n');
        foreach (var entry in entries)
        {
            var (sender, message) = SplitSender(entry.Text);
            text.Append(Format(entry.Timestamp, "HH:mm:ss")).Append(' ');
            if (sender.Length > 0) text.Append(sender).Append(": ");
            text.Append(message);
            if (entry.ImagePath is not null)
            {
                // A picture-only entry gets no leading space, so the line reads "10:15:02 Anna:
                // [Bild: x.jpg]" with a single space.
                text.Append(message.Length > 0 ? " " : string.Empty)
                    .Append("[Bild: ").Append(Path.GetFileName(entry.ImagePath)).Append(']');
            }
            text.Append('\n');
            // The original goes on its own indented line after the translated line, and its sender
            // prefix is stripped.
            if (entry.Original is not null)
            {
                text.Append("    (Original: ").Append(SplitSender(entry.Original).Message).Append(")\n");
            }
        }

        return text.ToString();
    }

    /// <summary>
    /// Wraps an HTML document in the "HTML Format" clipboard envelope. Every offset has to be
    /// an absolute byte position in the whole block, which is why the header is sized first
    /// and the offsets only afterwards.
    /// </summary>
    public static string ToWindowsHtmlFormat(string html)
    {
        ArgumentNullException.ThrowIfNull(html);

        const string Template =
            "Version:0.9\r\n" +
            "StartHTML:{0:D10}\r\n" +
            "EndHTML:{1:D10}\r\n" +
            "StartFragment:{2:D10}\r\n" +
            "EndFragment:{3:D10}\r\n";
        // Every offset is padded to ten digits, so the header length does not change once
        // the real offsets are filled in.
        int headerLength = Encoding.UTF8.GetByteCount(string.Format(CultureInfo.InvariantCulture, Template, 0, 0, 0, 0));
        // Ordinal search for the marker text; the first occurrence of each marker is used.
        int start = html.IndexOf(FragmentStart, StringComparison.Ordinal);
        int end = html.IndexOf(FragmentEnd, StringComparison.Ordinal);
        if (start < 0 || end < start)
        {
            throw new ArgumentException("The page needs StartFragment/EndFragment markers.", nameof(html));
        }

        int startHtml = headerLength;
        // The fragment starts after the start marker, so the marker itself is excluded from the
        // fragment.
        int startFragment = startHtml + Encoding.UTF8.GetByteCount(html.AsSpan(0, start + FragmentStart.Length));
        // The fragment ends before the end marker, so that marker is also excluded.
        int endFragment = startHtml + Encoding.UTF8.GetByteCount(html.AsSpan(0, end));
        // All offsets are UTF-8 byte counts, not char counts, so every "ü" or "–" before a marker
        // shifts the later offsets by its extra bytes.
        int endHtml = startHtml + Encoding.UTF8.GetByteCount(html);

        return string.Format(CultureInfo.InvariantCulture, Template, startHtml, endHtml, startFragment, endFragment)
            + html;
    }

    /// <summary>An entry's text is stored as <c>"Sender: message"</c>; a subtitle from the
    /// translation view is just a message with an empty sender.</summary>
    public static (string Sender, string Message) SplitSender(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        const string Separator = ": ";
        // Only the first ": " counts, so "Anna: Zeit: 10:00" splits into "Anna" and "Zeit: 10:00".
        int index = text.IndexOf(Separator, StringComparison.Ordinal);
        // A separator at position 0, one past 80 characters, or none at all means the whole text
        // is a message with no sender, so a colon deep inside a long subtitle is not read as a
        // sender name.
        if (index <= 0 || index > 80)
        {
            return (string.Empty, text.Trim());
        }

        return (text[..index].Trim(), text[(index + Separator.Length)..].Trim());
    }

    // ---------------------------------------------------------------- HTML ---

    private static string BuildHtml(
        string title,
        IReadOnlyList<ChatExportEntry> entries,
        IReadOnlyDictionary<ChatExportEntry, ChatClipboardImage?> images)
    {
        var html = new StringBuilder();
        html.Append("<html><head><meta charset=\"utf-8\"></head><body>");
        html.Append(FragmentStart);
        html.Append("<p style=\"font-family:'Segoe UI',Arial,sans-serif;font-size:13pt;font-weight:bold;margin:0\">")
            .Append(Escape(title)).Append("</p>");
        html.Append("<p style=\"font-family:'Segoe UI',Arial,sans-serif;font-size:9pt;color:#64748b;margin:0 0 6pt\">")
            .Append(Escape(Period(entries))).Append("</p>");

        // border-collapse is ignored by Word's HTML-to-DOCX conversion, so each cell carries
        // its own border instead of relying on the table to draw it.
        html.Append("<table border=\"1\" cellspacing=\"0\" cellpadding=\"4\" ")
            .Append("style=\"border-collapse:collapse;border:1px solid #cbd5e1;font-family:'Segoe UI',Arial,sans-serif;font-size:10pt\">");
        html.Append("<tr style=\"background:#f1f5f9\">")
            .Append("<th align=\"left\" style=\"").Append(CellBorder).Append("\">Zeit</th>")
            .Append("<th align=\"left\" style=\"").Append(CellBorder).Append("\">Name</th>")
            .Append("<th align=\"left\" style=\"").Append(CellBorder).Append("\">Nachricht</th></tr>");
        foreach (var entry in entries)
        {
            var (sender, message) = SplitSender(entry.Text);
            var original = entry.Original is null ? string.Empty : SplitSender(entry.Original).Message;
            // A failed load is stored as null, and a missing key also reads as null, so both cases
            // lead to the "not available" text.
            var image = entry.ImagePath is null ? null : images.GetValueOrDefault(entry);
            var subtitleStyle = entry.Kind == ChatExportKind.Subtitle ? "color:#0f766e;" : string.Empty;

            // Only a message cell with several lines is allowed to wrap.
            bool wrap = message.Contains('\n') || original.Length > 0;
            string cellOpen = string.Create(CultureInfo.InvariantCulture,
                $"<td style=\"{CellBorder}{subtitleStyle}white-space:{(wrap ? "normal" : "nowrap")}\">");
            string plainCellOpen = "<td style=\"" + CellBorder + subtitleStyle + "white-space:nowrap\">";

            html.Append("<tr valign=\"top\">");
            html.Append(plainCellOpen).Append(Format(entry.Timestamp, "HH:mm:ss")).Append("</td>");
            html.Append(plainCellOpen).Append(Escape(sender)).Append("</td>");
            html.Append(cellOpen).Append(EscapeMultiline(message));
            if (original.Length > 0)
            {
                html.Append(MessageBreak).Append("<span style=\"color:#64748b;font-size:9pt\">Original: ")
                    .Append(EscapeMultiline(original)).Append("</span>");
            }
            // This is only true when an image path exists and the load failed; a loaded image
            // instead gets its own row below.
            if (entry.ImagePath is not null && image is null)
            {
                // The image could not be loaded: name it instead.
                html.Append(message.Length > 0 ? " " : string.Empty)
                    .Append("<i style=\"color:#b91c1c\">[Bild nicht verfügbar: ")
                    .Append(Escape(Path.GetFileName(entry.ImagePath))).Append("]</i>");
            }

            html.Append("</td></tr>");

            // The picture goes in a separate row under the message, with empty time and name
            // cells, so the text row keeps its height.
            if (image is not null)
            {
                AppendHtmlPictureRow(html, image, Path.GetFileName(entry.ImagePath)!);
            }
        }

        html.Append("</table>");
        html.Append(FragmentEnd);
        html.Append("</body></html>");
        return html.ToString();
    }

    private static void AppendHtmlPictureRow(StringBuilder html, ChatClipboardImage image, string fileName)
    {
        var (width, height) = DisplaySize(image);
        string bareCell = "<td style=\"" + CellBorder + "\"></td>";
        html.Append("<tr valign=\"top\">")
            .Append(bareCell)
            .Append(bareCell)
            .Append("<td style=\"").Append(CellBorder).Append("\">")
            .Append("<img src=\"").Append(Escape(new Uri(image.FilePath).AbsoluteUri))
            .Append("\" width=\"").Append(width).Append("\" height=\"").Append(height)
            .Append("\" alt=\"").Append(Escape(fileName)).Append("\"></td></tr>");
    }

    // ----------------------------------------------------------------- RTF ---

    private static string BuildRtf(
        string title,
        IReadOnlyList<ChatExportEntry> entries,
        IReadOnlyDictionary<ChatExportEntry, ChatClipboardImage?> images)
    {
        var rtf = new StringBuilder();
        rtf.Append(@"{\rtf1\ansi\ansicpg1252\deff0\uc1")
            .Append(@"{\fonttbl{\f0\fswiss\fcharset0 Segoe UI;}}")
            .Append(@"{\colortbl;\red100\green116\blue139;\red15\green118\blue110;\red203\green213\blue225;\red241\green245\blue249;\red185\green28\blue28;}")
            .Append(@"\f0\fs20 ");
        rtf.Append(@"{\pard\b\fs26 ").Append(EscapeRtf(title)).Append(@"\par}");
        rtf.Append(@"{\pard\cf1\fs18\sa120 ").Append(EscapeRtf(Period(entries))).Append(@"\par}");

        // \trhdr marks this row as a header that Word repeats on each page.
        AppendRtfRow(rtf, header: true, "Zeit", "Name", "Nachricht", null);
        foreach (var entry in entries)
        {
            var (sender, message) = SplitSender(entry.Text);
            var rtfCell = new StringBuilder(EscapeRtf(message));
            if (entry.Original is not null)
            {
                rtfCell.Append(@"\line{\cf1\fs18 Original: ")
                    .Append(EscapeRtf(SplitSender(entry.Original).Message)).Append('}');
            }

            if (entry.ImagePath is not null)
            {
                // The picture goes on a new line only when there is text above it in the cell.
                if (message.Length > 0 || entry.Original is not null) rtfCell.Append(@"\line ");
                var image = images.GetValueOrDefault(entry);
                if (image is not null)
                {
                    AppendRtfPicture(rtfCell, image);
                }
                else
                {
                    // The image could not be loaded: name it instead.
                    rtfCell.Append(@"{\i\cf5 ")
                        .Append(EscapeRtf($"[Bild nicht verfügbar: {Path.GetFileName(entry.ImagePath)}]"))
                        .Append('}');
                }
            }

            AppendRtfRow(
                rtf,
                header: false,
                Format(entry.Timestamp, "HH:mm:ss"),
                sender,
                null,
                messageRtf: rtfCell.ToString(),
                subtitle: entry.Kind == ChatExportKind.Subtitle);
        }

        // The closing \pard\par ends the table so later text does not join the last row.
        rtf.Append(@"\pard\par}");
        return rtf.ToString();
    }

    private static void AppendRtfRow(
        StringBuilder rtf,
        bool header,
        string time,
        string name,
        string? message,
        string? messageRtf = null,
        bool subtitle = false)
    {
        // \trgaph70 is the cell padding in twips, about 4.7 px a side, roughly the cellpadding of
        // 4 in the HTML.
        rtf.Append(@"\trowd\trgaph70\trleft0");
        if (header) rtf.Append(@"\trhdr");
        int right = 0;
        // Explicit column widths, so the message cell wraps instead of the row growing to
        // fit its content.
        foreach (int width in new[] { TimeColumnTwips, NameColumnTwips, MessageColumnTwips })
        {
            // \cellx takes the right edge of each cell, so it adds up: 1050, 3000, 9070 twips.
            right += width;
            rtf.Append(@"\clvertalt")
                .Append(@"\clbrdrt\brdrs\brdrw10\brdrcf3\clbrdrl\brdrs\brdrw10\brdrcf3")
                .Append(@"\clbrdrb\brdrs\brdrw10\brdrcf3\clbrdrr\brdrs\brdrw10\brdrcf3");
            if (header) rtf.Append(@"\clcbpat4");
            rtf.Append(@"\cellx").Append(right.ToString(CultureInfo.InvariantCulture));
        }

        // Header cells are bold and subtitle rows teal; the teal applies to all three cells of the
        // row.
        string cellStyle = header ? @"\b " : subtitle ? @"\cf2 " : string.Empty;
        rtf.Append(@"\pard\intbl");
        rtf.Append('{').Append(cellStyle).Append(EscapeRtf(time)).Append(@"}\cell ");
        rtf.Append('{').Append(cellStyle).Append(EscapeRtf(name)).Append(@"}\cell ");
        rtf.Append('{').Append(cellStyle).Append(messageRtf ?? EscapeRtf(message ?? string.Empty)).Append(@"}\cell ");
        rtf.Append(@"\row ");
    }

    /// <summary>
    /// RTF's own picture syntax: the JPEG bytes are written as hex inside a
    /// <c>\pict\jpegblip</c> group, with the pixel size and the display size in twips.
    /// </summary>
    private static void AppendRtfPicture(StringBuilder rtf, ChatClipboardImage image)
    {
        var (width, height) = DisplaySize(image);
        rtf.Append("{\\pict\\jpegblip")
            .Append("\\picw").Append(image.PixelWidth.ToString(CultureInfo.InvariantCulture))
            .Append("\\pich").Append(image.PixelHeight.ToString(CultureInfo.InvariantCulture))
            .Append("\\picwgoal").Append((width * 15).ToString(CultureInfo.InvariantCulture))
            .Append("\\pichgoal").Append((height * 15).ToString(CultureInfo.InvariantCulture))
            .Append('\n');
        for (int i = 0; i < image.Jpeg.Length; i++)
        {
            rtf.Append(image.Jpeg[i].ToString("x2", CultureInfo.InvariantCulture));
            // A line break every 64 bytes (128 hex characters) keeps the lines short; RTF readers
            // skip newlines inside hex data.
            if (i % 64 == 63) rtf.Append('\n');
        }
        rtf.Append('}');
    }

    /// <summary>Display size (at 96dpi) for an encoded JPEG: the width is capped at
    /// <c>ImageDisplayWidth</c>, the height follows the encoded aspect ratio.</summary>
    private static (int Width, int Height) DisplaySize(ChatClipboardImage image)
    {
        // Width stays between 1 and 360; a narrower image keeps its own width and is never
        // enlarged.
        int width = Math.Min(ImageDisplayWidth, Math.Max(1, image.PixelWidth));
        // The height keeps the encoded aspect ratio; for example, a 720 x 405 image is shown at
        // 360 x 203 (202.5 rounded to even gives 202, and Math.Round does round to even). The
        // outer Max keeps it at least 1.
        int height = Math.Max(1, (int)Math.Round((double)width * image.PixelHeight / Math.Max(1, image.PixelWidth)));
        return (width, height);
    }

    private static string Period(IReadOnlyList<ChatExportEntry> entries)
    {
        if (entries.Count == 0) return string.Empty;
        // The range uses the first and last entries in list order and assumes they are sorted by
        // time.
        var first = entries[0].Timestamp;
        var last = entries[^1].Timestamp;
        int subtitleLines = entries.Count(entry => entry.Kind == ChatExportKind.Subtitle);
        int chatLines = entries.Count - subtitleLines;
        string count = subtitleLines == 0
            ? string.Create(CultureInfo.InvariantCulture, $"{chatLines} Nachricht(en)")
            : chatLines == 0 ? string.Create(CultureInfo.InvariantCulture, $"{subtitleLines} Untertitelzeile(n)")
            : string.Create(CultureInfo.InvariantCulture, $"{chatLines} Nachricht(en), {subtitleLines} Untertitelzeile(n)");
        // Only the date of the first entry is shown, so a span past midnight shows no second date.
        return $"{Format(first, "dd.MM.yyyy")}, {Format(first, "HH:mm:ss")} – {Format(last, "HH:mm:ss")} · {count}";
    }

    /// <summary>Pixels to the points Word and WordPad size type in: 96 px = 1 inch = 72pt.</summary>
    private static string Points(int pixels) => (pixels * 0.75).ToString("0.#", CultureInfo.InvariantCulture);

    private static string Format(DateTime value, string format)
        => value.ToString(format, CultureInfo.InvariantCulture);

    private static string Escape(string value)
        => value.Replace("&", "&amp;", StringComparison.Ordinal)
            .Replace("<", "&lt;", StringComparison.Ordinal)
            .Replace(">", "&gt;", StringComparison.Ordinal)
            .Replace("\"", "&quot;", StringComparison.Ordinal);

    /// <summary>Subtitle lines are routinely two lines; HTML would otherwise render the
    /// embedded newline as plain whitespace.</summary>
    private static string EscapeMultiline(string value)
        => Escape(value.Replace("\r\n", "\n", StringComparison.Ordinal))
            .Replace("\n", MessageBreak, StringComparison.Ordinal);

    /// <summary>
    /// Escapes a message for RTF: backslashes and braces are the control characters, and any
    /// non-ASCII character has to travel as its decimal UTF-16 code unit - the <c>\uN?</c>
    /// escape, with <c>\uc1</c> declared in the header - because the rest of the document is
    /// ANSI.
    /// </summary>
    private static string EscapeRtf(string value)
    {
        var escaped = new StringBuilder(value.Length);
        foreach (char ch in value)
        {
            switch (ch)
            {
                case '\r':
                    continue;
                case '\\':
                    escaped.Append(@"\\");
                    continue;
                case '{':
                    escaped.Append(@"\{");
                    continue;
                case '}':
                    escaped.Append(@"\}");
                    continue;
                case '\n':
                    escaped.Append(@"\line ");
                    continue;
                case '\t':
                    escaped.Append(@"\tab ");
                    continue;
            }

            // Other control characters are dropped because they have no meaning in RTF text.
            if (ch < 0x20)
            {
                continue;
            }

            if (ch < 0x80)
            {
                escaped.Append(ch);
                continue;
            }

            escaped.Append(@"\u").Append(((short)ch).ToString(CultureInfo.InvariantCulture)).Append('?');
        }

        return escaped.ToString();
    }
}
