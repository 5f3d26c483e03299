// CalvoRia.Orderflow.cs
// Indicador ATAS: Sigue impulsions de CalvoRia en tiempo real.

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Drawing;
using System.Runtime.CompilerServices;
using ATAS.Indicators;
using CalvoRia.Streaming;
using Google.Protobuf.WellKnownTypes;
using Utils.Common.Logging;

namespace CalvoRia.Indicators
{
    /// <summary>
    /// Draws, in its own panel, a running per-bar sum of one value chosen from each streamed
    /// orderflow message. Positive sums go to the green histogram and negative sums to the red one.
    /// A zero line and two invisible bounds go with them. Values reach the series only through
    /// OnDataReceived; OnCalculate writes nothing but the zero line.
    /// </summary>
    [DisplayName("CalvoRia Orderflow Live")]
    [Category("OrderFlow")]
    public class CalvoRia_Orderflow_Live : Indicator
    {
        #region Fields
        
        /// <summary>
        /// Holds the bar's running sum when it is zero or above, and 0 otherwise, so only one of
        /// the two histograms has a bar at any index.
        /// </summary>
        private readonly ValueDataSeries _posSeries = new("Impulsions (+)") 
        { 
            Color = Color.LimeGreen, 
            VisualType = VisualMode.Histogram, 
            Width = 3 
        };
        
        /// <summary>
        /// Holds the running sum when it is below zero, and 0 otherwise.
        /// </summary>
        private readonly ValueDataSeries _negSeries = new("Impulsions (-)") 
        { 
            Color = Color.Red, 
            VisualType = VisualMode.Histogram, 
            Width = 3 
        };

        private readonly ValueDataSeries _zeroLine = new("ZeroLine") 
        { 
            Color = Color.Gray, 
            VisualType = VisualMode.Line, 
            Width = 1 
        };

        /// <summary>
        /// Transparent, so nothing shows, but each updated bar gets +|sum| (at least 0.001) here
        /// and the mirrored value in the lower bound, so the panel's values stay symmetric around
        /// zero.
        /// </summary>
        private readonly ValueDataSeries _upperBound = new("UpperBound")
        {
            Color = Color.Transparent,
            VisualType = VisualMode.Line,
            Width = 1
        };

        private readonly ValueDataSeries _lowerBound = new("LowerBound")
        {
            Color = Color.Transparent,
            VisualType = VisualMode.Line,
            Width = 1
        };

        /// <summary>
        /// Buffers messages between the caller of OnDataReceived and the series writes, and is also
        /// the lock object for both the enqueue and the drain.
        /// </summary>
        private readonly System.Collections.Generic.Queue<orderflow_proto.Orderflow> _dataQueue = new();
        private string _status = "Initializing...";
        /// <summary>
        /// Index of the bar the running sum belongs to; -1 means none, so the first message after a
        /// reset always starts a fresh sum.
        /// </summary>
        private int _lastBarIndex = -1;

        // Tracking fields
        private double _barHitsSum = 0;
        /// <summary>
        /// Trimmed key and ticker as of the last registration; OnRecalculate compares the current
        /// settings against them to decide whether to register again.
        /// </summary>
        internal string _lastRegisteredKey;
        private CalvoriaTicker _lastRegisteredTicker;

        #endregion

        #region Enums

        /// <summary>
        /// Selects which field set ProcessQueue reads: DTE_0 the plain fields, DTE_1 the fields
        /// prefixed with "One".
        /// </summary>
        public enum CalvoriaDteType
        {
            DTE_0 = 0,
            DTE_1 = 1
        }

        /// <summary>
        /// Only the first six entries carry display names; the rest show their identifiers.
        /// </summary>
        public enum CalvoriaTicker
        {
            [Display(Name = "SPX (Index)")] SPX,
            [Display(Name = "VIX (Index)")] VIX,
            [Display(Name = "NDX (Index)")] NDX,
            [Display(Name = "RUT (Index)")] RUT,
            [Display(Name = "ES_SPX (Future)")] ES_SPX,
            [Display(Name = "NQ_NDX (Future)")] NQ_NDX,
            AAPL, AMD, AMZN, APP, AVGO, BABA, COIN, CRWD, CRWV, GLD, GOOG, GOOGL, GME, HOOD, HYG, IBIT, 
            INTC, IONQ, IWM, META, MSFT, MSTR, MU, NFLX, NVDA, PLTR, QQQ, SLV, SMCI, SNOW, SOFI, SPY, 
            TLT, TQQQ, TSLA, TSM, UNH, USO, UVXY, VALE
        }

        /// <summary>
        /// Selects the Gex, Dex or Convexity field within the set chosen by Dte.
        /// </summary>
        public enum CalvoriaValueType
        {
            Gex = 0,
            Dex = 1,
            Convexity = 2
        }

        #endregion

        #region Settings

        [Display(Name = "API Key", GroupName = "Settings", Order = 0)]
        public string ApiKey { get; set; } = "Insert Key Here";

        [Display(Name = "Ticker", GroupName = "Settings", Order = 1)]
        public CalvoriaTicker Ticker { get; set; } = CalvoriaTicker.ES_SPX;

        /// <summary>
        /// Metric and Dte are read per message in ProcessQueue, so a change applies to values
        /// processed afterwards; unlike key and ticker, they never trigger a re-registration.
        /// </summary>
        [Display(Name = "Metric", GroupName = "Settings", Order = 2)]
        public CalvoriaValueType Metric { get; set; } = CalvoriaValueType.Dex;

        [Display(Name = "DTE", GroupName = "Settings", Order = 3)]
        public CalvoriaDteType Dte { get; set; } = CalvoriaDteType.DTE_0;

        /// <summary>
        /// When on, logs each bar change and every hit with its running sum.
        /// </summary>
        [Display(Name = "Debug Mode", GroupName = "Settings", Order = 4)]
        public bool DebugMode { get; set; } = false;

        #endregion

        #region Static Constructor
        /// <summary>
        /// Runs once per type and sets the process-wide ServicePointManager protocols to TLS 1.2
        /// and 1.3; any exception is swallowed so loading the type cannot fail here.
        /// </summary>
        static CalvoRia_Orderflow_Live()
        {
            try
            {
                System.Net.ServicePointManager.SecurityProtocol = 
                    System.Net.SecurityProtocolType.Tls12 | 
                    System.Net.SecurityProtocolType.Tls13;
            }
            catch { }
        }

        #endregion

        public CalvoRia_Orderflow_Live() : base(true)
        {
            // Draws in a separate panel below the price chart.
            Panel = IndicatorDataProvider.NewPanel;
            DataSeries.Add(_posSeries);
            DataSeries.Add(_negSeries);
            DataSeries.Add(_zeroLine);
            DataSeries.Add(_upperBound);
            DataSeries.Add(_lowerBound);
        }

        protected override void OnInitialize()
        {
            // The client's log hooks are static, so the indicator initialized last receives log
            // lines from every client instance.
            CalvoRiaOrderflowClient.LogInfo = msg => LoggerHelper.LogInfo(this, msg);
            CalvoRiaOrderflowClient.LogError = msg => LoggerHelper.LogError(this, msg);

            RegisterWithCurrentSettings();
        }

        /// <summary>
        /// Saves the trimmed key and ticker before registering, so OnRecalculate can detect later
        /// changes; only the key length is logged.
        /// </summary>
        private void RegisterWithCurrentSettings()
        {
            _lastRegisteredKey = ApiKey?.Trim();
            _lastRegisteredTicker = Ticker;
            
            LoggerHelper.LogInfo(this, $"[CalvoRia] Register Ticker={Ticker} KeyLen={_lastRegisteredKey?.Length ?? 0} Debug={DebugMode}");
            
            SharedConnectionManager.Register(this, true);
        }

        /// <summary>
        /// Re-registers only when key or ticker differ from the saved values. It then clears every
        /// series and resets the bar index and running sum. Streamed values are not stored, so
        /// after a recalculation the panel shows only values received from then on.
        /// </summary>
        protected override void OnRecalculate()
        {
            var currentKey = ApiKey?.Trim() ?? "";
            var currentTicker = Ticker;
            
            if (currentKey != _lastRegisteredKey || currentTicker != _lastRegisteredTicker)
            {
                LoggerHelper.LogInfo(this, "[CalvoRia] Refreshing connection due to setting change.");
                SharedConnectionManager.Unregister(this);
                RegisterWithCurrentSettings();
            }

            _posSeries.Clear();
            _negSeries.Clear();
            _zeroLine.Clear();
            _upperBound.Clear();
            _lowerBound.Clear();
            _lastBarIndex = -1;
            ResetTrackers();
        }

        protected override void OnCalculate(int bar, decimal value)
        {
            // Historical bars get only the zero line; histogram values come solely from
            // ProcessQueue.
            _zeroLine[bar] = 0;
        }

        protected override void OnDispose()
        {
            // Unregisters before base disposal.
            SharedConnectionManager.Unregister(this);
            base.OnDispose();
        }

        private void ResetTrackers()
        {
            _barHitsSum = 0;
        }

        /// <summary>
        /// Queues a clone, so the queued message is independent of the instance the caller passed,
        /// then drains the queue at once on the calling thread.
        /// </summary>
        internal void OnDataReceived(orderflow_proto.Orderflow data)
        {
            lock (_dataQueue)
            {
                _dataQueue.Enqueue(data.Clone());
            }
            ProcessQueue();
        }

        /// <summary>
        /// Writes every queued message into the last bar of the source series, whatever time the
        /// message refers to. With no bars yet, it returns and leaves messages queued for the next
        /// call.
        /// </summary>
        private void ProcessQueue()
        {
            lock (_dataQueue)
            {
                // Use SourceDataSeries for synchronization
                int currentBar = SourceDataSeries.Count - 1;
                if (currentBar < 0) return;

                bool updated = false;

                while (_dataQueue.Count > 0)
                {
                    var data = _dataQueue.Dequeue();

                    // Detect new bar - reset hits tracker
                    if (currentBar != _lastBarIndex)
                    {
                        // currentBar is fixed for the whole drain, so a reset can happen only on
                        // its first message; from then on the sum holds only hits received while
                        // this bar was the last one.
                        if (DebugMode) LoggerHelper.LogInfo(this, $"[CalvoRia] New Bar: {currentBar} (prev: {_lastBarIndex})");
                        _lastBarIndex = currentBar;
                        ResetTrackers();
                    }

                    // Select value based on settings
                    double val = 0;
                    // For example, Dte DTE_1 with Metric Convexity reads
                    // OneConvexityOrderflowValue; any metric other than Gex or Dex falls to the
                    // convexity field.
                    if (Dte == CalvoriaDteType.DTE_0)
                    {
                        if (Metric == CalvoriaValueType.Gex) val = data.GexOrderflowValue;
                        else if (Metric == CalvoriaValueType.Dex) val = data.DexOrderflowValue;
                        else val = data.ConvexityOrderflowValue;
                    }
                    else
                    {
                        if (Metric == CalvoriaValueType.Gex) val = data.OneGexOrderflowValue;
                        else if (Metric == CalvoriaValueType.Dex) val = data.OneDexOrderflowValue;
                        else val = data.OneConvexityOrderflowValue;
                    }

                    // Hits accumulate: 0.5 then -1.2 gives a sum of -0.7, so the negative series
                    // gets -0.7, the positive series 0, and the bounds ±0.7.
                    _barHitsSum += val;

                    if (DebugMode) LoggerHelper.LogInfo(this, $"[CalvoRia] Bar {currentBar}: Hit={val:F4} Sum={_barHitsSum:F4}");

                    // Update histogram values
                    decimal sumValue = (decimal)_barHitsSum;
                    // The decimal cast just above throws OverflowException for NaN, infinity, or
                    // magnitudes outside decimal's range.
                    if (sumValue >= 0)
                    {
                        _posSeries[currentBar] = sumValue;
                        _negSeries[currentBar] = 0;
                    }
                    else
                    {
                        _posSeries[currentBar] = 0;
                        _negSeries[currentBar] = sumValue;
                    }

                    // Bounds logic based on Magnitude Interpretation:
                    // If the summed value is too small (effectively noise), force it to a visible floor (0.001).
                    decimal magnitude = Math.Abs(sumValue);
                    // A sum of 0.0004 or 0 gives bounds of ±0.001.
                    if (magnitude < 0.001m) magnitude = 0.001m;
                    
                    _upperBound[currentBar] = magnitude;
                    _lowerBound[currentBar] = -magnitude;
                    _zeroLine[currentBar] = 0;

                    updated = true;
                }

                // Redraws once per drain, not once per message.
                if (updated)
                {
                    RedrawChart();
                }
            }
        }

        internal void UpdateStatus(string status)
        {
            _status = status;
        }
    }
}
