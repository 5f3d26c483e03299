// Stand-in for the ATAS host: the Indicator base class that ATAS indicators derive from, with the
// host's side (start, bars, recalculation, dispose, redraw) that the example and the tests drive.

using System;
using System.Collections.Generic;

namespace ATAS.Indicators
{
    public static class IndicatorDataProvider
    {
        public const string NewPanel = "NewPanel";
    }

    public abstract class Indicator : IDisposable
    {
        private readonly List<decimal> _bars = new();

        protected Indicator(bool useCandles = false) { }

        public string Panel { get; set; }

        public List<ValueDataSeries> DataSeries { get; } = new();

        /// <summary>The chart's bars, one value each.</summary>
        public IReadOnlyList<decimal> SourceDataSeries => _bars;

        /// <summary>Raised each time the indicator asks the chart to redraw.</summary>
        public event Action ChartRedrawn;

        protected void RedrawChart() => ChartRedrawn?.Invoke();

        protected virtual void OnInitialize() { }
        protected virtual void OnRecalculate() { }
        protected abstract void OnCalculate(int bar, decimal value);
        protected virtual void OnDispose() { }

        // ── The host's side ──

        /// <summary>Starts the indicator as the chart does: initialize, then a recalculation.</summary>
        public void Start()
        {
            OnInitialize();
            Recalculate();
        }

        /// <summary>Recalculates every bar, as after a settings change.</summary>
        public void Recalculate()
        {
            OnRecalculate();
            for (int bar = 0; bar < _bars.Count; bar++)
                OnCalculate(bar, _bars[bar]);
        }

        /// <summary>Adds a new bar with its value and calculates it.</summary>
        public void AddBar(decimal value)
        {
            _bars.Add(value);
            OnCalculate(_bars.Count - 1, value);
        }

        public void Dispose() => OnDispose();
    }
}
