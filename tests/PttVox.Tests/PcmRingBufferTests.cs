/*
 * Checks that a four-sample PcmRingBuffer keeps only the newest samples: writing 1 to 6 leaves 3,
 * 4, 5, 6, and a seven-sample write leaves 4, 5, 6, 7.
 */
using PttVox.Audio;

namespace PttVox.Tests;

public class PcmRingBufferTests
{
    [Fact]
    public void OverflowDropsTheOldestSamples()
    {
        var ring = new PcmRingBuffer(4);
        ring.Write([1, 2, 3]);
        Assert.Equal(4, ring.Write([4, 5, 6]));
        var read = new short[6];
        Assert.Equal(4, ring.Read(read));
        Assert.Equal(new short[] { 3, 4, 5, 6, 0, 0 }, read);

        ring.Write([1, 2, 3, 4, 5, 6, 7]);
        Assert.Equal(4, ring.Read(read));
        Assert.Equal(new short[] { 4, 5, 6, 7 }, read[..4]);
    }
}
