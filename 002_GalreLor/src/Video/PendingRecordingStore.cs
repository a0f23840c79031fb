/*
 * Keeps each recording's segment files in a folder of its own under a per-user root. A JSON state
 * file in that folder records the target path, room, start time and the names of segments
 * finalized so far. Create makes the folder and writes the state at once, NextSegmentPath hands
 * out numbered file paths, and AddCompletedSegment rewrites the state after each finished segment.
 * On a later start, ScanForPending rebuilds stores from folders that list at least one segment and
 * deletes the rest. Complete removes a folder once its recording is dealt with.
 */
using System.IO;
using System.Text.Json;

namespace GalreLor.Video;

// Disk-backed record of an in-progress recording. Every finalized segment is listed in a state
// file, so segments that were already finished survive a crash and can be found on the next start.
internal sealed class PendingRecordingStore
{
    private const string StateFileName = "recording.json";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly PendingRecordingState state;
    private int issuedSegments;

    private PendingRecordingStore(string folderPath, PendingRecordingState state)
    {
        FolderPath = folderPath;
        this.state = state;
        // Numbering resumes after the listed segments: a store reloaded with three completed names
        // hands out segment_00004.mp4 next.
        issuedSegments = state.CompletedSegments.Count;
    }

    public string FolderPath { get; }

    public static string RootFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GalreLor", "PendingRecordings");

    public static PendingRecordingStore Create(string intendedFinalPath, string roomId)
    {
        // Format N gives 32 hex digits without hyphens, so each recording gets a distinct folder.
        string folderPath = Path.Combine(RootFolder, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folderPath);
        var state = new PendingRecordingState
        {
            IntendedFinalPath = intendedFinalPath,
            RoomId = roomId,
            StartedAtUtc = DateTimeOffset.UtcNow,
            CompletedSegments = new List<string>()
        };
        var store = new PendingRecordingStore(folderPath, state);
        store.Save();
        return store;
    }

    /// <summary>
    /// Pre-increment makes the first path segment_00001.mp4; D5 zero-padding keeps names sorting in
    /// numeric order up to 99999.
    /// </summary>
    public string NextSegmentPath() => Path.Combine(FolderPath, $"segment_{++issuedSegments:D5}.mp4");

    public void AddCompletedSegment(string segmentPath)
    {
        // Only the file name is stored; CompletedSegmentPaths joins it back onto FolderPath on
        // each read.
        state.CompletedSegments.Add(Path.GetFileName(segmentPath));
        Save();
    }

    public IReadOnlyList<string> CompletedSegmentPaths =>
        state.CompletedSegments.Select(name => Path.Combine(FolderPath, name)).ToList();

    public string IntendedFinalPath => state.IntendedFinalPath;

    /// <summary>
    /// Deletes the segment files along with the state, so callers must be done with the segments
    /// first.
    /// </summary>
    public void Complete()
    {
        // Cleanup failures are not fatal; the folder is simply left behind.
        try { Directory.Delete(FolderPath, recursive: true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private void Save()
    {
        string json = JsonSerializer.Serialize(state, JsonOptions);
        string tempStatePath = Path.Combine(FolderPath, StateFileName + ".tmp");
        // Writing to a temporary file and then replacing recording.json means a crash during the
        // write leaves the previous state file in place rather than a truncated one.
        File.WriteAllText(tempStatePath, json);
        File.Move(tempStatePath, Path.Combine(FolderPath, StateFileName), overwrite: true);
    }

    public static List<PendingRecordingInfo> ScanForPending()
    {
        var pending = new List<PendingRecordingInfo>();
        if (!Directory.Exists(RootFolder)) return pending;

        foreach (string folderPath in Directory.EnumerateDirectories(RootFolder))
        {
            string statePath = Path.Combine(folderPath, StateFileName);
            // A folder without a state file holds nothing that can be recovered, so it is removed.
            if (!File.Exists(statePath))
            {
                TryDeleteFolder(folderPath);
                continue;
            }

            PendingRecordingState? state;
            try { state = JsonSerializer.Deserialize<PendingRecordingState>(File.ReadAllText(statePath), JsonOptions); }
            catch (JsonException) { TryDeleteFolder(folderPath); continue; }
            // Deserialize returns null for a JSON null, and a recording that never finished a
            // segment has nothing to recover, so both are discarded.
            if (state is null || state.CompletedSegments.Count == 0)
            {
                TryDeleteFolder(folderPath);
                continue;
            }

            var store = new PendingRecordingStore(folderPath, state);
            pending.Add(new PendingRecordingInfo(store, state.RoomId, state.StartedAtUtc));
        }

        return pending;
    }

    private static void TryDeleteFolder(string folder)
    {
        try { Directory.Delete(folder, recursive: true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    // Persisted state of one recording.
    private sealed class PendingRecordingState
    {
        public string IntendedFinalPath { get; set; } = "";
        public string RoomId { get; set; } = "";
        public DateTimeOffset StartedAtUtc { get; set; }
        public List<string> CompletedSegments { get; set; } = new();
    }
}

internal sealed record PendingRecordingInfo(PendingRecordingStore Store, string RoomId, DateTimeOffset StartedAtUtc);
