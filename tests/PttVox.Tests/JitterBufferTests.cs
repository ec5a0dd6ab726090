using PttVox.Audio;

namespace PttVox.Tests;

public class JitterBufferTests
{
    [Fact]
    public void BurstWhilePlayingKeepsPlayingTheOldestHeldPacket()
    {
        var buffer = new JitterBuffer();
        buffer.Add(0, [0]);
        Assert.True(buffer.Read(out var first));
        Assert.Equal(new byte[] { 0 }, first);

        // A burst of nine overflows the eight frames held (packet 1 goes), then one packet arrives per read.
        for (var sequence = 1; sequence <= 9; sequence++) buffer.Add(sequence, [(byte)sequence]);
        // Eight frames are held, so each read gives the packet eight behind the one about to be
        // added: at 10 it reads 2.
        for (var sequence = 10; sequence < 30; sequence++)
        {
            Assert.True(buffer.Read(out var packet));
            Assert.Equal(new[] { (byte)(sequence - 8) }, packet);
            buffer.Add(sequence, [(byte)sequence]);
        }
    }
}
