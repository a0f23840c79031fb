using GalreLor.Core.Audio;
using Xunit;

namespace GalreLor.Tests;

public class RecordingAudioTimelineTests
{
    private const int Hold = RecordingAudioTimeline.HoldSamples;

    [Fact]
    public void Sources_are_mixed_on_the_timeline_and_the_newest_samples_are_held()
    {
        var timeline = new RecordingAudioTimeline();
        // The index is where a block ends. The microphone samples cover 100 to 103, and the
        // playback samples cover 102 and 103.
        timeline.Add(RecordingAudioSource.Microphone, [1, 1, 1, 1], 104);
        timeline.Add(RecordingAudioSource.RoomPlayback, [2, 2], 104);

        // Drain holds back the newest Hold samples, so draining up to 102 + Hold releases samples
        // 0 to 101.
        var held = timeline.Drain(102 + Hold);
        Assert.Equal(0, held.StartSampleIndex);
        Assert.Equal(102, held.Samples.Length);
        Assert.Equal(new short[] { 0, 1, 1 }, held.Samples[99..]);

        // DrainTail releases everything up to 106 without holding any back. Samples 102 and 103
        // mix to 1 + 2 = 3, and 104 and 105 are silence.
        var tail = timeline.DrainTail(106);
        Assert.Equal(new RecordingAudioTimeline.AudioBlock(tail.Samples, 102), tail);
        Assert.Equal(new short[] { 3, 3, 0, 0 }, tail.Samples);
        Assert.True(timeline.Drain(106 + Hold).IsEmpty);
        Assert.Equal(106, timeline.DrainedSampleCount);
    }

    [Fact]
    public void Late_samples_are_dropped_and_a_drifting_source_is_resynced()
    {
        var timeline = new RecordingAudioTimeline();
        timeline.Add(RecordingAudioSource.Microphone, [1, 1], 10);
        timeline.DrainTail(12);
        // Follows on from the first block at 10, and 10 and 11 are already drained.
        timeline.Add(RecordingAudioSource.Microphone, [5, 5, 5], 12);
        Assert.Equal(2, timeline.LateSampleCount);

        var jump = RecordingAudioTimeline.ResyncThresholdSamples + 100;
        // A jump past the threshold triggers a resync: the block lands at its own end, and samples
        // 13 to 10 + jump are skipped, which is jump - 2 samples.
        timeline.Add(RecordingAudioSource.Microphone, [7, 7], 13 + jump);
        Assert.Equal(1, timeline.ResyncCount);
        Assert.Equal(jump - 2, timeline.SkippedSampleCount);

        var block = timeline.DrainTail(13 + jump);
        Assert.Equal(new short[] { 5, 0 }, block.Samples[..2]);
        Assert.Equal(new short[] { 0, 7, 7 }, block.Samples[^3..]);

        timeline.Reset();
        Assert.Equal(0, timeline.ResyncCount + timeline.LateSampleCount + timeline.DrainedSampleCount);
    }
}
