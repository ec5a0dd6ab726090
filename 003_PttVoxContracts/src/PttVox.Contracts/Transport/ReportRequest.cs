using System;
using MessagePack;

namespace PttVox.Contracts;

/// <summary>Report about a channel within a session, with the reason for the report.</summary>
[MessagePackObject]
public sealed record ReportRequest(
    [property: Key(0)] Guid SessionId,
    [property: Key(1)] int ChannelId,
    [property: Key(2)] ReportReason Reason);
