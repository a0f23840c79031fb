namespace GalreLor.Linux.Platform;

/// <summary>
/// Finds a command-line tool the way the shell would: the first executable file of that name in
/// the directories of PATH.
/// </summary>
internal static class ExecutableLocator
{
    /// <summary>
    /// Returns the full path, or null when no directory of PATH holds an executable of that name.
    /// A name containing a slash is taken as a path and only checked.
    /// </summary>
    public static string? Find(string name)
    {
        if (name.Contains('/'))
            return IsExecutable(name) ? Path.GetFullPath(name) : null;

        var searchPath = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        foreach (var directory in searchPath.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(directory, name);
            if (IsExecutable(candidate))
                return candidate;
        }
        return null;
    }

    private static bool IsExecutable(string path)
    {
        const UnixFileMode anyExecute = UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute;
        return File.Exists(path) && (OperatingSystem.IsWindows() || (File.GetUnixFileMode(path) & anyExecute) != 0);
    }
}
