namespace QuavoVex;

/// <summary>Binary media message types.</summary>
public enum MediaKind : byte
{
    CameraJpeg = 1,

    ScreenJpeg = 2,

    /// <summary>
    /// Changed screen tiles, each encoded as its own JPEG.
    /// </summary>
    ScreenDelta = 3
}

/// <summary>Control message commands for guest file transfer.</summary>
public enum FileTransferCommand : byte
{
    Start = 0,
    Chunk = 1,
    End = 2,
    Cancel = 3
}
