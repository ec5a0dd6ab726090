/*
 * Draws simple line icons chosen by name, using a 24x24 design grid that is scaled to the smaller
 * side of the bounds and centered in them. Stroke color, width, caps and joins are set before the
 * switch picks a shape, so each shape is drawn with the same pen. DrawMicrophone sets no transform
 * or stroke of its own. It draws in grid units with whatever canvas state its caller has prepared,
 * which is how TalkPlate reuses it.
 */
namespace PttVox.Client;

/// <summary>Vector stroke icons, drawn without font or image assets.</summary>
internal sealed class ConsoleIcon : IDrawable
{
    private readonly string _name;
    private readonly Color _color;

    public ConsoleIcon(string name, Color color)
    {
        _name = name;
        _color = color;
    }

    public void Draw(ICanvas canvas, RectF bounds)
    {
        // For 48x32 bounds the scale is 32 / 24, about 1.333. The translation is (24 − 16, 16 −
        // 16), which is (8, 0), so the 24-unit grid fills a centered 32-pixel square.
        float scale = Math.Min(bounds.Width, bounds.Height) / 24f;
        canvas.Translate(bounds.Center.X - 12f * scale, bounds.Center.Y - 12f * scale);
        canvas.Scale(scale, scale);
        canvas.StrokeColor = _color;
        canvas.StrokeSize = 1.65f;
        canvas.StrokeLineCap = LineCap.Round;
        canvas.StrokeLineJoin = LineJoin.Round;

        // Names not listed here draw nothing.
        switch (_name)
        {
            case "server":
                canvas.DrawRoundedRectangle(3, 4, 18, 7, 2);
                canvas.DrawRoundedRectangle(3, 13, 18, 7, 2);
                canvas.DrawLine(7, 7.5f, 8, 7.5f);
                canvas.DrawLine(7, 16.5f, 8, 16.5f);
                canvas.DrawLine(15, 7.5f, 17, 7.5f);
                canvas.DrawLine(15, 16.5f, 17, 16.5f);
                break;

            case "headset":
                canvas.DrawPath(new PathF()
                    .MoveTo(4, 14)
                    .LineTo(4, 11)
                    .QuadTo(4, 3, 12, 3)
                    .QuadTo(20, 3, 20, 11)
                    .LineTo(20, 14));
                canvas.DrawRoundedRectangle(3, 12, 5, 8, 2);
                canvas.DrawRoundedRectangle(16, 12, 5, 8, 2);
                break;

            case "audio":
            // "audio" and "settings" share the same slider glyph.
            case "settings":
                canvas.DrawLine(3, 6, 21, 6);
                canvas.DrawLine(3, 12, 21, 12);
                canvas.DrawLine(3, 18, 21, 18);
                // The thicker stroke turns the short vertical strokes into knobs across each
                // track.
                canvas.StrokeSize = 3.5f;
                canvas.DrawLine(9, 4.5f, 9, 7.5f);
                canvas.DrawLine(15, 10.5f, 15, 13.5f);
                canvas.DrawLine(10, 16.5f, 10, 19.5f);
                break;

            case "activity":
                canvas.DrawPath(new PathF()
                    .MoveTo(3, 12).LineTo(7, 12).LineTo(10, 6).LineTo(14, 18).LineTo(17, 11).LineTo(21, 11));
                break;
        }
    }

    internal static void DrawMicrophone(ICanvas canvas)
    {
        // The capsule is 6 wide with corner radius 3, which rounds its ends fully. It spans x 9 to
        // 15, centered on 12.
        canvas.DrawRoundedRectangle(9, 2.5f, 6, 11.5f, 3);
        // The cradle is a U that rises to y 10 on either side of the capsule and bottoms out at y
        // 17. The stem and base below it reach y 21.
        canvas.DrawPath(new PathF()
            .MoveTo(6, 10)
            .LineTo(6, 11.5f)
            .QuadTo(6, 17, 12, 17)
            .QuadTo(18, 17, 18, 11.5f)
            .LineTo(18, 10));
        canvas.DrawLine(12, 17, 12, 21);
        canvas.DrawLine(8.5f, 21, 15.5f, 21);
    }
}
