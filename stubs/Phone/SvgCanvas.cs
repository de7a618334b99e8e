// Stand-in for the phone's renderer: an ICanvas that writes the calls that the board drawing
// makes (rectangles, lines, discs, text) as SVG. Other canvas calls draw nothing.
using System.Globalization;
using System.Numerics;
using System.Text;
using Microsoft.Maui.Graphics.Text;

namespace Phone;

public sealed class SvgCanvas : ICanvas
{
    readonly StringBuilder body = new();
    readonly Stack<(Color Stroke, float StrokeSize, Color Fill, Color FontColor, float FontSize)> saved = new();

    public string ToSvg(double width, double height) =>
        F($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{width}\" height=\"{height}\">\n{body}</svg>\n");

    static string F(FormattableString s) => s.ToString(CultureInfo.InvariantCulture);
    static string Hex(Color c) => c.ToHex();

    public Color StrokeColor { get; set; } = Colors.Black;
    public float StrokeSize { get; set; } = 1;
    public Color FillColor { get; set; } = Colors.White;
    public Color FontColor { get; set; } = Colors.Black;
    public float FontSize { get; set; } = 12;

    public void SaveState() => saved.Push((StrokeColor, StrokeSize, FillColor, FontColor, FontSize));
    public bool RestoreState()
    {
        if (saved.Count == 0) return false;
        (StrokeColor, StrokeSize, FillColor, FontColor, FontSize) = saved.Pop();
        return true;
    }
    public void ResetState() => saved.Clear();

    /// <summary>
    /// Only solid paints take effect; a gradient leaves the fill colour unchanged, where MAUI's
    /// canvases fill with the gradient.
    /// </summary>
    public void SetFillPaint(Paint paint, RectF rectangle) => FillColor = (paint as SolidPaint)?.Color ?? FillColor;
    public void FillRoundedRectangle(float x, float y, float width, float height, float cornerRadius) =>
        body.AppendLine(F($"<rect x=\"{x}\" y=\"{y}\" width=\"{width}\" height=\"{height}\" rx=\"{cornerRadius}\" fill=\"{Hex(FillColor)}\"/>"));
    public void DrawRectangle(float x, float y, float width, float height) =>
        body.AppendLine(F($"<rect x=\"{x}\" y=\"{y}\" width=\"{width}\" height=\"{height}\" fill=\"none\" stroke=\"{Hex(StrokeColor)}\" stroke-width=\"{StrokeSize}\"/>"));
    public void DrawLine(float x1, float y1, float x2, float y2) =>
        body.AppendLine(F($"<line x1=\"{x1}\" y1=\"{y1}\" x2=\"{x2}\" y2=\"{y2}\" stroke=\"{Hex(StrokeColor)}\" stroke-width=\"{StrokeSize}\"/>"));
    public void FillEllipse(float x, float y, float width, float height) =>
        body.AppendLine(F($"<ellipse cx=\"{x + width / 2}\" cy=\"{y + height / 2}\" rx=\"{width / 2}\" ry=\"{height / 2}\" fill=\"{Hex(FillColor)}\"/>"));

    public void DrawString(string value, float x, float y, float width, float height, HorizontalAlignment horizontalAlignment,
        VerticalAlignment verticalAlignment, TextFlow textFlow = TextFlow.ClipBounds, float lineSpacingAdjustment = 0)
    {
        var (ax, anchor) = horizontalAlignment switch
        {
            HorizontalAlignment.Center => (x + width / 2, "middle"),
            HorizontalAlignment.Right => (x + width, "end"),
            _ => (x, "start"),
        };
        var (ay, baseline) = verticalAlignment switch
        {
            VerticalAlignment.Center => (y + height / 2, "central"),
            VerticalAlignment.Bottom => (y + height, "text-after-edge"),
            _ => (y, "text-before-edge"),
        };
        body.AppendLine(F($"<text x=\"{ax}\" y=\"{ay}\" font-size=\"{FontSize}\" fill=\"{Hex(FontColor)}\" text-anchor=\"{anchor}\" dominant-baseline=\"{baseline}\">{System.Security.SecurityElement.Escape(value)}</text>"));
    }

    public void DrawString(string value, float x, float y, HorizontalAlignment horizontalAlignment) =>
        DrawString(value, x, y - FontSize, 0, FontSize, horizontalAlignment, VerticalAlignment.Top);

    // Calls that the board drawing does not make.
    public float DisplayScale { get; set; } = 1;
    public float MiterLimit { set { } }
    public LineCap StrokeLineCap { set { } }
    public LineJoin StrokeLineJoin { set { } }
    public float[] StrokeDashPattern { set { } }
    public float StrokeDashOffset { set { } }
    /// <summary>
    /// The font is ignored, so text is written with no font family, where MAUI draws it in the font
    /// set.
    /// </summary>
    public IFont Font { set { } }
    /// <summary>
    /// Alpha is ignored, so everything is drawn opaque rather than faded as on MAUI's canvases.
    /// </summary>
    public float Alpha { set { } }
    public bool Antialias { set { } }
    public BlendMode BlendMode { set { } }
    public void ClipRectangle(float x, float y, float width, float height) { }
    public void ClipPath(PathF path, WindingMode windingMode = WindingMode.NonZero) { }
    public void SubtractFromClip(float x, float y, float width, float height) { }
    public void DrawPath(PathF path) { }
    public void FillPath(PathF path, WindingMode windingMode) { }
    public void DrawArc(float x, float y, float width, float height, float startAngle, float endAngle, bool clockwise, bool closed) { }
    public void FillArc(float x, float y, float width, float height, float startAngle, float endAngle, bool clockwise) { }
    public void FillRectangle(float x, float y, float width, float height) { }
    public void DrawRoundedRectangle(float x, float y, float width, float height, float cornerRadius) { }
    public void DrawEllipse(float x, float y, float width, float height) { }
    public void DrawText(IAttributedText value, float x, float y, float width, float height) { }
    public void Rotate(float degrees, float x, float y) { }
    public void Rotate(float degrees) { }
    public void Scale(float sx, float sy) { }
    /// <summary>
    /// Transforms are ignored, so later calls are written at the coordinates given, not moved,
    /// scaled or rotated as on MAUI's canvases.
    /// </summary>
    public void Translate(float tx, float ty) { }
    public void ConcatenateTransform(Matrix3x2 transform) { }
    public void SetShadow(SizeF offset, float blur, Color color) { }
    public void DrawImage(Microsoft.Maui.Graphics.IImage image, float x, float y, float width, float height) { }
    public SizeF GetStringSize(string value, IFont font, float fontSize) => new(value.Length * fontSize / 2, fontSize);
    public SizeF GetStringSize(string value, IFont font, float fontSize, HorizontalAlignment horizontalAlignment, VerticalAlignment verticalAlignment) =>
        GetStringSize(value, font, fontSize);
}
