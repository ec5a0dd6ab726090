/*
 * Holds the app's dark palette and small factory methods that build styled labels, icons, buttons,
 * entry fields, rounded panels and grids. Callers such as the receive meter build their views from
 * these, so colours, font sizes and corner radii come from one place. Each call returns a new
 * control, and no state is shared between calls.
 */
namespace PttVox.Client;

internal static class PttVoxTheme
{
    public static readonly Color Canvas = Color.FromArgb("#10151C");
    public static readonly Color Panel = Color.FromArgb("#18222D");
    public static readonly Color Input = Color.FromArgb("#121B24");
    public static readonly Color Control = Color.FromArgb("#253342");
    public static readonly Color Outline = Color.FromArgb("#344454");
    public static readonly Color Text = Color.FromArgb("#EEF4FA");
    public static readonly Color Muted = Color.FromArgb("#A9BACC");
    public static readonly Color Accent = Color.FromArgb("#64E1CF");
    public static readonly Color Amber = Color.FromArgb("#FFD18B");
    /// <summary>
    /// Fixed-width font for numbers, so figures such as meter scale values line up.
    /// </summary>
    public const string NumericFont = "Consolas";

    /// <summary>
    /// The colour defaults to the palette's Text colour when none is given. Word wrap and vertical
    /// centring hold for every label this builds.
    /// </summary>
    public static Label Label(string text, double size = 14, Color? color = null, bool bold = false) => new()
    {
        Text = text, TextColor = color ?? Text, FontSize = size,
        FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None,
        VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.WordWrap
    };
    public static Label Eyebrow(string text) => Label(text, 11, Muted, true);

    /// <summary>
    /// The icon is decorative: it is kept out of the accessibility tree and passes input through,
    /// so taps reach the control beneath it. The colour defaults to Accent.
    /// </summary>
    public static GraphicsView Icon(string name, Color? color = null, double size = 20)
    {
        var icon = new GraphicsView
        {
            Drawable = new ConsoleIcon(name, color ?? Accent),
            WidthRequest = size, HeightRequest = size,
            HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center,
            InputTransparent = true
        };
        AutomationProperties.SetIsInAccessibleTree(icon, false);
        return icon;
    }

    /// <summary>
    /// A primary button takes the accent fill with canvas-coloured text. Any other button gets the
    /// control fill and outline. The minimum height is 46.
    /// </summary>
    public static Microsoft.Maui.Controls.Button Button(string text, bool primary = false) => new()
    {
        Text = text, FontSize = 14, FontAttributes = FontAttributes.Bold,
        BackgroundColor = primary ? Accent : Control,
        TextColor = primary ? Canvas : Text,
        BorderColor = primary ? Accent : Outline,
        BorderWidth = 1, CornerRadius = 10,
        MinimumHeightRequest = 46, Padding = new Thickness(9, 6)
    };

    /// <summary>
    /// Spell check and text prediction are off, so typed values are left exactly as entered. The
    /// background is transparent so the surrounding FieldSurface shows through.
    /// </summary>
    public static Entry Field(string placeholder, Keyboard keyboard, int maxLength) => new()
    {
        Placeholder = placeholder, TextColor = Text, PlaceholderColor = Muted,
        BackgroundColor = Colors.Transparent, FontSize = 15,
        Keyboard = keyboard, MaxLength = maxLength, MinimumHeightRequest = 44,
        IsSpellCheckEnabled = false, IsTextPredictionEnabled = false
    };

    public static Border Surface(View content, double padding = 16) =>
        Frame(content, Panel, padding, 18);
    public static Border Inset(View content, double padding = 12) =>
        Frame(content, Input, padding, 12);
    /// <summary>
    /// Wraps the entry in an inset with no padding. The border turns accent while the entry has
    /// focus and returns to the outline colour when focus leaves.
    /// </summary>
    public static Border FieldSurface(Entry entry)
    {
        var frame = Inset(entry, 0);
        entry.Focused += (_, _) => frame.Stroke = Accent;
        entry.Unfocused += (_, _) => frame.Stroke = Outline;
        return frame;
    }
    /// <summary>
    /// Shared border for Surface (radius 18) and Inset (radius 12). Only the fill, padding and
    /// radius differ between them.
    /// </summary>
    private static Border Frame(View content, Color background, double padding, float radius) => new()
    {
        Content = content, BackgroundColor = background, Stroke = Outline,
        StrokeThickness = 1, Padding = padding,
        StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = radius }
    };

    /// <summary>
    /// Adds one column per argument with 8 spacing; rows are left to the caller's Add calls.
    /// </summary>
    public static Grid Grid(params GridLength[] columns)
    {
        var grid = new Grid { ColumnSpacing = 8 };
        foreach (var column in columns) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = column });
        return grid;
    }
}
