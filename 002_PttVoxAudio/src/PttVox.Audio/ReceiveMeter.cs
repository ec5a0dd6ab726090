namespace PttVox.Audio;

/// <summary>One atomically-consumed observation of the active receive chain.</summary>
public readonly record struct ReceiveMeterReading(double Decibels, bool Receiving);
