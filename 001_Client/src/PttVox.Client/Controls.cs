/*
 * Two MAUI display controls: a status badge and a talk plate. The badge is a bordered dot and
 * label, and one color passed to Update sets its text, dot, fill and stroke. The talk plate cannot
 * be touched, draws itself as its own drawable, and is redrawn only when SetTint gets a new tint.
 * Its Draw method paints a ticked line and tinted rings, then hands the microphone shape to
 * ConsoleIcon.DrawMicrophone on that icon's 24-unit grid.
 */
using Microsoft.Maui.Controls.Shapes;

namespace PttVox.Client;

internal sealed class StatusBadge : Border
{
    private readonly Label _label;
    private readonly BoxView _dot;

    public StatusBadge()
    {
        _label = PttVoxTheme.Label("", 12, PttVoxTheme.Muted, true);
        _dot = new BoxView { WidthRequest = 7, HeightRequest = 7, CornerRadius = 3.5, VerticalOptions = LayoutOptions.Center };
        Padding = new Thickness(9, 5);
        StrokeThickness = 1;
        Stroke = PttVoxTheme.Outline;
        StrokeShape = new RoundRectangle { CornerRadius = 8 };
        HorizontalOptions = LayoutOptions.End;
        VerticalOptions = LayoutOptions.Center;
        AutomationProperties.SetIsInAccessibleTree(_dot, false);

        var stack = new HorizontalStackLayout { Spacing = 7 };
        stack.Children.Add(_dot);
        stack.Children.Add(_label);
        Content = stack;
    }

    public string Text => _label.Text;

    public void Update(string text, Color color)
    {
        _label.Text = text;
        _label.TextColor = color;
        _dot.Color = color;
        // When the color equals PttVoxTheme.Muted, the badge uses the input background and the
        // outline stroke. Any other color gets a 9% wash of itself and a 35% stroke.
        BackgroundColor = color == PttVoxTheme.Muted ? PttVoxTheme.Input : color.WithAlpha(0.09f);
        Stroke = color == PttVoxTheme.Muted ? PttVoxTheme.Outline : color.WithAlpha(0.35f);
    }
}

internal sealed class TalkPlate : GraphicsView, IDrawable
{
    private Color _tint = PttVoxTheme.Muted;

    public TalkPlate()
    {
        HeightRequest = 84;
        Drawable = this;
        // Touches pass through to what lies beneath the plate, and it is left out of the
        // accessibility tree because it carries no text.
        InputTransparent = true;
        AutomationProperties.SetIsInAccessibleTree(this, false);
    }

    public void SetTint(Color tint)
    {
        // An unchanged tint returns early, so setting the same tint again does not trigger a
        // redraw.
        if (_tint == tint)
        {
            return;
        }

        _tint = tint;
        Invalidate();
    }

    void IDrawable.Draw(ICanvas canvas, RectF bounds)
    {
        // Bounds narrower than 40 or shorter than 24 draw nothing.
        if (bounds.Width < 40 || bounds.Height < 24)
        {
            return;
        }

        PointF center = bounds.Center;
        // For 300x84 bounds the result is min(31.92, 60, 34), which is 31.92. For 100x84 bounds
        // the width term wins and gives 20.
        float radius = Math.Min(Math.Min(bounds.Height * 0.38f, bounds.Width * 0.2f), bounds.Height / 2 - 8);

        // Fine grid line with ticks on both sides of the plate.
        canvas.StrokeSize = 1;
        canvas.StrokeColor = PttVoxTheme.Outline;
        canvas.DrawLine(bounds.Left + 6, center.Y, center.X - radius - 13, center.Y);
        canvas.DrawLine(center.X + radius + 13, center.Y, bounds.Right - 6, center.Y);
        // Ticks are spaced every 8 units. They are skipped within radius + 14 of the center, which
        // keeps them clear of the outer ring at radius + 7, and within 9 of either edge. With a
        // radius of 31.92 on 300 width, only ±48, ±56 and ±64 are drawn.
        for (int x = -64; x <= 64; x += 8)
        {
            if (Math.Abs(x) < radius + 14 || Math.Abs(x) > bounds.Width / 2 - 9)
            {
                continue;
            }

            canvas.DrawLine(center.X + x, center.Y - 4, center.X + x, center.Y + 4);
        }

        canvas.StrokeColor = _tint.WithAlpha(0.27f);
        canvas.DrawCircle(center.X, center.Y, radius + 7);
        canvas.FillColor = _tint.WithAlpha(0.11f);
        canvas.FillCircle(center.X, center.Y, radius);
        canvas.StrokeColor = _tint.WithAlpha(0.6f);
        canvas.DrawCircle(center.X, center.Y, radius);

        // The icon's 24-unit box is scaled to the radius and centered on the plate. With a radius
        // of 24 the scale is 1 and the origin is shifted 12 left and 12 up.
        float iconSize = radius;
        canvas.Translate(center.X - iconSize / 2, center.Y - iconSize / 2);
        canvas.Scale(iconSize / 24, iconSize / 24);
        canvas.StrokeColor = _tint;
        canvas.StrokeSize = 1.5f;
        canvas.StrokeLineCap = LineCap.Round;
        ConsoleIcon.DrawMicrophone(canvas);
    }
}
