using System;
using System.Collections.Generic;
using System.Drawing;
using ATAS.Indicators;
using ATAS.Indicators.Drawing;
using CalvoRia.Streaming;              // CalvoRiaOrderflowClient, OrderflowMessage
using Utils.Common.Logging;
using Color = System.Drawing.Color;
using Pen = System.Drawing.Pen;

namespace QuariVo
{
    /// <summary>Single strike with volume / OI and optional config priors.</summary>
    public class StrikeEntry
    {
        public decimal Price   { get; set; }
        public decimal Volume  { get; set; }
        public decimal OI      { get; set; }
        /// <summary>
        /// Defaults to an empty array, so readers can enumerate without a null check.
        /// </summary>
        public decimal[] Priors { get; set; } = Array.Empty<decimal>();
    }

    /// <summary>Greek strike with gamma + implied volatility.</summary>
    public class GreekStrikeEntry
    {
        public decimal Price    { get; set; }
        public decimal Greek    { get; set; }
        public decimal CallIvol { get; set; }
        public decimal PutIvol  { get; set; }
        public decimal[] Priors { get; set; } = Array.Empty<decimal>();
    }

    /// <summary>Complete snapshot for one received WebSocket tick.</summary>
    public class GexSnapshot
    {
        public long Timestamp { get; set; }
        public decimal ZeroGamma { get; set; }
        public decimal MajorPosVol { get; set; }
        public decimal MajorNegVol { get; set; }
        public decimal MajorPosOI { get; set; }
        public decimal MajorNegOI { get; set; }
        public decimal SumGexVol { get; set; }
        public decimal SumGexOI { get; set; }
        public List<StrikeEntry> Strikes { get; set; } = new List<StrikeEntry>();
    }

    /// <summary>Complete Greek snapshot for one received WebSocket tick.</summary>
    public class GreekSnapshot
    {
        public long Timestamp { get; set; }
        public decimal MajorLongGamma { get; set; }
        public decimal MajorShortGamma { get; set; }
        public decimal MajorCallGamma { get; set; }
        public decimal MajorPutGamma { get; set; }
        public decimal ZeroGamma { get; set; }
        public List<GreekStrikeEntry> Strikes { get; set; } = new List<GreekStrikeEntry>();
    }

    /// <summary>Max change data stored per tick (one timestamp).</summary>
    public class MaxChangeSnapshot
    {
        public long Timestamp { get; set; }
        public string Ticker { get; set; }
        /// <summary>
        /// Each pair holds the call and put values. One to Thirty are assumed to be lookback
        /// windows of that many minutes, judging only by their names.
        /// </summary>
        public (decimal callVal, decimal putVal) Current { get; set; }
        public (decimal callVal, decimal putVal) One { get; set; }
        public (decimal callVal, decimal putVal) Five { get; set; }
        public (decimal callVal, decimal putVal) Ten { get; set; }
        public (decimal callVal, decimal putVal) Fifteen { get; set; }
        public (decimal callVal, decimal putVal) Thirty { get; set; }
    }

    /// <summary>One sample of server‑computed HVL history for headless chart replay.</summary>
    public class HistPoint
    {
        /// <summary>
        /// Fields mirror the per-sample HVL values, major positive, major negative and zero-gamma
        /// levels, for replay without live data.
        /// </summary>
        public long  Timestamp { get; set; }
        public decimal MajorPos { get; set; }
        public decimal MajorNeg { get; set; }
        public decimal ZeroGamma { get; set; }
    }

    /// <summary>One chart‑bar’s worth of server‑computed HVL history.
    /// Only populated bar slots are sent.</summary>
    public class HistBarPoint
    {
        /// <summary>
        /// Bar is the chart bar index. Null levels mean that bar had no value for that line; only
        /// populated bars are sent.
        /// </summary>
        public int Bar { get; set; }
        public decimal? Pos { get; set; }
        public decimal? Neg { get; set; }
        public decimal? Zero { get; set; }
        /// <summary>
        /// Marks points coming from the live feed rather than from replayed history.
        /// </summary>
        public bool IsLive { get; set; }
    }
}
