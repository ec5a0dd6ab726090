/*
 * Checks the ordering rules of ActivityStore. Snapshot chunks count only once complete and in
 * index order, and a delta applies only from the current revision. Another epoch is rejected, an
 * older revision is accepted without effect, and quiet rows drop out. A false result is what makes
 * SessionController ask for a resync.
 */
using PttVox.Client;
using PttVox.Contracts;

namespace PttVox.Tests;

public class ActivityStoreTests
{
    private static readonly Guid Epoch = Guid.NewGuid();

    /// <summary>
    /// Generation 1 and the same Epoch that Store resets to, so only revision and chunking vary
    /// between cases.
    /// </summary>
    private static ActivitySnapshot Snapshot(long revision, int index, int count, params ActivityRow[] rows) =>
        new(1, Epoch, revision, 0, index, count, rows);

    /// <summary>
    /// One-chunk delta advancing the revision by one, from from to from + 1.
    /// </summary>
    private static ActivityDeltaBatch Delta(long from, params ActivityRow[] rows) =>
        new(1, Epoch, from, from + 1, 0, 1, rows);

    private static ActivityStore Store()
    {
        var store = new ActivityStore();
        store.Reset(Epoch);
        return store;
    }

    [Fact]
    public void ChunkedSnapshotAppliesOnlyWhenCompleteAndInOrder()
    {
        var store = Store();
        // Chunk 1 of 2 before chunk 0 is rejected.
        Assert.False(store.Apply(Snapshot(5, 1, 2, new ActivityRow(2, 1, false, 0))));
        Assert.True(store.Apply(Snapshot(5, 0, 2, new ActivityRow(1, 3, true, 0))));
        // After chunk 0 alone nothing is visible; rows appear only when the whole snapshot is in.
        Assert.Empty(store.Rows);
        Assert.True(store.Apply(Snapshot(5, 1, 2, new ActivityRow(2, 1, false, 0))));
        Assert.Equal([1, 2], store.Rows.Select(row => row.ChannelId).Order());
        // The completed snapshot leaves the store at revision 5, so only a watermark at 5 counts
        // as current.
        Assert.True(store.IsCurrent(new ActivityWatermark(1, Epoch, 5)));
        Assert.False(store.IsCurrent(new ActivityWatermark(1, Epoch, 6)));
    }

    [Fact]
    public void DeltaAppliesOnlyFromTheCurrentRevision()
    {
        var store = Store();
        store.Apply(Snapshot(5, 0, 1, new ActivityRow(1, 3, true, 0)));
        // A delta starting at 6 while the store is at 5 leaves a gap and is rejected.
        Assert.False(store.Apply(Delta(6, new ActivityRow(1, 4, true, 0))));
        // Starting at 5 it applies and replaces the row whole.
        Assert.True(store.Apply(Delta(5, new ActivityRow(1, 4, false, 4))));
        Assert.Equal(new ActivityRow(1, 4, false, 4), Assert.Single(store.Rows));
    }

    [Fact]
    public void AnotherEpochOrAnOlderRevisionChangesNothing()
    {
        var store = Store();
        store.Apply(Snapshot(5, 0, 1, new ActivityRow(1, 3, true, 0)));
        // Another epoch is rejected even at a newer revision.
        Assert.False(store.Apply(Snapshot(8, 0, 1) with { Epoch = Guid.NewGuid() }));
        // A delta starting at 4 is older than the store, so it is accepted but ignored: it reports
        // no gap and causes no resync.
        Assert.True(store.Apply(Delta(4, new ActivityRow(1, 9, false, 0))));
        // A snapshot at the revision already held also changes nothing, so its empty row list does
        // not clear the store.
        Assert.True(store.Apply(Snapshot(5, 0, 1)));
        Assert.Equal(new ActivityRow(1, 3, true, 0), Assert.Single(store.Rows));
    }

    [Fact]
    public void QuietRowLeavesTheView()
    {
        var store = Store();
        store.Apply(Snapshot(5, 0, 1, new ActivityRow(1, 3, true, 0), new ActivityRow(2, 1, false, 0)));
        // Row 1 turns quiet, with no listeners, not live and no recent count, so it is removed
        // rather than kept.
        Assert.True(store.Apply(Delta(5, new ActivityRow(1, 0, false, 0))));
        Assert.Equal(2, Assert.Single(store.Rows).ChannelId);
    }
}
