/*
 * MessagePack record for one audio payload, tagged with channel, membership, lease and sequence.
 */
using MessagePack;

namespace PttVox.Contracts;

[MessagePackObject]
public sealed record AudioPacket(
    [property: Key(0)] int ChannelId,
    [property: Key(1)] int Membership,
    [property: Key(2)] Guid LeaseId,
    [property: Key(3)] int Sequence,
    [property: Key(4)] byte[] Payload);
