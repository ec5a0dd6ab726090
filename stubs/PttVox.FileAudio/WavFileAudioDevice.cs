// Stand-in for the sound card (on Windows the app records and plays through WindowsAudioDevice):
// each 16-bit mono WAV file given is a microphone that plays the file in real time, then silence,
// and the one output appends what is played to a WAV file at a rate other than Opus' 48000.
using System.Diagnostics;
using System.Text;
using PttVox.Audio;

namespace PttVox.FileAudio;

public sealed class WavFileAudioDevice : IAudioDevice
{
    private const int HeaderBytes = 44;
    private readonly IReadOnlyList<string> _microphones;
    private readonly string _outputPath;
    private readonly int _outputRate;
    private readonly Lock _outputSync = new();

    public WavFileAudioDevice(IReadOnlyList<string> microphones, string outputPath, int outputRate = 44100)
    {
        _microphones = microphones;
        _outputPath = outputPath;
        _outputRate = outputRate;
        WriteWav(outputPath, outputRate, []);
    }

    /// <summary>
    /// This property is fixed at true, and Interrupted stores no handlers and ResumePlayback does
    /// nothing, whereas WindowsAudioDevice clears CanPlay and raises Interrupted when a stream
    /// fails.
    /// </summary>
    public bool CanPlay => true;

    public event Action<string> Interrupted { add { } remove { } }

    public void ResumePlayback() { }

    public Task<IReadOnlyList<AudioEndpoint>> GetInputsAsync() =>
        Task.FromResult<IReadOnlyList<AudioEndpoint>>(
            [.. _microphones.Select(path => new AudioEndpoint(path, Path.GetFileName(path)))]);

    public Task<IReadOnlyList<AudioEndpoint>> GetOutputsAsync() =>
        Task.FromResult<IReadOnlyList<AudioEndpoint>>([new AudioEndpoint(_outputPath, Path.GetFileName(_outputPath))]);

    public ValueTask<IAudioInput> OpenInputAsync(
        string? endpointId, string? outputEndpointId, CancellationToken cancellationToken = default)
    {
        // With no id, the first listed file is used, whereas WindowsAudioDevice takes the default
        // communications capture endpoint; the output id is ignored in both.
        var path = endpointId ?? _microphones.FirstOrDefault();
        if (path is null || !_microphones.Contains(path) || !File.Exists(path))
            throw new AudioEndpointUnavailableException($"The microphone file {path} is not there.");
        var (rate, samples) = ReadWav(path);
        return ValueTask.FromResult<IAudioInput>(new FileInput(rate, samples));
    }

    public ValueTask<IAudioOutput> OpenOutputAsync(string? endpointId, CancellationToken cancellationToken = default)
    {
        if (endpointId is not null && endpointId != _outputPath)
            throw new AudioEndpointUnavailableException($"There is no output {endpointId}.");
        return ValueTask.FromResult<IAudioOutput>(new FileOutput(this, _outputRate));
    }

    public static void WriteWav(string path, int sampleRate, ReadOnlySpan<short> samples)
    {
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write("RIFF"u8);
        writer.Write(HeaderBytes - 8 + samples.Length * 2);
        writer.Write("WAVEfmt "u8);
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(sampleRate);
        writer.Write(sampleRate * 2);
        writer.Write((short)2);
        writer.Write((short)16);
        writer.Write("data"u8);
        writer.Write(samples.Length * 2);
        foreach (var sample in samples) writer.Write(sample);
    }

    public static (int SampleRate, short[] Samples) ReadWav(string path)
    {
        using var reader = new BinaryReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF") throw new InvalidDataException("Not a WAV file.");
        reader.ReadInt32();
        if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE") throw new InvalidDataException("Not a WAV file.");
        var sampleRate = 0;
        while (true)
        {
            var chunk = Encoding.ASCII.GetString(reader.ReadBytes(4));
            var length = reader.ReadInt32();
            if (chunk == "fmt ")
            {
                var format = reader.ReadInt16();
                var channels = reader.ReadInt16();
                sampleRate = reader.ReadInt32();
                reader.ReadBytes(6);
                if (format != 1 || channels != 1 || reader.ReadInt16() != 16)
                    throw new InvalidDataException("Only 16-bit mono PCM WAV files are microphones.");
                reader.ReadBytes(length - 16);
            }
            else if (chunk == "data")
            {
                var bytes = reader.ReadBytes(length);
                var samples = new short[bytes.Length / 2];
                Buffer.BlockCopy(bytes, 0, samples, 0, samples.Length * 2);
                return (sampleRate, samples);
            }
            else reader.ReadBytes(length + length % 2);
        }
    }

    private void Append(short[] samples)
    {
        lock (_outputSync)
        {
            using var file = new FileStream(_outputPath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
            using var writer = new BinaryWriter(file);
            file.Seek(0, SeekOrigin.End);
            foreach (var sample in samples) writer.Write(sample);
            var data = (int)file.Length - HeaderBytes;
            file.Seek(4, SeekOrigin.Begin);
            writer.Write(HeaderBytes - 8 + data);
            file.Seek(40, SeekOrigin.Begin);
            writer.Write(data);
        }
    }

    private sealed class FileInput(int sampleRate, short[] samples) : IAudioInput
    {
        private readonly long _opened = Stopwatch.GetTimestamp();
        private long _position;

        public int SampleRate => sampleRate;

        // Hands out at most 20 ms at a time, each once it has been "spoken", as a microphone does.
        public async ValueTask<int> ReadAsync(short[] destination, int offset, CancellationToken cancellationToken = default)
        {
            var count = Math.Min(destination.Length - offset, sampleRate / 50);
            // Pacing follows the wall clock from the moment the input was opened: a read waits
            // until the end of its 20 ms chunk would have been heard, so 960 samples at 48000 Hz
            // become due 0.02 s after opening.
            var due = TimeSpan.FromSeconds((double)(_position + count) / sampleRate) - Stopwatch.GetElapsedTime(_opened);
            if (due > TimeSpan.Zero) await Task.Delay(due, cancellationToken);
            for (var index = 0; index < count; index++, _position++)
                destination[offset + index] = _position < samples.Length ? samples[_position] : (short)0;
            return count;
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    private sealed class FileOutput(WavFileAudioDevice device, int sampleRate) : IAudioOutput
    {
        public int SampleRate => sampleRate;

        public ValueTask WriteAsync(short[] samples, CancellationToken cancellationToken = default)
        {
            device.Append(samples);
            return ValueTask.CompletedTask;
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
