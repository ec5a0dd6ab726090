/*
 * Holds the voice audio contract. A codec helper fixes mono 48 kHz Opus with 20 ms frames and
 * builds encoders and decoders from the Concentus factory. Interfaces describe a device that lists
 * endpoints and opens capture and playback streams of 16-bit samples, and that raises an event
 * carrying a string. Endpoint errors get their own exception type.
 */
using Concentus;

namespace PttVox.Audio;

public sealed class AudioEndpointUnavailableException : InvalidOperationException
{
    public AudioEndpointUnavailableException(string message)
        : base(message) { }
}

public static class VoiceCodec
{
    public const int SampleRate = 48000;
    public const int FrameMilliseconds = 20;
    /// <summary>
    /// 48000 / 1000 * 20 gives 960 samples per frame; dividing first stays exact because 48000 is a
    /// multiple of 1000.
    /// </summary>
    public const int FrameSamples = SampleRate / 1000 * FrameMilliseconds;
    public const int MaximumPacketSize = 400;

    /// <summary>
    /// This runs before any member is used, so every encoder and decoder here is made with native
    /// library loading turned off.
    /// </summary>
    static VoiceCodec() => OpusCodecFactory.AttemptToUseNativeLibrary = false;

    public static IOpusEncoder CreateEncoder(int bitrate)
    {
        var encoder = OpusCodecFactory.CreateEncoder(
            SampleRate,
            numChannels: 1,
            Concentus.Enums.OpusApplication.OPUS_APPLICATION_VOIP);
        // The requested bitrate is held to 16–24 kbps; for example, 32000 becomes 24000 and 8000
        // becomes 16000.
        encoder.Bitrate = Math.Clamp(bitrate, 16000, 24000);
        encoder.Complexity = 5;
        encoder.UseVBR = true;
        encoder.UseConstrainedVBR = true;
        encoder.UseDTX = false;
        encoder.UseInbandFEC = false;
        return encoder;
    }

    public static IOpusDecoder CreateDecoder() =>
        OpusCodecFactory.CreateDecoder(SampleRate, numChannels: 1);
}

public interface IAudioDevice
{
    bool CanPlay { get; }

    event Action<string> Interrupted;

    void ResumePlayback();

    Task<IReadOnlyList<AudioEndpoint>> GetInputsAsync();
    Task<IReadOnlyList<AudioEndpoint>> GetOutputsAsync();

    ValueTask<IAudioInput> OpenInputAsync(
        string endpointId,
        string outputEndpointId,
        CancellationToken cancellationToken = default);

    ValueTask<IAudioOutput> OpenOutputAsync(
        string endpointId,
        CancellationToken cancellationToken = default);
}

public interface IAudioInput : IAsyncDisposable
{
    int SampleRate { get; }

    ValueTask<int> ReadAsync(
        short[] samples,
        int offset,
        CancellationToken cancellationToken = default);
}

public interface IAudioOutput : IAsyncDisposable
{
    int SampleRate { get; }

    ValueTask WriteAsync(short[] samples, CancellationToken cancellationToken = default);
}
