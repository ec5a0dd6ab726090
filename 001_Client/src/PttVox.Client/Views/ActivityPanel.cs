/*
 * Shows voice-channel activity two ways: a drawn spectrum over an inclusive channel window, and a
 * list of live and recent channels that joins a channel when a row is tapped. Rows come from
 * `_session.Activity.Rows`. `Render` re-reads them after session or activity change events, and
 * `QueueRender` merges bursts of those events into one render. Buttons, range fields, drag, pinch
 * and mouse wheel all change the window through `SetRangeFromSpan` or `SetRange`, which keep the
 * fields in sync and redraw. `SpectrumDrawable` reads the panel's private state directly, and
 * `PickAt` repeats its bucket layout so taps land on what is drawn. Above 820 units of width the
 * two cards sit side by side.
 */
using System.Globalization;
using Microsoft.Maui.Controls.Shapes;
using PttVox.Contracts;

namespace PttVox.Client;

/// <summary>
/// Channel directory plus activity spectrum for browsing and joining voice channels.
/// </summary>
internal sealed class ActivityPanel : ContentView
{
    /// <summary>
    /// Serves both as the smallest window span and as the lowest channel number, so range clamps
    /// use it for both ends.
    /// </summary>
    private const int MinimumSpan = 1;
    private const double SplitWidth = 820;
    /// <summary>
    /// Horizontal margin on each side of the plot; drawing, drag, tap picking and wheel zoom all
    /// subtract it, so pixel-to-channel mapping agrees everywhere.
    /// </summary>
    private const float PlotInset = 14;
    /// <summary>
    /// Colour for recent-activity bars, the legend swatch and list-row tones of channels that are
    /// not live.
    /// </summary>
    private static readonly Color RecentSignal = Color.FromArgb("#7F9EC7");
    private readonly SessionController _session;
    private readonly Func<int, Task> _join;
    private readonly Label _status;
    private readonly Label _selectionTitle;
    private readonly Label _selectionDetail;
    private readonly Label _emptyMessage;
    private readonly Label _rangeMessage;
    private readonly Entry _rangeStart;
    private readonly Entry _rangeEnd;
    private readonly CheckBox _includeRecent;
    private readonly GraphicsView _canvas;
    private readonly CollectionView _listing;
    private readonly Button _joinSelection;
    private readonly SpectrumDrawable _drawable;
    /// <summary>
    /// Snapshot of rows taken by the last `Render`; the drawable and `PickAt` read this copy rather
    /// than the session.
    /// </summary>
    private IReadOnlyList<ActivityRow> _rows = [];
    /// <summary>
    /// `_first` and `_last` bound the visible window inclusively, and `_selected` of 0 means
    /// nothing is selected.
    /// </summary>
    private int _first = 1, _last = VoiceProtocol.MaxChannel, _selected;
    /// <summary>
    /// `_dragFirst` is the window start when the touch began, so each drag update offsets from the
    /// origin instead of compounding earlier moves.
    /// </summary>
    private int _dragFirst;
    /// <summary>
    /// Null when no single-finger interaction is in progress; it holds the starting X otherwise.
    /// </summary>
    private float? _dragStart;
    /// <summary>
    /// Becomes true once a drag passes 8 pixels, which turns the interaction from a tap into a pan.
    /// </summary>
    private bool _moved;
    /// <summary>
    /// Set for the whole pinch so drag and tap handling ignore touches meanwhile.
    /// </summary>
    private bool _pinching;
    /// <summary>
    /// Blocks a second join while an awaited join is still running.
    /// </summary>
    private bool _joinedListSelection;
    private bool _renderScheduled;
    /// <summary>
    /// Kept as a double so small incremental pinch scales accumulate without rounding loss.
    /// </summary>
    private double _pinchSpan;
    /// <summary>
    /// Channel under the pinch origin; it stays at the same relative position while the span
    /// changes.
    /// </summary>
    private double _pinchFocus;
    private Grid _cards;
    private Border _directory;
    private bool _wide;
    /// <summary>
    /// Native Windows element that receives pointer-wheel events; replaced whenever the canvas
    /// handler changes.
    /// </summary>
    private Microsoft.UI.Xaml.UIElement? _input;
    public ActivityPanel(SessionController session, Func<int, Task> join)
    {
        _session = session;
        _join = join;
        _drawable = new SpectrumDrawable(this);
        _status = PttVoxTheme.Label("Connect to see channel activity.", 13, PttVoxTheme.Muted);
        _selectionTitle = PttVoxTheme.Label("No channel selected", 15, bold: true);
        _selectionDetail = PttVoxTheme.Label("Select a point on the spectrum.", 13, PttVoxTheme.Muted);
        _emptyMessage = PttVoxTheme.Label("Connect to discover channels.", 13, PttVoxTheme.Muted);
        _rangeMessage = PttVoxTheme.Label("", 12, PttVoxTheme.Amber);
        _rangeStart = PttVoxTheme.Field("1", Keyboard.Numeric, 5);
        // Both field texts are overwritten by the `SetRange` call at the end of the constructor.
        _rangeEnd = PttVoxTheme.Field("10000", Keyboard.Numeric, 5);
        _includeRecent = new CheckBox { Color = PttVoxTheme.Accent, WidthRequest = 44, MinimumHeightRequest = 44 };
        _canvas = new GraphicsView { HeightRequest = 192 };
        _listing = new CollectionView { HeightRequest = 100, SelectionMode = SelectionMode.Single };
        _joinSelection = PttVoxTheme.Button("Join channel", true);
        _canvas.Drawable = _drawable;
        SemanticProperties.SetDescription(
            _canvas,
            "Channel activity graph. Choose a channel in the list for keyboard or screen reader access.");
        SemanticProperties.SetDescription(
            _listing,
            "Active and recent voice channels. Select a row to join.");
        var title = PttVoxTheme.Label("Activity spectrum", 19, bold: true);
        SemanticProperties.SetHeadingLevel(title, SemanticHeadingLevel.Level2);
        var header = PttVoxTheme.Grid([GridLength.Star, GridLength.Auto]);
        header.Add(new VerticalStackLayout { Spacing = 2, Children = { title, _status } }, 0, 0);
        var fullRange = PttVoxTheme.Button("Full range");
        fullRange.Clicked += (_, _) => SetRange(MinimumSpan, VoiceProtocol.MaxChannel);
        header.Add(fullRange, 1, 0);
        var navigation = PttVoxTheme.Grid([GridLength.Star, GridLength.Star, GridLength.Star, GridLength.Star]);
        void AddNavigationButton(string text, string label, int column, Action action)
        {
            var button = PttVoxTheme.Button(text);
            button.FontSize = 18;
            SemanticProperties.SetDescription(button, label);
            button.Clicked += (_, _) => action();
            navigation.Add(button, column, 0);
        }
        AddNavigationButton("←", "Pan left", 0, () => Pan(-1));
        // A scale of 2 with anchor 0.5 doubles the span around the current centre; the next button
        // halves it the same way.
        AddNavigationButton("−", "Zoom out", 1, () => Zoom(2, 0.5));
        AddNavigationButton("+", "Zoom in", 2, () => Zoom(0.5, 0.5));
        AddNavigationButton("→", "Pan right", 3, () => Pan(1));

        var rangeFields = PttVoxTheme.Grid([GridLength.Star, GridLength.Star, GridLength.Auto]);
        rangeFields.Add(CreateRangeField("From", "First channel in the range", _rangeStart), 0, 0);
        rangeFields.Add(CreateRangeField("To", "Last channel in the range", _rangeEnd), 1, 0);
        var apply = PttVoxTheme.Button("Apply");
        apply.VerticalOptions = LayoutOptions.End;
        SemanticProperties.SetDescription(apply, "Apply the channel range");
        apply.Clicked += (_, _) => RangeFromFields();
        rangeFields.Add(apply, 2, 0);
        // Pressing Enter in either field applies the range just like the Apply button.
        _rangeStart.Completed += (_, _) => RangeFromFields();
        _rangeEnd.Completed += (_, _) => RangeFromFields();

        var selection = PttVoxTheme.Grid([GridLength.Star, GridLength.Auto]);
        _joinSelection.IsVisible = false;
        // Uses the spectrum selection; `JoinSelectionAsync` ignores 0 and other values that are
        // not valid channels.
        _joinSelection.Clicked += async (_, _) => await JoinSelectionAsync(_selected);
        selection.Add(new VerticalStackLayout { Spacing = 2, Children = { _selectionTitle, _selectionDetail } }, 0, 0);
        selection.Add(_joinSelection, 1, 0);
        _listing.ItemTemplate = new DataTemplate(() =>
        {
            var title = PttVoxTheme.Label("", 15, PttVoxTheme.Text, true);
            var detail = PttVoxTheme.Label("", 12, PttVoxTheme.Muted);
            var tone = new BoxView { WidthRequest = 7, HeightRequest = 7, CornerRadius = 4, VerticalOptions = LayoutOptions.Center };
            title.SetBinding(Label.TextProperty, "Title");
            detail.SetBinding(Label.TextProperty, "Detail");
            tone.SetBinding(BoxView.ColorProperty, "Tone");
            var row = PttVoxTheme.Grid([GridLength.Auto, GridLength.Star, GridLength.Auto]);
            row.Add(tone, 0, 0);
            row.Add(new VerticalStackLayout { Spacing = 2, Children = { title, detail } }, 1, 0);
            row.Add(PttVoxTheme.Label("›", 21, PttVoxTheme.Muted), 2, 0);
            var inset = PttVoxTheme.Inset(row, 9);
            inset.Margin = new Thickness(0, 0, 0, 4);
            return inset;
        });
        _listing.SelectionChanged += async (_, args) =>
        {
            if (args.CurrentSelection.FirstOrDefault() is ChannelListItem item)
            {
                // Clearing the selection lets the same row be tapped again; the resulting
                // empty-selection event fails the pattern check and does nothing.
                _listing.SelectedItem = null;
                await JoinSelectionAsync(item.ChannelId);
            }
        };
        _emptyMessage.HorizontalTextAlignment = TextAlignment.Center;
        _listing.EmptyView = PttVoxTheme.Inset(new VerticalStackLayout
        {
            Spacing = 6,
            VerticalOptions = LayoutOptions.Center,
            Children = { PttVoxTheme.Icon("activity", PttVoxTheme.Muted), _emptyMessage }
        });
        var recentToggle = PttVoxTheme.Grid([GridLength.Auto, GridLength.Star]);
        recentToggle.ColumnSpacing = 0;
        var recentLabel = PttVoxTheme.Label("Include recent activity", 13, PttVoxTheme.Muted);
        var labelTap = new TapGestureRecognizer();
        // Makes the caption tappable; toggling here raises `CheckedChanged` like a direct checkbox
        // tap.
        labelTap.Tapped += (_, _) => _includeRecent.IsChecked = !_includeRecent.IsChecked;
        recentLabel.GestureRecognizers.Add(labelTap);
        recentToggle.Add(_includeRecent, 0, 0);
        recentToggle.Add(recentLabel, 1, 0);
        SemanticProperties.SetDescription(_includeRecent, "Include recently active channels");
        // Only the list depends on this toggle; the spectrum always draws recent activity.
        _includeRecent.CheckedChanged += (_, _) => RenderListing();
        var canvasPanel = PttVoxTheme.Inset(_canvas, 0);

        HorizontalStackLayout LegendItem(string label, Color color, bool live)
        {
            var swatch = new BoxView { Color = color, CornerRadius = 3, WidthRequest = live ? 8 : 14, HeightRequest = live ? 8 : 4, VerticalOptions = LayoutOptions.Center };
            return new HorizontalStackLayout { Spacing = 6, Children = { swatch, PttVoxTheme.Label(label, 12, PttVoxTheme.Muted) } };
        }
        var legend = new HorizontalStackLayout
        {
            Spacing = 18,
            Children =
            {
                LegendItem("Live voice", PttVoxTheme.Accent, true),
                LegendItem("Recent activity", RecentSignal, false)
            }
        };
        var spectrumControls = new VerticalStackLayout
        {
            Spacing = 12,
            Children = { header, canvasPanel, legend, navigation, rangeFields, _rangeMessage, PttVoxTheme.Inset(selection, 12) }
        };
        var spectrumCard = PttVoxTheme.Surface(spectrumControls);
        var directoryTitle = PttVoxTheme.Label("Active channels", 19, bold: true);
        SemanticProperties.SetHeadingLevel(directoryTitle, SemanticHeadingLevel.Level2);
        var directoryControls = new VerticalStackLayout
        {
            Spacing = 10,
            Children = { directoryTitle, recentToggle, _listing }
        };
        _directory = PttVoxTheme.Surface(directoryControls);
        spectrumCard.VerticalOptions = LayoutOptions.Start;
        _directory.VerticalOptions = LayoutOptions.Start;
        // Starts in the narrow layout: one star column, a zero-width second column, and the cards
        // stacked in two rows.
        _cards = PttVoxTheme.Grid(new GridLength(1, GridUnitType.Star), new GridLength(0, GridUnitType.Absolute));
        _cards.ColumnSpacing = 0;
        _cards.RowSpacing = 16;
        _cards.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _cards.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _cards.Add(spectrumCard, 0, 0);
        _cards.Add(_directory, 0, 1);
        // Matches the initial layout so `OnSizeChanged` rearranges only when the width first
        // crosses the threshold.
        _wide = false;
        SizeChanged += OnSizeChanged;
        Content = _cards;
        _canvas.StartInteraction += (_, args) =>
        {
            // Multi-touch and touches during a pinch start no drag, so `_dragStart` stays null and
            // later drag and end events do nothing.
            if (_pinching || args.Touches.Length != 1)
            {
                return;
            }

            _dragStart = args.Touches[0].X;
            _dragFirst = _first;
            _moved = false;
        };
        _canvas.DragInteraction += (_, args) =>
        {
            if (_pinching || _dragStart is not { } start || args.Touches.Length != 1)
            {
                return;
            }

            // Pixel offset from the touch start; movement under 8 pixels is treated as tap jitter.
            var deltaX = args.Touches[0].X - start;
            _moved |= Math.Abs(deltaX) >= 8;
            // Same minimum width the drawable uses, which also keeps the divisor below positive.
            if (!_moved || _canvas.Width <= 48)
            {
                return;
            }

            var span = Span;
            // Converts pixels to channels over the plot width, e.g. plot width 400, span 1000,
            // drag +40 px gives 100, so the window moves 100 channels lower.
            var delta = (int)Math.Round(deltaX / (_canvas.Width - PlotInset * 2) * span);
            SetRangeFromSpan(_dragFirst - delta, span);
        };
        _canvas.EndInteraction += (_, _) =>
        {
            // A touch that never moved and was not part of a pinch counts as a tap at its starting
            // point.
            if (_dragStart is { } start && !_moved && !_pinching)
            {
                PickAt(start);
            }

            _dragStart = null;
        };
        // A cancelled touch clears the drag without picking anything.
        _canvas.CancelInteraction += (_, _) => _dragStart = null;
        var pinch = new PinchGestureRecognizer();
        pinch.PinchUpdated += (_, args) =>
        {
            switch (args.Status)
            {
                case GestureStatus.Started:
                    _pinching = true;
                    // Clearing the drag start keeps the pinch's end from being taken as a tap.
                    _dragStart = null;
                    _pinchSpan = Span;
                    // `ScaleOrigin.X` is a 0..1 fraction of the view width, so the focus is the
                    // channel at that fraction of the window.
                    _pinchFocus = _first + Math.Clamp(args.ScaleOrigin.X, 0, 1) * Span;
                    break;
                case GestureStatus.Running when _pinching && args.Scale > 0:
                    // Divides by each incremental scale, so spreading fingers narrows the span,
                    // e.g. 1000 / 1.25 = 800, clamped to 1..MaxChannel.
                    _pinchSpan = Math.Clamp(_pinchSpan / args.Scale, MinimumSpan, VoiceProtocol.MaxChannel);
                    // Places the window so the focus channel keeps its fractional position;
                    // `SetRangeFromSpan` then clamps the start to the valid range.
                    SetRangeFromSpan(
                        (int)Math.Round(_pinchFocus - _pinchSpan * Math.Clamp(args.ScaleOrigin.X, 0, 1)),
                        (int)Math.Round(_pinchSpan));
                    break;
                case GestureStatus.Completed or GestureStatus.Canceled:
                    _pinching = false;
                    _dragStart = null;
                    break;
            }
        };
        _canvas.GestureRecognizers.Add(pinch);
        _input = null;
        // Moves the wheel subscription to the new native view and unhooks the old one, so a
        // handler swap leaves no duplicate or orphan handler.
        _canvas.HandlerChanged += (_, _) =>
        {
            if (_input is not null)
            {
                _input.PointerWheelChanged -= OnPointerWheelChanged;
            }

            _input = _canvas.Handler?.PlatformView as Microsoft.UI.Xaml.UIElement;
            if (_input is not null)
            {
                _input.PointerWheelChanged += OnPointerWheelChanged;
            }
        };
        Loaded += (_, _) =>
        {
            // Removing before adding keeps a repeated `Loaded` from subscribing twice.
            _session.Changed -= QueueRender;
            _session.Activity.Changed -= QueueRender;
            _session.Changed += QueueRender;
            _session.Activity.Changed += QueueRender;
            Render();
        };
        // While unloaded, session changes no longer trigger renders; the next `Loaded`
        // resubscribes and renders once.
        Unloaded += (_, _) =>
        {
            _session.Changed -= QueueRender;
            _session.Activity.Changed -= QueueRender;
        };
        SetRange(MinimumSpan, VoiceProtocol.MaxChannel);
        Render();
    }

    /// <summary>
    /// Record value equality lets `RenderListing` compare the new items with the shown ones element
    /// by element.
    /// </summary>
    private sealed record ChannelListItem(int ChannelId, string Title, string Detail, Color Tone);

    /// <summary>
    /// Inclusive count, e.g. channels 5..14 give 10.
    /// </summary>
    private int Span => _last - _first + 1;

    /// <summary>
    /// Change events may arrive off the UI thread, so this hops to the main thread. The flag plus a
    /// second dispatch defers the render, so several events in one turn produce one `Render`.
    /// </summary>
    private void QueueRender()
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (_renderScheduled)
            {
                return;
            }

            _renderScheduled = true;
            Dispatcher.Dispatch(() =>
            {
                _renderScheduled = false;
                Render();
            });
        });
    }

    /// <summary>
    /// Takes a fresh row snapshot, then updates the header text, list, selection details and canvas
    /// from it.
    /// </summary>
    private void Render()
    {
        _rows = _session.Activity.Rows;
        var liveCount = _rows.Count(row => row.Live);
        var connected = _session.View.Connection == ConnectionPhase.Connected;
        _status.Text = connected ? $"{liveCount} live {(liveCount == 1 ? "channel" : "channels")}" : "Connect to see channel activity.";
        _status.TextColor = connected && liveCount > 0 ? PttVoxTheme.Accent : PttVoxTheme.Muted;
        _emptyMessage.Text = connected ? "No matching channels are active." : "Connect to discover channels.";
        RenderListing();
        UpdateSelection();
        _canvas.Invalidate();
    }

    private void RenderListing()
    {
        // Keeps live channels, plus recently active ones when the toggle is on. Live rows come
        // first, then higher `Recent` counts, with ties broken by ascending channel id.
        var items = _rows
            .Where(row => row.Live || (_includeRecent.IsChecked && row.Recent > 0))
            .OrderByDescending(row => row.Live)
            .ThenByDescending(row => row.Recent)
            .ThenBy(row => row.ChannelId)
            .Select(row => new ChannelListItem(
                row.ChannelId,
                $"Channel {row.ChannelId}",
                Describe(row),
                row.Live ? PttVoxTheme.Accent : RecentSignal))
            .ToArray();
        // Leaves `ItemsSource` alone when the content is unchanged, so frequent renders do not
        // rebuild the list.
        if (_listing.ItemsSource is ChannelListItem[] current && current.AsSpan().SequenceEqual(items))
        {
            return;
        }

        _listing.ItemsSource = items;
        // Gives about 65 units per row, capped at 244: three rows get 195, four or more get 244,
        // and an empty list keeps 100 for its empty view.
        _listing.HeightRequest = items.Length == 0 ? 100 : Math.Min(244, items.Length * 65);
    }

    private void UpdateSelection()
    {
        _joinSelection.IsVisible = _selected != 0;
        if (_selected == 0)
        {
            _selectionTitle.Text = "No channel selected";
            _selectionDetail.Text = "Select a point on the spectrum.";
            return;
        }

        // The selected channel may have no row at all; it is then reported as idle.
        var row = _rows.FirstOrDefault(item => item.ChannelId == _selected);
        _selectionTitle.Text = $"Channel {_selected}";
        _selectionDetail.Text = row is null ? "Idle" : Describe(row);
    }

    private static string Describe(ActivityRow row)
    {
        // Live takes precedence over recent, e.g. a live channel with one listener reads "Live
        // voice · 1 listener".
        var state = row.Live ? "Live voice" : row.Recent > 0 ? "Recently active" : "Idle";
        return $"{state} · {row.Listeners} {(row.Listeners == 1 ? "listener" : "listeners")}";
    }

    /// <summary>
    /// Ignores calls while a join is pending and for values rejected by `VoiceProtocol.IsChannel`.
    /// The flag is reset in `finally`, so a failed join does not block later ones.
    /// </summary>
    private async Task JoinSelectionAsync(int channel)
    {
        if (_joinedListSelection || !VoiceProtocol.IsChannel(channel))
        {
            return;
        }

        _joinedListSelection = true;
        try
        {
            await _join(channel);
        }
        finally
        {
            _joinedListSelection = false;
        }
    }

    private void RangeFromFields()
    {
        // `NumberStyles.None` accepts digits only, with no sign, spaces or separators. Both ends
        // must lie in 1..MaxChannel with start ≤ end, so "20" to "5" shows the message instead.
        if (int.TryParse(_rangeStart.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var first) &&
            int.TryParse(_rangeEnd.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var last) &&
            first is >= MinimumSpan and <= VoiceProtocol.MaxChannel && first <= last && last is <= VoiceProtocol.MaxChannel)
        {
            SetRange(first, last);
        }
        else
        {
            _rangeMessage.Text = $"Enter an ordered range from {MinimumSpan} to {VoiceProtocol.MaxChannel}.";
            _rangeMessage.IsVisible = true;
        }
    }

    /// <summary>
    /// Does no validation, so callers pass an ordered range inside 1..MaxChannel. It rewrites both
    /// fields, hides any range error and redraws; rows and selection are unchanged.
    /// </summary>
    private void SetRange(int first, int last)
    {
        _first = first;
        _last = last;
        _rangeStart.Text = first.ToString(CultureInfo.InvariantCulture);
        _rangeEnd.Text = last.ToString(CultureInfo.InvariantCulture);
        _rangeMessage.IsVisible = false;
        _canvas.Invalidate();
    }

    private void SetRangeFromSpan(int first, int span)
    {
        // Keeps a whole window of the given span inside the channel range, e.g. first −20 with
        // span 100 becomes 1..100. The span must be between 1 and MaxChannel.
        first = Math.Clamp(first, MinimumSpan, VoiceProtocol.MaxChannel - span + MinimumSpan);
        SetRange(first, first + span - 1);
    }

    private void Pan(int direction)
        => SetRangeFromSpan(_first + direction * Math.Max(MinimumSpan, Span / 2), Span);

    /// <summary>
    /// `anchor` is the fraction of the window that stays fixed. E.g. window 101..300 (span 200)
    /// with scale 0.5 and anchor 0.5 gives span 100 and start 101 + 100 × 0.5 = 151, so 151..250
    /// keeps the same centre.
    /// </summary>
    private void Zoom(double scale, double anchor)
    {
        var span = Math.Clamp((int)Math.Round(Span * scale), MinimumSpan, VoiceProtocol.MaxChannel);
        SetRangeFromSpan((int)Math.Round(_first + (Span - span) * anchor), span);
    }

    /// <summary>
    /// Maps a tap to the bucket drawn under it. If that bucket holds several active channels it
    /// zooms around them; otherwise it selects a channel.
    /// </summary>
    private void PickAt(float x)
    {
        if (_canvas.Width <= 48)
        {
            return;
        }

        var plotWidth = _canvas.Width - PlotInset * 2;
        // The clamp stays below 1, so the bucket index computed next stays under `buckets`.
        var relative = Math.Clamp((x - PlotInset) / plotWidth, 0, 0.99999);
        // Same formula as the drawable: one bucket per 4 pixels, 1..Span buckets. E.g. plot width
        // 400 gives 100 buckets, so a 1000-channel span puts 10 channels in each.
        var buckets = Math.Clamp((int)plotWidth / 4, 1, Span);
        var pickedBucket = Math.Min(buckets - 1, (int)(relative * buckets));
        // The ceilings invert the drawable's floor division, giving exactly the channel offsets
        // that land in `pickedBucket`, e.g. bucket 25 of 100 over span 1000 covers offsets
        // 250..259.
        var first = _first + (int)Math.Ceiling(pickedBucket * Span / (double)buckets);
        var last = Math.Min(_last, _first + (int)Math.Ceiling((pickedBucket + 1d) * Span / buckets) - 1);
        var rows = _rows.Where(row => row.ChannelId >= first && row.ChannelId <= last && (row.Live || row.Recent > 0)).ToArray();
        if (rows.Length > 1 && Span > MinimumSpan)
        {
            // Pads the bucket by at least 2 channels on each side. The zoom applies only if it
            // narrows the window; otherwise the tap falls through to selection.
            var radius = Math.Max(MinimumSpan + 1, last - first);
            var zoomFirst = Math.Max(MinimumSpan, first - radius);
            var zoomLast = Math.Min(VoiceProtocol.MaxChannel, last + radius);
            if (zoomLast - zoomFirst + 1 < Span)
            {
                SetRange(zoomFirst, zoomLast);
                return;
            }
        }
        // A single active channel in the bucket is selected exactly; with none, or with several
        // that could not be zoomed further, the channel under the tap position is chosen.
        _selected = rows.Length == 1 ? rows[0].ChannelId : _first + (int)(relative * Span);
        UpdateSelection();
        _canvas.Invalidate();
    }

    private static VerticalStackLayout CreateRangeField(string label, string description, Entry field)
    {
        SemanticProperties.SetDescription(field, description);
        return new VerticalStackLayout
        {
            Spacing = 4,
            Children = { PttVoxTheme.Label(label, 12, PttVoxTheme.Muted), PttVoxTheme.FieldSurface(field) }
        };
    }

    private void OnSizeChanged(object? _, EventArgs __)
    {
        // Acts only when the width crosses `SplitWidth`; wide layout puts the directory beside the
        // spectrum in a 3:2 split, narrow layout stacks it below.
        var wide = Width >= SplitWidth;
        if (_wide == wide)
        {
            return;
        }

        _wide = wide;
        _cards.ColumnSpacing = wide ? 16 : 0;
        _cards.ColumnDefinitions[0].Width = wide ? new GridLength(3, GridUnitType.Star) : GridLength.Star;
        _cards.ColumnDefinitions[1].Width = wide
            ? new GridLength(2, GridUnitType.Star)
            : new GridLength(0, GridUnitType.Absolute);
        Grid.SetColumn(_directory, wide ? 1 : 0);
        Grid.SetRow(_directory, wide ? 0 : 1);
    }

    private void OnPointerWheelChanged(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs args)
    {
        if (_input is null || _canvas.Width <= 48)
        {
            return;
        }

        var point = args.GetCurrentPoint(_input);
        var delta = point.Properties.MouseWheelDelta;
        if (delta == 0)
        {
            return;
        }

        // Positive wheel delta zooms in (span × 0.65) and negative zooms out (× 1.55), anchored at
        // the pointer's fraction across the plot. Marking the event handled keeps the wheel from
        // also scrolling the page.
        Zoom(delta > 0 ? 0.65 : 1.55, Math.Clamp((point.Position.X - PlotInset) / (_canvas.Width - PlotInset * 2), 0, 1));
        args.Handled = true;
    }

    /// <summary>
    /// Draws from the panel's `_rows`, `_first`, `_last` and `_selected`, so it reflects whatever
    /// `Render` and the range methods last set.
    /// </summary>
    private sealed class SpectrumDrawable : IDrawable
    {
        private readonly ActivityPanel _panel;
        public SpectrumDrawable(ActivityPanel panel) => _panel = panel;

        public void Draw(ICanvas canvas, RectF bounds)
        {
            // Below these sizes the plot would have no usable area, so nothing is drawn.
            if (bounds.Width <= 48 || bounds.Height <= 44)
            {
                return;
            }

            const float left = PlotInset;
            const float right = PlotInset;
            const float top = 15, bottom = 30;
            var plotWidth = bounds.Width - left - right;
            // `plotHeight` is the baseline y; the 30 units below it hold tick labels, and
            // `graphHeight` is the drawing area above it.
            var plotHeight = bounds.Height - bottom;
            var graphHeight = plotHeight - top;

            canvas.StrokeColor = PttVoxTheme.Outline.WithAlpha(0.65f);
            canvas.StrokeSize = 1;
            for (var i = 1; i <= 4; i++)
            {
                var y = plotHeight - graphHeight * i / 4f;
                canvas.DrawLine(left, y, left + plotWidth, y);
            }

            // Up to five vertical ticks on wide plots, but never more than the number of visible
            // channels.
            var tickCount = Math.Min(_panel.Span, plotWidth >= 300 ? 5 : plotWidth >= 200 ? 3 : 2);
            for (var i = 0; i < tickCount; i++)
            {
                var progress = tickCount == 1 ? 0.5f : i / (float)(tickCount - 1);
                var x = left + progress * plotWidth;
                canvas.DrawLine(x, top, x, plotHeight + 4);
            }

            canvas.StrokeColor = PttVoxTheme.Outline;
            canvas.DrawLine(left, plotHeight, left + plotWidth, plotHeight);

            var buckets = Math.Clamp((int)plotWidth / 4, 1, _panel.Span);
            var recent = new int[buckets];
            var live = new bool[buckets];
            bool hasActivity = false;
            foreach (var row in _panel._rows)
            {
                if (row.ChannelId < _panel._first || row.ChannelId > _panel._last)
                {
                    continue;
                }
                // Floor-divides the channel offset into buckets, matching `PickAt`; a bucket keeps
                // its highest `Recent` value and is live if any channel in it is.
                var bucket = (row.ChannelId - _panel._first) * buckets / _panel.Span;
                recent[bucket] = Math.Max(recent[bucket], row.Recent);
                live[bucket] |= row.Live;
                hasActivity |= row.Live || row.Recent > 0;
            }
            var bucketWidth = plotWidth / buckets;
            // Centres the marker on the selected channel's slot, i.e. offset plus half a channel
            // over the span.
            var selectionX = left + ((_panel._selected - _panel._first + 0.5f) / _panel.Span) * plotWidth;
            var selectionVisible = _panel._selected >= _panel._first && _panel._selected <= _panel._last;
            if (selectionVisible)
            {
                // A 10-unit highlight band behind the bars, clipped to the plot edges.
                var bandLeft = Math.Max(left, selectionX - 5);
                var bandRight = Math.Min(left + plotWidth, selectionX + 5);
                canvas.FillColor = PttVoxTheme.Amber.WithAlpha(0.12f);
                canvas.FillRectangle(bandLeft, top, bandRight - bandLeft, graphHeight);
            }
            for (var i = 0; i < buckets; i++)
            {
                var centerX = left + (i + 0.5f) * bucketWidth;
                if (recent[i] > 0)
                {
                    canvas.FillColor = RecentSignal;
                    // Bar height grows with `Recent`, e.g. a value of 5 reaches 95% of the graph
                    // height.
                    var height = recent[i] * graphHeight * 0.19f;
                    var width = Math.Clamp(bucketWidth * 0.48f, 2.5f, 12);
                    canvas.FillRoundedRectangle(centerX - width / 2, plotHeight - height, width, height, 1.5f);
                }
                if (live[i])
                {
                    // Live buckets get a full-height stalk topped by a dot, drawn over any recent
                    // bar.
                    canvas.StrokeColor = PttVoxTheme.Accent;
                    canvas.StrokeSize = 1.5f;
                    canvas.DrawLine(centerX, top + 9, centerX, plotHeight);
                    canvas.FillColor = PttVoxTheme.Accent;
                    canvas.FillCircle(centerX, top + 9, 3);
                }
            }
            if (selectionVisible)
            {
                canvas.StrokeColor = PttVoxTheme.Amber;
                canvas.StrokeSize = 1;
                canvas.DrawLine(selectionX, top, selectionX, plotHeight);
                canvas.FillColor = PttVoxTheme.Amber;
                canvas.FillCircle(selectionX, plotHeight, 3);
            }

            canvas.FontColor = PttVoxTheme.Muted;
            // Shown only when connected, since the disconnected state is already explained in the
            // header.
            if (!hasActivity && plotWidth >= 160 && _panel._session.View.Connection == ConnectionPhase.Connected)
            {
                const float badgeWidth = 160;
                const float badgeHeight = 24;
                var badgeX = left + (plotWidth - badgeWidth) / 2;
                var badgeY = top + (graphHeight - badgeHeight) / 2;
                canvas.FillColor = PttVoxTheme.Input;
                canvas.FillRoundedRectangle(badgeX, badgeY, badgeWidth, badgeHeight, 6);
                canvas.FontSize = 12;
                canvas.DrawString("No activity in this range", badgeX, badgeY, badgeWidth, badgeHeight,
                    HorizontalAlignment.Center, VerticalAlignment.Center, TextFlow.ClipBounds);
            }
            canvas.FontSize = 11;
            for (var i = 0; i < tickCount; i++)
            {
                var progress = tickCount == 1 ? 0.5f : i / (float)(tickCount - 1);
                // First and last ticks label `_first` and `_last` exactly; the ones between are
                // rounded evenly spaced channels.
                var channel = _panel._first + (int)Math.Round(progress * (_panel.Span - 1));
                const float labelWidth = 60;
                var labelWidthForTicks = Math.Min(labelWidth, plotWidth / tickCount);
                // Keeps each label inside the plot, and end labels align outward so they do not
                // spill past the edges.
                var labelX = Math.Clamp(left + progress * plotWidth - labelWidthForTicks / 2, left, left + plotWidth - labelWidthForTicks);
                var alignment = tickCount == 1
                    ? HorizontalAlignment.Center
                    : i == 0 ? HorizontalAlignment.Left : i == tickCount - 1 ? HorizontalAlignment.Right : HorizontalAlignment.Center;
                canvas.DrawString(channel.ToString(CultureInfo.InvariantCulture), labelX, plotHeight + 5, labelWidthForTicks, 17,
                    alignment, VerticalAlignment.Center, TextFlow.ClipBounds);
            }
        }
    }
}
