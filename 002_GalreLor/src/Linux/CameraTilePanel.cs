using Avalonia;
using Avalonia.Controls;
using GalreLor.Core.Media;

namespace GalreLor.Linux;

/// <summary>
/// Lays the camera tiles out with <see cref="VideoGridLayout.Arrange"/>: rows of equal height,
/// each tile as wide as its picture's aspect ratio asks.
/// </summary>
internal sealed class CameraTilePanel : Panel
{
    private const double TileGap = 8;

    public static readonly AttachedProperty<double> AspectRatioProperty =
        AvaloniaProperty.RegisterAttached<CameraTilePanel, Control, double>("AspectRatio", VideoGridLayout.DefaultTileAspectRatio);

    /// <summary>
    /// A tile's aspect ratio change re-runs this panel's arrange, so the rows reflow without a
    /// re-measure.
    /// </summary>
    static CameraTilePanel() => AffectsParentArrange<CameraTilePanel>(AspectRatioProperty);

    public static void SetAspectRatio(Control tile, double aspectRatio) => tile.SetValue(AspectRatioProperty, aspectRatio);

    protected override Size MeasureOverride(Size availableSize)
    {
        foreach (var child in Children)
            child.Measure(availableSize);
        // An unbounded axis reports 0, because the panel takes whatever space it is given and has
        // no natural size of its own.
        return new Size(
            double.IsInfinity(availableSize.Width) ? 0 : availableSize.Width,
            double.IsInfinity(availableSize.Height) ? 0 : availableSize.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // The loop below relies on Arrange returning one rectangle per ratio, in the order of
        // Children.
        var tiles = VideoGridLayout.Arrange(
            Children.Select(child => child.GetValue(AspectRatioProperty)).ToList(), finalSize.Width, finalSize.Height, TileGap);
        for (var index = 0; index < Children.Count; index++)
            Children[index].Arrange(new Rect(tiles[index].Left, tiles[index].Top, tiles[index].Width, tiles[index].Height));
        return finalSize;
    }
}
