/*
 * Declares report reasons, explicitly numbered from one, and the protocol status codes.
 */
namespace PttVox.Contracts;

public enum ReportReason { Harassment = 1, Disruptive = 2, Other = 3 }

public enum ProtocolStatus
{
    Ok, Invalid, Busy, NotJoined, Blocked, Cooldown, RateLimited,
    Capacity, Expired, Disconnected, Denied, Kicked,
}
