/*
 * MessagePack records for channel activity: snapshots and delta batches split into indexed parts,
 * a revision watermark, and a lease-revocation notice.
 */
using MessagePack;

namespace PttVox.Contracts;

/// <summary>
/// Integer keys fix each field's position in the serialized array, so renumbering them breaks peers
/// using the old layout.
/// </summary>
[MessagePackObject]
public sealed record ActivityRow([property: Key(0)] int ChannelId, [property: Key(1)] int Listeners, [property: Key(2)] bool Live, [property: Key(3)] int Recent);

[MessagePackObject]
public sealed record ActivitySnapshot([property: Key(0)] int Generation, [property: Key(1)] Guid Epoch, [property: Key(2)] long Revision, [property: Key(3)] long UtcMs, [property: Key(4)] int Index, [property: Key(5)] int Count, [property: Key(6)] ActivityRow[] Rows);

/// <summary>
/// FromRevision and ToRevision bound the revision range that this batch of changed rows covers.
/// </summary>
[MessagePackObject]
public sealed record ActivityDeltaBatch([property: Key(0)] int Generation, [property: Key(1)] Guid Epoch, [property: Key(2)] long FromRevision, [property: Key(3)] long ToRevision, [property: Key(4)] int Index, [property: Key(5)] int Count, [property: Key(6)] ActivityRow[] Rows);

[MessagePackObject]
public sealed record ActivityWatermark([property: Key(0)] int Generation, [property: Key(1)] Guid Epoch, [property: Key(2)] long Revision);

[MessagePackObject]
public sealed record TransmitRevoked([property: Key(0)] Guid LeaseId, [property: Key(1)] ProtocolStatus Reason);
