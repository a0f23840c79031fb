using System.IO;

namespace GalreLor.Video;

// Small trace file for the recorder's diagnostics, so a problem report can show whether each
// segment was actually finalized.
internal static class RecordingLog
{
    /// <summary>
    /// When the file grows past about 1 MB it is deleted and started again, so the log never grows
    /// without bound.
    /// </summary>
    private const long MaxLogBytes = 1_000_000;

    private static readonly object writeLock = new();

    public static string LogPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GalreLor", "recording-log.txt");

    public static void Write(string message)
    {
        try
        {
            // The lock serializes writers across threads, because the delete and the append must
            // not interleave.
            lock (writeLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                if (File.Exists(LogPath) && new FileInfo(LogPath).Length > MaxLogBytes)
                    File.Delete(LogPath);
                // Local time is used so the entries can be read against the user's clock.
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // A broken diagnostics file must never take the encoder thread down with it.
        }
    }
}
