namespace PttVox.Client;

internal enum ConnectionPhase { Disconnected, Connecting, Connected, Reconnecting, Error }

internal enum TalkPhase { Listening, Requesting, Transmitting, Busy }
