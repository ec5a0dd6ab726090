// Stand-in for the PttVox voice server: sessions, channel membership, one transmit lease per
// channel, audio relay, reports and the channel activity feed (snapshot, deltas, watermarks).
using System.Threading.Channels;
using Microsoft.AspNetCore.SignalR;
using PttVox.Contracts;

namespace PttVox.Server;

public sealed class VoiceState(
    IHubContext<VoiceHub> hub, VoiceServerOptions options, ILogger<VoiceState> log)
    : BackgroundService
{
    private const int Generation = 1;
    private const int ChunkRows = 256;
    private readonly Lock _sync = new();
    private readonly Dictionary<string, Member> _members = [];
    private readonly Dictionary<int, Lease> _leases = [];
    private readonly Dictionary<int, int> _recent = [];
    private readonly Dictionary<int, ActivityRow> _published = [];
    private readonly List<ReportRequest> _reports = [];
    // Every push leaves in the order it was made, so deltas reach clients revision by revision.
    private readonly Channel<Func<Task>> _outbox = Channel.CreateUnbounded<Func<Task>>(new() { SingleReader = true });
    private readonly Guid _epoch = Guid.NewGuid();
    private long _revision;
    private int _membership;

    public IReadOnlyList<ReportRequest> Reports
    {
        get { lock (_sync) return [.. _reports]; }
    }

    public void Connect(string connection)
    {
        lock (_sync) _members[connection] = new Member(connection);
    }

    public void Disconnect(string connection)
    {
        lock (_sync)
        {
            if (!_members.Remove(connection, out var member)) return;
            Changed(Leave(member));
        }
    }

    public HelloReply Hello(string connection)
    {
        lock (_sync)
        {
            var member = _members[connection];
            member.SessionId = Guid.NewGuid();
            QueueSnapshot(connection);
            return new HelloReply(ProtocolStatus.Ok, _epoch, member.SessionId,
                Math.Clamp(options.Bitrate, 16000, 24000), options.RenewMs);
        }
    }

    public JoinReply Join(string connection, int channel)
    {
        if (!VoiceProtocol.IsChannel(channel)) return new JoinReply(ProtocolStatus.Invalid, null!);
        lock (_sync)
        {
            var member = _members[connection];
            var left = Leave(member);
            member.Channel = channel;
            member.Membership = ++_membership;
            Changed(channel, left);
            return new JoinReply(ProtocolStatus.Ok, StateFor(member));
        }
    }

    public TransmitReply Transmit(string connection, TransmitRequest request)
    {
        lock (_sync)
        {
            var member = _members[connection];
            if (member.Channel == 0 || member.Channel != request.ChannelId || member.Membership != request.Membership)
                return new TransmitReply(ProtocolStatus.NotJoined, request.RequestId, Guid.Empty, 0);
            if (_leases.TryGetValue(member.Channel, out var held) && held.Holder != member)
                return new TransmitReply(ProtocolStatus.Busy, request.RequestId, Guid.Empty, 0);
            var lease = new Lease(Guid.NewGuid(), member, member.Channel, Environment.TickCount64);
            _leases[member.Channel] = lease;
            Changed(member.Channel);
            return new TransmitReply(ProtocolStatus.Ok, request.RequestId, lease.Id, options.MaxMs);
        }
    }

    public StatusReply Renew(string connection, Guid leaseId)
    {
        lock (_sync)
        {
            if (HeldLease(connection, leaseId) is not { } lease) return new StatusReply(ProtocolStatus.Expired);
            lease.Renewed = Environment.TickCount64;
            return new StatusReply(ProtocolStatus.Ok);
        }
    }

    public StatusReply Release(string connection, Guid leaseId)
    {
        lock (_sync)
        {
            if (HeldLease(connection, leaseId) is not { } lease) return new StatusReply(ProtocolStatus.Expired);
            EndLease(lease);
            Changed(lease.Channel);
            return new StatusReply(ProtocolStatus.Ok);
        }
    }

    public StatusReply Report(string connection, ReportRequest report)
    {
        if (!Enum.IsDefined(report.Reason) || !VoiceProtocol.IsChannel(report.ChannelId))
            return new StatusReply(ProtocolStatus.Invalid);
        lock (_sync)
        {
            _reports.Add(report);
            log.LogWarning("Report by session {Reporter}: session {Session} on channel {Channel}, {Reason}",
                _members[connection].SessionId, report.SessionId, report.ChannelId, report.Reason);
        }
        return new StatusReply(ProtocolStatus.Ok);
    }

    public void Audio(string connection, byte[] bytes)
    {
        var packet = Wire.Decode<AudioPacket>(bytes);
        lock (_sync)
        {
            var member = _members[connection];
            if (!_leases.TryGetValue(packet.ChannelId, out var lease) || lease.Id != packet.LeaseId ||
                lease.Holder != member || member.Membership != packet.Membership ||
                packet.Payload is not { Length: >= 1 and <= VoiceProtocol.MaxAudioBytes })
                return;
            if (!lease.Live)
            {
                lease.Live = true;
                Changed(lease.Channel);
            }
            var others = _members.Values
                .Where(other => other != member && other.Channel == lease.Channel)
                .Select(other => other.Connection)
                .ToArray();
            Queue(() => hub.Clients.Clients(others).SendAsync("Audio", bytes));
        }
    }

    public void Resync(string connection)
    {
        lock (_sync) QueueSnapshot(connection);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var pump = Task.Run(async () =>
        {
            await foreach (var send in _outbox.Reader.ReadAllAsync(stoppingToken))
            {
                try { await send(); }
                catch (Exception exception) { log.LogDebug(exception, "A push was not delivered."); }
            }
        }, stoppingToken);
        var nextActivity = Environment.TickCount64 + options.ActivityMs;
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(50));
        while (await timer.WaitForNextTickAsync(stoppingToken))
        {
            lock (_sync)
            {
                var now = Environment.TickCount64;
                foreach (var lease in _leases.Values.ToArray())
                {
                    if (now - lease.Renewed <= options.LeaseTimeoutMs && now - lease.Started < options.MaxMs) continue;
                    Send(lease.Holder.Connection, "Revoked", new TransmitRevoked(lease.Id, ProtocolStatus.Expired));
                    EndLease(lease);
                    Changed(lease.Channel);
                }
                if (now < nextActivity) continue;
                nextActivity = now + options.ActivityMs;
                var cooling = _recent.Keys.Where(channel => !_leases.ContainsKey(channel)).ToArray();
                foreach (var channel in cooling)
                {
                    if (--_recent[channel] == 0) _recent.Remove(channel);
                }
                QueueDelta(cooling);
                var watermark = Wire.Encode(new ActivityWatermark(Generation, _epoch, _revision));
                Queue(() => hub.Clients.All.SendAsync("Watermark", watermark));
            }
        }
        await pump;
    }

    // Tells every client the session ended, before SignalR closes the connections; the pause lets the pushes reach them.
    public async Task EndSessionsAsync()
    {
        await hub.Clients.All.SendAsync("Ended", Wire.Encode(new SessionEnded(ProtocolStatus.Disconnected)));
        await Task.Delay(250);
    }

    private Lease? HeldLease(string connection, Guid leaseId) =>
        _leases.Values.FirstOrDefault(lease => lease.Id == leaseId && lease.Holder.Connection == connection);

    private int Leave(Member member)
    {
        var channel = member.Channel;
        if (_leases.TryGetValue(channel, out var lease) && lease.Holder == member) EndLease(lease);
        member.Channel = 0;
        member.Membership = 0;
        return channel;
    }

    private void EndLease(Lease lease)
    {
        _leases.Remove(lease.Channel);
        if (lease.Live) _recent[lease.Channel] = 4;
    }

    // Pushes each member of these channels its channel state and publishes the rows that changed.
    private void Changed(params int[] channels)
    {
        foreach (var member in _members.Values.Where(member => member.Channel != 0 && channels.Contains(member.Channel)))
            Send(member.Connection, "Channel", StateFor(member));
        QueueDelta(channels);
    }

    private ChannelState StateFor(Member member)
    {
        _leases.TryGetValue(member.Channel, out var lease);
        return new ChannelState(member.Channel, member.Membership, Listeners(member.Channel),
            lease?.Id ?? Guid.Empty, lease?.Holder.SessionId ?? Guid.Empty, lease?.Live ?? false);
    }

    private int Listeners(int channel) => _members.Values.Count(member => member.Channel == channel);

    private static bool Quiet(ActivityRow row) => row.Listeners == 0 && !row.Live && row.Recent == 0;

    private void QueueDelta(IEnumerable<int> channels)
    {
        var rows = channels.Where(VoiceProtocol.IsChannel).Distinct()
            .Select(channel => new ActivityRow(channel, Listeners(channel),
                _leases.TryGetValue(channel, out var lease) && lease.Live, _recent.GetValueOrDefault(channel)))
            .Where(row => _published.TryGetValue(row.ChannelId, out var last) ? last != row : !Quiet(row))
            .ToArray();
        if (rows.Length == 0) return;
        foreach (var row in rows)
        {
            if (Quiet(row)) _published.Remove(row.ChannelId);
            else _published[row.ChannelId] = row;
        }
        var from = _revision++;
        var chunks = rows.Chunk(ChunkRows).ToArray();
        for (var index = 0; index < chunks.Length; index++)
        {
            var delta = Wire.Encode(new ActivityDeltaBatch(Generation, _epoch, from, _revision, index, chunks.Length, chunks[index]));
            Queue(() => hub.Clients.All.SendAsync("Delta", delta));
        }
    }

    private void QueueSnapshot(string connection)
    {
        var chunks = _published.Values.Chunk(ChunkRows).DefaultIfEmpty([]).ToArray();
        var utcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        for (var index = 0; index < chunks.Length; index++)
            Send(connection, "Snapshot", new ActivitySnapshot(Generation, _epoch, _revision, utcMs, index, chunks.Length, chunks[index]));
    }

    private void Send<T>(string connection, string method, T message)
    {
        var bytes = Wire.Encode(message);
        Queue(() => hub.Clients.Client(connection).SendAsync(method, bytes));
    }

    private void Queue(Func<Task> send) => _outbox.Writer.TryWrite(send);

    private sealed class Member(string connection)
    {
        public string Connection { get; } = connection;
        public Guid SessionId { get; set; }
        public int Channel { get; set; }
        public int Membership { get; set; }
    }

    private sealed class Lease(Guid id, Member holder, int channel, long started)
    {
        public Guid Id { get; } = id;
        public Member Holder { get; } = holder;
        public int Channel { get; } = channel;
        public long Started { get; } = started;
        public long Renewed { get; set; } = started;
        public bool Live { get; set; }
    }
}
