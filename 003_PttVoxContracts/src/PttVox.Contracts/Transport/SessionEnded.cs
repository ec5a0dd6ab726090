using MessagePack;

namespace PttVox.Contracts;

/// <summary>Control message signalling that a session has ended, carrying the status as its reason.</summary>
[MessagePackObject]
public sealed record SessionEnded(
    [property: Key(0)] ProtocolStatus Reason);
