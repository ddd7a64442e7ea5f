// Stand-in for SixLabors.ImageSharp.Drawing, which is not to be had here (paid licence).
// It holds only the members Lanverex.Reporting calls — Fill, Draw and DrawLine of rectangles and
// lines, DrawText and RichTextOptions — and paints them for real on ImageSharp 2.1.13 pixels:
// shapes become polygons filled by scanlines (nonzero winding, 4×4 samples per pixel), and text
// becomes the glyph outlines that SixLabors.Fonts 1.0.1 hands to an IGlyphRenderer.
using System.Numerics;
using SixLabors.Fonts;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace SixLabors.ImageSharp.Drawing
{
    /// <summary>Fills closed polygons on an image, with coverage from 4 sub-rows per pixel row.</summary>
    internal static class PolygonFill
    {
        private const int SubRows = 4;

        /// <summary>
        /// Every call blends with plain alpha over the existing pixels and ignores the context's
        /// graphics options, such as antialiasing and blend mode, which ImageSharp.Drawing applies
        /// to its fills.
        /// </summary>
        public static void Fill(IImageProcessingContext ctx, Color color, IReadOnlyList<PointF[]> figures)
        {
            var size = ctx.GetCurrentSize();
            var points = figures.SelectMany(f => f).ToList();
            if (points.Count == 0) return;
            int left = Math.Max(0, (int)Math.Floor(points.Min(p => p.X)));
            int right = Math.Min(size.Width, (int)Math.Ceiling(points.Max(p => p.X)));
            int top = Math.Max(0, (int)Math.Floor(points.Min(p => p.Y)));
            int bottom = Math.Min(size.Height, (int)Math.Ceiling(points.Max(p => p.Y)));
            if (left >= right || top >= bottom) return;

            var edges = new List<(float X0, float Y0, float X1, float Y1, int Dir)>();
            foreach (var f in figures)
                for (int i = 0; i < f.Length; i++)
                {
                    var a = f[i];
                    var b = f[(i + 1) % f.Length];
                    if (a.Y != b.Y) edges.Add((a.X, a.Y, b.X, b.Y, a.Y < b.Y ? 1 : -1));
                }

            int width = right - left;
            var coverage = new float[bottom - top][];
            var crossings = new List<(float X, int Dir)>();
            for (int y = top; y < bottom; y++)
            {
                var row = coverage[y - top] = new float[width];
                for (int s = 0; s < SubRows; s++)
                {
                    float sy = y + (s + 0.5f) / SubRows;
                    crossings.Clear();
                    foreach (var e in edges)
                    {
                        float lo = Math.Min(e.Y0, e.Y1), hi = Math.Max(e.Y0, e.Y1);
                        if (sy < lo || sy >= hi) continue;
                        crossings.Add((e.X0 + (sy - e.Y0) * (e.X1 - e.X0) / (e.Y1 - e.Y0), e.Dir));
                    }
                    crossings.Sort((p, q) => p.X.CompareTo(q.X));
                    int winding = 0;
                    for (int i = 0; i < crossings.Count - 1; i++)
                    {
                        winding += crossings[i].Dir;
                        if (winding != 0) Span(row, crossings[i].X - left, crossings[i + 1].X - left);
                    }
                }
            }

            var paint = color.ToPixel<RgbaVector>().ToVector4();
            ctx.ProcessPixelRowsAsVector4((span, at) =>
            {
                var row = coverage[at.Y - top];
                for (int x = 0; x < span.Length; x++)
                {
                    float a = Math.Min(1f, row[x] / SubRows) * paint.W;
                    if (a > 0) span[x] = new Vector4(
                        paint.X * a + span[x].X * (1 - a), paint.Y * a + span[x].Y * (1 - a),
                        paint.Z * a + span[x].Z * (1 - a), Math.Max(span[x].W, a));
                }
            }, new Rectangle(left, top, width, bottom - top));
        }

        /// <summary>Adds the covered part of each pixel between x0 and x1 to one sub-row.</summary>
        private static void Span(float[] row, float x0, float x1)
        {
            x0 = Math.Max(0, x0);
            x1 = Math.Min(row.Length, x1);
            for (int x = (int)Math.Floor(x0); x < x1; x++)
                row[x] += Math.Min(x + 1, x1) - Math.Max(x, x0);
        }

        public static PointF[] Rect(RectangleF r) =>
            [new(r.Left, r.Top), new(r.Right, r.Top), new(r.Right, r.Bottom), new(r.Left, r.Bottom)];
    }
}

namespace SixLabors.ImageSharp.Drawing.Processing
{
    /// <summary>The text options the drawing calls take: a font, an origin in pixels and the DPI.</summary>
    public class RichTextOptions : TextOptions
    {
        public RichTextOptions(Font font) : base(font)
        {
        }
    }

    public static class DrawingExtensions
    {
        public static IImageProcessingContext Fill(this IImageProcessingContext ctx, Color color, RectangleF rect)
        {
            PolygonFill.Fill(ctx, color, [PolygonFill.Rect(rect)]);
            return ctx;
        }

        /// <summary>The outline of a rectangle, the stroke centred on its edges.</summary>
        public static IImageProcessingContext Draw(this IImageProcessingContext ctx, Color color, float thickness, RectangleF rect)
        {
            var h = thickness / 2;
            var outer = RectangleF.FromLTRB(rect.Left - h, rect.Top - h, rect.Right + h, rect.Bottom + h);
            var inner = RectangleF.FromLTRB(rect.Left + h, rect.Top + h, rect.Right - h, rect.Bottom - h);
            var figures = new List<PointF[]> { PolygonFill.Rect(outer) };
            // The inner edge runs the other way round, so it cuts a hole under the nonzero rule.
            if (inner.Width > 0 && inner.Height > 0) figures.Add(PolygonFill.Rect(inner).Reverse().ToArray());
            PolygonFill.Fill(ctx, color, figures);
            return ctx;
        }

        public static IImageProcessingContext DrawLine(this IImageProcessingContext ctx, Color color, float thickness, params PointF[] points)
        {
            var figures = new List<PointF[]>();
            for (int i = 0; i + 1 < points.Length; i++)
            {
                Vector2 a = points[i], b = points[i + 1];
                var d = b - a;
                if (d == Vector2.Zero) continue;
                var n = Vector2.Normalize(new Vector2(-d.Y, d.X)) * (thickness / 2);
                figures.Add([a + n, b + n, b - n, a - n]);
            }
            PolygonFill.Fill(ctx, color, figures);
            return ctx;
        }

        public static IImageProcessingContext DrawText(this IImageProcessingContext ctx, RichTextOptions options, string text, Color color)
        {
            var outlines = new Outlines();
            TextRenderer.RenderTextTo(outlines, text, options);
            PolygonFill.Fill(ctx, color, outlines.Figures);
            return ctx;
        }

        /// <summary>Collects the glyph outlines as polygons, flattening the curves.</summary>
        private sealed class Outlines : IGlyphRenderer
        {
            private const int Steps = 8;
            private readonly List<PointF> _current = new();
            private Vector2 _last;

            public List<PointF[]> Figures { get; } = new();

            public void BeginFigure() => _current.Clear();

            public void MoveTo(Vector2 point)
            {
                Close();
                _current.Add(point);
                _last = point;
            }

            public void LineTo(Vector2 point)
            {
                _current.Add(point);
                _last = point;
            }

            public void QuadraticBezierTo(Vector2 control, Vector2 point)
            {
                var start = _last;
                for (int i = 1; i <= Steps; i++)
                {
                    float t = i / (float)Steps, u = 1 - t;
                    LineTo(u * u * start + 2 * u * t * control + t * t * point);
                }
            }

            public void CubicBezierTo(Vector2 c1, Vector2 c2, Vector2 point)
            {
                var start = _last;
                for (int i = 1; i <= Steps; i++)
                {
                    float t = i / (float)Steps, u = 1 - t;
                    LineTo(u * u * u * start + 3 * u * u * t * c1 + 3 * u * t * t * c2 + t * t * t * point);
                }
            }

            public void EndFigure() => Close();

            private void Close()
            {
                if (_current.Count > 2) Figures.Add(_current.ToArray());
                _current.Clear();
            }

            public void BeginText(in FontRectangle bounds)
            {
            }

            public void EndText()
            {
            }

            public bool BeginGlyph(in FontRectangle bounds, in GlyphRendererParameters parameters) => true;

            public void EndGlyph() => Close();

            /// <summary>
            /// No decorations are requested here, so underline, overline and strikeout are never
            /// painted, whereas ImageSharp.Drawing draws the decorations the text asks for.
            /// </summary>
            public TextDecorations EnabledDecorations() => TextDecorations.None;

            public void SetDecoration(TextDecorations textDecorations, Vector2 start, Vector2 end, float thickness)
            {
            }
        }
    }
}
