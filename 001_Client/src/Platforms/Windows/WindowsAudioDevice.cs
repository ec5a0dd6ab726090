/*
 * Captures from and renders to WASAPI endpoints through NAudio, handing callers 16-bit mono
 * samples at each endpoint's own rate. On the capture side, each buffer the device delivers is
 * averaged to mono and queued on a channel, and ReadAsync drains the queued blocks piece by piece.
 * On the render side, WriteAsync only pushes samples into a ring buffer, and WASAPI pulls them
 * back through Read, which spreads them as floats over every channel. If either stream stops with
 * an exception, Fail clears CanPlay and raises Interrupted until ResumePlayback sets it back.
 */
using System.Runtime.InteropServices;
using System.Threading.Channels;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using PttVox.Audio;

namespace PttVox.Client.Platforms.Windows;

/// <summary>Core Audio (WASAPI) capture and render endpoints, as 16-bit mono PCM at each endpoint's own rate.</summary>
internal sealed class WindowsAudioDevice : IAudioDevice
{
    /// <summary>
    /// It is read and written without a lock, so volatile makes each write from an NAudio event
    /// handler visible to readers on other threads.
    /// </summary>
    private volatile bool _canPlay = true;

    public bool CanPlay => _canPlay;

    public event Action<string>? Interrupted;

    public void ResumePlayback() => _canPlay = true;

    /// <summary>
    /// Task.Run keeps the COM enumeration off the calling thread.
    /// </summary>
    public Task<IReadOnlyList<AudioEndpoint>> GetInputsAsync() => Task.Run(() => Endpoints(DataFlow.Capture));

    public Task<IReadOnlyList<AudioEndpoint>> GetOutputsAsync() => Task.Run(() => Endpoints(DataFlow.Render));

    /// <summary>
    /// Opening starts capture at once in the Input constructor; an unavailable endpoint throws
    /// before anything is created.
    /// </summary>
    public ValueTask<IAudioInput> OpenInputAsync(
        string? endpointId, string? outputEndpointId, CancellationToken cancellationToken = default) =>
        ValueTask.FromResult<IAudioInput>(new Input(this, Endpoint(endpointId, DataFlow.Capture)));

    public ValueTask<IAudioOutput> OpenOutputAsync(string? endpointId, CancellationToken cancellationToken = default) =>
        ValueTask.FromResult<IAudioOutput>(new Output(this, Endpoint(endpointId, DataFlow.Render)));

    private static IReadOnlyList<AudioEndpoint> Endpoints(DataFlow flow)
    {
        using var enumerator = new MMDeviceEnumerator();
        // Only active endpoints are listed, so disabled or unplugged devices never appear.
        return [.. enumerator.EnumerateAudioEndPoints(flow, DeviceState.Active)
            .Select(device => new AudioEndpoint(device.ID, device.FriendlyName))];
    }

    // The chosen endpoint, or for null the default one: communications for capture, multimedia for render.
    private static MMDevice Endpoint(string? id, DataFlow flow)
    {
        using var enumerator = new MMDeviceEnumerator();
        if (id is null)
            return enumerator.GetDefaultAudioEndpoint(flow, flow == DataFlow.Capture ? Role.Communications : Role.Multimedia);
        // An unknown id makes GetDevice throw a COMException, and a known but inactive device
        // falls through; both end in the same exception.
        try
        {
            var device = enumerator.GetDevice(id);
            if (device.State == DeviceState.Active) return device;
        }
        catch (COMException)
        {
        }
        throw new AudioEndpointUnavailableException("The selected audio endpoint is no longer available.");
    }

    private void Fail(string message)
    {
        // CanPlay is cleared before the event is raised, so handlers already see it as false.
        _canPlay = false;
        Interrupted?.Invoke(message);
    }

    private sealed class Input : IAudioInput
    {
        private readonly WasapiCapture _capture;
        /// <summary>
        /// Unbounded, so the capture callback never blocks or drops a block; SingleReader holds
        /// because only ReadAsync reads.
        /// </summary>
        private readonly Channel<short[]> _blocks = Channel.CreateUnbounded<short[]>(new() { SingleReader = true });
        /// <summary>
        /// The current block and how far into it ReadAsync has got; starting empty makes the first
        /// read wait for data.
        /// </summary>
        private short[] _block = [];
        private int _read;

        public Input(WindowsAudioDevice device, MMDevice endpoint)
        {
            // Event-driven capture with a 20 ms buffer.
            _capture = new WasapiCapture(endpoint, true, 20);
            var format = _capture.WaveFormat;
            SampleRate = format.SampleRate;
            _capture.DataAvailable += (_, args) => _blocks.Writer.TryWrite(ToMono(args.Buffer, args.BytesRecorded, format));
            _capture.RecordingStopped += (_, args) =>
            {
                // Completing the channel makes a waiting or later ReadAsync throw, either the
                // recording exception or the channel-closed exception after a clean stop.
                _blocks.Writer.TryComplete(args.Exception);
                if (args.Exception is not null) device.Fail($"The microphone stopped: {args.Exception.Message}");
            };
            _capture.StartRecording();
        }

        public int SampleRate { get; }

        public async ValueTask<int> ReadAsync(short[] samples, int offset, CancellationToken cancellationToken = default)
        {
            // A loop, not an if, so that an empty block (zero bytes recorded) is skipped.
            while (_read >= _block.Length)
            {
                _block = await _blocks.Reader.ReadAsync(cancellationToken);
                _read = 0;
            }
            // Reads may be partial: with 960 free slots and a 480-sample block, 480 samples are
            // copied and returned.
            var count = Math.Min(samples.Length - offset, _block.Length - _read);
            Array.Copy(_block, _read, samples, offset, count);
            _read += count;
            return count;
        }

        public ValueTask DisposeAsync()
        {
            _capture.StopRecording();
            _capture.Dispose();
            return ValueTask.CompletedTask;
        }

        // The shared-mode mix format is 32-bit float (else 16-bit PCM) with any channel count: average to mono.
        private static short[] ToMono(byte[] buffer, int bytes, WaveFormat format)
        {
            var channels = format.Channels;
            var sampleBytes = format.BitsPerSample / 8;
            // Example: 960 bytes of stereo float, with BlockAlign 8, give 120 mono frames.
            var mono = new short[bytes / format.BlockAlign];
            for (var frame = 0; frame < mono.Length; frame++)
            {
                double sum = 0;
                for (var channel = 0; channel < channels; channel++)
                {
                    var at = frame * format.BlockAlign + channel * sampleBytes;
                    // Float samples are nominally in -1 to 1, and 16-bit samples are scaled into
                    // the same range.
                    sum += sampleBytes == 4 ? BitConverter.ToSingle(buffer, at) : BitConverter.ToInt16(buffer, at) / 32768.0;
                }
                // Floats can exceed 1, so the result is clamped: with channels of 1.2 and 1.0, the
                // average 1.1 gives 36044.8, stored as 32767.
                mono[frame] = (short)Math.Clamp(sum / channels * 32768, short.MinValue, short.MaxValue);
            }
            return mono;
        }
    }

    private sealed class Output : IAudioOutput, IWaveProvider
    {
        private readonly WasapiOut _player;
        private readonly PcmRingBuffer _queue;
        private short[] _mono = [];

        public Output(WindowsAudioDevice device, MMDevice endpoint)
        {
            var mix = endpoint.AudioClient.MixFormat;
            // The mix rate and channel count are kept, but the format is forced to float to match
            // what Read writes.
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(mix.SampleRate, mix.Channels);
            // Half a second at most: when playback lags, the oldest audio goes.
            _queue = new PcmRingBuffer(mix.SampleRate / 2);
            // Shared mode with event sync and 40 ms of latency.
            _player = new WasapiOut(endpoint, AudioClientShareMode.Shared, true, 40);
            _player.PlaybackStopped += (_, args) =>
            {
                if (args.Exception is not null) device.Fail($"Audio output stopped: {args.Exception.Message}");
            };
            // Init hands this object to the player as its source, so the queue has to exist before
            // playback starts.
            _player.Init(this);
            _player.Play();
        }

        public WaveFormat WaveFormat { get; }

        public int SampleRate => WaveFormat.SampleRate;

        public ValueTask WriteAsync(short[] samples, CancellationToken cancellationToken = default)
        {
            _queue.Write(samples);
            return ValueTask.CompletedTask;
        }

        // WASAPI pulls float frames: each queued mono sample fills every channel, silence when none is queued.
        public int Read(byte[] buffer, int offset, int count)
        {
            var channels = WaveFormat.Channels;
            var frames = count / WaveFormat.BlockAlign;
            // The scratch array only ever grows, so it is reused across callbacks.
            if (_mono.Length < frames) _mono = new short[frames];
            var queued = _queue.Read(_mono.AsSpan(0, frames));
            var output = MemoryMarshal.Cast<byte, float>(buffer.AsSpan(offset, frames * WaveFormat.BlockAlign));
            for (var frame = 0; frame < frames; frame++)
            {
                var value = frame < queued ? _mono[frame] / 32768f : 0;
                for (var channel = 0; channel < channels; channel++) output[frame * channels + channel] = value;
            }
            // The full requested length is always reported, so the player sees silence rather than
            // the end of the stream.
            return frames * WaveFormat.BlockAlign;
        }

        public ValueTask DisposeAsync()
        {
            _player.Stop();
            _player.Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
