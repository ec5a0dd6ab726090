/*
 * Checks Wire encoding and decoding: records such as ChannelState and ActivitySnapshot survive a
 * round trip, and decoding refuses empty, oversize or trailing input with InvalidDataException, as
 * encoding does for an oversize packet.
 */
using System.IO;
using PttVox.Contracts;

namespace PttVox.Tests;

public class WireTests
{
    [Fact]
    public void MessageRoundTripsThroughVoiceResolver()
    {
        var state = new ChannelState(42, 7, 3, Guid.NewGuid(), Guid.NewGuid(), true);
        Assert.Equal(state, Wire.Decode<ChannelState>(Wire.Encode(state)));

        var snapshot = new ActivitySnapshot(1, Guid.NewGuid(), 9, 1234, 0, 1, [new ActivityRow(5, 2, true, 4)]);
        var decoded = Wire.Decode<ActivitySnapshot>(Wire.Encode(snapshot));
        Assert.Equal(snapshot.Epoch, decoded.Epoch);
        Assert.Equal(snapshot.Revision, decoded.Revision);
        // Assert.Equal compares Rows element by element.
        Assert.Equal(snapshot.Rows, decoded.Rows);
    }

    [Fact]
    public void EmptyOversizeAndTrailingBytesAreRefused()
    {
        Assert.Throws<InvalidDataException>(() => Wire.Decode<StatusReply>([]));
        Assert.Throws<InvalidDataException>(() => Wire.Decode<StatusReply>(new byte[Wire.MaxEnvelopeBytes + 1]));
        // A single zero byte after a valid StatusReply counts as trailing data.
        Assert.Throws<InvalidDataException>(() => Wire.Decode<StatusReply>([.. Wire.Encode(new StatusReply(ProtocolStatus.Ok)), 0]));
        // A payload of MaxEnvelopeBytes plus the packet's other fields goes past the limit, so
        // Encode refuses it.
        Assert.Throws<InvalidDataException>(() => Wire.Encode(new AudioPacket(1, 1, Guid.NewGuid(), 0, new byte[Wire.MaxEnvelopeBytes])));
    }
}
