/*
 * Keeps a per-channel activity table that is rebuilt from chunked full snapshots or advanced by
 * single-step deltas, each stamped with an epoch, generation and revision. Reset fixes the epoch
 * and empties everything, and both Apply overloads funnel into ApplyChunk. ApplyChunk validates
 * each chunk, gathers chunks in index order into a pending assembly, and commits the assembly only
 * when its last chunk arrives. A commit publishes a fresh array that Rows reads without locking.
 * Changed fires after the lock is released. PartialTimedOut lets a caller abandon an assembly that
 * has stalled for three seconds.
 */
namespace PttVox.Client;

using PttVox.Contracts;
using System.Diagnostics;

internal sealed class ActivityStore
{
    private const int MaximumChunks = 40;
    private const int MaximumRowsPerChunk = 256;
    private readonly Lock _sync = new();
    private readonly Dictionary<int, ActivityRow> _rows = [];
    private Guid _epoch;
    private int _generation;
    /// <summary>
    /// -1 means nothing has been applied yet, so any revision of 0 or more passes the staleness
    /// check.
    /// </summary>
    private long _revision = -1;
    /// <summary>
    /// Replaced as a whole array under the lock and never mutated, so Rows can read it with only a
    /// volatile read.
    /// </summary>
    private ActivityRow[] _view = [];
    private ActivityAssembly? _pending;

    public event Action? Changed;
    public IReadOnlyList<ActivityRow> Rows => Volatile.Read(ref _view);

    public void Reset(Guid epoch)
    {
        lock (_sync)
        {
            _epoch = epoch;
            _generation = 0;
            _revision = -1;
            _pending = null;
            _rows.Clear();
            Volatile.Write(ref _view, []);
        }
        // Raised outside the lock, so handlers can call back into the store without holding _sync.
        Changed?.Invoke();
    }

    /// <summary>
    /// A from value of -1 marks the chunk as part of a full snapshot rather than a delta.
    /// </summary>
    public bool Apply(ActivitySnapshot snapshot)
        => ApplyChunk(snapshot.Generation, snapshot.Epoch, -1, snapshot.Revision,
            snapshot.Index, snapshot.Count, snapshot.Rows);

    public bool Apply(ActivityDeltaBatch delta)
        => ApplyChunk(delta.Generation, delta.Epoch, delta.FromRevision, delta.ToRevision,
            delta.Index, delta.Count, delta.Rows);

    public bool IsCurrent(ActivityWatermark watermark)
    {
        lock (_sync)
        {
            if (watermark.Epoch != _epoch)
                return false;
            // Applied generation 2 at revision 7: watermark (2,7) and (1,99) are current, while
            // (2,8) and (3,0) are not.
            return watermark.Generation < _generation ||
                (watermark.Generation == _generation && watermark.Revision <= _revision);
        }
    }

    public bool PartialTimedOut()
    {
        lock (_sync)
        {
            // Clearing the stalled assembly means the next chunk has to restart at index 0.
            if (_pending == null ||
                Stopwatch.GetElapsedTime(_pending.Started) < TimeSpan.FromSeconds(3))
                return false;
            _pending = null;
            return true;
        }
    }

    private bool ApplyChunk(
        int generation,
        Guid epoch,
        long from,
        long to,
        int index,
        int count,
        ActivityRow[] rows)
    {
        var full = from < 0;
        lock (_sync)
        {
            // Malformed chunks, or chunks from another epoch, are refused with false.
            if (epoch != _epoch || generation < 1 || to < 0 ||
                count is < 1 or > MaximumChunks ||
                index < 0 || index >= count || rows == null || rows.Length > MaximumRowsPerChunk)
                return false;
            // Data at or behind what is already applied is acknowledged as success without any
            // change.
            if (generation < _generation || (generation == _generation && to <= _revision))
                return true;
            // A delta must advance exactly one revision within the current generation, so at
            // revision 5 only 5→6 is accepted.
            if (!full && (generation != _generation || from != _revision || to != from + 1))
                return false;
            // A new assembly starts when none is pending, or when a full snapshot of a newer
            // generation displaces the current one.
            if (_pending == null || (full && generation > _pending.Generation))
            {
                if (index != 0)
                    return false;
                _pending = new ActivityAssembly(generation, from, to, count);
            }
            var pending = _pending;
            if (pending.Generation != generation || pending.From != from ||
                pending.To != to || pending.Count != count)
                return false;
            // A re-sent earlier chunk is ignored and returns true, while a gap returns false.
            if (index < pending.Next)
                return true;
            if (index != pending.Next)
                return false;
            foreach (var row in rows)
            {
                // One invalid or duplicate channel row discards the whole assembly, not just this
                // chunk.
                if (row == null || !VoiceProtocol.IsChannel(row.ChannelId) ||
                    row.Listeners is < 0 or > 65535 ||
                    row.Recent is < 0 or > 4 || !pending.Rows.TryAdd(row.ChannelId, row))
                {
                    _pending = null;
                    return false;
                }
            }
            pending.Next++;
            if (pending.Next != count)
                return true;
            // A full snapshot replaces the table, while a delta merges into it.
            if (full)
                _rows.Clear();
            foreach (var (channel, row) in pending.Rows)
            {
                // Channels that are not live and have no recent activity or listeners are removed
                // rather than stored.
                if (!row.Live && row.Recent == 0 && row.Listeners == 0)
                    _rows.Remove(channel);
                else
                    _rows[channel] = row;
            }
            _generation = generation;
            _revision = to;
            _pending = null;
            Volatile.Write(ref _view, [.. _rows.Values]);
        }
        Changed?.Invoke();
        return true;
    }

    private sealed class ActivityAssembly(int generation, long from, long to, int count)
    {
        public int Generation { get; } = generation;
        public long From { get; } = from;
        public long To { get; } = to;
        public int Count { get; } = count;
        /// <summary>
        /// Timestamp read by PartialTimedOut for its three-second limit.
        /// </summary>
        public long Started { get; } = Stopwatch.GetTimestamp();
        public int Next { get; set; }
        public Dictionary<int, ActivityRow> Rows { get; } = [];
    }
}
