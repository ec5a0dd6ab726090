/*
 * Shows the voice session held by SessionController and passes the user's actions back to it. The
 * constructor builds the layout once: a header, a command row, a message notice and a workspace
 * grid holding the channel card and the talk card. Render reads `_session.View` and pushes it into
 * the controls. QueueRender merges the session's Changed events into main-thread renders.
 * OnAppearing subscribes to those events and starts a 60 ms timer that polls the receive level;
 * OnDisappearing undoes both and releases talk. OnSizeAllocated switches between a stacked layout
 * and a side-by-side layout at a width of 740.
 */
using System.Globalization;
using Microsoft.Maui.Accessibility;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Layouts;
using PttVox.Contracts;
using Keyboard = Microsoft.Maui.Keyboard;

namespace PttVox.Client;

internal sealed class MainViewPage : ContentPage
{
    private readonly SessionController _session;
    private readonly ConfigurationPage _configurationPage;
    private readonly Grid _root;
    private readonly Grid _workspace;
    private readonly Border _talkCard;
    private readonly StatusBadge _status = new();
    private readonly Label _message = PttVoxTheme.Label(string.Empty, 14, PttVoxTheme.Amber);
    private readonly Border _notice;
    private readonly Label _channelNumber = PttVoxTheme.Label(string.Empty, 48, PttVoxTheme.Text, true);
    private readonly Label _listenerCount = PttVoxTheme.Label(string.Empty, 14, PttVoxTheme.Muted);
    private readonly StatusBadge _channelState = new();
    private readonly ReceiveLevelMeter _receiveMeter = new();
    private readonly StatusBadge _talkState = new();
    private readonly TalkPlate _talkPlate = new();
    private readonly Label _talkHint = PttVoxTheme.Label(string.Empty, 13, PttVoxTheme.Muted);
    private readonly Entry _channel = PttVoxTheme.Field("Channel number", Keyboard.Numeric, 5);
    private readonly Button _talk = PttVoxTheme.Button("Hold to Talk", true);
    private readonly Button _connect = PttVoxTheme.Button("Connect", true);
    private readonly Button _discovery = PttVoxTheme.Button("Discovery");
    private readonly Button _configuration = PttVoxTheme.Button("Configuration");
    private readonly Button _previous = PttVoxTheme.Button("‹");
    private readonly Button _next = PttVoxTheme.Button("›");
    private readonly Button _mute = PttVoxTheme.Button("Mute speaker");
    private readonly Button _report = PttVoxTheme.Button("Report speaker");
    private readonly VerticalStackLayout _speakerActions = new() { Spacing = 8, IsVisible = false };
    /// <summary>
    /// Re-entrancy guard: a second Configuration tap while the first push is still awaiting is
    /// ignored.
    /// </summary>
    private bool _openingConfiguration;
    /// <summary>
    /// Re-entrancy guard for the About modal, cleared in a finally block once the push completes or
    /// throws.
    /// </summary>
    private bool _openingAbout;
    /// <summary>
    /// Layout mode last applied, so columns and card placement are rearranged only when the width
    /// crosses the 740 threshold.
    /// </summary>
    private bool _wide;
    /// <summary>
    /// True while a Render is already queued on the dispatcher; it lets a burst of Changed events
    /// collapse into one render.
    /// </summary>
    private bool _renderPending;
    /// <summary>
    /// Created lazily on the page's dispatcher and kept after stopping, so later starts reuse it.
    /// </summary>
    private IDispatcherTimer? _receiveMeterTimer;
    /// <summary>
    /// Window whose Stopped, Resumed and Destroying events are hooked, kept so OnDisappearing
    /// unhooks the same instance.
    /// </summary>
    private Window? _receiveMeterWindow;
    /// <summary>
    /// Last DesiredChannel written into the entry and the big number; text is rewritten only when
    /// this differs, so renders caused by other changes leave whatever the user is typing alone.
    /// </summary>
    private int _displayedChannel;
    /// <summary>
    /// Lets Render announce talk state only on a transition, not on every render.
    /// </summary>
    private TalkPhase _lastTalkPhase = TalkPhase.Listening;

    public MainViewPage(SessionController session)
    {
        _session = session;
        Title = "PttVox";
        BackgroundColor = PttVoxTheme.Canvas;
        SafeAreaEdges = SafeAreaEdges.All;
        NavigationPage.SetHasNavigationBar(this, false);
        // Created once and reused; ToggleConnectionAsync reads its ServerUrl, so the connect
        // target comes from this instance even if the page was never opened.
        _configurationPage = new ConfigurationPage(session, ClientProfile.Read());
        _notice = PttVoxTheme.Inset(_message, 12);
        _notice.Stroke = PttVoxTheme.Amber.WithAlpha(0.4f);
        _notice.BackgroundColor = PttVoxTheme.Amber.WithAlpha(0.08f);
        _talkCard = CreateTalkCard();
        // Two columns, the second at zero width, which is the narrow layout: channel card in row
        // 0, talk card in row 1. OnSizeAllocated moves the talk card into column 1 when wide.
        _workspace = PttVoxTheme.Grid([new GridLength(1, GridUnitType.Star), new GridLength(0)]);
        _workspace.ColumnSpacing = 0;
        _workspace.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        _workspace.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        _workspace.RowSpacing = 12;
        _workspace.Add(CreateChannelCard(), 0, 0);
        _workspace.Add(_talkCard, 0, 1);
        var content = new VerticalStackLayout { Spacing = 14, Padding = new Thickness(0, 0, 0, 16) };
        content.Children.Add(CreateCommands());
        content.Children.Add(_notice);
        content.Children.Add(_workspace);
        _root = new Grid { Padding = new Thickness(16, 14, 16, 0), RowSpacing = 14 };
        _root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        _root.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        _root.Add(CreateHeader(), 0, 0);
        _root.Add(new ScrollView { Content = content }, 0, 1);
        Content = _root;

        SemanticProperties.SetDescription(_talk, "Hold to talk on the current channel");
        SemanticProperties.SetDescription(_configuration, "Configuration");
        SemanticProperties.SetHint(_talk, "Hold Space while this button has focus.");
        TalkPressBehavior.Attach(_talk, _session.PressTalk, _session.ReleaseTalk);
        _configuration.Clicked += async (_, __) => await OpenConfigurationAsync();
        _connect.Clicked += async (_, __) => await ToggleConnectionAsync();
        _discovery.Clicked += async (_, __) => await OpenDiscoveryAsync();
        _channel.Completed += async (_, __) => await JoinFromFieldAsync();
        // Previous and next step from DesiredChannel, not the joined channel; Render disables
        // these buttons at 1 and at VoiceProtocol.MaxChannel to keep the stepped value inside that
        // range.
        _previous.Clicked += async (_, _) => await _session.JoinAsync(_session.View.DesiredChannel - 1);
        _next.Clicked += async (_, _) => await _session.JoinAsync(_session.View.DesiredChannel + 1);
        // LastSpeaker is read at click time, and nothing happens if no one has spoken yet.
        _mute.Clicked += (_, _) =>
        {
            var speaker = _session.View.LastSpeaker;
            if (speaker is not null)
            {
                _session.ToggleMute(speaker);
            }
        };
        _report.Clicked += async (_, _) => await ReportAsync();
        // Initial render before any Changed subscription, so the page has sensible content before
        // it first appears.
        Render();
    }

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        // Layout passes can report zero width before the page is measured; nothing is derived from
        // those.
        if (width <= 0)
        {
            return;
        }
        var wide = width >= 740;
        var compactHeight = !wide && height > 0 && height < 780;
        // Wide layouts center content at up to 1100 wide with a 24 minimum inset: width 1300 gives
        // (1300-1100)/2 = 100, and width 900 gives -100, clamped to 24.
        var horizontalInset = wide ? Math.Max(24, (width - 1100) / 2) : 16;
        var padding = new Thickness(horizontalInset, wide ? 22 : 14, horizontalInset, 0);
        if (_root.Padding != padding)
        {
            _root.Padding = padding;
        }
        // Below 370 wide the shorter label keeps the three command buttons from crowding.
        _configuration.Text = width < 370 ? "Settings" : "Configuration";
        // compactHeight applies only to narrow, short screens (under 780 high), where the talk
        // plate and card padding shrink to save vertical space.
        _talkPlate.HeightRequest = compactHeight ? 52 : 84;
        _talkCard.Padding = compactHeight ? 12 : 16;
        // Wide mode puts both cards in row 0, so row 1 is empty and the row gap is removed.
        _workspace.RowSpacing = wide ? 0 : compactHeight ? 8 : 12;
        // Sizing above runs on every allocation; the rearrangement below runs only when the mode
        // flips.
        if (_wide == wide)
        {
            return;
        }

        _wide = wide;
        // Wide: columns share width 1.17 to 1 and the talk card moves beside the channel card.
        // Narrow: the second column collapses and the talk card returns under it in row 1.
        _workspace.ColumnDefinitions[0].Width = wide ? new GridLength(1.17, GridUnitType.Star) : GridLength.Star;
        _workspace.ColumnDefinitions[1].Width = wide ? GridLength.Star : new GridLength(0);
        _workspace.ColumnSpacing = wide ? 14 : 0;
        Grid.SetColumn(_talkCard, wide ? 1 : 0);
        Grid.SetRow(_talkCard, wide ? 0 : 1);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Removing before adding keeps the handler from being attached twice when the page appears
        // again.
        _session.Changed -= QueueRender;
        _session.Changed += QueueRender;
        // Window can be null before the page is attached; the hooks are added at most once per
        // appearance and stop the meter while the app is backgrounded or the window closes.
        if (_receiveMeterWindow is null && Window is { } window)
        {
            _receiveMeterWindow = window;
            window.Stopped += OnReceiveMeterWindowStopped;
            window.Resumed += OnReceiveMeterWindowResumed;
            window.Destroying += OnReceiveMeterWindowStopped;
        }
        StartReceiveMeter();
        // Catches session changes made while the page was not subscribed.
        Render();
    }

    protected override void OnDisappearing()
    {
        StopReceiveMeter();
        if (_receiveMeterWindow is { } window)
        {
            window.Stopped -= OnReceiveMeterWindowStopped;
            window.Resumed -= OnReceiveMeterWindowResumed;
            window.Destroying -= OnReceiveMeterWindowStopped;
            _receiveMeterWindow = null;
        }
        // Releases any held talk button so leaving the page cannot leave the session transmitting.
        _session.ReleaseTalk();
        _session.Changed -= QueueRender;
        base.OnDisappearing();
    }

    private void OnReceiveMeterWindowStopped(object? sender, EventArgs args) => StopReceiveMeter();

    private void OnReceiveMeterWindowResumed(object? sender, EventArgs args) => StartReceiveMeter();

    private void StartReceiveMeter()
    {
        if (_receiveMeterTimer is null)
        {
            // Tick handler is added only when the timer is created, so repeated starts never stack
            // handlers; 60 ms gives roughly 16 meter updates a second.
            _receiveMeterTimer = Dispatcher.CreateTimer();
            _receiveMeterTimer.Interval = TimeSpan.FromMilliseconds(60);
            _receiveMeterTimer.Tick += (_, _) => RefreshReceiveMeter();
        }
        if (!_receiveMeterTimer.IsRunning)
        {
            _receiveMeterTimer.Start();
        }
        // Immediate refresh so the meter does not wait one interval after resuming.
        RefreshReceiveMeter();
    }

    private void StopReceiveMeter()
    {
        // Stopping also clears the reading, so a stale level is not left showing while paused.
        _receiveMeterTimer?.Stop();
        _receiveMeter.ResetReading();
    }

    private void RefreshReceiveMeter()
    {
        // Ticks or calls that arrive after the timer was stopped, or before it was ever created,
        // leave the meter untouched.
        if (_receiveMeterTimer?.IsRunning != true)
        {
            return;
        }
        var view = _session.View;
        // Shows the received level only while connected, actually in the desired channel and not
        // transmitting; otherwise, such as while switching channels or talking, the meter is
        // reset.
        if (view.Connection == ConnectionPhase.Connected
            && view.Channel?.ChannelId == view.DesiredChannel
            && view.Talk != TalkPhase.Transmitting)
        {
            _receiveMeter.Update(_session.Audio.GetReceiveMeterReading());
            return;
        }
        _receiveMeter.ResetReading();
    }

    private Grid CreateHeader()
    {
        var image = new Image
        {
            Source = "pttvox_brand.png",
            Aspect = Aspect.AspectFit,
            InputTransparent = true,
        };
        // The brand image is decorative and is hidden from screen readers; the title carries the
        // name.
        AutomationProperties.SetIsInAccessibleTree(image, false);
        var mark = PttVoxTheme.Inset(image, 3);
        mark.BackgroundColor = PttVoxTheme.Text;
        mark.Stroke = PttVoxTheme.Text;
        mark.WidthRequest = mark.HeightRequest = 44;
        var title = PttVoxTheme.Label("PttVox", 27, PttVoxTheme.Text, true);
        title.LineBreakMode = LineBreakMode.TailTruncation;
        SemanticProperties.SetHeadingLevel(title, SemanticHeadingLevel.Level1);
        var about = PttVoxTheme.Button("ⓘ");
        about.FontSize = 23;
        about.FontAttributes = FontAttributes.None;
        about.WidthRequest = 46;
        about.Padding = Thickness.Zero;
        SemanticProperties.SetDescription(about, "About...");
        ToolTipProperties.SetText(about, "About...");
        about.Clicked += async (_, _) => await OpenAboutAsync();
        // Columns: mark, title taking the remaining width and truncating, connection badge, About
        // button.
        var grid = PttVoxTheme.Grid([GridLength.Auto, GridLength.Star, GridLength.Auto, GridLength.Auto]);
        grid.Add(mark, 0, 0);
        grid.Add(title, 1, 0);
        grid.Add(_status, 2, 0);
        grid.Add(about, 3, 0);
        return grid;
    }

    private async Task OpenAboutAsync()
    {
        // Skips if an About push is in progress or any modal is already shown, so a double tap
        // cannot stack pages.
        if (_openingAbout || Navigation.ModalStack.Count > 0)
        {
            return;
        }
        _openingAbout = true;
        // Talk is released before the modal covers the talk button, as the other navigation paths
        // also do.
        _session.ReleaseTalk();
        try
        {
            await Navigation.PushModalAsync(new AboutPage());
        }
        finally
        {
            _openingAbout = false;
        }
    }

    private Grid CreateCommands()
    {
        // Connect gets a slightly wider column (1.08 star) than Discovery and Configuration.
        var grid = PttVoxTheme.Grid([new GridLength(1.08, GridUnitType.Star), GridLength.Star, GridLength.Star]);
        grid.Add(_connect, 0, 0);
        grid.Add(_discovery, 1, 0);
        grid.Add(_configuration, 2, 0);
        return grid;
    }

    private Border CreateChannelCard()
    {
        var header = PttVoxTheme.Grid([GridLength.Star, GridLength.Auto]);
        var heading = PttVoxTheme.Label("Voice channel", 20, PttVoxTheme.Text, true);
        SemanticProperties.SetHeadingLevel(heading, SemanticHeadingLevel.Level2);
        header.Add(heading, 0, 0);
        header.Add(_channelState, 1, 0);
        _channelNumber.FontFamily = PttVoxTheme.NumericFont;
        _channelNumber.LineBreakMode = LineBreakMode.NoWrap;
        _listenerCount.HorizontalTextAlignment = TextAlignment.End;
        var status = PttVoxTheme.Grid([GridLength.Auto, GridLength.Star]);
        status.Add(_channelNumber, 0, 0);
        status.Add(_listenerCount, 1, 0);

        var tune = PttVoxTheme.Button("Join");
        // Join and the entry's Completed (Go key) both go through JoinFromFieldAsync.
        tune.Clicked += async (_, _) => await JoinFromFieldAsync();
        _channel.HorizontalTextAlignment = TextAlignment.Center;
        _channel.ReturnType = ReturnType.Go;
        _channel.FontFamily = PttVoxTheme.NumericFont;
        var field = PttVoxTheme.FieldSurface(_channel);
        _previous.FontSize = _next.FontSize = 25;
        _previous.WidthRequest = _next.WidthRequest = 48;
        SemanticProperties.SetDescription(_previous, "Previous channel");
        SemanticProperties.SetDescription(_next, "Next channel");
        SemanticProperties.SetDescription(_channel, "Voice channel number, 1 through 10000");
        var tuner = PttVoxTheme.Grid([GridLength.Auto, GridLength.Star, GridLength.Auto, GridLength.Auto]);
        tuner.Add(_previous, 0, 0);
        tuner.Add(field, 1, 0);
        tuner.Add(tune, 2, 0);
        tuner.Add(_next, 3, 0);

        var stack = new VerticalStackLayout { Spacing = 9 };
        stack.Children.Add(header);
        stack.Children.Add(status);
        stack.Children.Add(PttVoxTheme.Inset(_receiveMeter, 12));
        stack.Children.Add(PttVoxTheme.Eyebrow("TUNE CHANNEL"));
        stack.Children.Add(tuner);
        return PttVoxTheme.Surface(stack, 16);
    }

    private Border CreateTalkCard()
    {
        var header = PttVoxTheme.Grid([GridLength.Star, GridLength.Auto]);
        var heading = PttVoxTheme.Label("Push to talk", 20, PttVoxTheme.Text, true);
        SemanticProperties.SetHeadingLevel(heading, SemanticHeadingLevel.Level2);
        header.Add(heading, 0, 0);
        header.Add(_talkState, 1, 0);
        _talk.MinimumHeightRequest = 64;
        _talk.FontSize = 19;
        _talkHint.HorizontalTextAlignment = TextAlignment.Center;
        var transmit = new VerticalStackLayout { Spacing = 9 };
        transmit.Children.Add(_talkPlate);
        transmit.Children.Add(_talk);
        transmit.Children.Add(_talkHint);
        var transmitInset = PttVoxTheme.Inset(transmit, 12);
        var speakerGrid = PttVoxTheme.Grid([GridLength.Star, GridLength.Star]);
        speakerGrid.Add(_mute, 0, 0);
        speakerGrid.Add(_report, 1, 0);
        // Hidden at construction; Render shows this block only once joined with a known last
        // speaker.
        _speakerActions.Add(PttVoxTheme.Eyebrow("LAST SPEAKER"));
        _speakerActions.Add(speakerGrid);
        var content = new VerticalStackLayout { Spacing = 12 };
        content.Children.Add(header);
        content.Children.Add(transmitInset);
        content.Children.Add(_speakerActions);
        return PttVoxTheme.Surface(content, 16);
    }

    private async Task ToggleConnectionAsync()
    {
        var phase = _session.View.Connection;
        // Any active or pending phase counts as connected, so the button cancels a connect or
        // reconnect attempt as well as an open connection.
        if (phase is ConnectionPhase.Connected or ConnectionPhase.Connecting or ConnectionPhase.Reconnecting)
        {
            await _session.DisconnectAsync();
            return;
        }
        // A failed parse of the configured server URL is reported through the session message,
        // shown in the notice; the null check also rejects a success result without a profile.
        if (!ClientProfile.TryCreate(_configurationPage.ServerUrl, out var profile, out var error) || profile is null)
        {
            _session.ShowMessage(error);
            return;
        }
        // The profile is saved before connecting, so it is kept even if the connect attempt fails.
        profile.Remember();
        _session.Audio.ResumePlayback();
        await _session.ConnectAsync(profile);
    }

    private Task JoinFromFieldAsync()
    {
        // NumberStyles.None accepts only plain digits: "12" parses, while " 12", "-3", "1,000" and
        // values too large for int fail and show the message. Parsed values go to JoinAsync
        // without a range check here.
        if (int.TryParse(_channel.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var value))
        {
            return _session.JoinAsync(value);
        }
        _session.ShowMessage("Enter a channel from 1 to 10000.");
        return Task.CompletedTask;
    }

    private async Task OpenDiscoveryAsync()
    {
        // Releases talk before the new page hides the talk button; a fresh DiscoveryPage is
        // created for each visit.
        _session.ReleaseTalk();
        await Navigation.PushAsync(new DiscoveryPage(_session));
    }

    private async Task OpenConfigurationAsync()
    {
        // The single ConfigurationPage instance must not be pushed while it is already on the
        // navigation stack.
        if (_openingConfiguration || Navigation.NavigationStack.Contains(_configurationPage))
        {
            return;
        }
        _openingConfiguration = true;
        try
        {
            _session.ReleaseTalk();
            await Navigation.PushAsync(_configurationPage);
        }
        finally
        {
            _openingConfiguration = false;
        }
    }

    private async Task ReportAsync()
    {
        // Speaker is captured before the sheet opens, so the report targets the speaker shown at
        // tap time even if LastSpeaker changes meanwhile.
        var speaker = _session.View.LastSpeaker;
        if (speaker is null)
        {
            return;
        }
        var choice = await DisplayActionSheetAsync("Report last speaker", "Cancel", null,
            "Harassment", "Disruptive behavior", "Other");
        // Cancel or dismissal yields a choice that matches no case, so reason is null and nothing
        // is sent.
        var reason = choice switch
        {
            "Harassment" => (ReportReason?)ReportReason.Harassment,
            "Disruptive behavior" => ReportReason.Disruptive,
            "Other" => ReportReason.Other,
            _ => null
        };
        if (reason is { } value)
        {
            await _session.ReportAsync(speaker, value);
        }
    }

    private void QueueRender()
    {
        // Changed may be raised from any thread; `_renderPending` is read and written only on the
        // main thread, so it needs no lock.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (_renderPending)
            {
                return;
            }
            _renderPending = true;
            // Dispatching again lets further Changed events queued behind this one see the flag
            // and return; three rapid events produce one Render that reads the latest View.
            Dispatcher.Dispatch(() =>
            {
                _renderPending = false;
                Render();
            });
        });
    }

    private void Render()
    {
        var view = _session.View;
        // Connecting and Reconnecting are not offline, so the button reads Disconnect during those
        // phases.
        var offline = view.Connection is ConnectionPhase.Disconnected or ConnectionPhase.Error;
        // Green only when connected; amber for in-progress or error states; muted otherwise.
        var statusColor = view.Connection == ConnectionPhase.Connected ? PttVoxTheme.Accent :
            view.Connection is ConnectionPhase.Connecting or ConnectionPhase.Reconnecting or ConnectionPhase.Error ? PttVoxTheme.Amber : PttVoxTheme.Muted;
        // Error gets readable text; the other phases show their enum name.
        _status.Update(view.Connection == ConnectionPhase.Error ? "Connection error" : view.Connection.ToString(), statusColor);
        _message.Text = view.Message;
        _notice.IsVisible = !string.IsNullOrWhiteSpace(view.Message);
        _connect.Text = offline ? "Connect" : "Disconnect";
        _connect.TextColor = offline ? PttVoxTheme.Canvas : PttVoxTheme.Text;
        _connect.BackgroundColor = offline ? PttVoxTheme.Accent : PttVoxTheme.Control;
        _connect.BorderColor = offline ? PttVoxTheme.Accent : PttVoxTheme.Outline;
        // A channel counts as joined only when connected and the server-reported channel equals
        // the desired one; while switching, the old channel's state is ignored and the card shows
        // Joining.
        var channel = view.Connection == ConnectionPhase.Connected && view.Channel?.ChannelId == view.DesiredChannel
            ? view.Channel
            : null;
        if (_displayedChannel != view.DesiredChannel)
        {
            _displayedChannel = view.DesiredChannel;
            var displayedChannel = _displayedChannel.ToString(CultureInfo.InvariantCulture);
            _channel.Text = displayedChannel;
            _channelNumber.Text = displayedChannel;
            SemanticProperties.SetDescription(_channelNumber, $"Channel {displayedChannel}");
        }
        // Channel bounds are 1 through VoiceProtocol.MaxChannel; disabled arrows are dimmed so the
        // limit is visible.
        _previous.IsEnabled = view.DesiredChannel > 1;
        _next.IsEnabled = view.DesiredChannel < VoiceProtocol.MaxChannel;
        _previous.TextColor = _previous.IsEnabled ? PttVoxTheme.Text : PttVoxTheme.Muted.WithAlpha(0.5f);
        _next.TextColor = _next.IsEnabled ? PttVoxTheme.Text : PttVoxTheme.Muted.WithAlpha(0.5f);

        RenderChannel(channel, view.Connection);
        RenderTalk(view.Talk, channel is not null, view.Connection);
        if (_lastTalkPhase != view.Talk)
        {
            _lastTalkPhase = view.Talk;
            // Only entering Busy or Transmitting is announced, after RenderTalk has updated
            // `_talkState` for this render.
            if (view.Talk is TalkPhase.Busy or TalkPhase.Transmitting)
            {
                SemanticScreenReader.Default.Announce(_talkState.Text);
            }
        }
        // Mute and Report act on LastSpeaker, so they appear only with a joined channel and a
        // known speaker.
        _speakerActions.IsVisible = channel is not null && view.LastSpeaker is not null;
        if (view.LastSpeaker is { } speaker)
        {
            // The label follows the mute state on each render, since ToggleMute itself does not
            // update it.
            _mute.Text = _session.IsMuted(speaker.SessionId) ? "Unmute speaker" : "Mute speaker";
        }
    }

    private void RenderChannel(ChannelState? channel, ConnectionPhase connection)
    {
        // Checks run in order, so the first match wins: not joined gives Joining when connected,
        // else Selected; then Live; then a non-empty lease; then listeners. A channel with Live
        // false, a lease set and 3 listeners shows "Talk in use".
        var (tag, tint) = channel is null
            ? (connection == ConnectionPhase.Connected ? ("Joining", PttVoxTheme.Amber) : ("Selected", PttVoxTheme.Muted))
            : channel.Live ? ("Live voice", PttVoxTheme.Accent)
            : channel.LeaseId != Guid.Empty ? ("Talk in use", PttVoxTheme.Amber)
            : channel.Listeners > 0 ? ("Listeners present", PttVoxTheme.Accent)
            : ("Idle", PttVoxTheme.Muted);
        _channelState.Update(tag, tint);
        // Singular only for exactly one: 1 gives "1 joined listener", 0 gives "0 joined
        // listeners".
        _listenerCount.Text = channel is null
            ? connection == ConnectionPhase.Connected ? "Waiting for channel" : "Connect to join"
            : channel.Listeners == 1 ? "1 joined listener" : $"{channel.Listeners} joined listeners";
    }

    private void RenderTalk(TalkPhase phase, bool joined, ConnectionPhase connection)
    {
        // Not being joined overrides every talk phase, giving Standby with a disabled button; when
        // joined, the phase picks the badge text, the tint and the button label.
        var (tag, tint, action) = joined switch
        {
            false => ("Standby", PttVoxTheme.Muted, "Hold to talk"),
            _ when phase == TalkPhase.Transmitting => ("Transmitting", PttVoxTheme.Amber, "Release to listen"),
            _ when phase == TalkPhase.Requesting => ("Requesting", PttVoxTheme.Accent, "Hold to talk"),
            _ when phase == TalkPhase.Busy => ("Channel busy", PttVoxTheme.Amber, "Release to retry"),
            _ => ("Listening", PttVoxTheme.Accent, "Hold to talk")
        };
        _talkState.Update(tag, tint);
        _talkPlate.SetTint(tint);
        _talk.Text = action;
        _talk.IsEnabled = joined;
        // When joined the button takes the state's tint, so its color changes between listening,
        // requesting, busy and transmitting.
        _talk.BackgroundColor = joined ? tint : PttVoxTheme.Control;
        _talk.BorderColor = joined ? tint : PttVoxTheme.Outline;
        _talk.TextColor = joined ? PttVoxTheme.Canvas : PttVoxTheme.Muted;
        // The hint explains why the button is disabled: waiting for the channel when connected,
        // otherwise the need to connect.
        _talkHint.Text = joined
            ? "Hold Space while the talk button has focus."
            : connection == ConnectionPhase.Connected ? "Waiting to join the channel." : "Connect to enable push to talk.";
    }
}
