namespace GalreLor.Core.Media;

/// <summary>A participant's tile in the camera grid.</summary>
public sealed class ParticipantVideoModel
{
    public ParticipantVideoModel(Guid clientId, string displayName, bool isLocal)
    {
        ClientId = clientId;
        DisplayName = displayName;
        IsLocal = isLocal;
    }

    public Guid ClientId { get; }
    public string DisplayName { get; set; }
    public bool IsLocal { get; }
    public bool CameraSending { get; set; }
}
