// Stand-in for the ATAS host: a series of one decimal value per bar, drawn by the chart.

using System.Collections.Generic;
using System.Drawing;

namespace ATAS.Indicators
{
    public enum VisualMode
    {
        Line,
        Histogram
    }

    public class ValueDataSeries
    {
        private readonly Dictionary<int, decimal> _values = new();

        public ValueDataSeries(string name) { Name = name; }

        public string Name { get; }
        public Color Color { get; set; }
        public VisualMode VisualType { get; set; }
        public int Width { get; set; }

        /// <summary>A bar that was never set reads 0.</summary>
        public decimal this[int bar]
        {
            get { lock (_values) return _values.TryGetValue(bar, out var v) ? v : 0; }
            set { lock (_values) _values[bar] = value; }
        }

        public void Clear()
        {
            lock (_values) _values.Clear();
        }
    }
}
