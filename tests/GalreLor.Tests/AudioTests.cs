using GalreLor.Core.Audio;
using GalreLor.Core.Media;
using Xunit;

namespace GalreLor.Tests;

public class AudioTests
{
    [Fact]
    public void Fifo_drops_the_oldest_samples_and_wraps_around()
    {
        // With room for 4 samples, this works through a partial read, a write that fills the
        // buffer, and a write of 6 that overflows it. Only the newest 4 samples (3, 4, 5, 6)
        // survive the overflow.
        var fifo = new PcmFifo(4);
        fifo.Write([1, 2, 3]);
        var first = new short[2];
        Assert.Equal(2, fifo.Read(first));
        // One sample (3) is still buffered, so writing four more makes five, and the oldest (3) is
        // dropped.
        fifo.Write([4, 5, 6, 7]);
        var rest = new short[8];
        Assert.Equal(4, fifo.Read(rest));
        Assert.Equal(new short[] { 4, 5, 6, 7 }, rest[..4]);
        fifo.Write([1, 2, 3, 4, 5, 6]);
        Assert.Equal(4, fifo.Read(rest));
        Assert.Equal(new short[] { 3, 4, 5, 6 }, rest[..4]);
    }

    [Fact]
    public void Mixer_saturates_and_resampler_interpolates()
    {
        short[] mix = [30000, -30000, 5];
        // 30000 + 10000 saturates at short.MaxValue. The third sample has no counterpart in the
        // shorter source, so it stays 5.
        PcmMixer.MixInto(mix, [10000, -10000]);
        Assert.Equal(new short[] { short.MaxValue, short.MinValue, 5 }, mix);

        // Doubling the rate puts a midpoint between samples, and the last sample is held: 0, 50,
        // 100, 100. Halving it keeps every other sample: 0 and 200.
        Assert.Equal(new short[] { 0, 50, 100, 100 }, PcmResampler.Resample([0, 100], 8000, 16000));
        Assert.Equal(new short[] { 0, 200 }, PcmResampler.Resample([0, 100, 200, 300], 16000, 8000));
        Assert.Empty(PcmResampler.Resample([], 8000, 16000));
    }

    [Fact]
    public void Level_meter_maps_decibels_and_releases_slowly()
    {
        Assert.Equal(3276, AudioLevelMeter.RootMeanSquare([0xCC, 0x0C, 0x34, 0xF3, 0x01]));
        Assert.Equal(0.6, AudioLevelMeter.FromRms(3277), 2);
        Assert.Equal(0, AudioLevelMeter.FromRms(50));
        Assert.Equal(1, AudioLevelMeter.FromRms(40000));
        // A rise happens at once. A fall goes about 0.1 per 45 ms and never below the target
        // level.
        Assert.Equal(0.8, AudioLevelMeter.Advance(0.2, 0.8, TimeSpan.Zero));
        Assert.Equal(0.7, AudioLevelMeter.Advance(0.8, 0.0, TimeSpan.FromMilliseconds(45)), 6);
        Assert.Equal(0.5, AudioLevelMeter.Advance(0.8, 0.5, TimeSpan.FromSeconds(1)));
    }
}
