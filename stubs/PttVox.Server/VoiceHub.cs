// Stand-in for the PttVox voice server: each hub method takes and returns one Wire-encoded byte[].
using Microsoft.AspNetCore.SignalR;
using PttVox.Contracts;

namespace PttVox.Server;

public sealed class VoiceHub(VoiceState state, ILogger<VoiceHub> log) : Hub
{
    public override Task OnConnectedAsync()
    {
        log.LogInformation("Client connected: {Connection}", Context.ConnectionId);
        state.Connect(Context.ConnectionId);
        return base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        log.LogInformation("Client disconnected: {Connection}", Context.ConnectionId);
        state.Disconnect(Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }

    public byte[] Hello() => Wire.Encode(state.Hello(Context.ConnectionId));

    public byte[] Join(byte[] request) =>
        Wire.Encode(state.Join(Context.ConnectionId, Wire.Decode<JoinRequest>(request).ChannelId));

    public byte[] Transmit(byte[] request) =>
        Wire.Encode(state.Transmit(Context.ConnectionId, Wire.Decode<TransmitRequest>(request)));

    public byte[] Renew(byte[] request) =>
        Wire.Encode(state.Renew(Context.ConnectionId, Wire.Decode<LeaseRequest>(request).LeaseId));

    public byte[] Release(byte[] request) =>
        Wire.Encode(state.Release(Context.ConnectionId, Wire.Decode<LeaseRequest>(request).LeaseId));

    public byte[] Report(byte[] request) =>
        Wire.Encode(state.Report(Context.ConnectionId, Wire.Decode<ReportRequest>(request)));

    public void Audio(byte[] packet) => state.Audio(Context.ConnectionId, packet);

    public void Resync() => state.Resync(Context.ConnectionId);
}
