/*
 * Integration tests drive SessionController clients through connect, tune, talk, mute, report,
 * discovery and disconnect, then poll each client's View or Activity until the expected state
 * appears. Each test gets a fresh server with short renew, lease-timeout and activity intervals.
 * It writes a ten-second 440 Hz tone as each client's microphone WAV and reads back that client's
 * output WAV to measure what was heard. Clients are kept in _clients so that DisposeAsync
 * disconnects them before it disposes the server and deletes the temporary folder.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PttVox.Audio;
using PttVox.Client;
using PttVox.Contracts;
using PttVox.FileAudio;
using PttVox.Server;

namespace PttVox.Tests;

// Each test runs the real SessionController and VoiceAudio against the stub server, started here on
// 127.0.0.1, with WAV files as microphones and speakers.
public sealed class SessionControllerTests : IAsyncLifetime
{
    /// <summary>
    /// A new temporary directory for each test holds the microphone inputs (name.wav) and the
    /// outputs (name.out.wav), and DisposeAsync deletes it recursively.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("pttvox").FullName;
    private readonly List<SessionController> _clients = [];
    private WebApplication? _server;
    private string _url = string.Empty;

    /// <summary>
    /// RenewMs 200 is below LeaseTimeoutMs 600, so a client that keeps renewing keeps its lease;
    /// LeaseThatIsNotRenewedIsRevoked reverses this with 5000 and 300.
    /// </summary>
    public Task InitializeAsync() => StartServerAsync(new VoiceServerOptions(RenewMs: 200, LeaseTimeoutMs: 600, ActivityMs: 300));

    public async Task DisposeAsync()
    {
        // Clients disconnect while the server is still running; if a test replaced _server, the
        // one disposed here is the latest.
        foreach (var client in _clients) await client.DisconnectAsync();
        if (_server is not null) await _server.DisposeAsync();
        Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task ConnectRefusesPlainHttpAndJoinsTheSelectedChannel()
    {
        // The refusal comes from TryCreate alone, with no ConnectAsync call.
        Assert.False(ClientProfile.TryCreate("http://127.0.0.1:1", out _, out var error));
        Assert.Equal("Enter a server URL that starts with https://.", error);

        var client = Client("a");
        // Joining while disconnected only records the channel: View stays Disconnected with no
        // Channel until the connect, after which the client is in channel 7.
        await client.JoinAsync(7);
        Assert.Equal(ConnectionPhase.Disconnected, client.View.Connection);
        Assert.Null(client.View.Channel);

        await ConnectAsync(client);
        Assert.Equal(ConnectionPhase.Connected, client.View.Connection);
        await Until(() => client.View.Channel?.ChannelId == 7);
    }

    [Fact]
    public async Task FailedConnectShowsErrorAndStoppingServerEndsTheSession()
    {
        var unreachable = Client("a");
        // Loopback port 1 is expected to refuse, and ConnectAsync ends in the Error phase with a
        // message instead of throwing out of the await.
        ClientProfile.TryCreate("https://127.0.0.1:1", out var nowhere, out _);
        await unreachable.ConnectAsync(nowhere!);
        Assert.Equal(ConnectionPhase.Error, unreachable.View.Connection);
        Assert.StartsWith("Could not connect", unreachable.View.Message);

        // Stopped as Ctrl+C or SIGTERM stops it: ApplicationStopping on a thread of its own, then the host's stop.
        var client = await ConnectedAsync("b", 3);
        new Thread(_server!.Lifetime.StopApplication).Start();
        await Until(() => client.View.Connection == ConnectionPhase.Error);
        Assert.Equal("The server ended the session.", client.View.Message);
        // Waiting for shutdown lets the host finish stopping before DisposeAsync disposes it.
        await _server.WaitForShutdownAsync();
    }

    [Fact]
    public async Task TuneRefusesOutOfRangeAndMovesBetweenChannels()
    {
        var a = await ConnectedAsync("a", 5);
        var b = await ConnectedAsync("b", 5);
        await Until(() => a.View.Channel?.Listeners == 2 && b.View.Channel?.Listeners == 2);

        // 10001 is one past the allowed 10000, so the join is refused with a message and
        // DesiredChannel stays 5.
        await a.JoinAsync(10001);
        Assert.Equal("Enter a channel from 1 to 10000.", a.View.Message);
        Assert.Equal(5, a.View.DesiredChannel);

        // Moving a to channel 6 leaves b alone in channel 5 and makes a the only listener of 6, so
        // both counts become 1.
        await a.JoinAsync(a.View.DesiredChannel + 1);
        Assert.Equal(6, a.View.DesiredChannel);
        await Until(() => a.View.Channel is { ChannelId: 6, Listeners: 1 } && b.View.Channel?.Listeners == 1);
    }

    [Fact]
    public async Task TalkIsHeardByTheChannelAndRefusedToASecondTalker()
    {
        var a = await ConnectedAsync("a", 9);
        var b = await ConnectedAsync("b", 9);
        await Until(() => b.View.Channel?.Listeners == 2);

        // a takes the floor first, so b's press ends in Busy; b's release returns it to Listening
        // at once, with no await.
        a.PressTalk();
        await Until(() => a.View.Talk == TalkPhase.Transmitting);
        b.PressTalk();
        await Until(() => b.View.Talk == TalkPhase.Busy);
        b.ReleaseTalk();
        Assert.Equal(TalkPhase.Listening, b.View.Talk);

        // Longer than the server's lease timeout: the lease is renewed.
        await Task.Delay(1500);
        Assert.Equal(TalkPhase.Transmitting, a.View.Talk);
        // An RMS above 1000 from sample 0 shows that b's output received a's tone; a sine with
        // peak 8000 has an RMS of about 5657.
        await Until(() => Loudness(Output("b"), 0) > 1000);
        // LastSpeaker is set only on the listening side; a, the talker, has none.
        Assert.Equal(b.View.Channel!.SpeakerSessionId, b.View.LastSpeaker?.SessionId);
        Assert.Null(a.View.LastSpeaker);

        a.ReleaseTalk();
        Assert.Equal(TalkPhase.Listening, a.View.Talk);
        // LeaseId back at Guid.Empty marks the floor as free, after which b's press succeeds.
        await Until(() => b.View.Channel?.LeaseId == Guid.Empty);
        b.PressTalk();
        await Until(() => b.View.Talk == TalkPhase.Transmitting);
    }

    [Fact]
    public async Task MutedSpeakerIsNotPlayed()
    {
        var a = await ConnectedAsync("a", 11);
        var b = await ConnectedAsync("b", 11);
        await TalkAsync(a, b);
        var speaker = b.View.LastSpeaker!;

        // The mute is keyed by the speaker's session id; the sample count taken after a 500 ms
        // settle marks where the next talk's audio would begin in b's output.
        b.ToggleMute(speaker);
        Assert.True(b.IsMuted(speaker.SessionId));
        await Task.Delay(500);
        var heard = Samples(Output("b"));
        await TalkAsync(a, b);
        // Everything after the heard offset belongs to the muted talk, so its RMS must be 0;
        // Loudness also gives 0 if nothing was written.
        Assert.Equal(0, Loudness(Output("b"), heard));

        // After unmuting, audio past the same offset has to rise above 1000 RMS again.
        b.ToggleMute(speaker);
        Assert.False(b.IsMuted(speaker.SessionId));
        await TalkAsync(a, b);
        await Until(() => Loudness(Output("b"), heard) > 1000);
    }

    [Fact]
    public async Task ReportOfTheLastSpeakerIsRecorded()
    {
        var a = await ConnectedAsync("a", 13);
        var b = await ConnectedAsync("b", 13);
        await TalkAsync(a, b);
        var speaker = b.View.LastSpeaker!;

        await b.ReportAsync(speaker, ReportReason.Disruptive);
        Assert.Equal("The server recorded your report.", b.View.Message);
        // The server's VoiceState must hold exactly one report, carrying the speaker's session id,
        // channel 13 and the reason.
        var report = Assert.Single(_server!.Services.GetRequiredService<VoiceState>().Reports);
        Assert.Equal(new ReportRequest(speaker.SessionId, 13, ReportReason.Disruptive), report);

        // 9 is cast outside the named ReportReason values; the server's Invalid status is shown in
        // the client's message.
        await b.ReportAsync(speaker, (ReportReason)9);
        Assert.Equal("The server did not accept the report (Invalid).", b.View.Message);
    }

    [Fact]
    public async Task DiscoveryShowsListenersAndLiveVoice()
    {
        var a = await ConnectedAsync("a", 15);
        var b = await ConnectedAsync("b", 15);
        // Activity.Rows is the discovery listing: channel 15 shows 2 listeners and not live, then
        // live while a talks, then not live with Recent above 0 after release.
        await Until(() => b.Activity.Rows.Any(row => row is { ChannelId: 15, Listeners: 2, Live: false }));

        a.PressTalk();
        await Until(() => b.Activity.Rows.Any(row => row is { ChannelId: 15, Live: true }));
        a.ReleaseTalk();
        await Until(() => b.Activity.Rows.Any(row => row is { ChannelId: 15, Live: false, Recent: > 0 }));
    }

    [Fact]
    public async Task DisconnectLeavesTheChannel()
    {
        var a = await ConnectedAsync("a", 17);
        var b = await ConnectedAsync("b", 17);
        await Until(() => b.View.Channel?.Listeners == 2);

        // DisconnectAsync returns with a already Disconnected and without a channel; b learns of
        // the departure later, hence the poll.
        await a.DisconnectAsync();
        Assert.Equal(ConnectionPhase.Disconnected, a.View.Connection);
        Assert.Null(a.View.Channel);
        await Until(() => b.View.Channel?.Listeners == 1);
    }

    [Fact]
    public async Task LeaseThatIsNotRenewedIsRevoked()
    {
        // The new server renews every 5000 ms while the lease times out after 300 ms, so no
        // renewal can arrive before the server revokes the lease.
        await _server!.DisposeAsync();
        await StartServerAsync(new VoiceServerOptions(RenewMs: 5000, LeaseTimeoutMs: 300));
        var a = await ConnectedAsync("a", 19);

        a.PressTalk();
        await Until(() => a.View.Talk == TalkPhase.Transmitting);
        // Transmitting is seen first, then the return to Listening once the revocation arrives.
        await Until(() => a.View.Talk == TalkPhase.Listening);
        Assert.Equal("Talk ended: the server revoked the transmit lease.", a.View.Message);
    }

    [Fact]
    public async Task FailingMicrophoneEndsTheTalk()
    {
        var a = await ConnectedAsync("a", 21);
        // Deleting a's microphone WAV after connecting makes talk fail to start: the client drops
        // back to Listening with a microphone message and the lease is released.
        File.Delete(Path.Combine(_folder, "a.wav"));

        a.PressTalk();
        await Until(() => a.View.Message.Length > 0);
        Assert.Equal(TalkPhase.Listening, a.View.Talk);
        Assert.Equal("The microphone is unavailable. Check permissions and the selected device.", a.View.Message);
        await Until(() => a.View.Channel?.LeaseId == Guid.Empty);
    }

    private async Task StartServerAsync(VoiceServerOptions options)
    {
        // Port 0 lets the OS pick a free port, and _url is read back from Urls after StartAsync;
        // the log level is raised to Warning.
        _server = VoiceServer.Create(["--urls", "https://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"], options);
        await _server.StartAsync();
        _url = _server.Urls.First();
    }

    private SessionController Client(string name)
    {
        var microphone = Path.Combine(_folder, name + ".wav");
        // Ten seconds at 16000 Hz gives 160000 samples of a 440 Hz sine with a peak of 8000.
        var tone = Enumerable.Range(0, 16000 * 10)
            .Select(index => (short)(8000 * Math.Sin(2 * Math.PI * 440 * index / 16000)))
            .ToArray();
        WavFileAudioDevice.WriteWav(microphone, 16000, tone);
        // The device reads name.wav as the microphone and writes name.out.wav, which Output,
        // Samples and Loudness later read.
        var client = new SessionController(new VoiceAudio(new WavFileAudioDevice([microphone], Output(name))));
        _clients.Add(client);
        return client;
    }

    private async Task ConnectAsync(SessionController client)
    {
        Assert.True(ClientProfile.TryCreate(_url, out var profile, out _));
        await client.ConnectAsync(profile!);
    }

    private async Task<SessionController> ConnectedAsync(string name, int channel)
    {
        var client = Client(name);
        // Joining before connecting makes the client enter the channel as part of the connect; the
        // poll waits until the server's state confirms it.
        await client.JoinAsync(channel);
        await ConnectAsync(client);
        await Until(() => client.View.Channel?.ChannelId == channel);
        return client;
    }

    // The speaker talks for half a second and the listener sees the transmission end.
    private static async Task TalkAsync(SessionController speaker, SessionController listener)
    {
        speaker.PressTalk();
        // Live on the listener side confirms the transmission reached the channel before the 500
        // ms of talk are counted.
        await Until(() => listener.View.Channel?.Live == true);
        await Task.Delay(500);
        speaker.ReleaseTalk();
        await Until(() => listener.View.Channel?.LeaseId == Guid.Empty);
    }

    private string Output(string name) => Path.Combine(_folder, name + ".out.wav");

    private static int Samples(string wav) => WavFileAudioDevice.ReadWav(wav).Samples.Length;

    // The RMS level of what was played from sample `from` on.
    private static double Loudness(string wav, int from)
    {
        var samples = WavFileAudioDevice.ReadWav(wav).Samples.Skip(from).ToArray();
        // An empty range returns 0 instead of letting Average throw, and each sample is squared as
        // a double.
        return samples.Length == 0 ? 0 : Math.Sqrt(samples.Average(sample => (double)sample * sample));
    }

    private static async Task Until(Func<bool> condition)
    {
        // Polls every 25 ms and fails once 5000 ms have been waited, that is after 200 delays.
        for (var waited = 0; !condition(); waited += 25)
        {
            Assert.True(waited < 5000, "The condition was not met within 5 s.");
            await Task.Delay(25);
        }
    }
}
