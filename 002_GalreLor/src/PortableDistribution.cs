using System.Diagnostics;
using System.IO;

namespace GalreLor;

/// <summary>
/// Portable (single-file) deployment details. A portable client cannot install itself, so it updates itself in place.
/// </summary>
internal static class PortableDistribution
{
    /// <summary>The file name a portable client is published and downloaded as.</summary>
    internal const string PublishedFileName = "GalreLor-Portable.exe";

    /// <summary>The platform key the portable build looks for in its own manifest.</summary>
    internal const string UpdatePlatform = "windows-x64-portable";

    /// <summary>Whether this build runs as a single-file bundle.</summary>
    /// <remarks>
    /// A single-file process reports an empty assembly location.
    /// </remarks>
    internal static bool IsPortable { get; } = string.IsNullOrEmpty(typeof(PortableDistribution).Assembly.Location);

    internal static readonly Uri ManifestUri = new("https://updates.example/client/portable/manifest.json");
    internal static readonly Uri DownloadUri = new("https://updates.example/client/portable/GalreLor-Portable.exe");

    private static string ExecutablePath =>
        Environment.ProcessPath ?? throw new InvalidOperationException("The client's own path is unknown.");

    private static string StagedPath => ExecutablePath + ".new";
    private static string PreviousPath => ExecutablePath + ".old";

    #region Self-replacement

    /// <summary>Whether the folder the client runs from can be written to.</summary>
    /// <remarks>
    /// A portable client cannot replace itself when it sits in a write-protected folder. The test creates a temporary file
    /// that is deleted on close; no existing file is touched.
    /// </remarks>
    internal static bool CanReplaceExecutable()
    {
        try
        {
            // CreateNew with a fresh GUID name never collides with an existing file, and
            // DeleteOnClose removes the probe as soon as the using block ends.
            using (new FileStream(
                Path.Combine(Path.GetDirectoryName(ExecutablePath)!, $".alredex-write-test-{Guid.NewGuid():N}"),
                FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)) { }
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Swaps the running executable for a downloaded one and restarts the client. Windows permits renaming a loaded module,
    /// so the running process is moved out of the way rather than overwritten - which it would not allow.
    /// </summary>
    /// <remarks>
    /// The sequence is staged, renamed aside, promoted - and back again if the promotion fails - so there is always an
    /// executable where the relaunch will look for it. Throws when either rename fails.
    /// </remarks>
    internal static void ReplaceAndRestart(string downloadedExePath)
    {
        var executable = ExecutablePath;
        var staged = StagedPath;
        var previous = PreviousPath;

        // Copying to a sibling file first keeps the rename below on one volume and leaves the
        // downloaded file where it was; a stale staged file is overwritten.
        File.Copy(downloadedExePath, staged, overwrite: true);
        // File.Move refuses an existing target, so a leftover previous version from an earlier
        // update has to go first.
        if (File.Exists(previous))
            File.Delete(previous);

        // After this rename there is briefly no file at the executable path; the catch below
        // restores it if the promotion fails.
        File.Move(executable, previous);
        try
        {
            File.Move(staged, executable);
        }
        catch
        {
            // Puts the running build back under its own name so the next start still finds an
            // executable; the original error is rethrown.
            File.Move(previous, executable);
            throw;
        }

        // Release the instance mutex so the new process does not find the client already open.
        SingleInstance.Release();

        var startInfo = new ProcessStartInfo(executable)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(executable)!
        };
        // The first element is the executable itself, so only the real arguments are handed on,
        // one by one, which keeps their quoting intact.
        foreach (var argument in Environment.GetCommandLineArgs().Skip(1))
            startInfo.ArgumentList.Add(argument);

        // This process is not stopped here; it keeps running, so its image, now the previous file,
        // stays locked until it exits.
        Process.Start(startInfo);
    }
    #endregion

    #region Cleanup of the previous version

    /// <summary>Deletes the files an update left beside the client once their file lock has been released.</summary>
    /// <remarks>
    /// Retries because the old executable stays locked until the previous process exits, then sweeps stale extraction
    /// folders. A folder holding an open file is never removed.
    /// </remarks>
    internal static void CleanUpAfterUpdate()
    {
        if (!IsPortable)
            return;

        _ = Task.Run(async () =>
        {
            // Thirty one-second attempts give the previous process about half a minute to exit and
            // release its lock.
            for (var attempt = 0; attempt < 30; attempt++)
            {
                // The non-short-circuit & makes both deletions run on every attempt, even when the
                // first fails.
                if (TryDeleteLeftover(PreviousPath) & TryDeleteLeftover(StagedPath))
                    break;
                await Task.Delay(TimeSpan.FromSeconds(1));
            }

            // The folder sweep runs once, whether or not both leftovers were removed.
            DeleteStaleExtractionDirectories();
        });
    }

    /// <summary>
    /// Returns true when the file is absent or was deleted, and false only when deletion threw,
    /// such as while the file is still locked.
    /// </summary>
    private static bool TryDeleteLeftover(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void DeleteStaleExtractionDirectories()
    {
        try
        {
            // The folder holding the extracted native WPF library is this build's extraction folder; its siblings in the
            // .net cache were left by earlier builds.
            var nativePath = Process.GetCurrentProcess().Modules
                .Cast<ProcessModule>()
                .Where(module => string.Equals(module.ModuleName, "wpfgfx_cor3.dll", StringComparison.OrdinalIgnoreCase))
                .Select(module => Path.GetDirectoryName(module.FileName))
                .FirstOrDefault();
            var cacheRoot = nativePath == null ? null : Path.GetDirectoryName(nativePath);

            // Only sweeps when the extraction folder sits two levels below a folder named .net, so
            // siblings of an unrelated folder are never deleted.
            if (nativePath == null || cacheRoot == null || !string.Equals(Path.GetFileName(Path.GetDirectoryName(cacheRoot)), ".net", StringComparison.OrdinalIgnoreCase))
                return;

            foreach (var directory in Directory.EnumerateDirectories(cacheRoot))
            {
                // The current build's folder is skipped by name; any folder with an open file is
                // skipped too.
                if (string.Equals(directory, nativePath, StringComparison.OrdinalIgnoreCase) || IsInUse(directory))
                    continue;

                Directory.Delete(directory, recursive: true);
            }
        }
        catch (Exception)
        {
            // Best effort; a failed sweep is harmless.
        }
    }

    /// <summary>Whether any file in the folder is currently open - such as a window still running an older build.</summary>
    private static bool IsInUse(string directory)
    {
        foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
        {
            try
            {
                // An exclusive read-write open fails on a file another process holds, or on one
                // this process cannot open, and either counts as in use.
                using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
            }
            catch
            {
                return true;
            }
        }

        return false;
    }
    #endregion
}
