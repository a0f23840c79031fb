using System.Buffers.Binary;
using System.IO.Hashing;

namespace GalreLor.Core.Media;

/// <summary>
/// What a receiver does with an incoming screen frame, including asking for a fresh key frame.
/// </summary>
public enum ScreenDeltaReceiveAction
{
    Apply,
    Discard,
    DiscardAndRequestKeyFrame,
}

public enum ScreenPanAxis
{
    None,
    Horizontal,
    Vertical,
}

public enum ScreenFrameKind
{
    KeyFrame,
    Delta,
    Heartbeat,
    Skip,
}
