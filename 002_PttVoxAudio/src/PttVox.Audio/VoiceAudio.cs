/*
 * Carries push-to-talk voice over an audio device. Capture reads microphone frames, converts them
 * to the codec frame size, applies gain, encodes them and hands each packet to a callback.
 * Received packets are grouped per transmission in a jitter buffer, and one long-running loop
 * decodes, scales and writes them to an output on a wall-clock cadence. Both paths share the gate
 * lock, which guards the current run objects and the meter state, and a one-slot semaphore so
 * capture and playback never hold device streams at the same time. Selection changes, device
 * interruptions and failures cancel the affected run and report through two events whose handler
 * exceptions are swallowed.
 */
using Concentus;
using System.Diagnostics;
using System.Threading.Channels;

namespace PttVox.Audio;

public sealed class VoiceAudio {
    /// <summary>
    /// Upper clamp for Volume and MicrophoneGain; 2 doubles sample amplitude before saturation.
    /// </summary>
    public const double MaximumGain = 2;
    /// <summary>
    /// Meter floor, fall rate and hold window: a 0 dB reading decays to the -60 floor after 60/72 ≈
    /// 0.83 s.
    /// </summary>
    private const double MinimumReceiveDecibels = -60;
    private const double ReceiveDecayPerSecond = 72;
    private const int ReceiveHoldMilliseconds = 240;
    private readonly IAudioDevice device;
    private readonly object gate = new();
    /// <summary>
    /// Capture and playback both await this before opening a stream and release it only after the
    /// stream is disposed.
    /// </summary>
    private readonly SemaphoreSlim deviceAccess = new(1, 1);
    // VoiceAudio can invoke callbacks from its device task; hand them to the client's
    // composition-root dispatcher after the audio event returns.
    public event Action? CaptureInterrupted;
    public event Action<string>? DeviceError;
    private CaptureRun? capture;
    private PlaybackRun? playback;
    private double volume = 0.8;
    private string? inputId;
    private string? outputId;
    private double microphoneGain = 1;
    private long? lastReceiveTimestamp;
    private double lastReceiveDecibels;
    private int playoutLeadMilliseconds = 60;
    /// <summary>
    /// One-slot wake-up signal for PlayAsync; with DropWrite, extra writes while a signal is
    /// pending are discarded, so a burst of packets becomes one wake-up and the loop drains the
    /// buffer itself.
    /// </summary>
    private readonly Channel<bool> playbackReady = Channel.CreateBounded<bool>(
        new BoundedChannelOptions(1) {
            SingleReader = true,
            FullMode = BoundedChannelFullMode.DropWrite,
        });

    public VoiceAudio(IAudioDevice device) {
        this.device = device;
        device.Interrupted += OnDeviceInterrupted;
        // The playback loop starts once here and is the only reader of playbackReady, matching
        // SingleReader.
        _ = Task.Run(PlayAsync);
    }

    public double Volume {
        get => Volatile.Read(ref volume);
        // NaN or infinity mutes (0); finite values clamp to 0..2, so 3.5 becomes 2.
        set => Volatile.Write(ref volume, double.IsFinite(value)
            ? Math.Clamp(value, 0, MaximumGain)
            : 0);
    }
    public double MicrophoneGain {
        get => Volatile.Read(ref microphoneGain);
        // Unlike Volume, a non-finite gain falls back to unity so capture stays audible.
        set => Volatile.Write(ref microphoneGain, double.IsFinite(value)
            ? Math.Clamp(value, 0, MaximumGain)
            : 1);
    }
    public int PlayoutLeadMilliseconds {
        get => Volatile.Read(ref playoutLeadMilliseconds);
        // Clamped to 40..120 ms; 200 becomes 120.
        set => Volatile.Write(ref playoutLeadMilliseconds, Math.Clamp(value, 40, 120));
    }
    /// <summary>
    /// With no frame since the last reset it reports the floor, inactive; otherwise the stored
    /// level falls linearly with age, e.g. -20 dB read 500 ms later gives -20 - 0.5 × 72 = -56 dB
    /// and inactive.
    /// </summary>
    public ReceiveMeterReading GetReceiveMeterReading() {
        lock (gate) {
            if (lastReceiveTimestamp is not { } timestampValue) {
                return new ReceiveMeterReading(MinimumReceiveDecibels, false);
            }
            var age = Stopwatch.GetElapsedTime(timestampValue);
            var active = age.TotalMilliseconds < ReceiveHoldMilliseconds;
            return new ReceiveMeterReading(DecayedReceiveLevel(age), active);
        }
    }
    public Task<IReadOnlyList<AudioEndpoint>> GetInputsAsync() => device.GetInputsAsync();
    public Task<IReadOnlyList<AudioEndpoint>> GetOutputsAsync() => device.GetOutputsAsync();
    /// <summary>
    /// The id is read only when capture next opens, so a running capture is stopped and
    /// CaptureInterrupted raised for the caller to restart.
    /// </summary>
    public void SelectInput(string? id) {
        Volatile.Write(ref inputId, id);
        if (StopCaptureCore()) Raise(CaptureInterrupted);
    }
    /// <summary>
    /// The output id also feeds OpenInputAsync, so both playback and capture are torn down to
    /// reopen on the new route.
    /// </summary>
    public void SelectOutput(string? id) {
        Volatile.Write(ref outputId, id);
        ResetPlayback();
        ResumePlayback();
        if (StopCaptureCore()) Raise(CaptureInterrupted);
    }
    public void ResumePlayback() => device.ResumePlayback();
    /// <summary>
    /// The returned task completes once the microphone is open, faults if opening fails and is
    /// canceled if the run is canceled first.
    /// </summary>
    public Task StartCaptureAsync(Action<byte[]> onPacket, int bitrate, CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(onPacket);
        CaptureRun run;
        lock (gate) {
            cancellationToken.ThrowIfCancellationRequested();
            // Listening is strictly half-duplex: talking clears any received audio.
            run = new CaptureRun(CancellationTokenSource.CreateLinkedTokenSource(cancellationToken));
            // The old run's finally will not clear capture, because the reference no longer
            // matches.
            Cancel(capture?.Cancellation);
            capture = run;
            ReplacePlayback(null);
        }
        _ = Task.Run(() => CaptureAsync(run, onPacket, bitrate));
        return run.Opened.Task;
    }
    public void StopCapture() => StopCaptureCore();
    /// <summary>
    /// Invalid packets are dropped silently: empty id, negative or long.MaxValue sequence, empty or
    /// oversize payload, or a device that cannot play. A new transmission id discards the current
    /// run, so the latest transmission wins.
    /// </summary>
    public void QueuePlayback(Guid transmissionId, long sequence, byte[] payload) {
        if (transmissionId == Guid.Empty
            || sequence is < 0 or long.MaxValue
            || payload.Length is < 1 or > VoiceCodec.MaximumPacketSize
            || !device.CanPlay) return;
        lock (gate) {
            // Disabling listen must stop incoming audio immediately, even while Talk is active.
            if (capture is not null) return;
            if (playback?.TransmissionId != transmissionId) ReplacePlayback(new PlaybackRun(transmissionId));
            playback!.Packets.Add(sequence, payload);
            playbackReady.Writer.TryWrite(true);
        }
    }
    public void ResetPlayback() {
        lock (gate) {
            ReplacePlayback(null);
        }
    }

    /// <summary>
    /// Caller must hold gate. A started run is disposed by PlayAsync's finally, so here it is only
    /// cancelled; an unstarted one will never be picked up and is disposed here.
    /// </summary>
    private void ReplacePlayback(PlaybackRun? replacement) {
        if (playback is { } old) {
            // If play was never called, no token was ever registered.
            if (old.Started) Cancel(old.Cancellation);
            else old.Cancellation.Dispose();
        }
        playback = replacement;
        // The meter reads the floor until the next decoded frame.
        lastReceiveTimestamp = null;
    }

    /// <summary>
    /// The return value tells callers whether to raise CaptureInterrupted; the run's own finally
    /// disposes the source.
    /// </summary>
    private bool StopCaptureCore() {
        lock (gate) {
            if (capture is null) return false;
            Cancel(capture.Cancellation);
            capture = null;
            return true;
        }
    }

    private sealed record CaptureRun(CancellationTokenSource Cancellation) {
      /// <summary>
      /// Asynchronous continuations keep the start caller's code from running inline on the capture
      /// task.
      /// </summary>
      public TaskCompletionSource Opened { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private async Task CaptureAsync(CaptureRun run, Action<byte[]> onPacket, int bitrate) {
        var cancellationToken = run.Cancellation.Token;
        var serialized = false;
        var interrupted = false;
        try {
            // Waits for playback to release the device; cancellation here cancels Opened through
            // the first catch.
            await deviceAccess.WaitAsync(cancellationToken).ConfigureAwait(false);
            serialized = true;
            var encoder = VoiceCodec.CreateEncoder(bitrate);
            await using var input = await OpenInputAsync(cancellationToken).ConfigureAwait(false);
            var nativeSamples = SamplesPerFrame(input.SampleRate);
            var nativePcm = new short[nativeSamples];
            // When the device frame already matches the codec frame, one buffer is shared and
            // conversion is skipped.
            var opusPcm = nativeSamples == VoiceCodec.FrameSamples
                ? nativePcm : new short[VoiceCodec.FrameSamples];
            var converter = new PcmRateConverter();
            var buffer = new byte[VoiceCodec.MaximumPacketSize];
            run.Opened.TrySetResult();

            while (true) {
                var count = 0;
                // Fills exactly one 20 ms native frame, e.g. 960 samples at 48000 Hz; a zero read
                // or an overrun of the remaining space counts as device failure.
                while (count < nativePcm.Length) {
                    cancellationToken.ThrowIfCancellationRequested();
                    var read = await input.ReadAsync(nativePcm, count, cancellationToken)
                        .ConfigureAwait(false);
                    if (read <= 0 || read > nativePcm.Length - count)
                        throw new InvalidOperationException("The microphone stopped providing audio.");
                    count += read;
                }

                if (!ReferenceEquals(opusPcm, nativePcm)) {
                    converter.Convert(nativePcm, opusPcm);
                }
                ApplyPcmGain(opusPcm, MicrophoneGain);
                var length = encoder.Encode(
                    opusPcm,
                    VoiceCodec.FrameSamples,
                    buffer,
                    buffer.Length);
                // Re-checked after encoding so no packet is delivered after stop.
                cancellationToken.ThrowIfCancellationRequested();
                if (length > 0)
                    onPacket(buffer.AsSpan(0, length).ToArray());
                // Keep Talk latency near zero. A fixed 20 ms wall-clock wait here
                // accumulates as capture backlog that only drains after release.
            }
        } catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) {
            run.Opened.TrySetCanceled(cancellationToken);
        } catch (Exception exception) {
            var interruption = new InvalidOperationException(
                    "The microphone is unavailable. Check permissions and the selected device.",
                    exception);
            // Succeeds only while capture never opened.
            if (run.Opened.TrySetException(interruption)) {
                // The start caller reports this exception. Avoid a duplicate
                // device banner when capture never became active.
            } else {
                interrupted = !cancellationToken.IsCancellationRequested;
                if (interrupted) Raise(DeviceError, interruption.Message);
            }
        } finally {
            if (serialized) {
                deviceAccess.Release();
            }
            lock (gate) {
                // A superseded run reports nothing; only the current run's failure raises
                // CaptureInterrupted.
                interrupted &= ReferenceEquals(capture, run);
                if (ReferenceEquals(capture, run)) capture = null;
                run.Cancellation.Dispose();
            }
            if (interrupted) Raise(CaptureInterrupted);
        }
    }

    /// <summary>
    /// Falls back once to system defaults when a selected endpoint is unavailable; if the fallback
    /// fails, or nothing was selected, the exception propagates.
    /// </summary>
    private async ValueTask<IAudioInput> OpenInputAsync(CancellationToken cancellationToken) {
        var selected = Volatile.Read(ref inputId);
        var selectedOutput = Volatile.Read(ref outputId);
        try {
            return await device.OpenInputAsync(selected, selectedOutput, cancellationToken)
                .ConfigureAwait(false);
        } catch (AudioEndpointUnavailableException) when (selected is not null || selectedOutput is not null) {
            Raise(DeviceError, "The selected microphone or audio route is unavailable. Using the system microphone.");
            return await device.OpenInputAsync(null, null, cancellationToken).ConfigureAwait(false);
        }
    }

    private async ValueTask<IAudioOutput> OpenOutputAsync(CancellationToken cancellationToken) {
        var selected = Volatile.Read(ref outputId);
        try {
            return await device.OpenOutputAsync(selected, cancellationToken)
                .ConfigureAwait(false);
        } catch (AudioEndpointUnavailableException) when (selected is not null) {
            Raise(DeviceError, "The selected audio output is unavailable. Using the system output.");
            return await device.OpenOutputAsync(null, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Frames are 1/50 s, so 44100 Hz gives 882 samples; rates outside 8000..192000 or not
    /// divisible by 50 are rejected.
    /// </summary>
    private static int SamplesPerFrame(int sampleRate) {
        if (sampleRate is < 8000 or > 192000 || sampleRate % 50 != 0) {
            throw new InvalidOperationException("The audio device uses an unsupported sample rate.");
        }
        return sampleRate / 50;
    }

    /// <summary>
    /// Attenuation just scales and truncates. Boost past 29491.2 (90% of full scale) compresses the
    /// excess into the remaining headroom: sample 20000 at gain 2 is 40000, over 10508.8, giving
    /// 29491.2 + 3276.8 × 10508.8 / 13785.6 ≈ 31989.
    /// </summary>
    private static void ApplyPcmGain(Span<short> samples, double gain) {
        if (gain == 1) return;
        for (var index = 0; index < samples.Length; index++) {
            var value = samples[index] * gain;
            if (gain > 1 && Math.Abs(value) > 29491.2) {
                // Saturation, unlike clipping, preserves most transient consonant
                // structure when a quiet mic is boosted.
                var knee = Math.Max(29491.2, Math.Abs((int)samples[index]));
                var headroom = 32768 - knee;
                var over = Math.Abs(value) - knee;
                value = Math.CopySign(
                    knee + headroom * over / (headroom + over),
                    value);
            }
            samples[index] = (short)value;
        }
    }

    /// <summary>
    /// Each wake-up plays the current run until its buffer drains; a wake-up with no run is
    /// skipped. Started is set under gate so ReplacePlayback knows this loop now owns disposal.
    /// </summary>
    private async Task PlayAsync() {
        await foreach (var _ in playbackReady.Reader.ReadAllAsync().ConfigureAwait(false)) {
            PlaybackRun? run;
            lock (gate) {
                run = playback;
                if (run is not null) run.Started = true;
            }
            if (run is null) continue;
            var token = run.Cancellation.Token;
            var serialized = false;
            try {
                // While capture holds the device this waits; starting Talk cancels the run and
                // ends the wait silently.
                await deviceAccess.WaitAsync(token).ConfigureAwait(false);
                serialized = true;
                await PlayTransmissionAsync(run, token).ConfigureAwait(false);
            } catch (OperationCanceledException) when (token.IsCancellationRequested) {
            } catch (Exception) {
                if (!token.IsCancellationRequested) {
                    Raise(DeviceError, "Audio output is unavailable. Check the selected device and system audio settings.");
                }
            } finally {
                if (serialized) {
                    deviceAccess.Release();
                }
                lock (gate) {
                    // A newer run that replaced this one is left in place.
                    if (ReferenceEquals(playback, run)) playback = null;
                    run.Cancellation.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Waits whatever lead the jitter buffer reports against the requested lead before the first
    /// read, so packets can accumulate.
    /// </summary>
    private async Task PlayTransmissionAsync(PlaybackRun run, CancellationToken cancellationToken) {
        await using var output = await OpenOutputAsync(cancellationToken).ConfigureAwait(false);
        TimeSpan lead;
        lock (gate) {
            lead = run.Packets.RemainingLead(PlayoutLeadMilliseconds);
        }
        if (lead > TimeSpan.Zero)
            await Task.Delay(lead, cancellationToken).ConfigureAwait(false);
        // Pace by wall-clock deadlines. Awaiting Task.Delay alone drifts
        // a few percent under load and keeps slow jitter.
        var decoder = VoiceCodec.CreateDecoder();
        var pcm = new short[VoiceCodec.FrameSamples];
        var nativeSamples = SamplesPerFrame(output.SampleRate);
        var nativePcm = nativeSamples == pcm.Length ? pcm : new short[nativeSamples];
        var resampler = new PcmRateConverter();
        var nextDeliveryTicks = Stopwatch.GetTimestamp();
        // One codec frame expressed in Stopwatch ticks.
        var frameTicks = Stopwatch.Frequency * VoiceCodec.FrameMilliseconds / 1000;
        while (true) {
            cancellationToken.ThrowIfCancellationRequested();
            byte[]? packet;
            lock (gate) {
                // A false read ends the transmission; a null packet goes to the decoder and never
                // updates the meter.
                if (!run.Packets.Read(out packet)) {
                    if (ReferenceEquals(playback, run)) playback = null;
                    return;
                }
            }
            if (Decode(decoder, packet, pcm)) UpdateReceiveMeter(run, pcm);
            // Volume is applied at codec rate, before resampling.
            ApplyPcmGain(pcm, Volume);
            if (!ReferenceEquals(nativePcm, pcm))
                resampler.Convert(pcm, nativePcm);
            cancellationToken.ThrowIfCancellationRequested();
            await output.WriteAsync(nativePcm, cancellationToken).ConfigureAwait(false);

            // Exactly 20 ms of sender audio must be demanded per 20 ms
            // wall-clock. This sets cadence only.
            nextDeliveryTicks += frameTicks;
            // Up to one frame of lateness is repaid by writing immediately; more, say 30 ms,
            // restarts the schedule from now.
            var now = Stopwatch.GetTimestamp();
            // Do not burst to repay a scheduler or device stall. Spend a
            // real 20 ms budget for one future frame after such a stall.
            if (now - nextDeliveryTicks > frameTicks)
                nextDeliveryTicks = now;
            if (nextDeliveryTicks > now) {
                await Task.Delay(Stopwatch.GetElapsedTime(now, nextDeliveryTicks),
                    cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Computes frame power in dB relative to full scale, e.g. every sample at 3277 gives about
    /// 0.01, i.e. -20 dB. The stored level is the larger of this and the decayed previous level, so
    /// it falls at most 72 dB per second.
    /// </summary>
    private void UpdateReceiveMeter(PlaybackRun run, ReadOnlySpan<short> pcm) {
        long squareSum = 0;
        foreach (var sample in pcm) squareSum += sample * sample;
        var normalized = squareSum / (pcm.Length * 32768d * 32768d);
        var decibels = normalized > 0
            ? Math.Max(MinimumReceiveDecibels, 10 * Math.Log10(normalized))
            : MinimumReceiveDecibels;
        lock (gate) {
            // Frames from a run that has been replaced are ignored.
            if (!ReferenceEquals(playback, run)) return;
            var now = Stopwatch.GetTimestamp();
            if (lastReceiveTimestamp is { } previous) {
                decibels = Math.Max(
                    decibels,
                    DecayedReceiveLevel(Stopwatch.GetElapsedTime(previous, now)));
            }
            lastReceiveDecibels = decibels;
            lastReceiveTimestamp = now;
        }
    }

    private double DecayedReceiveLevel(TimeSpan age)
        => Math.Max(
            MinimumReceiveDecibels,
            lastReceiveDecibels - age.TotalSeconds * ReceiveDecayPerSecond);

    /// <summary>
    /// True only when a full frame was decoded from a real packet. A decoder exception resets its
    /// state and yields silence instead of partial output; out-of-memory is not caught.
    /// </summary>
    private static bool Decode(IOpusDecoder decoder, byte[]? packet, short[] pcm) {
        try {
            if (decoder.Decode(packet, pcm, pcm.Length) == pcm.Length) return packet is not null;
        } catch (Exception exception) when (exception is not OutOfMemoryException) {
            decoder.ResetState();
        }
        Array.Clear(pcm);
        return false;
    }
    private static void Cancel(CancellationTokenSource? source) {
        source?.Cancel();
    }
    /// <summary>
    /// An empty message suppresses DeviceError while still tearing down both paths.
    /// </summary>
    private void OnDeviceInterrupted(string message) {
        ResetPlayback();
        if (StopCaptureCore()) Raise(CaptureInterrupted);
        if (message.Length > 0) Raise(DeviceError, message);
    }
    /// <summary>
    /// Handler exceptions are swallowed so a subscriber cannot fault the capture or playback tasks.
    /// </summary>
    private static void Raise(Action? callback) {
        try { callback?.Invoke(); } catch (Exception) { }
    }
    private static void Raise(Action<string>? callback, string message) {
        try { callback?.Invoke(message); } catch (Exception) { }
    }
    /// <summary>
    /// Started is read and written only under gate.
    /// </summary>
    private sealed record PlaybackRun(Guid TransmissionId) {
        public JitterBuffer Packets { get; } = new();
        public CancellationTokenSource Cancellation { get; } = new();
        public bool Started { get; set; }
    }
}
