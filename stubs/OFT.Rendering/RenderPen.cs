// Stand-in for the ATAS host's rendering library: the pen the chart draws lines with.

using System.Drawing;

namespace OFT.Rendering
{
    public class RenderPen
    {
        public RenderPen(Color color) : this(color, 1f) { }

        public RenderPen(Color color, float width)
        {
            Color = color;
            Width = width;
        }

        public Color Color { get; }
        public float Width { get; }
    }
}
