// Stand-in for the PttVox voice server, which is not part of this product: the SignalR hub that
// VoiceProtocol and the Contracts' messages describe, at VoiceProtocol.Endpoint, for runs and tests here.
using PttVox.Contracts;

namespace PttVox.Server;

/// <summary>Lease timing and codec settings; a lease not renewed within LeaseTimeoutMs is revoked.</summary>
public sealed record VoiceServerOptions(
    int RenewMs = 1000, int LeaseTimeoutMs = 3000, int MaxMs = 60_000, int Bitrate = 20_000, int ActivityMs = 2000);

public static class VoiceServer
{
    public static WebApplication Create(string[] args, VoiceServerOptions? options = null)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSignalR();
        builder.Services.AddSingleton(options ?? new VoiceServerOptions());
        builder.Services.AddSingleton<VoiceState>();
        builder.Services.AddHostedService(services => services.GetRequiredService<VoiceState>());
        var app = builder.Build();
        app.MapHub<VoiceHub>(VoiceProtocol.Endpoint);
        // Registered after MapHub, so it runs before SignalR closes the connections on ApplicationStopping.
        var state = app.Services.GetRequiredService<VoiceState>();
        app.Lifetime.ApplicationStopping.Register(() => state.EndSessionsAsync().GetAwaiter().GetResult());
        return app;
    }
}
