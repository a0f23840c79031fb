namespace GalreLor.Linux;

/// <summary>The limits of a demo or trial room as the server announces them.</summary>
internal sealed record TrialSessionLimits(int JoinWindowMinutes, int RoomDurationMinutes, int MaxParticipants);
