/*
 * Immutable records of the session state for display: connection and talk phase, wanted and joined
 * channel, last speaker, message and background listening, defaulting to disconnected on channel
 * 1.
 */
using PttVox.Contracts;

namespace PttVox.Client;

internal sealed record SpeakerContact(Guid SessionId, int ChannelId);

internal sealed record SessionView(
    ConnectionPhase Connection = ConnectionPhase.Disconnected,
    TalkPhase Talk = TalkPhase.Listening,
    int DesiredChannel = 1,
    ChannelState? Channel = null,
    SpeakerContact? LastSpeaker = null,
    string Message = "",
    bool BackgroundListening = false);
