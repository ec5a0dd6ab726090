/*
 * Defines the MessagePack messages for greeting, joining a channel, requesting transmission and
 * lease calls, plus shared limits and a channel-number check. Each record serializes its
 * properties by integer Key index, so both ends must agree on those indices.
 */
namespace PttVox.Contracts;

using System;
using MessagePack;

public static class VoiceProtocol
{
    public const int MaxChannel = 10_000;
    public const int MaxAudioBytes = 400;
    public const string Endpoint = "/voice";
    /// <summary>
    /// Inclusive range check: 1 and 10000 pass, while 0, negative numbers and 10001 fail.
    /// </summary>
    public static bool IsChannel(int channelId) => channelId is >= 1 and <= MaxChannel;
}
/// <summary>
/// Key numbers are positions in the serialized array, so renumbering or reusing them changes the
/// wire format that existing peers expect.
/// </summary>
[MessagePackObject]
public sealed record HelloReply([property: Key(0)] ProtocolStatus Status, [property: Key(1)] Guid Epoch, [property: Key(2)] Guid SessionId, [property: Key(3)] int Bitrate, [property: Key(4)] int RenewMs);
[MessagePackObject]
public sealed record JoinRequest([property: Key(0)] int ChannelId);
[MessagePackObject]
public sealed record JoinReply([property: Key(0)] ProtocolStatus Status, [property: Key(1)] ChannelState State);
[MessagePackObject]
public sealed record ChannelState([property: Key(0)] int ChannelId, [property: Key(1)] int Membership, [property: Key(2)] int Listeners, [property: Key(3)] Guid LeaseId, [property: Key(4)] Guid SpeakerSessionId, [property: Key(5)] bool Live);
[MessagePackObject]
public sealed record TransmitRequest([property: Key(0)] int ChannelId, [property: Key(1)] int Membership, [property: Key(2)] Guid RequestId);
[MessagePackObject]
public sealed record TransmitReply([property: Key(0)] ProtocolStatus Status, [property: Key(1)] Guid RequestId, [property: Key(2)] Guid LeaseId, [property: Key(3)] int MaxMs);
[MessagePackObject]
public sealed record LeaseRequest([property: Key(0)] Guid LeaseId, [property: Key(1)] Guid RequestId);
[MessagePackObject]
public sealed record StatusReply([property: Key(0)] ProtocolStatus Status);
