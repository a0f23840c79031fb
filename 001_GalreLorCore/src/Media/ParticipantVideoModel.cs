using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GalreLor.Core.Media;

/// <summary>
/// A participant's tile in the camera grid. <see cref="RoomMediaCoordinator"/> keeps it up to
/// date and raises <see cref="PropertyChanged"/> on whatever thread the change came from.
/// </summary>
public sealed class ParticipantVideoModel : INotifyPropertyChanged
{
    private string _displayName;
    private bool _cameraSending;
    private byte[]? _cameraJpeg;
    private double _aspectRatio = VideoGridLayout.DefaultTileAspectRatio;
    private double _audioLevel;

    public ParticipantVideoModel(Guid clientId, string displayName, bool isLocal)
    {
        ClientId = clientId;
        _displayName = displayName;
        IsLocal = isLocal;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public Guid ClientId { get; }
    public bool IsLocal { get; }

    public string DisplayName
    {
        get => _displayName;
        set => Set(ref _displayName, value);
    }

    /// <summary>The room's media state lists this participant as sending camera frames.</summary>
    public bool CameraSending
    {
        get => _cameraSending;
        set => Set(ref _cameraSending, value);
    }

    /// <summary>The latest camera frame, or null while none is shown.</summary>
    public byte[]? CameraJpeg
    {
        get => _cameraJpeg;
        set
        {
            // The tile takes its shape from the frame; a frame whose size cannot be read keeps the
            // last shape.
            if (value is not null && JpegImageInfo.TryReadSize(value, out var width, out var height))
            {
                Set(ref _aspectRatio, (double)width / height, nameof(AspectRatio));
            }

            Set(ref _cameraJpeg, value);
        }
    }

    /// <summary>Width over height of the latest camera frame; 16:9 before the first one.</summary>
    public double AspectRatio => _aspectRatio;

    /// <summary>The speaking level, 0..1, see <see cref="AudioLevelMeter"/>.</summary>
    public double AudioLevel
    {
        get => _audioLevel;
        set => Set(ref _audioLevel, value);
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
