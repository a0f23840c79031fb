using System.Text;
using GalreLor.Core.Chat;
using Xunit;

namespace GalreLor.Tests;

public class ChatExportTests
{
    private static readonly DateTime At = new(2026, 3, 4, 10, 15, 2);

    [Fact]
    public void Html_export_writes_a_self_contained_page_with_thumbnails()
    {
        // The page title takes this file's name without its extension, not the room id.
        var path = Path.Combine(Path.GetTempPath(), $"chat-{Guid.NewGuid():N}.html");
        var entries = new[]
        {
            new ChatExportEntry(At, "Anna: <b>hi</b>", null, ChatExportKind.Chat, "Anna: hallo"),
            new ChatExportEntry(At, "Ben: look", "/tmp/shot.jpg", ChatExportKind.Chat, null),
            new ChatExportEntry(At, "gone", "/tmp/gone.jpg", ChatExportKind.Subtitle, null),
        };

        // The image loader throws for gone.jpg, and the export must turn that into a line naming
        // the file and the exception message.
        ChatHtmlExport.Write(path, "room1", At, entries, "Sitzung", image =>
            image.EndsWith("gone.jpg") ? throw new FileNotFoundException("missing") : "QUJD");
        var html = File.ReadAllText(path);
        File.Delete(path);

        Assert.Contains($"<title>Chat - {Path.GetFileNameWithoutExtension(path)}</title>", html);
        Assert.Contains("Anna: &lt;b&gt;hi&lt;/b&gt;", html);
        Assert.Contains("Original: Anna: hallo", html);
        Assert.Contains("src=\"data:image/jpeg;base64,QUJD\"", html);
        Assert.Contains("[Bild nicht mehr verfügbar: gone.jpg - missing]", html);
        // Only the Chat entries are counted as messages; the Subtitle entry is counted apart.
        Assert.Contains("2 Nachricht(en), 1 Untertitelzeile(n)", html);
    }

    [Fact]
    public void Clipboard_export_builds_text_html_rtf_and_the_windows_html_format()
    {
        var entries = new[]
        {
            new ChatExportEntry(At, "Anna: Zeit: 10:00", null, ChatExportKind.Chat, null),
            new ChatExportEntry(At, "Ben: ", "/tmp/pic.jpg", ChatExportKind.Chat, null),
            new ChatExportEntry(At, "Ben: again", "/tmp/locked.jpg", ChatExportKind.Chat, null),
        };

        // A throwing loader must give a placeholder, not abort the export.
        var content = ChatClipboardExport.Build("Raum 1", entries, path => path.EndsWith("locked.jpg")
            ? throw new IOException("locked")
            : new ChatClipboardImage(path, 720, 360, [0xFF, 0xD8, 0xAB]));

        Assert.Contains("10:15:02 Anna: Zeit: 10:00\n", content.PlainText);
        Assert.Contains("10:15:02 Ben: [Bild: pic.jpg]\n", content.PlainText);
        // A 720 x 360 picture is shown at half size, 360 x 180.
        Assert.Contains("src=\"file:///tmp/pic.jpg\" width=\"360\" height=\"180\"", content.Html);
        Assert.Contains("[Bild nicht verfügbar: locked.jpg]", content.Html);
        Assert.Contains(@"\pict\jpegblip\picw720\pich360", content.Rtf);
        // The RTF carries the JPEG bytes as lowercase hex.
        Assert.Contains("ffd8ab", content.Rtf);

        // The "ä" takes two bytes in UTF-8, so character offsets would miss the fragment by one.
        var page = "<html><body><!--StartFragment-->äb<!--EndFragment--></body></html>";
        var clip = ChatClipboardExport.ToWindowsHtmlFormat(page);
        var bytes = Encoding.UTF8.GetBytes(clip);
        // Each offset is read as the 10 digits right after its name and a colon.
        int Offset(string name) => int.Parse(clip.Split(name + ":")[1][..10]);
        Assert.Equal("äb", Encoding.UTF8.GetString(bytes, Offset("StartFragment"), Offset("EndFragment") - Offset("StartFragment")));
        // EndHTML must equal the full UTF-8 byte length of the clipboard text.
        Assert.Equal(bytes.Length, Offset("EndHTML"));
        Assert.Throws<ArgumentException>(() => ChatClipboardExport.ToWindowsHtmlFormat("<p>no markers</p>"));
    }
}
