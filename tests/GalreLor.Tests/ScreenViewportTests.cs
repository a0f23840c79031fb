using GalreLor.Core.Media;
using Xunit;

namespace GalreLor.Tests;

public class ScreenViewportTests
{
    [Fact]
    public void Wide_picture_fits_then_fills_the_height_above_the_band()
    {
        var viewport = new ScreenViewport();
        // 1600 x 900 scaled by 0.5 gives 800 x 450, centred at y = (800 - 450) / 2 = 175. The 175
        // px below it holds the fill button.
        viewport.Update(1600, 900, 800, 800);
        var fit = viewport.Layout;
        Assert.Equal(new ViewRect(0, 175, 800, 450), fit.Image);
        Assert.True(fit.FillOffered);
        Assert.False(fit.IsFilled);
        Assert.Equal(new ViewRect(0, 625, 800, 175), fit.FillButtonSlot);

        viewport.SetFillPreferred(true);
        var fill = viewport.Layout;
        Assert.Equal(ScreenPanAxis.Vertical, fill.Axis);
        // Filling leaves a 48 px band at the bottom. The image grows to the 752 px picture height,
        // about 1337 px wide, centred on x = 400.
        Assert.Equal(new ViewRect(0, 0, 800, 752), fill.Picture);
        Assert.Equal(new ViewRect(0, 752, 800, 48), fill.Band);
        Assert.Equal(752, fill.Image.Height);
        Assert.Equal(400 - (fill.Image.Width / 2), fill.Image.X, 6);
        // The overview window shows the visible share of the image: 800 / image width.
        Assert.Equal(fill.Overview.Width * 800 / fill.Image.Width, fill.OverviewWindow.Width, 6);
        Assert.Equal(fill.OverviewWindow.X - fill.Overview.X, fill.OverviewDimBefore.Width, 6);
        Assert.True(fill.Overview.X + fill.Overview.Width < fill.FitButton.X && fill.FitButton.X < fill.FollowButton.X);

        // A square picture already fills the square view, so fill is not offered.
        viewport.Update(1000, 1000, 800, 800);
        Assert.False(viewport.Layout.FillOffered);
        Assert.Equal(ScreenPanAxis.None, viewport.Layout.Axis);
    }

    [Fact]
    public void Pans_by_drag_wheel_and_overview_and_follows_the_pointer()
    {
        var viewport = new ScreenViewport();
        viewport.SetFillPreferred(true);
        viewport.Update(1600, 900, 800, 800);
        var start = viewport.Layout.Image.X;

        // Dragging moves the image by -100 and stops following the pointer.
        Assert.True(viewport.PanByDrag(-100, 40));
        Assert.Equal(start - 100, viewport.Layout.Image.X, 6);
        Assert.False(viewport.FollowPointer);
        // Panning clamps at the image's right edge. Further scrolling reports no movement.
        Assert.True(viewport.PanByScroll(10000));
        Assert.Equal(800, viewport.Layout.Image.X + viewport.Layout.Image.Width, 6);
        Assert.False(viewport.PanByScroll(50));
        var overview = viewport.Layout.Overview;
        Assert.True(viewport.CenterOnOverviewPoint(overview.X, overview.Y));
        Assert.Equal(0, viewport.Layout.Image.X, 6);
        // Dragging a tenth of the overview width pans a tenth of the image width.
        Assert.True(viewport.PanByOverviewDrag(overview.Width / 10, 0));
        Assert.Equal(-viewport.Layout.Image.Width / 10, viewport.Layout.Image.X, 6);

        viewport.Reset();
        viewport.FollowSuspended = true;
        // While follow is suspended, pointer reports start no animation.
        viewport.ReportPointer(1, 0.5);
        Assert.False(viewport.IsAnimating);
        viewport.FollowSuspended = false;
        viewport.ReportPointer(1, 0.5);
        Assert.True(viewport.IsAnimating);
        while (viewport.Advance(0.1))
        {
        }

        Assert.Equal(800, viewport.Layout.Image.X + viewport.Layout.Image.Width, 6);
    }
}
