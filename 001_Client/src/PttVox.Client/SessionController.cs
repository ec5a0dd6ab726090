/*
 * Runs one push-to-talk voice session over a SignalR hub connection. It connects, performs the
 * Hello handshake and joins the desired channel again after every automatic reconnect. It
 * requests, renews and releases the transmit lease while sending captured audio, and it queues
 * incoming audio for playback. Activity messages go to ActivityStore, and a Resync is asked for
 * whenever the store rejects one. All mutable state sits under _sync and is published as a
 * replaced SessionView record, with Changed raised outside the lock. Callbacks compare their
 * connection with _connection, and async talk steps compare their number with _attempt, so work
 * for a superseded connection or press is dropped.
 */
using Microsoft.AspNetCore.SignalR.Client;
using PttVox.Audio;
using PttVox.Contracts;

namespace PttVox.Client;

/// <summary>
/// Connected is set only once Hello succeeds, not when StartAsync completes. Error clears
/// _connection, while Reconnecting keeps it so the same connection's later events still match.
/// </summary>
internal enum ConnectionPhase { Disconnected, Connecting, Connected, Reconnecting, Error }

/// <summary>
/// Requesting covers the pending Transmit call. Busy and Transmitting last until EndTalk sets
/// Listening again.
/// </summary>
internal enum TalkPhase { Listening, Requesting, Transmitting, Busy }

/// <summary>Drives one voice session: the hub connection, the joined channel, talk and playback.</summary>
internal sealed class SessionController
{
    /// <summary>
    /// Guards every field below. Every Changed invocation in this class happens after the lock is
    /// released, so handlers may read View without blocking.
    /// </summary>
    private readonly Lock _sync = new();
    /// <summary>
    /// Session ids whose incoming audio is dropped. DisconnectAsync does not clear this set, so
    /// mutes carry over to later connections and channels.
    /// </summary>
    private readonly HashSet<Guid> _muted = [];
    /// <summary>
    /// Replaced whole and never mutated, so a SessionView obtained from View stays consistent.
    /// </summary>
    private SessionView _view = new();
    /// <summary>
    /// The current connection, or null when disconnected or after an Error loss. Handlers capture
    /// their own connection and compare it with this field.
    /// </summary>
    private HubConnection? _connection;
    private bool _foreground = true;
    /// <summary>
    /// Set from each Hello reply. It keeps the own session out of LastSpeaker.
    /// </summary>
    private Guid _sessionId;
    /// <summary>
    /// Bitrate passed to capture, taken from the Hello reply.
    /// </summary>
    private int _bitrate;
    /// <summary>
    /// Upper bound in milliseconds on the wait between renewals, taken from the Hello reply.
    /// </summary>
    private int _renewMs;
    // One press of Talk is one attempt; a lease is held while _lease is set.
    private bool _pressed;
    /// <summary>
    /// Bumped on each press and each EndTalk that acts, so a number captured by TalkAsync or
    /// RenewAsync shows whether its press is still current.
    /// </summary>
    private int _attempt;
    /// <summary>
    /// Guid.Empty while no lease is held.
    /// </summary>
    private Guid _lease;
    /// <summary>
    /// Cancelling this stops both the capture and the renew loop of the current lease.
    /// </summary>
    private CancellationTokenSource? _talk;

    public SessionController(VoiceAudio audio)
    {
        Audio = audio;
        // VoiceAudio raises these from its device task: act on them after the event returns.
        audio.CaptureInterrupted += () => Task.Run(() => EndTalk(null, null));
        audio.DeviceError += message => Task.Run(() => ShowMessage(message));
    }

    /// <summary>
    /// May be raised from hub callbacks and thread-pool tasks, not only from the caller's thread.
    /// </summary>
    public event Action? Changed;

    public VoiceAudio Audio { get; }

    public ActivityStore Activity { get; } = new();

    public SessionView View
    {
        get { lock (_sync) return _view; }
    }

    /// <summary>
    /// Any earlier connection is torn down first. Every handler is registered before StartAsync, so
    /// no push is missed, and each one captures this connection so Lost, Resync and Close act on it
    /// alone.
    /// </summary>
    public async Task ConnectAsync(ClientProfile profile)
    {
        await DisconnectAsync();
        // After an automatic reconnect the hub gets a new connection, which is why Reconnected
        // runs the Hello and Join again.
        var connection = new HubConnectionBuilder().WithUrl(profile.HubUri).WithAutomaticReconnect().Build();
        connection.On<byte[]>("Channel", bytes => OnChannel(Wire.Decode<ChannelState>(bytes)));
        connection.On<byte[]>("Audio", bytes => OnAudio(Wire.Decode<AudioPacket>(bytes)));
        connection.On<byte[]>("Revoked", bytes => OnRevoked(Wire.Decode<TransmitRevoked>(bytes)));
        connection.On<byte[]>("Snapshot", bytes =>
        {
            // A false result from Apply means the batch does not fit the store's state, for
            // example a delta whose start is not the current revision. A fresh snapshot is then
            // requested.
            if (!Activity.Apply(Wire.Decode<ActivitySnapshot>(bytes))) Resync(connection);
        });
        connection.On<byte[]>("Delta", bytes =>
        {
            if (!Activity.Apply(Wire.Decode<ActivityDeltaBatch>(bytes))) Resync(connection);
        });
        connection.On<byte[]>("Watermark", bytes =>
        {
            // A watermark at a revision the store does not hold, or a partial snapshot left
            // incomplete too long, also triggers a resync.
            if (!Activity.IsCurrent(Wire.Decode<ActivityWatermark>(bytes)) || Activity.PartialTimedOut()) Resync(connection);
        });
        connection.On<byte[]>("Ended", _ =>
        {
            // The connection is disposed only when Lost confirms it was still current, so a
            // superseded connection is not closed twice.
            if (Lost(connection, ConnectionPhase.Error, "The server ended the session.")) Close(connection);
        });
        connection.Reconnecting += _ =>
        {
            // _connection is kept here, so the session continues on the same object once
            // Reconnected fires.
            Lost(connection, ConnectionPhase.Reconnecting, "The connection was lost. Reconnecting…");
            return Task.CompletedTask;
        };
        connection.Reconnected += _ => StartSessionAsync(connection);
        connection.Closed += _ =>
        {
            // After DisconnectAsync this connection is no longer current, so Lost returns false
            // and no loss message replaces the Disconnected view.
            Lost(connection, ConnectionPhase.Error, "The connection to the server was lost.");
            return Task.CompletedTask;
        };

        // The connection is stored before StartAsync, so handlers that fire during the start find
        // their connection current.
        lock (_sync)
        {
            _connection = connection;
            SetView(_view with { Connection = ConnectionPhase.Connecting, Message = string.Empty });
        }
        Changed?.Invoke();
        try
        {
            await connection.StartAsync();
        }
        catch (Exception exception)
        {
            // If a newer ConnectAsync or DisconnectAsync has replaced this connection, Lost
            // returns false and that newer call disposes it instead.
            if (Lost(connection, ConnectionPhase.Error, $"Could not connect to {profile.Server}: {exception.Message}"))
                Close(connection);
            return;
        }
        await StartSessionAsync(connection);
    }

    /// <summary>
    /// _connection is cleared first, so late callbacks of the old connection see that it is no
    /// longer current. No Release is sent, because the connection is disposed right after.
    /// </summary>
    public async Task DisconnectAsync()
    {
        HubConnection? connection;
        lock (_sync)
        {
            connection = _connection;
            _connection = null;
        }
        EndTalk(null, null, release: false);
        Audio.ResetPlayback();
        Activity.Reset(Guid.Empty);
        // DesiredChannel is left as it is, so the next ConnectAsync rejoins it through
        // StartSessionAsync.
        Update(view => view with { Connection = ConnectionPhase.Disconnected, Channel = null, Message = string.Empty });
        if (connection is not null) await connection.DisposeAsync();
    }

    /// <summary>
    /// The desired channel is recorded even while not connected, and StartSessionAsync joins it
    /// once the handshake completes.
    /// </summary>
    public async Task JoinAsync(int channel)
    {
        if (!VoiceProtocol.IsChannel(channel))
        {
            ShowMessage("Enter a channel from 1 to 10000.");
            return;
        }
        // Switching to another channel ends talk and drops queued playback. Rejoining the same
        // channel keeps both.
        if (channel != View.DesiredChannel)
        {
            EndTalk(null, null);
            Audio.ResetPlayback();
        }
        HubConnection? connection;
        lock (_sync)
        {
            connection = _view.Connection == ConnectionPhase.Connected ? _connection : null;
            // The shown channel state survives only for the same channel, so the previous
            // channel's listeners and speaker are not shown as the new one's.
            SetView(_view with
            {
                DesiredChannel = channel,
                Channel = _view.Channel?.ChannelId == channel ? _view.Channel : null,
                Message = string.Empty,
            });
        }
        Changed?.Invoke();
        if (connection is null) return;
        try
        {
            var reply = await Call<JoinReply>(connection, "Join", Wire.Encode(new JoinRequest(channel)));
            // joined: true lets OnChannel skip this reply when a push for the same membership has
            // already arrived.
            if (reply.Status == ProtocolStatus.Ok) OnChannel(reply.State, joined: true);
            else ShowMessage($"Channel {channel} could not be joined ({reply.Status}).");
        }
        catch (Exception)
        {
            ShowMessage($"Channel {channel} could not be joined.");
        }
    }

    /// <summary>
    /// Does nothing while a press is active or before the state of the desired channel has arrived,
    /// so TalkAsync always starts from a joined channel and a known membership.
    /// </summary>
    public void PressTalk()
    {
        HubConnection connection;
        ChannelState channel;
        int attempt;
        lock (_sync)
        {
            if (_pressed || _connection is null || _view.Connection != ConnectionPhase.Connected ||
                _view.Channel is not { } joined || joined.ChannelId != _view.DesiredChannel)
                return;
            _pressed = true;
            attempt = ++_attempt;
            connection = _connection;
            channel = joined;
            SetView(_view with { Talk = TalkPhase.Requesting });
        }
        Changed?.Invoke();
        // Not awaited; TalkAsync reports its own failures through EndTalk.
        _ = TalkAsync(connection, channel, attempt);
    }

    public void ReleaseTalk() => EndTalk(null, null);

    public void ToggleMute(SpeakerContact speaker)
    {
        bool muted;
        lock (_sync)
        {
            // Add returns false when the id is already present, and that case removes it, so each
            // call flips the state.
            if (!_muted.Add(speaker.SessionId)) _muted.Remove(speaker.SessionId);
            muted = _muted.Contains(speaker.SessionId);
        }
        // Muting the current speaker also drops audio already queued. Later packets are filtered
        // in OnAudio.
        if (muted && View.Channel?.SpeakerSessionId == speaker.SessionId) Audio.ResetPlayback();
        Changed?.Invoke();
    }

    public bool IsMuted(Guid sessionId)
    {
        lock (_sync) return _muted.Contains(sessionId);
    }

    public async Task ReportAsync(SpeakerContact speaker, ReportReason reason)
    {
        HubConnection? connection;
        // Reports go out only while Connected, not while reconnecting.
        lock (_sync) connection = _view.Connection == ConnectionPhase.Connected ? _connection : null;
        if (connection is null)
        {
            ShowMessage("Connect to report a speaker.");
            return;
        }
        try
        {
            var reply = await Call<StatusReply>(connection, "Report",
                Wire.Encode(new ReportRequest(speaker.SessionId, speaker.ChannelId, reason)));
            ShowMessage(reply.Status == ProtocolStatus.Ok
                ? "The server recorded your report."
                : $"The server did not accept the report ({reply.Status}).");
        }
        catch (Exception)
        {
            ShowMessage("The report could not be sent.");
        }
    }

    public void ShowMessage(string message) => Update(view => view with { Message = message });

    public void SetForeground(bool foreground)
    {
        // Going to the background ends any talk first.
        if (!foreground) ReleaseTalk();
        lock (_sync)
        {
            _foreground = foreground;
            // SetView is rerun on the unchanged view only to recompute BackgroundListening from
            // the new _foreground.
            SetView(_view);
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Used on the first connect and after every automatic reconnect: Hello, then a Join of the
    /// desired channel.
    /// </summary>
    private async Task StartSessionAsync(HubConnection connection)
    {
        try
        {
            var hello = await Call<HelloReply>(connection, "Hello");
            // A refused Hello is turned into an exception, so one catch reports it together with
            // call failures.
            if (hello.Status != ProtocolStatus.Ok) throw new InvalidOperationException(hello.Status.ToString());
            int channel;
            lock (_sync)
            {
                // A connection replaced while Hello was in flight changes nothing.
                if (_connection != connection) return;
                _sessionId = hello.SessionId;
                _bitrate = hello.Bitrate;
                _renewMs = hello.RenewMs;
                SetView(_view with { Connection = ConnectionPhase.Connected, Message = string.Empty });
                channel = _view.DesiredChannel;
            }
            Activity.Reset(hello.Epoch);
            Changed?.Invoke();
            // JoinAsync sees the Connected phase set just above and sends the Join.
            await JoinAsync(channel);
        }
        catch (Exception exception)
        {
            if (Lost(connection, ConnectionPhase.Error, $"The server refused the session: {exception.Message}"))
                Close(connection);
        }
    }

    // Marks this connection lost (Reconnecting) or ended (Error); false when it is no longer the session's.
    private bool Lost(HubConnection connection, ConnectionPhase phase, string message)
    {
        // Returns false for a connection that is no longer current, which stops its late events
        // from overwriting the state of a newer one.
        lock (_sync)
        {
            if (_connection != connection) return false;
            // Only Error drops the connection. Reconnecting keeps it, but Channel is cleared in
            // both cases until the next join reply or push.
            if (phase == ConnectionPhase.Error) _connection = null;
            SetView(_view with { Connection = phase, Channel = null, Message = message });
        }
        // No Release is sent, since the connection is not usable now.
        EndTalk(null, null, release: false);
        Audio.ResetPlayback();
        Changed?.Invoke();
        return true;
    }

    /// <summary>
    /// Pushes are ignored for any channel other than the desired one, such as late pushes from a
    /// channel just left, and whenever the phase is not Connected.
    /// </summary>
    private void OnChannel(ChannelState state, bool joined = false)
    {
        lock (_sync)
        {
            // A push is at least as new as the join reply of the same membership.
            if (state.ChannelId != _view.DesiredChannel || _view.Connection != ConnectionPhase.Connected ||
                (joined && _view.Channel?.Membership == state.Membership))
                return;
            // A push naming another session as speaker records it. A push with no speaker, or with
            // the own session, keeps the previous LastSpeaker, so a speaker who stopped can still
            // be muted or reported.
            var speaker = state.SpeakerSessionId != Guid.Empty && state.SpeakerSessionId != _sessionId
                ? new SpeakerContact(state.SpeakerSessionId, state.ChannelId)
                : _view.LastSpeaker;
            SetView(_view with { Channel = state, LastSpeaker = speaker });
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Only packets for the channel shown and for its current lease are played. Packets of an
    /// earlier lease, of another channel or from a muted speaker are dropped.
    /// </summary>
    private void OnAudio(AudioPacket packet)
    {
        if (View.Channel is { } channel && channel.ChannelId == packet.ChannelId &&
            channel.LeaseId == packet.LeaseId && !IsMuted(channel.SpeakerSessionId))
            Audio.QueuePlayback(packet.LeaseId, packet.Sequence, packet.Payload);
    }

    /// <summary>
    /// The current attempt is passed so that EndTalk acts on it. release is false because the
    /// server has already ended the lease.
    /// </summary>
    private void OnRevoked(TransmitRevoked revoked)
    {
        int attempt;
        lock (_sync)
        {
            if (revoked.LeaseId != _lease) return;
            attempt = _attempt;
        }
        EndTalk(attempt, "Talk ended: the server revoked the transmit lease.", release: false);
    }

    private async Task TalkAsync(HubConnection connection, ChannelState channel, int attempt)
    {
        TransmitReply reply;
        try
        {
            // Each Transmit carries the membership seen at the press, together with a new request
            // id.
            reply = await Call<TransmitReply>(connection, "Transmit",
                Wire.Encode(new TransmitRequest(channel.ChannelId, channel.Membership, Guid.NewGuid())));
        }
        catch (Exception)
        {
            // If the press was already released, _attempt has moved on and this EndTalk does
            // nothing.
            EndTalk(attempt, "The talk request failed.");
            return;
        }
        var talk = new CancellationTokenSource();
        lock (_sync)
        {
            // _attempt differs when the press was released or the connection lost while the
            // request was under way.
            if (attempt != _attempt)
            {
                // Released while the request was under way: give the lease straight back.
                if (reply.Status == ProtocolStatus.Ok) Forget(Release(connection, reply.LeaseId));
                return;
            }
            if (reply.Status == ProtocolStatus.Ok)
            {
                _lease = reply.LeaseId;
                _talk = talk;
            }
            // Ok gives Transmitting and Busy gives Busy, both keeping the message. Any other
            // status gives Listening with a refusal message. In every case _pressed stays set, so
            // a new press needs a release first.
            SetView(_view with
            {
                Talk = reply.Status switch
                {
                    ProtocolStatus.Ok => TalkPhase.Transmitting,
                    ProtocolStatus.Busy => TalkPhase.Busy,
                    _ => TalkPhase.Listening,
                },
                Message = reply.Status is ProtocolStatus.Ok or ProtocolStatus.Busy
                    ? _view.Message
                    : $"Talk was refused ({reply.Status}).",
            });
        }
        Changed?.Invoke();
        if (reply.Status != ProtocolStatus.Ok) return;
        // Renewal runs alongside capture, and both stop on the same token.
        _ = RenewAsync(connection, reply, attempt, talk.Token);
        // Numbers the packets of this lease from 0, rising by one for each captured payload.
        var sequence = 0;
        try
        {
            // Cancellation by EndTalk ends the capture with OperationCanceledException, which the
            // first catch below swallows.
            await Audio.StartCaptureAsync(
                payload => Forget(connection.SendAsync("Audio", Wire.Encode(new AudioPacket(
                    channel.ChannelId, channel.Membership, reply.LeaseId, sequence++, payload)))),
                _bitrate,
                talk.Token);
        }
        catch (OperationCanceledException) when (talk.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            // Any other capture failure ends this attempt and releases the lease, with the
            // exception's message shown.
            EndTalk(attempt, exception.Message);
        }
    }

    private async Task RenewAsync(HubConnection connection, TransmitReply grant, int attempt, CancellationToken cancellation)
    {
        // The deadline is taken from the grant's MaxMs and measured on the monotonic millisecond
        // tick count.
        var ends = Environment.TickCount64 + grant.MaxMs;
        try
        {
            while (true)
            {
                // Waits the smaller of the time left and _renewMs. With MaxMs 60000 and _renewMs
                // 1000 that is a renewal about every second, until the wait that reaches the
                // deadline ends talk without renewing.
                await Task.Delay((int)Math.Clamp(ends - Environment.TickCount64, 0, _renewMs), cancellation);
                if (Environment.TickCount64 >= ends)
                {
                    // At the time limit talk ends and the lease is released.
                    EndTalk(attempt, "Talk reached its time limit.");
                    return;
                }
                var reply = await Call<StatusReply>(connection, "Renew",
                    Wire.Encode(new LeaseRequest(grant.LeaseId, Guid.NewGuid())));
                if (reply.Status != ProtocolStatus.Ok)
                {
                    // No Release is sent, because the server has just refused the lease.
                    EndTalk(attempt, $"Talk ended: the transmit lease was not renewed ({reply.Status}).", release: false);
                    return;
                }
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
        }
        catch (Exception)
        {
            // A failed Renew call still tries to release the lease.
            EndTalk(attempt, "Talk ended: the transmit lease could not be renewed.");
        }
    }

    // Ends the talk (or only the given attempt of it): capture stops and a held lease is given back.
    private void EndTalk(int? attempt, string? message, bool release = true)
    {
        Guid lease;
        HubConnection? connection;
        lock (_sync)
        {
            // Returns when the given attempt is stale, or when there is neither an active press
            // nor a lease to end.
            if ((attempt is { } current && current != _attempt) || (!_pressed && _lease == Guid.Empty))
                return;
            _pressed = false;
            // The bump marks in-flight TalkAsync and RenewAsync work of the ended attempt as
            // stale.
            _attempt++;
            lease = _lease;
            _lease = Guid.Empty;
            _talk?.Cancel();
            _talk = null;
            connection = _connection;
            SetView(_view with { Talk = TalkPhase.Listening, Message = message ?? _view.Message });
        }
        // Capture is stopped outside the lock.
        Audio.StopCapture();
        // The lease is released only when asked, when one was held and when a connection remains.
        // The call is fire-and-forget.
        if (release && lease != Guid.Empty && connection is not null) Forget(Release(connection, lease));
        Changed?.Invoke();
    }

    private static Task<StatusReply> Release(HubConnection connection, Guid lease) =>
        Call<StatusReply>(connection, "Release", Wire.Encode(new LeaseRequest(lease, Guid.NewGuid())));

    private void Update(Func<SessionView, SessionView> change)
    {
        lock (_sync) SetView(change(_view));
        Changed?.Invoke();
    }

    /// <summary>
    /// Every view change passes through here, so BackgroundListening is true only while connected
    /// and in the background.
    /// </summary>
    private void SetView(SessionView view) =>
        _view = view with { BackgroundListening = !_foreground && view.Connection == ConnectionPhase.Connected };

    private static void Resync(HubConnection connection) => Forget(connection.SendAsync("Resync"));

    /// <summary>
    /// Disposal runs on the thread pool, so the hub handler that calls this returns without waiting
    /// for it.
    /// </summary>
    private static void Close(HubConnection connection) => Forget(Task.Run(() => connection.DisposeAsync().AsTask()));

    /// <summary>
    /// Every hub method exchanges Wire-encoded byte arrays, and the reply is decoded as T.
    /// </summary>
    private static async Task<T> Call<T>(HubConnection connection, string method, params object[] arguments) =>
        Wire.Decode<T>(await connection.InvokeCoreAsync<byte[]>(method, arguments));

    /// <summary>
    /// Observes the exception of a faulted task so it does not go unobserved. The failure is
    /// otherwise dropped.
    /// </summary>
    private static void Forget(Task task) =>
        task.ContinueWith(done => _ = done.Exception, TaskContinuationOptions.OnlyOnFaulted);
}
