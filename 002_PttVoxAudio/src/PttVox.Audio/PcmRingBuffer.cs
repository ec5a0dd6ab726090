/*
 * Holds a fixed-capacity circular queue of samples, locked on the array itself; Write makes room
 * by discarding the oldest samples and Read drains from the oldest forward.
 */
namespace PttVox.Audio;

/// <summary>Thread-safe bounded PCM queue; old audio is discarded when playback lags.</summary>
public sealed class PcmRingBuffer
{
    private readonly short[] buffer;
    private int first;
    private int count;

    public PcmRingBuffer(int capacity) => buffer = new short[capacity];

    public int Write(ReadOnlySpan<short> source)
    {
        lock (buffer)
        {
            if (source.Length > buffer.Length)
            {
                // Only the newest capacity samples could survive anyway, so the head of an
                // oversized input is dropped up front.
                source = source[^buffer.Length..];
            }

            // Example: capacity 8, count 6, writing 4 gives overflow 2, so first advances two
            // slots and count falls to 4.
            int overflow = Math.Max(0, count + source.Length - buffer.Length);
            first = (first + overflow) % buffer.Length;
            count -= overflow;

            int writeFirst = (first + count) % buffer.Length;
            int firstLength = Math.Min(source.Length, buffer.Length - writeFirst);
            source[..firstLength].CopyTo(buffer.AsSpan(writeFirst));
            // Copies whatever passed the array end to index 0; this is empty when no wrap occurs.
            source[firstLength..].CopyTo(buffer);
            count += source.Length;
            return count;
        }
    }

    public int Read(Span<short> destination)
    {
        lock (buffer)
        {
            int total = Math.Min(destination.Length, count);
            int firstLength = Math.Min(total, buffer.Length - first);
            buffer.AsSpan(first, firstLength).CopyTo(destination);
            buffer.AsSpan(0, total - firstLength).CopyTo(destination[firstLength..]);
            first = (first + total) % buffer.Length;
            count -= total;
            return total;
        }
    }
}
