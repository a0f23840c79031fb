using System.ComponentModel;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using GalreLor.Core.Media;

namespace GalreLor.Linux;

/// <summary>
/// The controls of one participant's tile in the camera grid. The tile follows its participant's
/// name and latest camera frame until <see cref="Detach"/>; frame changes come from background
/// threads and are drawn on the UI thread, only the newest of those waiting.
/// </summary>
internal sealed class CameraTileControls
{
    private readonly ParticipantVideoModel _participant;
    private int _refreshQueued;
    private bool _detached;

    public CameraTileControls(ParticipantVideoModel participant)
    {
        _participant = participant;
        Picture = new Image { Stretch = Stretch.Uniform };
        Name = new TextBlock
        {
            Foreground = Brushes.White,
            Background = Brush.Parse("#A0000000"),
            Padding = new Thickness(8, 3),
            Margin = new Thickness(8),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        Root = new Border
        {
            Background = Brush.Parse("#1c2431"),
            CornerRadius = new CornerRadius(8),
            ClipToBounds = true,
            Child = new Grid { Children = { Picture, Name } }
        };
        participant.PropertyChanged += OnParticipantChanged;
        Refresh();
    }

    public Border Root { get; }
    public Image Picture { get; }
    public TextBlock Name { get; }

    /// <summary>Stops following the participant and releases the shown frame.</summary>
    public void Detach()
    {
        _detached = true;
        _participant.PropertyChanged -= OnParticipantChanged;
        var shown = Picture.Source as Bitmap;
        Picture.Source = null;
        shown?.Dispose();
    }

    private void OnParticipantChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The tile shows no level meter; the level changes many times a second while someone speaks.
        if (e.PropertyName == nameof(ParticipantVideoModel.AudioLevel))
            return;
        if (Interlocked.Exchange(ref _refreshQueued, 1) == 0)
            Dispatcher.UIThread.Post(Refresh);
    }

    private void Refresh()
    {
        Volatile.Write(ref _refreshQueued, 0);
        if (_detached)
            return;
        Name.Text = _participant.DisplayName;
        CameraTilePanel.SetAspectRatio(Root, _participant.AspectRatio);
        Bitmap? frame = null;
        if (_participant.CameraJpeg is { } jpeg)
        {
            try
            {
                frame = new Bitmap(new MemoryStream(jpeg));
            }
            catch (Exception error)
            {
                // A frame that does not decode leaves the last one shown.
                Trace.WriteLine("alreDex Avalonia camera frame could not be decoded: " + error.Message);
                return;
            }
        }
        var previous = Picture.Source as Bitmap;
        Picture.Source = frame;
        previous?.Dispose();
    }
}
