using System.IO;
using GalreLor.Core.Chat;

namespace GalreLor;

/// <summary>
/// Chat images for a copied chat: RTF carries the JPEG itself, HTML points at a JPEG copy in a
/// temporary folder, which must outlive the copy until it is pasted.
/// </summary>
internal static class ChatClipboardImageEncoder
{
    private static readonly TimeSpan KeepFilesFor = TimeSpan.FromDays(1);

    private static string FolderPath => Path.Combine(Path.GetTempPath(), "GalreLor", "ClipboardImages");

    /// <summary>Removes the copies of earlier exports older than a day.</summary>
    public static void DeleteStaleFiles()
    {
        if (!Directory.Exists(FolderPath))
        {
            return;
        }

        foreach (var file in new DirectoryInfo(FolderPath).EnumerateFiles("*.jpg"))
        {
            if (DateTime.UtcNow - file.LastWriteTimeUtc > KeepFilesFor)
            {
                try
                {
                    file.Delete();
                }
                catch (IOException)
                {
                }
            }
        }
    }

    public static ChatClipboardImage Encode(string path)
    {
        var (jpeg, width, height) = ChatThumbnailEncoder.EncodeJpeg(path, ChatClipboardExport.ImageDisplayWidth * 2);
        Directory.CreateDirectory(FolderPath);
        string copyPath = Path.Combine(FolderPath, Guid.NewGuid().ToString("N") + ".jpg");
        File.WriteAllBytes(copyPath, jpeg);
        return new ChatClipboardImage(copyPath, width, height, jpeg);
    }
}
