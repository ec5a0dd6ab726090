/*
 * Shows incoming channel audio as a 16-segment bar over a fixed range from −54 to −6 dBFS, with a
 * status label for receiving or idle. Update turns each reading into a count of lit segments. It
 * repaints only the segments between the old and new counts, and changes the status text and its
 * screen-reader description only when the receiving flag flips.
 */
namespace PttVox.Client;

/// <summary>Quiet listening signal with calibrated dBFS context, never a broadcast microphone meter.</summary>
internal sealed class ReceiveLevelMeter : VerticalStackLayout
{
    private const int SegmentCount = 16;
    private static readonly Color Loud = Color.FromArgb("#FF9A8C");
    private const double MinimumLevel = -54;
    private const double MaximumLevel = -6;
    /// <summary>
    /// Number of lit segments after the last Update; it lets the next update repaint only the
    /// change.
    /// </summary>
    private int _litCount;
    private bool _receiving;
    private readonly BoxView[] _segments = new BoxView[SegmentCount];
    private readonly Label _status = PttVoxTheme.Label("Idle", 13, PttVoxTheme.Muted);

    public ReceiveLevelMeter()
    {
        Spacing = 6;
        var header = PttVoxTheme.Grid(GridLength.Star, GridLength.Auto);
        header.Add(PttVoxTheme.Label("Receive level", 13, PttVoxTheme.Text, true), 0, 0);
        header.Add(_status, 1, 0);
        SemanticProperties.SetDescription(_status, "Channel audio reception is idle.");
        Children.Add(header);

        var bar = new Grid { ColumnSpacing = 3 };
        for (var i = 0; i < SegmentCount; i++)
        {
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            var segment = new BoxView { Color = PttVoxTheme.Control, CornerRadius = 2, HeightRequest = 12 };
            AutomationProperties.SetIsInAccessibleTree(segment, false);
            _segments[i] = segment;
            bar.Add(segment, i, 0);
        }
        Children.Add(bar);

        var scale = PttVoxTheme.Grid(GridLength.Star, GridLength.Star, GridLength.Star);
        Scale("−54", TextAlignment.Start, 0);
        Scale("−30", TextAlignment.Center, 1);
        Scale("−6 dBFS", TextAlignment.End, 2);
        Children.Add(scale);

        void Scale(string text, TextAlignment alignment, int column)
        {
            var label = PttVoxTheme.Label(text, 11, PttVoxTheme.Muted);
            label.FontFamily = PttVoxTheme.NumericFont;
            label.HorizontalTextAlignment = alignment;
            AutomationProperties.SetIsInAccessibleTree(label, false);
            scale.Add(label, column, 0);
        }
    }

    /// <summary>
    /// Negative infinity falls below the minimum, so every segment goes dark and the status returns
    /// to idle.
    /// </summary>
    public void ResetReading() => Update(new PttVox.Audio.ReceiveMeterReading(double.NegativeInfinity, false));
    public void Update(PttVox.Audio.ReceiveMeterReading reading)
    {
        // Anything below −54, including negative infinity and NaN, lights 0 segments. Louder
        // readings are clamped at −6 and map linearly onto 1 to 16. For example, −30 gives 1 +
        // floor(24 × 15 / 48) = 1 + 7 = 8; −54 gives 1; −6 or louder gives 16.
        var target = reading.Decibels >= MinimumLevel
            ? 1 + (int)Math.Floor((Math.Min(reading.Decibels, MaximumLevel) - MinimumLevel)
                * (SegmentCount - 1) / (MaximumLevel - MinimumLevel)) : 0;
        // Going from 8 to 5 lit segments repaints only indexes 5 to 7, setting them back to the
        // control colour.
        for (var i = Math.Min(_litCount, target); i < Math.Max(_litCount, target); i++)
        {
            // The top segment (index 15) is loud red, indexes 12 to 14 are amber, and the rest are
            // accent.
            var lit = i == SegmentCount - 1 ? Loud
                : i >= 12 ? PttVoxTheme.Amber : PttVoxTheme.Accent;
            _segments[i].Color = i < target ? lit : PttVoxTheme.Control;
        }
        _litCount = target;
        // Level changes alone leave the label and its accessibility text unchanged.
        if (_receiving == reading.Receiving) return;
        _receiving = reading.Receiving;
        _status.Text = _receiving ? "Receiving" : "Idle";
        _status.TextColor = _receiving ? PttVoxTheme.Accent : PttVoxTheme.Muted;
        SemanticProperties.SetDescription(
            _status,
            _receiving ? "Receiving channel audio." : "Channel audio reception is idle.");
    }
}
