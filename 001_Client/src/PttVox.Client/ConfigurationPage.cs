/*
 * Builds the settings screen for the server URL, playback volume, microphone gain, playout buffer
 * and audio devices. Each change is pushed straight into the shared session's audio object, and
 * the levels and buffer are saved to Preferences. The constructor builds the layout and wires the
 * handlers. OnAppearing subscribes to session changes, renders and refreshes the device lists, and
 * OnDisappearing unsubscribes. Device pickers put a system-default entry at index 0, so a picker
 * index is the device-list index plus one; SelectedDevice and DeviceIndex convert between the two.
 */
using PttVox.Audio;

namespace PttVox.Client;

internal sealed class ConfigurationPage : ContentPage
{
    /// <summary>
    /// Older volume key, read only to derive a default when no playback volume has been saved yet.
    /// </summary>
    private const string LegacyVolumePreference = "pttvox.volume";
    private const string PlaybackVolumePreference = "pttvox.playbackVolume";
    private const string MicrophoneGainPreference = "pttvox.microphoneGain";
    private const string BufferPreference = "pttvox.playoutBuffer";
    /// <summary>
    /// Slider position that maps to an audio volume of exactly 1.0; positions above it amplify.
    /// </summary>
    private const double UnityPlaybackLevel = 0.8;

    private readonly SessionController _session;
    private readonly Entry _server = PttVoxTheme.Field("https://server.example/pttvox", Keyboard.Url, 300);
    private readonly Label _serverHint = PttVoxTheme.Label("Disconnect to edit the server URL.", 12, PttVoxTheme.Muted);
    private readonly Label _message = PttVoxTheme.Label(string.Empty, 13, PttVoxTheme.Amber);
    private readonly Picker _inputs = DevicePicker("Microphone");
    private readonly Picker _outputs = DevicePicker("Audio output");
    private readonly Button _refresh = PttVoxTheme.Button("Refresh devices");
    private readonly VerticalStackLayout _inputField;
    private readonly VerticalStackLayout _outputField;
    private readonly Border _messagePanel;
    private IReadOnlyList<AudioEndpoint> _inputDevices = Array.Empty<AudioEndpoint>();
    private IReadOnlyList<AudioEndpoint> _outputDevices = Array.Empty<AudioEndpoint>();
    /// <summary>
    /// Guards RefreshDevicesAsync against overlapping runs, for example from a button tap while the
    /// OnAppearing refresh is still awaiting.
    /// </summary>
    private bool _refreshingDevices;
    /// <summary>
    /// Set while picker lists and selections are rewritten in code, so the SelectedIndexChanged
    /// handlers do not release talk or reselect devices in response.
    /// </summary>
    private bool _updatingDevices;
    /// <summary>
    /// Buffer lengths in milliseconds; the buffer picker's index is an index into this array.
    /// </summary>
    private static readonly int[] PlaybackBufferChoices = [40, 60, 80, 100, 120];

    /// <summary>
    /// Index 0 (system entry) and -1 (nothing selected) both give null, as does an index past the
    /// list; index 2 gives choices[1].
    /// </summary>
    internal static AudioEndpoint? SelectedDevice(IReadOnlyList<AudioEndpoint> choices, int selectedIndex) =>
        selectedIndex <= 0 || selectedIndex > choices.Count ? null : choices[selectedIndex - 1];

    /// <summary>
    /// Matches by Id rather than by reference, so a device chosen before a refresh is found again
    /// among newly enumerated objects. Returns 0, the system entry, when nothing was selected or
    /// the device is gone.
    /// </summary>
    internal static int DeviceIndex(IReadOnlyList<AudioEndpoint> choices, AudioEndpoint? selected)
    {
        for (var index = 0; selected is not null && index < choices.Count; index++)
        {
            if (choices[index].Id == selected.Id) return index + 1;
        }
        return 0;
    }

    /// <summary>
    /// Raw entry text, returned without validation.
    /// </summary>
    public string ServerUrl => _server.Text;

    public ConfigurationPage(SessionController session, string endpoint)
    {
        _session = session;
        _server.Text = endpoint;
        Title = "Configuration";
        BackgroundColor = PttVoxTheme.Canvas;
        SafeAreaEdges = SafeAreaEdges.All;
        NavigationPage.SetHasNavigationBar(this, false);

        var back = PttVoxTheme.Button("‹ Back");
        SemanticProperties.SetDescription(back, "Back to channel");
        // Pops only while this page is on top of the stack, so a repeated tap after the pop does
        // not remove the page underneath.
        back.Clicked += async (_, _) =>
        {
            if (Navigation.NavigationStack.LastOrDefault() == this) await Navigation.PopAsync();
        };
        var header = PttVoxTheme.Grid(GridLength.Star, GridLength.Auto);
        header.ColumnSpacing = 12;
        var title = PttVoxTheme.Label("Configuration", 26, bold: true);
        SemanticProperties.SetHeadingLevel(title, SemanticHeadingLevel.Level1);
        var titleGroup = new HorizontalStackLayout { Spacing = 9, VerticalOptions = LayoutOptions.Center };
        titleGroup.Children.Add(PttVoxTheme.Icon("settings", PttVoxTheme.Accent, 21));
        titleGroup.Children.Add(title);
        header.Add(titleGroup, 0, 0);
        header.Add(back, 1, 0);

        _inputField = FormField("Microphone", _inputs);
        _outputField = FormField("Audio output", _outputs);
        // Hidden until a refresh finds at least one device of that kind.
        _inputField.IsVisible = false;
        _outputField.IsVisible = false;
        var deviceSettings = new VerticalStackLayout { Spacing = 14 };
        deviceSettings.Children.Add(CreateDeviceCard());

        // The second column starts at zero width, giving a single stacked column until SizeChanged
        // reports a wide page.
        var audioSettings = PttVoxTheme.Grid(GridLength.Star, new GridLength(0));
        audioSettings.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        audioSettings.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        audioSettings.RowSpacing = 14;
        audioSettings.ColumnSpacing = 0;
        audioSettings.Add(CreateAudioCard(), 0, 0);
        audioSettings.Add(deviceSettings, 0, 1);

        _messagePanel = PttVoxTheme.Inset(_message, 12);
        _messagePanel.Stroke = PttVoxTheme.Amber.WithAlpha(0.45f);
        var content = new VerticalStackLayout { Spacing = 14, Padding = new Thickness(0, 0, 0, 16) };
        content.Children.Add(_messagePanel);
        content.Children.Add(CreateServerCard());
        content.Children.Add(audioSettings);
        var root = new Grid { Padding = new Thickness(16, 14, 16, 0), RowSpacing = 16 };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
        root.Add(header, 0, 0);
        root.Add(new ScrollView { Content = content }, 0, 1);
        Content = root;
        // Tracks the current arrangement so the grid is rearranged only when the width crosses
        // 740.
        var wide = false;
        SizeChanged += (_, _) =>
        {
            if (Width <= 0) return;
            // Mobile aligns with the home header. Tablets and desktop can be centered.
            var margin = Math.Max(Width >= 520 ? 24 : 16, (Width - 824) / 2);
            root.Padding = new Thickness(margin, 14, margin, 0);
            var shouldBeWide = Width >= 740;
            if (wide == shouldBeWide) return;
            wide = shouldBeWide;
            // In wide mode the device card moves beside the audio card (column 1, row 0);
            // otherwise it sits below it.
            audioSettings.ColumnDefinitions[1].Width = wide ? GridLength.Star : new GridLength(0);
            audioSettings.RowSpacing = wide ? 0 : 14;
            audioSettings.ColumnSpacing = wide ? 14 : 0;
            Grid.SetColumn(deviceSettings, wide ? 1 : 0);
            Grid.SetRow(deviceSettings, wide ? 0 : 1);
        };

        // A user choice releases any active talk before switching the microphone. Index 0 passes
        // null for the system default, and -1, seen while the list is replaced, is ignored.
        _inputs.SelectedIndexChanged += (_, _) =>
        {
            if (!_updatingDevices && _inputs.SelectedIndex >= 0)
            {
                _session.ReleaseTalk();
                _session.Audio.SelectInput(_inputs.SelectedIndex == 0 ? null : _inputDevices[_inputs.SelectedIndex - 1].Id);
            }
        };
        // Same rule for the output device.
        _outputs.SelectedIndexChanged += (_, _) =>
        {
            if (!_updatingDevices && _outputs.SelectedIndex >= 0)
            {
                _session.ReleaseTalk();
                _session.Audio.SelectOutput(_outputs.SelectedIndex == 0 ? null : _outputDevices[_outputs.SelectedIndex - 1].Id);
            }
        };
        // Renders once so the controls reflect session state before the page first appears.
        Render();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Removing first keeps repeated appearances from attaching the handler twice.
        _session.Changed -= OnSessionChanged;
        _session.Changed += OnSessionChanged;
        Render();
        // RefreshDevicesAsync catches its own exceptions, so this async void call does not let a
        // failure escape.
        await RefreshDevicesAsync();
    }

    protected override void OnDisappearing()
    {
        _session.Changed -= OnSessionChanged;
        base.OnDisappearing();
    }

    /// <summary>
    /// Render is queued on the page's dispatcher because it touches controls.
    /// </summary>
    private void OnSessionChanged() => Dispatcher.Dispatch(Render);

    private void Render()
    {
        var state = _session.View;
        // The URL can be edited only while disconnected or after an error; otherwise the hint
        // explaining why is shown.
        _server.IsEnabled = state.Connection is ConnectionPhase.Disconnected or ConnectionPhase.Error;
        _serverHint.IsVisible = !_server.IsEnabled;
        _message.Text = state.Message;
        _messagePanel.IsVisible = !string.IsNullOrWhiteSpace(state.Message);
    }

    private Border CreateServerCard()
    {
        SemanticProperties.SetDescription(_server, "HTTPS server URL");
        return SettingsCard("Server settings", "server",
            FormField("HTTPS server URL", PttVoxTheme.FieldSurface(_server), _serverHint));
    }

    private Border CreateAudioCard()
    {
        // With no saved playback volume, the default is the legacy volume scaled to the unity
        // point: legacy 1.0 gives 0.8, and legacy 0.5 gives 0.4.
        var legacy = Math.Clamp(Preferences.Default.Get(LegacyVolumePreference, 1.0), 0, 1);
        var storedPlayback = Math.Clamp(
            Preferences.Default.Get(PlaybackVolumePreference, legacy * UnityPlaybackLevel),
            0,
            1);
        var volumeValue = ValueLabel();
        void SetVolume(double level)
        {
            // Piecewise mapping: 0 to 0.8 maps linearly to 0 to 1, and 0.8 to 1 maps to 1 to 2. So
            // 0.4 gives 0.5, 0.9 gives 1 + 0.1/0.2 = 1.5, and 1.0 gives 2.0. The label shows the
            // slider position, so unity reads 80%.
            _session.Audio.Volume = level <= UnityPlaybackLevel
                ? level / UnityPlaybackLevel
                : 1 + (level - UnityPlaybackLevel) / (1 - UnityPlaybackLevel);
            volumeValue.Text = $"{level:P0}";
        }
        // Applied before the slider exists, so the saved level takes effect even if the slider is
        // never moved.
        SetVolume(storedPlayback);
        var volume = LevelSlider("Playback volume", 1, storedPlayback);
        volume.ValueChanged += (_, args) =>
        {
            SetVolume(args.NewValue);
            Preferences.Default.Set(PlaybackVolumePreference, args.NewValue);
        };

        // Gain is clamped to 0 through VoiceAudio.MaximumGain with a default of 1.0. Unlike
        // volume, it is used as the slider value directly, so 1.0 displays as 100%.
        var storedGain = Math.Clamp(Preferences.Default.Get(MicrophoneGainPreference, 1.0), 0, VoiceAudio.MaximumGain);
        _session.Audio.MicrophoneGain = storedGain;
        var microphoneValue = ValueLabel();
        microphoneValue.Text = $"{storedGain:P0}";
        var microphone = LevelSlider("Microphone gain", VoiceAudio.MaximumGain, storedGain);
        microphone.ValueChanged += (_, args) =>
        {
            _session.Audio.MicrophoneGain = args.NewValue;
            microphoneValue.Text = $"{args.NewValue:P0}";
            Preferences.Default.Set(MicrophoneGainPreference, args.NewValue);
        };

        var buffer = DevicePicker("Playback buffer");
        buffer.ItemsSource = PlaybackBufferChoices.Select(value => $"{value} ms").ToList();
        // A saved value that is not one of the choices falls back to index 1, which is 60 ms.
        var storedBuffer = Preferences.Default.Get(BufferPreference, 60);
        var bufferIndex = Array.IndexOf(PlaybackBufferChoices, storedBuffer);
        buffer.SelectedIndex = bufferIndex >= 0 ? bufferIndex : 1;
        // Applied now, so the audio uses the saved buffer before the picker is touched.
        _session.Audio.PlayoutLeadMilliseconds = PlaybackBufferChoices[buffer.SelectedIndex];
        buffer.SelectedIndexChanged += (_, _) =>
        {
            // -1 means no selection; indexing the array with it would throw.
            if (buffer.SelectedIndex < 0) return;
            var selected = PlaybackBufferChoices[buffer.SelectedIndex];
            _session.Audio.PlayoutLeadMilliseconds = selected;
            Preferences.Default.Set(BufferPreference, selected);
        };

        return SettingsCard("Audio", "audio",
            LevelField("Playback volume", volume, volumeValue,
                "80% preserves the received level. Higher values amplify it."),
            LevelField("Microphone gain", microphone, microphoneValue),
            FormField("Playback buffer", buffer,
                PttVoxTheme.Label("A larger buffer adds delay and helps smooth uneven audio delivery.",
                    12, PttVoxTheme.Muted)));
    }

    private Border CreateDeviceCard()
    {
        // The button goes through the same guarded refresh as OnAppearing.
        _refresh.Clicked += async (_, _) => await RefreshDevicesAsync();
        var resume = PttVoxTheme.Button("Resume listening");
        resume.Clicked += (_, _) =>
        {
            // Passing an empty message to ShowMessage hides the message panel on the next Render.
            _session.Audio.ResumePlayback();
            _session.ShowMessage(string.Empty);
        };
        var actions = PttVoxTheme.Grid(GridLength.Star, new GridLength(0));
        actions.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        actions.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        actions.ColumnSpacing = 0;
        actions.RowSpacing = 8;
        actions.Add(_refresh, 0, 0);
        actions.Add(resume, 0, 1);
        // Starts true to match the grid's initial stacked layout; below 306 wide the buttons stack
        // vertically, otherwise they sit side by side.
        var stacked = true;
        actions.SizeChanged += (_, _) =>
        {
            var narrow = actions.Width < 306;
            if (stacked == narrow) return;
            stacked = narrow;
            actions.ColumnSpacing = stacked ? 0 : 8;
            actions.RowSpacing = stacked ? 8 : 0;
            actions.ColumnDefinitions[1].Width = stacked ? new GridLength(0) : GridLength.Star;
            Grid.SetColumn(resume, stacked ? 0 : 1);
            Grid.SetRow(resume, stacked ? 1 : 0);
        };
        return SettingsCard("Audio devices", "headset", _inputField, _outputField, actions);
    }

    /// <summary>
    /// Wraps an icon badge, a level-2 heading and the given fields, in order, in a surface card
    /// aligned to the top.
    /// </summary>
    private static Border SettingsCard(string title, string icon, params View[] fields)
    {
        var heading = PttVoxTheme.Label(title, 17, bold: true);
        SemanticProperties.SetHeadingLevel(heading, SemanticHeadingLevel.Level2);
        var badge = PttVoxTheme.Inset(PttVoxTheme.Icon(icon, PttVoxTheme.Accent, 18));
        badge.WidthRequest = badge.HeightRequest = 34;
        var header = PttVoxTheme.Grid(GridLength.Auto, GridLength.Star);
        header.ColumnSpacing = 10;
        header.Add(badge, 0, 0);
        header.Add(heading, 1, 0);
        var layout = new VerticalStackLayout { Spacing = 14 };
        layout.Children.Add(header);
        foreach (var field in fields) layout.Children.Add(field);
        var card = PttVoxTheme.Surface(layout);
        card.VerticalOptions = LayoutOptions.Start;
        return card;
    }

    /// <summary>
    /// Stacks a bold muted label above the control, then the optional detail label.
    /// </summary>
    private static VerticalStackLayout FormField(string label, View control, Label? detail = null)
    {
        var field = new VerticalStackLayout { Spacing = 5 };
        field.Children.Add(PttVoxTheme.Label(label, 13, PttVoxTheme.Muted, bold: true));
        field.Children.Add(control);
        if (detail is not null) field.Children.Add(detail);
        return field;
    }

    /// <summary>
    /// Puts the label and a boxed value readout on one row above the slider, with optional help
    /// text below.
    /// </summary>
    private static VerticalStackLayout LevelField(string label, Slider slider, Label value, string? help = null)
    {
        var valueBox = PttVoxTheme.Inset(value);
        valueBox.Padding = new Thickness(9, 4);
        var header = PttVoxTheme.Grid(GridLength.Star, GridLength.Auto);
        header.Add(PttVoxTheme.Label(label, 13, PttVoxTheme.Muted, bold: true), 0, 0);
        header.Add(valueBox, 1, 0);
        var field = new VerticalStackLayout();
        field.Children.Add(header);
        field.Children.Add(slider);
        if (help is not null) field.Children.Add(PttVoxTheme.Label(help, 12, PttVoxTheme.Muted));
        return field;
    }

    private static Label ValueLabel()
    {
        var label = PttVoxTheme.Label(string.Empty, 13, PttVoxTheme.Accent, true);
        label.MinimumWidthRequest = 36;
        label.FontFamily = PttVoxTheme.NumericFont;
        label.HorizontalTextAlignment = Microsoft.Maui.TextAlignment.Center;
        return label;
    }

    /// <summary>
    /// The slider always starts at 0, and its maximum is set before its value so the initial value
    /// is not clamped to the default range.
    /// </summary>
    private static Slider LevelSlider(string label, double maximum, double initialValue)
    {
        var slider = new Slider
        {
            Minimum = 0,
            Maximum = maximum,
            Value = initialValue,
            MinimumTrackColor = PttVoxTheme.Accent,
            MaximumTrackColor = PttVoxTheme.Outline,
            ThumbColor = PttVoxTheme.Accent,
            MinimumHeightRequest = 40
        };
        SemanticProperties.SetDescription(slider, label);
        return slider;
    }

    /// <summary>
    /// Re-enumerates inputs and outputs, rebuilds both pickers with the system entry first, and
    /// restores each previous selection by Id.
    /// </summary>
    private async Task RefreshDevicesAsync()
    {
        if (_refreshingDevices) return;
        _refreshingDevices = true;
        _refresh.IsEnabled = false;
        try
        {
            var inputs = await _session.Audio.GetInputsAsync();
            var outputs = await _session.Audio.GetOutputsAsync();
            // The previous selection must be read from the old lists before they are replaced,
            // because the picker indexes still refer to them.
            var selectedInput = SelectedDevice(_inputDevices, _inputs.SelectedIndex);
            var selectedOutput = SelectedDevice(_outputDevices, _outputs.SelectedIndex);
            // Set before ItemsSource changes, since replacing the items and setting SelectedIndex
            // raise selection events.
            _updatingDevices = true;
            _inputDevices = inputs;
            _outputDevices = outputs;
            _inputs.ItemsSource = new[] { "System microphone" }.Concat(inputs.Select(input => input.Name)).ToList();
            _outputs.ItemsSource = new[] { "System output" }.Concat(outputs.Select(output => output.Name)).ToList();
            _inputs.SelectedIndex = DeviceIndex(inputs, selectedInput);
            _outputs.SelectedIndex = DeviceIndex(outputs, selectedOutput);
            // If the chosen device vanished, the picker now shows the system entry. The handlers
            // are suppressed, so the audio is switched to the default here.
            if (selectedInput is not null && _inputs.SelectedIndex == 0) _session.Audio.SelectInput(null);
            if (selectedOutput is not null && _outputs.SelectedIndex == 0) _session.Audio.SelectOutput(null);
            _inputField.IsVisible = inputs.Count > 0;
            _outputField.IsVisible = outputs.Count > 0;
        }
        catch (Exception)
        {
            _session.ShowMessage("PttVox could not list audio devices. Check the system audio settings.");
        }
        finally
        {
            // Runs on success and on failure, so the flags are cleared and the button is
            // re-enabled either way.
            _updatingDevices = false;
            _refreshingDevices = false;
            _refresh.IsEnabled = true;
        }
    }

    /// <summary>
    /// Also used for the playback buffer picker; the label becomes its accessibility description.
    /// </summary>
    private static Picker DevicePicker(string label)
    {
        var picker = new Picker { Title = string.Empty, TextColor = PttVoxTheme.Text, TitleColor = PttVoxTheme.Muted, BackgroundColor = PttVoxTheme.Input, FontSize = 14, MinimumHeightRequest = 44 };
        SemanticProperties.SetDescription(picker, label);
        return picker;
    }
}
