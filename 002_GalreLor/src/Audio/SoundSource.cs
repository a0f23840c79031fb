using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace GalreLor.Audio;

/// <summary>
/// A source whose sound can be sent to the remote audio input.
/// </summary>
internal sealed record SoundSourceOption(
    int ProcessId,
    bool IncludeProcessTree,
    string Label,
    string? ExecutableName = null)
{
    /// <summary>Whether two options select the same audio source. The label may describe a shared host class.</summary>
    internal bool SameSourceAs(SoundSourceOption? other) =>
        other is not null
        && other.IncludeProcessTree == IncludeProcessTree
        && (!IncludeProcessTree || string.Equals(other.ExecutableName, ExecutableName, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// Enumerates the programs that can be used as a sound source. The list is built anew each
/// time it is requested, so it reflects what is playing at that moment.
/// </summary>
internal static class SoundSourceCatalog
{
    private const uint TH32CS_SNAPPROCESS = 0x00000002;
    private static readonly IntPtr INVALID_HANDLE_VALUE = new(-1);

    /// <summary>
    /// Must match the native PROCESSENTRY32W layout; the pointer-sized heap field shifts later
    /// fields between 32- and 64-bit, and 260 is MAX_PATH for the file name.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PROCESSENTRY32W
    {
        public uint dwSize;
        public uint cntUsage;
        public uint th32ProcessID;
        public IntPtr th32DefaultHeapID;
        public uint th32ModuleID;
        public uint cntThreads;
        public uint th32ParentProcessID;
        public int pcPriClassBase;
        public uint dwFlags;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szExeFile;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processId);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool Process32FirstW(IntPtr snapshot, ref PROCESSENTRY32W entry);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool Process32NextW(IntPtr snapshot, ref PROCESSENTRY32W entry);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    /// <summary>The choice that captures all computer sound except this application's own.</summary>
    internal static SoundSourceOption AllExceptThisApp() =>
        new(Environment.ProcessId, false, "All computer sound (except AlreDex)");

    /// <summary>
    /// Applications currently making sound, grouped by their top-level ancestor: a browser offers a
    /// single entry even when several of its processes hold audio sessions. AlreDex
    /// is never listed since its own playback must not be sent back to the remote computer.
    /// </summary>
    internal static IReadOnlyList<SoundSourceOption> GetApps()
    {
        // Taken once, before sessions are read, so a program started afterwards is missing from it
        // and counts as its own top process.
        var processes = SnapshotProcesses();
        var ownProcessId = Environment.ProcessId;
        // Keyed by top process id, so all sessions of one program fold into a single entry.
        var grouped = new Dictionary<int, (bool Active, string BestName)>();

        using var enumerator = new MMDeviceEnumerator();
        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
        {
            using (device)
            {
                SessionCollection sessions;
                try
                {
                    // A device whose session manager cannot be opened is skipped instead of
                    // failing the whole list.
                    sessions = device.AudioSessionManager.Sessions;
                }
                catch (COMException)
                {
                    continue;
                }

                for (var index = 0; index < sessions.Count; index++)
                {
                    using var session = sessions[index];

                    // The system sounds session and expired sessions have no program to capture.
                    if (session.IsSystemSoundsSession || session.State == AudioSessionState.AudioSessionStateExpired)
                    {
                        continue;
                    }

                    var processId = (int)session.GetProcessID;
                    // Process id 0 names no program; sessions of this application or any of its
                    // child processes are never offered.
                    if (processId == 0 || IsInTreeOf(processId, ownProcessId, processes))
                    {
                        continue;
                    }

                    var topId = FindTopProcess(processId, processes);
                    var isActive = session.State == AudioSessionState.AudioSessionStateActive;
                    var sessionName = session.DisplayName;

                    if (grouped.TryGetValue(topId, out var existing))
                    {
                        // An entry is active if any of its sessions is; the first session name
                        // seen is kept.
                        grouped[topId] = (existing.Active || isActive, existing.BestName ?? sessionName);
                    }
                    else
                    {
                        grouped[topId] = (isActive, sessionName);
                    }
                }
            }
        }

        // Active programs come first, then by label ignoring case. ExecutableName is null when the
        // top process is absent from the snapshot.
        return grouped
            .Select(entry => (
                Option: new SoundSourceOption(
                    entry.Key,
                    true,
                    DescribeProcess(entry.Key, entry.Value.BestName),
                    processes.TryGetValue(entry.Key, out var process) ? process.Name : null),
                entry.Value.Active))
            .OrderByDescending(item => item.Active)
            .ThenBy(item => item.Option.Label, StringComparer.CurrentCultureIgnoreCase)
            .Select(item => item.Option)
            .ToList();
    }

    /// <summary>
    /// Finds which process the remembered choice refers to now. Returns null when a remembered
    /// named program is not running.
    /// </summary>
    internal static SoundSourceOption? ResolveRunning(SoundSourceOption remembered)
    {
        // An all-sound choice is rebuilt with this run's own process id, since the remembered id
        // belongs to an earlier run.
        if (!remembered.IncludeProcessTree)
        {
            return AllExceptThisApp();
        }

        if (string.IsNullOrEmpty(remembered.ExecutableName))
        {
            return null;
        }

        var processes = SnapshotProcesses();
        // Matches by executable name, not id, because a restarted program gets a new id. Only a
        // process that is its own top counts, so a helper child is never picked; with several such
        // instances, dictionary order decides.
        foreach (var entry in processes)
        {
            if (string.Equals(entry.Value.Name, remembered.ExecutableName, StringComparison.OrdinalIgnoreCase)
                && FindTopProcess(entry.Key, processes) == entry.Key)
            {
                return remembered with { ProcessId = entry.Key };
            }
        }

        return null;
    }

    /// <summary>
    /// Climbs to the topmost ancestor that still carries the same executable, so that a browser's
    /// GPU or audio helper is represented by the browser itself rather than listed separately.
    /// Stops at the first change of executable, which keeps an unrelated parent launcher out.
    /// </summary>
    private static int FindTopProcess(int processId, Dictionary<int, (int ParentId, string Name)> processes)
    {
        var current = processId;
        // The depth cap ends the climb if parent ids form a cycle. Example: app.exe 400 under
        // app.exe 300 under shell.exe 10 resolves to 300.
        for (var depth = 0; depth < 32; depth++)
        {
            if (!processes.TryGetValue(current, out var info)
                || !processes.TryGetValue(info.ParentId, out var parent)
                || !string.Equals(parent.Name, info.Name, StringComparison.OrdinalIgnoreCase))
            {
                return current;
            }

            current = info.ParentId;
        }

        return current;
    }

    private static bool IsInTreeOf(int processId, int ancestorId, Dictionary<int, (int ParentId, string Name)> processes)
    {
        var current = processId;
        // True when processId is the ancestor itself. The walk ends at a missing entry or a
        // process that is its own parent, and the cap of 64 ends any cycle.
        for (var depth = 0; depth < 64; depth++)
        {
            if (current == ancestorId)
            {
                return true;
            }

            if (!processes.TryGetValue(current, out var info) || info.ParentId == current)
            {
                return false;
            }

            current = info.ParentId;
        }

        return false;
    }

    /// <summary>
    /// Label preference: file description, then session display name, then process name; "Process
    /// N" when the process has exited.
    /// </summary>
    private static string DescribeProcess(int processId, string? sessionName)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            try
            {
                var description = process.MainModule?.FileVersionInfo.FileDescription;
                if (!string.IsNullOrWhiteSpace(description))
                {
                    return description.Trim();
                }
            }
            catch
            {
                // Access to restricted modules is denied for some programs.
            }

            // A display name starting with '@' is an indirect resource reference, not readable
            // text.
            if (!string.IsNullOrWhiteSpace(sessionName) && !sessionName.StartsWith('@'))
            {
                return sessionName.Trim();
            }

            return process.ProcessName;
        }
        catch
        {
            return $"Process {processId}";
        }
    }

    /// <summary>
    /// Returns an empty map when the snapshot fails; callers then treat every process as its own
    /// top and none as a child of this application.
    /// </summary>
    private static Dictionary<int, (int ParentId, string Name)> SnapshotProcesses()
    {
        var processes = new Dictionary<int, (int ParentId, string Name)>();
        var snapshot = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
        if (snapshot == INVALID_HANDLE_VALUE)
        {
            return processes;
        }

        try
        {
            // dwSize must be set before the first call, or Process32FirstW fails.
            var entry = new PROCESSENTRY32W
            {
                dwSize = (uint)Marshal.SizeOf<PROCESSENTRY32W>()
            };
            if (!Process32FirstW(snapshot, ref entry))
            {
                return processes;
            }

            do
            {
                processes[(int)entry.th32ProcessID] = ((int)entry.th32ParentProcessID, entry.szExeFile);
            }
            while (Process32NextW(snapshot, ref entry));
        }
        finally
        {
            CloseHandle(snapshot);
        }

        return processes;
    }
}
