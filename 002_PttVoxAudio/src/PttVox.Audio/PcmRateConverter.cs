namespace PttVox.Audio;

/// <summary>Adapts Concentus' fixed 48 kHz PCM to Core Audio's negotiated endpoint format.</summary>
internal sealed class PcmRateConverter
{
    private short previous;
    private bool initialized;

    public void Convert(ReadOnlySpan<short> source, Span<short> destination)
    {
        if (source.Length == destination.Length)
        {
            source.CopyTo(destination);
            return;
        }

        if (!initialized)
        {
            previous = source[0];
            initialized = true;
        }

        for (int index = 0; index < destination.Length; index++)
        {
            // Interleave decoder history with the current frame so a low-rate endpoint does not discard
            // nearly every modulation transition. Integer arithmetic keeps the DSP path deterministic.
            long scaled = (long)(index + 1) * source.Length;
            int previousIndex = (int)(scaled / destination.Length) - 1;
            int remainder = (int)(scaled % destination.Length);
            int left = previousIndex < 0 ? previous : source[previousIndex];
            int right = source[Math.Min(previousIndex + 1, source.Length - 1)];
            destination[index] = (short)(left + ((right - left) * remainder / destination.Length));
        }

        previous = source[^1];
    }
}
