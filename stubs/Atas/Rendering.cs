// Stand-in de la API de render de ATAS (OFT.Rendering.*): registra cada llamada como una línea legible.
using System.Collections.Generic;
using System.Drawing;

namespace OFT.Rendering
{
    public enum StdCursor { Arrow, Hand, SizeAll }
}

namespace OFT.Rendering.Tools
{
    public class RenderFont
    {
        /// <summary>
        /// Family and style are dropped, keeping only the size MeasureString needs; the ATAS font
        /// keeps all three.
        /// </summary>
        public RenderFont(string family, float size, FontStyle style = FontStyle.Regular) { Size = size; }

        public float Size { get; }
    }

    public class RenderPen
    {
        /// <summary>
        /// Width is dropped and lines record only the color; the ATAS pen keeps its width.
        /// </summary>
        public RenderPen(Color color, float width) { Color = color; }

        public Color Color { get; }
    }
}

namespace OFT.Rendering.Control
{
    public class RenderControlMouseEventArgs
    {
        public RenderControlMouseEventArgs(int x, int y) { X = x; Y = y; }

        public int X { get; }
        public int Y { get; }
        public Point Location => new(X, Y);
    }
}

namespace OFT.Rendering.Context
{
    using OFT.Rendering.Tools;

    public class RenderContext
    {
        public RenderContext(Size size) { Size = size; }

        public Size Size { get; }
        public List<string> Lines { get; } = new();

        public void DrawString(string text, RenderFont font, Color color, int x, int y) =>
            Lines.Add($"String \"{text}\" at ({x},{y}) {Hex(color)}");

        public void DrawLine(RenderPen pen, int x1, int y1, int x2, int y2) =>
            Lines.Add($"Line ({x1},{y1})-({x2},{y2}) {Hex(pen.Color)}");

        public void FillRectangle(Color color, Rectangle rect) =>
            Lines.Add($"Rect ({rect.X},{rect.Y}) {rect.Width}x{rect.Height} {Hex(color)}");

        public void DrawEllipse(RenderPen pen, Rectangle rect) =>
            Lines.Add($"Ellipse ({rect.X},{rect.Y}) {rect.Width}x{rect.Height} {Hex(pen.Color)}");

        // Estimación: ancho medio de carácter ≈ 0,6 del tamaño de la fuente
        public Size MeasureString(string text, RenderFont font) =>
            new((int)(text.Length * font.Size * 0.6f + 0.5f), (int)(font.Size * 1.4f + 0.5f));

        internal void DrawDot(string series, int bar, decimal price, int x, int y, System.Windows.Media.Color color) =>
            Lines.Add($"Dot {series} bar {bar} {price:F2} at ({x},{y}) {color}");

        private static string Hex(Color c) => $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";
    }
}
