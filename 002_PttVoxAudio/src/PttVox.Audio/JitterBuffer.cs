/*
 * Reorders incoming packets by sequence number for playback and holds at most eight. Add rejects
 * sequences already read or already held, and drops the oldest packet when over capacity. Read
 * hands out one sequence at a time, starting from the lowest held key. Arrival times drive Read's
 * end-of-stream check and RemainingLead.
 */
using System.Diagnostics;

namespace PttVox.Audio;

internal sealed class JitterBuffer
{
    private const int MaximumFrames = 8;
    private const double ReceiveInactivityLimitMilliseconds = 120;
    private readonly SortedDictionary<long, byte[]> packets = [];
    private long next = -1;
    private long lastArrival;
    private long firstArrival;

    public bool Add(long sequence, byte[] packet)
    {
        // next stays -1 until the first Read, so before that only duplicates are rejected.
        if (sequence < next || !packets.TryAdd(sequence, packet))
        {
            return false;
        }

        if (firstArrival == 0)
        {
            firstArrival = Stopwatch.GetTimestamp();
        }

        lastArrival = Stopwatch.GetTimestamp();
        if (packets.Count > MaximumFrames)
        {
            packets.Remove(packets.First().Key);
            if (next >= 0) next = packets.First().Key;
        }

        return true;
    }

    public bool Read(out byte[]? packet)
    {
        packet = null;
        if (next < 0)
        {
            if (packets.Count == 0)
            {
                return false;
            }

            next = packets.First().Key;
        }

        // Jumps forward after a long gap: with next at 10 and the lowest key at 18, reading
        // resumes at 18.
        if (packets.Count > 0 && packets.First().Key - next >= MaximumFrames)
        {
            next = packets.First().Key;
        }

        if (packets.Count == 0 &&
            Stopwatch.GetElapsedTime(lastArrival).TotalMilliseconds >= ReceiveInactivityLimitMilliseconds)
        {
            return false;
        }

        // A missing sequence still returns true with a null packet, so the caller sees the gap and
        // next advances past it.
        packets.Remove(next++, out packet);
        return true;
    }

    public TimeSpan RemainingLead(int milliseconds) =>
        TimeSpan.FromMilliseconds(milliseconds) - Stopwatch.GetElapsedTime(firstArrival);
}
