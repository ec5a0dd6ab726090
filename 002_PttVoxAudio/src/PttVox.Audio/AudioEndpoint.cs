namespace PttVox.Audio;

/// <summary>Represents one Core Audio endpoint identity.</summary>
public sealed record AudioEndpoint(string Id, string Name);
