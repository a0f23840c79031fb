using GalreLor.Core.Media;
using Xunit;

namespace GalreLor.Tests;

public class MediaLibraryTests
{
    [Fact]
    public void Jpeg_size_is_read_from_the_frame_header()
    {
        byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 0x00, 0x04, 0x00, 0x00, 0xFF, 0xC4, 0x00, 0x02, 0xFF, 0xC2, 0x00, 0x0B, 0x08, 0x01, 0xE0, 0x02, 0x80];
        Assert.True(JpegImageInfo.TryReadSize(jpeg, out var width, out var height));
        Assert.Equal((640, 480), (width, height));
        // With the last byte dropped, the size cannot be read and the call must fail.
        Assert.False(JpegImageInfo.TryReadSize(jpeg[..^1], out _, out _));
        Assert.False(JpegImageInfo.TryReadSize([0xFF, 0xD8, 0xFF, 0xDA, 0x00, 0x02], out _, out _));
    }

    [Fact]
    public void Video_grid_sorts_pages_and_arranges_rows()
    {
        var local = new ParticipantVideoModel(Guid.NewGuid(), "Zoe", isLocal: true);
        var anna = new ParticipantVideoModel(Guid.NewGuid(), "Anna", isLocal: false);
        var ben = new ParticipantVideoModel(Guid.NewGuid(), "Ben", isLocal: false);
        // The local participant sorts first, then the others by name.
        var sorted = VideoGridLayout.Sort([ben, local, anna], local.ClientId);
        Assert.Equal([local, anna, ben], sorted);
        Assert.Equal(2, VideoGridLayout.PageCount(10));
        // Page index 1 is the second page. With two per page it holds only Ben.
        Assert.Equal([ben], VideoGridLayout.GetPage(sorted, 1, pageSize: 2));
        // NaN falls back to the default ratio, and 5 is clamped to the maximum.
        Assert.Equal(VideoGridLayout.DefaultTileAspectRatio, VideoGridLayout.ClampAspectRatio(double.NaN));
        Assert.Equal(VideoGridLayout.MaxTileAspectRatio, VideoGridLayout.ClampAspectRatio(5));

        // Two 16:9 tiles in 1000 by 1000 with no gap stack in two rows, each 500 high. Each tile
        // is 500·16/9 ≈ 888.9 wide and centred, so its left edge is ≈ 55.6.
        var tiles = VideoGridLayout.Arrange([16d / 9d, 16d / 9d], 1000, 1000, 0);
        Assert.Equal(500, tiles[0].Height, 6);
        Assert.Equal(500, tiles[1].Top, 6);
        Assert.Equal((1000 - 500 * 16d / 9d) / 2, tiles[1].Left, 6);
        // An area of zero width yields default tiles.
        Assert.All(VideoGridLayout.Arrange([1d, 1d], 0, 100, 0), tile => Assert.Equal(default, tile));
    }
}
