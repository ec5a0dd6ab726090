/*
 * Serializes messages to MessagePack and back with shared options, capping each payload at 8 KiB
 * both ways and requiring decoded buffers to hold exactly one value.
 */
using System.IO;
using MessagePack;
using MessagePack.Resolvers;

namespace PttVox.Contracts;

public static class Wire
{
    public const int MaxEnvelopeBytes = 8 * 1024;

    /// <summary>
    /// Formatters are looked up in VoiceResolver first, then in the standard resolver; nesting
    /// deeper than 16 levels fails during deserialization.
    /// </summary>
    static readonly MessagePackSerializerOptions Options =
        MessagePackSerializerOptions.Standard
            .WithResolver(CompositeResolver.Create(VoiceResolver.Instance, StandardResolver.Instance))
            .WithSecurity(MessagePackSecurity.UntrustedData.WithMaximumObjectGraphDepth(16));

    public static byte[] Encode<T>(T message)
    {
        var bytes = MessagePackSerializer.Serialize(message, Options);
        if (bytes.Length > MaxEnvelopeBytes)
            throw new InvalidDataException("The encoded message is too large.");
        return bytes;
    }

    public static T Decode<T>(byte[] bytes)
    {
        if (bytes is null || bytes.Length > MaxEnvelopeBytes || bytes.Length == 0)
            throw new InvalidDataException("The message size is invalid.");

        var reader = new MessagePackReader(bytes);
        T value = MessagePackSerializer.Deserialize<T>(ref reader, Options);
        // Any leftover byte, such as a second message appended to the first, counts as trailing
        // data and is rejected rather than ignored.
        if (value is null || !reader.End) throw new InvalidDataException("The message is incomplete or has trailing data.");
        return value;
    }
}
