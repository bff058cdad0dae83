/*
 * Defines shared models and helpers for the trading core. StrategyInModel turns each StrategyIn
 * name into an entry rule. That rule can first collect a K bar from quotes before the time in the
 * name, then test later quotes against a price range. StrategyOutModel reads an exit time from the
 * tail of each StrategyOut name. MonitorUnit keeps a take-profit or stop-loss target, its point
 * shift and its percent shift in step around a base price, using TradingWayModel for direction and
 * OrderResultModel for tick rounding. UIConfigUtility loads and saves the per-user JSON settings
 * in UIConfig and its nested types through Encrypt.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.Linq.Expressions;
using System.Globalization;
using System.Threading.Tasks;
using System.Timers;
using System.Collections;
using Newtonsoft.Json;
using Core.Interfaces;
using NLog;

namespace Core
{
    /// <summary>
    /// 進場策略
    /// </summary>
	public class StrategyInModel
    {
        /// <summary>
        /// Number of StrategyIn names. GetStrategisCollection casts 0..count-1 back to StrategyIn,
        /// so it relies on the enum values running consecutively from zero.
        /// </summary>
        private static int iStrategyCount = Enum.GetNames(typeof(StrategyIn)).Length;
        /// <summary>
        /// One-based position in the list built by GetStrategisCollection, and 0 for EmptyInstance.
        /// ToString adds it as a prefix only when it is positive, so 3 and name X give "3.X".
        /// </summary>
        public int SIndex;

        /// <summary>
        /// While this is false, both IsMatch overloads return Unknow. Every constructor starts it
        /// false, so a strategy gives no signal until it is switched on.
        /// </summary>
        public bool FunctionEnable
        {
            get;
            set;
        }

        public bool ControlEnable
        {
            get;
            set;
        }

        public string ID
        {
            get;
            set;
        }


        /// <summary>
        /// Bar lengths that GetStrategisCollection assigns from the K-bar wording in each
        /// StrategyIn name.
        /// </summary>
        public static TimeSpan Frequency1m = new TimeSpan(0, 1, 0);
        public static TimeSpan Frequency3m = new TimeSpan(0, 3, 0);
        public static TimeSpan Frequency5m = new TimeSpan(0, 5, 0);
        public static TimeSpan Frequency15m = new TimeSpan(0, 15, 0);
        public static TimeSpan Frequency1h = new TimeSpan(1,0, 0);
        /// <summary>
        /// Length of the K bar collected before the strategy time. TimeSpan.Zero means no bar is
        /// kept: the time-aware IsMatch clears KBar on every earlier quote and falls back to the
        /// fixed parameters afterwards.
        /// </summary>
        public TimeSpan Frequency
        {
            get;
            set;
        }


        private string _strategyName;
        public string StrategyName
        {
            get
            {
                return _strategyName;
            }
            set
            {
                _strategyName = value;
            }
        }

        public string DisplayString { get { return ToString(); } }

        /// <summary>
        /// A and B bound the price range given to IsMatchFunc. C and D are passed through, but none
        /// of the match functions here read them.
        /// </summary>
        public decimal ParameterA
        {
            get;
            set;
        }

        public decimal ParameterB
        {
            get;
            set;
        }

        public decimal ParameterC
        {
            get;
            set;
        }

        public decimal ParameterD
        {
            get;
            set;
        }


        /// <summary>
        /// Rule called as (A, B, C, D, quote). While it is null, IsMatch yields Unknow.
        /// </summary>
        public Func<decimal, decimal, decimal, decimal, decimal, TradingCommand> IsMatchFunc;

        //收在策略時間點(名稱的HHMM)、長Frequency的K棒，由報價累積
        public KBar KBar;

        /// <summary>
        /// Blank placeholder at the head of every list from GetStrategisCollection; that same
        /// object is shared by all of those lists.
        /// </summary>
        public static StrategyInModel EmptyInstance = new StrategyInModel();
        /// <summary>
        /// Zero parameters, disabled, empty ID and name. The empty name has no digits, so the
        /// time-aware IsMatch goes straight to plain matching.
        /// </summary>
        public StrategyInModel()
            : this(decimal.Zero, decimal.Zero, decimal.Zero, decimal.Zero)
        {
            this.ID = string.Empty;
            this.StrategyName = string.Empty;
        }


        /// <summary>
        /// Leaves matching disabled and IsMatchFunc null. ControlEnable starts true.
        /// </summary>
        public StrategyInModel(decimal aParameterA, decimal aParameterB, decimal aParameterC, decimal aParameterD)
        {
            FunctionEnable = false;
            ControlEnable = true;
            ParameterA = aParameterA;
            ParameterB = aParameterB;
            ParameterC = aParameterC;
            ParameterD = aParameterD;
        }

        /// <summary>
        /// IsMatchFunc is null before this line, so after the += it holds only aMatchFunc.
        /// </summary>
        public StrategyInModel(decimal aParameterA, decimal aParameterB, decimal aParameterC, decimal aParameterD, Func<decimal, decimal, decimal, decimal, decimal, TradingCommand> aMatchFunc)
            : this(aParameterA, aParameterB, aParameterC, aParameterD)
        {
            IsMatchFunc += aMatchFunc;
        }

        #region 核心方法-IsMatch-begin
        //回傳交易命令
        public TradingCommand IsMatch(decimal aCheckValue)
        {
            // Starts at Unknow, so a disabled strategy or a missing rule reports no signal.
            // Otherwise the rule's result is returned unchanged.
            TradingCommand lResult = TradingCommand.Unknow;
            if (this.FunctionEnable && (IsMatchFunc != null)) { lResult = IsMatchFunc(ParameterA, ParameterB, ParameterC, ParameterD, aCheckValue); }

            return lResult;
        }

        //依報價時間：策略時間點前累積K棒，時間點起才比對；K棒高低點策略未給A、B時以K棒高低為範圍
        public TradingCommand IsMatch(decimal aCheckValue, TimeSpan aTime)
        {
            // Gathers every digit of the name, not only a contiguous run. Exactly four digits are
            // read as HHMM, so digits 0900 mean 09:00. Any other count skips the bar logic.
            string tHHMM = new string(StrategyName.Where(char.IsDigit).ToArray());
            if (tHHMM.Length != 4)
            {
                return IsMatch(aCheckValue);
            }
            TimeSpan tEnd = TimeSpan.ParseExact(tHHMM, "hhmm", CultureInfo.InvariantCulture);
            // Before the strategy time only the bar is built and no signal is returned. With time
            // 09:00 and a 15-minute Frequency, a quote at 08:40 clears KBar. The first quote from
            // 08:45 opens a bar at its price, and later quotes before 09:00 widen High and Low and
            // replace the last price.
            if (aTime < tEnd)
            {
                // A new KBar is created on each quote; the first three arguments keep Open and
                // grow High and Low. Quotes before the window reset it to null, so a bar from an
                // earlier pass is dropped before a new one starts.
                KBar = (aTime < tEnd - Frequency) ? null
                     : (KBar == null) ? new KBar(aCheckValue, aCheckValue, aCheckValue, aCheckValue, tEnd)
                     : new KBar(KBar.Open, Math.Max(KBar.High, aCheckValue), Math.Min(KBar.Low, aCheckValue), aCheckValue, tEnd);
                return TradingCommand.Unknow;
            }
            // An explicit A or B, or a zero bar length, means the fixed parameters define the
            // range. In that case plain IsMatch is used from the strategy time on.
            if (ParameterA != 0 || ParameterB != 0 || Frequency == TimeSpan.Zero)
            {
                return IsMatch(aCheckValue);
            }
            // Otherwise the bar's High and Low stand in for A and B. For example, High 105 and Low
            // 100 under HighLowAB give Long at 106, Short at 99 and Unknow at 102. No bar, because
            // no quote fell inside the window, gives Unknow. The bar is not updated after the
            // strategy time.
            return (this.FunctionEnable && KBar != null && IsMatchFunc != null) ? IsMatchFunc(KBar.High, KBar.Low, ParameterC, ParameterD, aCheckValue) : TradingCommand.Unknow;
        }

        public override string ToString()
        {
            return this.SIndex > 0 ? string.Format("{0}.{1}", SIndex, this.StrategyName) : (StrategyName ?? "");
        }
        #endregion //end of IsMatch

        /// <summary>
        /// Returns EmptyInstance first, then one model per StrategyIn value with SIndex and ID set
        /// to its 1-based position, so each list index equals that entry's SIndex.
        /// </summary>
        public static IList<StrategyInModel> GetStrategisCollection()
        {
            List<StrategyInModel> tStrategises = new List<StrategyInModel>();
            tStrategises.Add(StrategyInModel.EmptyInstance);
            for (int i = 0; i < iStrategyCount; i++)
            {
                string lIndex=(i + 1).ToString();
                StrategyIn lStrategyIn = (StrategyIn)i;
                // Stays zero unless the name mentions a bar length. Such a strategy gets no
                // IsMatchFunc unless its name starts with 尾盤.
                TimeSpan lFrequency = new TimeSpan(0, 0, 0);
                // 十五分K is tested before 五分K because any name containing the first also contains
                // the second. Reversing the order would give 15-minute strategies a 5-minute bar.
                if (lStrategyIn.ToString().Contains("小時K")) lFrequency = Frequency1h;
                else if (lStrategyIn.ToString().Contains("十五分K")) lFrequency = Frequency15m;
                else if (lStrategyIn.ToString().Contains("五分K")) lFrequency = Frequency5m;
                else if (lStrategyIn.ToString().Contains("三分K")) lFrequency = Frequency3m;
                else if (lStrategyIn.ToString().Contains("一分K")) lFrequency = Frequency1m;
                StrategyInModel tSta = new StrategyInModel() { SIndex = i + 1, ID = lIndex, StrategyName = lStrategyIn.ToString(), Frequency=lFrequency };
                // 尾盤 names are range rules. B becomes MAXVALUE_Decimal, so the range runs from
                // ParameterA upward. Names ending in 買進 go long inside it; all others go short.
                if (lStrategyIn.ToString().StartsWith("尾盤"))
                {
                    tSta.ParameterB = MonitorUnit.MAXVALUE_Decimal;
                    tSta.IsMatchFunc = lStrategyIn.ToString().EndsWith("買進") ? LongInRangeAB : ShortInRangeAB;
                }
                else if (lFrequency > TimeSpan.Zero)
                {
                    // Bar strategies pick their rule from the last character of the name: 多 is
                    // long above the high, 空 is short below the low, 反 is the reversed pair, and
                    // anything else uses HighLowAB.
                    tSta.IsMatchFunc = lStrategyIn.ToString().EndsWith("多") ? HighLongAB : lStrategyIn.ToString().EndsWith("空") ? LowShortAB : lStrategyIn.ToString().EndsWith("反") ? HighLowReverseAB : HighLowAB;
                }
                tStrategises.Add(tSta);
            }
            return tStrategises;
        }

        #region 範例設定
        /// <summary>
        /// Gives Long when the quote lies in the closed range between A and B, in either order. A
        /// 100 and B 110, or 110 and 100, give Long for 100, 105 and 110 and Unknow for 111. C and
        /// D are ignored.
        /// </summary>
        public static TradingCommand LongInRangeAB(decimal aParameterA, decimal aParameterB, decimal aParameterC, decimal aParameterD, decimal aCheckValue)
        {
            TradingCommand lResult = TradingCommand.Unknow;
            if ((aCheckValue >= aParameterA) && (aCheckValue <= aParameterB))
            {
                lResult = TradingCommand.Long;
            }
            else if ((aCheckValue >= aParameterB) && (aCheckValue <= aParameterA))
            {
                lResult = TradingCommand.Long;
            }
            return lResult;
        }
        #endregion

        /// <summary>
        /// Runs the same range test as LongInRangeAB and turns Long into Short; a quote outside the
        /// range stays Unknow.
        /// </summary>
        public static TradingCommand ShortInRangeAB(decimal aParameterA, decimal aParameterB, decimal aParameterC, decimal aParameterD, decimal aCheckValue)
        {
            TradingCommand lResult = LongInRangeAB(aParameterA, aParameterB, aParameterC, aParameterD, aCheckValue);
            if (lResult == TradingCommand.Long) lResult = TradingCommand.Short;

            return lResult;
        }

        #region K棒高低點：A、B之大者為高點、小者為低點
        //到高點做多、到低點做空
        public static TradingCommand HighLowAB(decimal aParameterA, decimal aParameterB, decimal aParameterC, decimal aParameterD, decimal aCheckValue)
        {
            // The high side is checked first, so when A equals B a quote exactly at that level
            // gives Long rather than Short.
            TradingCommand lResult = HighLongAB(aParameterA, aParameterB, aParameterC, aParameterD, aCheckValue);
            return (lResult == TradingCommand.Unknow) ? LowShortAB(aParameterA, aParameterB, aParameterC, aParameterD, aCheckValue) : lResult;
        }

        /// <summary>
        /// Long at or above the larger of A and B. The upper bound is MAXVALUE_Decimal, so quotes
        /// above 9999999 return Unknow.
        /// </summary>
        public static TradingCommand HighLongAB(decimal aParameterA, decimal aParameterB, decimal aParameterC, decimal aParameterD, decimal aCheckValue)
        {
            return LongInRangeAB(Math.Max(aParameterA, aParameterB), MonitorUnit.MAXVALUE_Decimal, aParameterC, aParameterD, aCheckValue);
        }

        /// <summary>
        /// Short from zero up to the smaller of A and B, both ends included. Negative quotes fall
        /// outside this range.
        /// </summary>
        public static TradingCommand LowShortAB(decimal aParameterA, decimal aParameterB, decimal aParameterC, decimal aParameterD, decimal aCheckValue)
        {
            return ShortInRangeAB(decimal.Zero, Math.Min(aParameterA, aParameterB), aParameterC, aParameterD, aCheckValue);
        }

        //反：到高點做空、到低點做多
        public static TradingCommand HighLowReverseAB(decimal aParameterA, decimal aParameterB, decimal aParameterC, decimal aParameterD, decimal aCheckValue)
        {
            // Runs HighLowAB and swaps Long with Short, leaving Unknow unchanged.
            TradingCommand lResult = HighLowAB(aParameterA, aParameterB, aParameterC, aParameterD, aCheckValue);
            return (lResult == TradingCommand.Long) ? TradingCommand.Short : (lResult == TradingCommand.Short) ? TradingCommand.Long : lResult;
        }
        #endregion
    }


    /// <summary>
    /// 出場策略
    /// </summary>
    public class StrategyOutModel
    {
        /// <summary>
        /// Number of StrategyOut names. GetStrategisCollection casts each 0-based index back to
        /// StrategyOut.
        /// </summary>
        private static int tStrategyCount = Enum.GetNames(typeof(StrategyOut)).Length;
        private StrategyOut _strategyIndex;

        public string ID
        {
            get;
            set;
        }

        /// <summary>
        /// Recomputed on every read as ID, a dot and the enum name. ID 1 with 時間平倉1310 gives
        /// "1.時間平倉1310".
        /// </summary>
        public string StrategyName
        {
            get {
                return string.Format("{0}.{1}", ID, _strategyIndex);
            }
        }

        /// <summary>
        /// Reads the last four characters of StrategyName as HHMM, so a name ending in 1310 gives
        /// 13:10. A non-numeric tail makes short.Parse throw, and the catch returns TimeSpan.Zero.
        /// The value always comes from the name.
        /// </summary>
        public TimeSpan TimeSpan
        {
            get
            {
                try
                {
                    short lHour = short.Parse(this.StrategyName.Substring(this.StrategyName.Length - 4, 2));
                    short lMin = short.Parse(this.StrategyName.Substring(this.StrategyName.Length - 2, 2));
                    return new TimeSpan(lHour,lMin,0);
                }
                catch
                {
                    return new TimeSpan(0, 0, 0);
                }

            }
            set
            {
            }
        }

        public StrategyOut StrategyIndex
        {
            get { return _strategyIndex; } 
            set { _strategyIndex = value; }
        }

        /// <summary>
        /// Builds one model per StrategyOut value with ID set to its 1-based position. Unlike the
        /// entry list, there is no blank first element.
        /// </summary>
        public static IList<StrategyOutModel> GetStrategisCollection()
        {
            List<StrategyOutModel> tStrategises = new List<StrategyOutModel>();
            for (int i = 0; i < tStrategyCount; i++)
            {
                string lIndex = (i + 1).ToString();
                StrategyOutModel tSta = new StrategyOutModel() { ID = lIndex, StrategyIndex = (StrategyOut)i };
                tStrategises.Add(tSta);
            }
            return tStrategises;
        }
    }

    /// <summary>
    /// 方便使用Delay模型(ex. Delay(4000).wait;)
    /// </summary>
    public static class TaskDelayModel
    {
        /// <summary>
        /// Returns a task completed by a one-shot System.Timers.Timer. AutoReset false makes
        /// Elapsed fire once, and the handler disposes the timer before completing the task. The
        /// interval must be positive, because Timer rejects zero or negative values with
        /// ArgumentException.
        /// </summary>
        static Task Delay(double milliseconds)
        {
            var tcs = new TaskCompletionSource<bool>();
            System.Timers.Timer timer = new System.Timers.Timer();
            timer.Elapsed += (obj, args) =>
            {
                timer.Dispose();
                tcs.TrySetResult(true);
            };
            timer.Interval = milliseconds;
            timer.AutoReset = false;
            timer.Start();

            return tcs.Task;
        }

        /// <summary>
        /// Block until delay is done xD!!
        /// </summary>
        public static void Wait10S()
        {
            Task.WaitAll(Delay(10000));  // Block!!
        }

        /// <summary>
        /// Block until delay is done xD!!
        /// </summary>
        public static void Wait3S()
        {
            Task.WaitAll(Delay(3000));  // Block!!
        }

        /// <summary>
        /// Blocks the calling thread for the whole delay. On a UI thread, that thread stays frozen
        /// until the timer fires.
        /// </summary>
        public static void DelayAndWait(double milliseconds)
        {
            Task.WaitAll(Delay(milliseconds));

        }
    }

    /// <summary>
    /// 監控設定模型
    /// </summary>
    /// <remarks>
    /// 提供2種操作模式
    /// 1.直接設定模式(MonitorSettingMode=MonitorSetting.DirectMode)
    /// 　設定MonitorValue屬性為自訂值
    /// 2.間接設定模式(MonitorSettingMode=MonitorSetting.IndirectMode)
    /// 　設定BaseValue屬性為參考值
    /// 　設定MonitorShift屬性為位移值
    /// </remarks>
    public class MonitorUnit
    {
        private static NLog.Logger iLogger = NLog.LogManager.GetLogger("MonitorUnit");
        /// <summary>
        /// Invoked directly by the setters after any change to the target, the shifts or the modes.
        /// The constructor subscribes UpdateDecimalFortmat. Invoking it while it is null would
        /// throw NullReferenceException.
        /// </summary>
        public Action PropertyUpdate;
        private IndirectSetting _indirectSetting = IndirectSetting.ValueMode;
        /// <summary>
        /// Open upper bound for the 尾盤 ranges and for HighLongAB.
        /// </summary>
        public const decimal MAXVALUE_Decimal = 9999999;
        private int iWindowNo { get; set; }
        /// <summary>
        /// Chooses the shift sign, the side CalMonitorValue puts the target on, and the rounding
        /// direction.
        /// </summary>
        public MonitorPosition MonitorPosition { get;set; }

        /// <summary>
        /// 交易方向
        /// </summary>
        private TradingWay _tradingWay;
        public TradingWay TradingWay
        {
            get
            {
                return _tradingWay;
            }
            set
            {
                _tradingWay = value;
                // Re-runs SetBaseValue with the current base, so the target or shifts are rebuilt
                // for the new side. If BaseValue is zero, SetBaseValue returns false and nothing
                // is rebuilt.
                SetBaseValue(this.BaseValue);
            }
        }

        /// <summary>
        /// 交易種類
        /// </summary>
        public TradeHandle TradeHandle
        {
            get;
            set;
        }

        private string _decimalPlaces = "F1";
        public string DecimalPlaces
        {
            get { return _decimalPlaces; }
            set { _decimalPlaces = value; }
        }

        /// <summary>
        /// Step size shown to the user; UpdateDecimalFortmat refreshes it and DecimalPlaces on
        /// every PropertyUpdate.
        /// </summary>
        private decimal _increment = 1;
        public decimal Increment
        {
            get { return _increment; }
            set { _increment = value; }
        }

        /// <summary>
        /// Chooses which number is the source. DirectMode keeps MonitorValue fixed and derives both
        /// shifts; IndirectMode keeps the shift and derives MonitorValue. SetBaseValue follows this
        /// choice.
        /// </summary>
        private MonitorSetting _monitorSettingMode = MonitorSetting.IndirectMode;
        public MonitorSetting MonitorSettingMode
        {
            get
            {
                return _monitorSettingMode;
            }
            set
            {
                _monitorSettingMode = value;
                PropertyUpdate();
            }
        }

        public IndirectSetting IndirectSetting
        {
            get
            {
                return _indirectSetting;
            }
            set
            {
                // Only changes which stored shift MonitorShift reports. Both shifts are kept in
                // step, so nothing is recalculated here.
                _indirectSetting = value;
                PropertyUpdate();
            }
        }

        public decimal MonitorShift
        {
            get
            {
                // In ValueMode this returns the rounded point shift. Otherwise it returns the
                // percent shift as a fraction, with 0.02 meaning 2%, rounded to three decimals.
                switch (this.IndirectSetting)
                {
                    case IndirectSetting.ValueMode:
                        return this.MonitorValueShift;
                    case IndirectSetting.PercentageMode:
                    default:
                        return this.MonitorPercentShift;
                }
            }
            set
            {
                // Writing a shift also forces IndirectMode through SetMonitorShift.
                SetMonitorShift(IndirectSetting, value);
            }
        }

        /// <summary>
        /// Re-applies the current, already rounded shift so the target is rebuilt from the new
        /// BaseValue or TradingWay. This also puts the unit in IndirectMode.
        /// </summary>
        private void RefreshByMonitorShift()
        {
            SetMonitorShift(this.IndirectSetting, this.MonitorShift);
        }

        public void SetMonitorShift(IndirectSetting aIndirectSetting, decimal aShiftValue)
        {
            // The mode setter fires PropertyUpdate once before the shift is stored, and the shift
            // setter fires it again. The IndirectSetting field is written directly, so its setter
            // does not fire a third time.
            MonitorSettingMode = MonitorSetting.IndirectMode;
            _indirectSetting = aIndirectSetting;
            switch (aIndirectSetting) {
                case IndirectSetting.ValueMode:
                    this.MonitorValueShift = aShiftValue;
                    break;
                case IndirectSetting.PercentageMode:
                default:
                    this.MonitorPercentShift = aShiftValue;
                    break;
            }        
        }

        /// <summary>
        /// The three starting values (10000 here, 9999999 for both shifts) do not match each other.
        /// The first SetBaseValue, shift write or MonitorValue write brings them into line.
        /// </summary>
        private decimal _monitorValue = 10000;
        public decimal MonitorValue
        {
            get
            {
                // Reads are rounded to the product tick, but the shifts are derived from the raw
                // stored value.
                return GetRoundValue(_monitorValue);
            }
            set
            {
                _monitorValue = value;
                RefreshByMonitorValue();
            }
        }

        /// <summary>
        /// Recalculation for direct mode. The point shift comes from the raw target, and the
        /// percent shift divides it by BaseValue: Buy take-profit with base 200 and target 204
        /// gives 4 and 0.02. BaseValue must be non-zero here.
        /// </summary>
        private void RefreshByMonitorValue()
        {
            _monitorValueShift = CalMonitorValueShift();
            this._monitorPercentShift = this._monitorValueShift / BaseValue;
            PropertyUpdate();
        }

        /// <summary>
        /// Turns target minus base into a distance that is positive when the target is on its usual
        /// side. For Buy with base 100, a stop at 95 gives -5, negated to 5, and a profit at 110
        /// gives 10. For Sell with base 100, a profit at 90 gives 10 and a stop at 105 gives 5.
        /// </summary>
        private decimal CalMonitorValueShift()
        {
            decimal lMonitorValueShift = new decimal();
            lMonitorValueShift = _monitorValue - BaseValue;
            switch (this.TradingWay) {
                case TradingWay.Buy:
                    if (this.MonitorPosition != MonitorPosition.TakeProfit) { lMonitorValueShift = (decimal.Zero - lMonitorValueShift); }
                    break;
                case TradingWay.Sell:
                default:
                    if (this.MonitorPosition == MonitorPosition.TakeProfit) { lMonitorValueShift = (decimal.Zero - lMonitorValueShift); }
                    break;
            }
            return lMonitorValueShift;
        }

        /// <summary>
        /// Inverse of CalMonitorValueShift, via TradingWayModel. Buy with base 100 and point shift
        /// 5 gives 105 for take-profit and 95 for stop-loss. Percent mode passes the fraction, so
        /// 0.02 on base 200 gives 204 or 196.
        /// </summary>
        private decimal CalMonitorValue()
        {
            switch (this.IndirectSetting)
            {
                case IndirectSetting.ValueMode:
                    return TradingWayModel.CalMonitorValue(this.MonitorPosition,this.TradingWay,this.BaseValue, _monitorValueShift,false);
                case IndirectSetting.PercentageMode:
                default:
                    return TradingWayModel.CalMonitorValue(this.MonitorPosition, this.TradingWay, this.BaseValue, _monitorPercentShift, true);
            }
        }

        private decimal _monitorValueShift = new decimal(9999999);
        protected decimal MonitorValueShift
        {
            // For products other than 海期, the tick used for rounding the shift is looked up at the
            // raw target price.
            get{return GetRoundValue(_monitorValueShift,_monitorValue);}
            set
            {
                // Each shift setter updates the other shift and the raw target together, then
                // fires PropertyUpdate. Writing the backing fields directly keeps the setters from
                // calling one another.
                _monitorValueShift = value;
                this._monitorPercentShift = this._monitorValueShift / BaseValue;
                _monitorValue = CalMonitorValue();
                PropertyUpdate();
            }
        }
        private decimal _monitorPercentShift = new decimal(9999999);
        protected decimal MonitorPercentShift
        {
            // Rounded to three decimals, so 0.01234 reads as 0.012.
            get { return Math.Round(_monitorPercentShift, 3); }
            set 
            {
                _monitorPercentShift = value;                
                this._monitorValueShift = this._monitorPercentShift * BaseValue;
                _monitorValue = CalMonitorValue();
                PropertyUpdate();
            }
        }

        public string MonitorValueShiftToStr()
        {
            // Percent mode shows the fraction as a percentage with up to two decimals, so 0.015
            // becomes "1.5%". Value mode shows the rounded point shift.
            switch (this.IndirectSetting){
                case IndirectSetting.PercentageMode:
                    return (this.MonitorPercentShift * 100).ToString("0.##") + "%";
                case IndirectSetting.ValueMode:
                default:
                    return this.MonitorValueShift.ToString();
            }
        }

        private TradingProduct _selectedStock = new TradingProduct();
        private TradingProduct SelectedStock
        {
            get { return _selectedStock; }
            set { _selectedStock = value; }
        }

        /// <summary>
        /// Reference price the shifts are measured from. Set it through SetBaseValue to keep the
        /// other numbers in step; this property setter recalculates nothing.
        /// </summary>
        public decimal BaseValue
        {
            get;
            set;
        }


        public MonitorUnit()
        {
            // BaseValue 1 keeps the shift divisions away from zero before a real base arrives.
            // With SelectedStock null, MonitorValue and the point shift read 0 until SetProduct
            // supplies a product.
            this.BaseValue = 1;
            iWindowNo = 0;
            SelectedStock = null;
            this.PropertyUpdate += UpdateDecimalFortmat;
        }

        private void UpdateDecimalFortmat()
        {
            // Value mode derives the step from the tick at the raw target price and the format
            // from that step. Percent mode asks OrderResultModel for a step and format that suit
            // the current percent shift.
            switch (this.IndirectSetting)
            {
                case IndirectSetting.ValueMode:
                    this.Increment = this.GetIncrement(this._monitorValue);
                    this.DecimalPlaces = OrderResultModel.GetFormatString(this.Increment);
                    break;
                case IndirectSetting.PercentageMode:
                default:
                    this.Increment = OrderResultModel.GetPercentIncrement(this.MonitorPercentShift);
                    this.DecimalPlaces = OrderResultModel.GetPercentDecimalPlaces(this.MonitorPercentShift);
                    break;
            }
        }

        /// <summary>
        /// 設定此MonitorUnit的屬性
        /// </summary>
        /// <param name="aWindowNo"></param>
        /// <returns>設定成功，回傳True，否則回傳False</returns>
        public bool SetWindowNo(int aWindowNo,MonitorPosition aMonitorPosition)
        {
            // Nothing is recalculated here, so the stored target and shifts keep the old role's
            // sign until SetBaseValue or a shift write runs.
            this.iWindowNo = aWindowNo;
            this.MonitorPosition = aMonitorPosition;
            return true;
        }

        /// <summary>
        /// 設定此MonitorUnit的屬性
        /// </summary>
        /// <param name="aSelectedStock"></param>
        /// <returns>設定成功，回傳True，否則回傳False</returns>
        public bool SetProduct(TradingProduct aSelectedStock)
        {
            // Nothing is recalculated here. The product only changes later rounding and
            // increments, and a null product makes the rounded reads return 0.
            this.SelectedStock = aSelectedStock;
            return true;
        }

        /// <summary>
        /// 設定此MonitorUnit的屬性
        /// </summary>
        /// <param name="aBaseValue"></param>
        /// <returns>設定成功，回傳True，否則回傳False</returns>
        public bool SetBaseValue(decimal aBaseValue)
        {
            // Zero is refused with false, so this path never makes BaseValue a zero divisor. Any
            // other value, negatives included, is stored and triggers the current mode's
            // recalculation.
            if (aBaseValue == decimal.Zero) { return false; }
            this.BaseValue = aBaseValue;
            switch (MonitorSettingMode) {
                case MonitorSetting.DirectMode://直接模式
                    RefreshByMonitorValue();
                    break;
                case MonitorSetting.IndirectMode://間接模式
                    RefreshByMonitorShift();
                    break;
            }
            return true;
        }

        /// <summary>
        /// Get round MonitorValue
        /// </summary>
        /// <returns></returns>
        private decimal GetRoundValue(decimal aTargetValue)
        {
            // Uses the target itself as the price level for the tick lookup.
            return GetRoundValue(aTargetValue, aTargetValue);
        }

        /// <summary>
        /// Get round MonitorValue and BaseValue
        /// </summary>
        /// <returns></returns>
        private decimal GetRoundValue(decimal aTargetValue,decimal aBaseValue)
        {
            // With no product the rounded reads give 0, and an empty StockId passes the value
            // through unrounded. For 海期 the value is rounded to the fixed TickSize.
            if (_selectedStock == null) { return decimal.Zero; }
            if (string.IsNullOrEmpty(_selectedStock.StockId)) { return aTargetValue; }

            if (_selectedStock.ProductType == ProductType.海期)
                return OrderResultModel.GetRoundValue(GetIncrement(aTargetValue), aTargetValue);

            return GetRoundValue(_selectedStock, aTargetValue, aBaseValue, TradingWay, MonitorPosition);
        }

        /// <summary>
        /// Snaps a level onto the tick grid. Buy take-profit rounds up and Buy stop-loss rounds
        /// down; Sell take-profit rounds down and Sell stop-loss rounds up. With tick 0.5 and
        /// target 100.3, Buy take-profit gives 100.5 and Buy stop-loss gives 100.0. A zero tick
        /// returns the target unchanged; otherwise the result is rounded to the tick's decimal
        /// places.
        /// </summary>
        public static decimal GetRoundValue(iTradingProduct aTradingProduct, decimal aTargetValue, decimal aBaseValue,TradingWay aTradingWay, MonitorPosition aMonitorPosition)
        {
            decimal lIncrement = OrderResultModel.GetIncrement(aTradingProduct, aBaseValue);
            int lDecimalPlaces = OrderResultModel.GetDecimalPlaces(lIncrement);
            if (lIncrement == decimal.Zero) { return aTargetValue; }
            decimal lRemainder = aTargetValue % lIncrement;
            decimal lResult;
            if (lRemainder == decimal.Zero) { lResult = aTargetValue; }
            else
            {   
            switch (aTradingWay)
                {
                    case TradingWay.Buy:
                        switch (aMonitorPosition)
                        {
                            case MonitorPosition.TakeProfit:                                    
                                lResult = aTargetValue - lRemainder + lIncrement;
                                break;
                            default:
                                lResult = aTargetValue - lRemainder;
                                break;
                        }
                        break;
                    case TradingWay.Sell:
                    default: 
                        switch (aMonitorPosition)
                        {
                            case MonitorPosition.TakeProfit:
                                lResult = aTargetValue - lRemainder;
                                break;
                            default:
                                lResult = aTargetValue - lRemainder + lIncrement;
                                break;
                        }
                        break;
                }

            }
            lResult = Math.Round(lResult, lDecimalPlaces);
            return lResult;
        }

        /// <summary>
        /// Tick used for steps and rounding. It is 1 without a product or StockId, the fixed
        /// TickSize for 海期, and otherwise the price-dependent tick from OrderResultModel.
        /// </summary>
        private decimal GetIncrement(decimal aValue)
        {
            if (_selectedStock == null) { return decimal.One; }
            if (string.IsNullOrEmpty(_selectedStock.StockId)) { return decimal.One; }

            if (_selectedStock.ProductType == ProductType.海期) { return _selectedStock.TickSize; }

            return OrderResultModel.GetIncrement(_selectedStock, aValue);

        }

        public void ChangeMonitorSetting()
        {
            // Flips between direct and indirect mode and fires PropertyUpdate. The numbers are not
            // recalculated until the next SetBaseValue or write.
            switch (MonitorSettingMode)
            {
                case MonitorSetting.IndirectMode:
                    MonitorSettingMode = MonitorSetting.DirectMode;
                    break;
                case MonitorSetting.DirectMode:
                    MonitorSettingMode = MonitorSetting.IndirectMode;
                    break;
            }

        }

        public void ChangeIndirectSetting()
        {
            // Switches through the property setter, so PropertyUpdate fires and the display step
            // and format follow the new mode.
            switch (this.IndirectSetting)
            {
                case IndirectSetting.PercentageMode:
                    this.IndirectSetting = IndirectSetting.ValueMode;
                    break;
                case IndirectSetting.ValueMode:
                    this.IndirectSetting = IndirectSetting.PercentageMode;
                    break;
            }
        }

    }


    /// <summary>
    /// 要執行的Task的包裝物件
    /// </summary>
    public class TaskPackage : IDisposable
    {
        public Func<object> Function
        {
            get;
            set;
        }
        /// <summary>
        /// Created unsignalled, so a thread waiting on it blocks until another thread calls Set.
        /// Result stays null until something stores a value.
        /// </summary>
        public AutoResetEvent AutoResetEvent;

        public object Result
        {
            get;
            set;
        }

        public TaskPackage(Func<object> aFunction)
        {
            AutoResetEvent = new AutoResetEvent(false);
            Function = aFunction;
            this.Result = null;
        }

        public void Dispose()
        {
            // Releases the event's wait handle; waiting on it after this throws
            // ObjectDisposedException.
            AutoResetEvent.Dispose();
        }
    }

    /// <summary>
    /// 時間轉換工具(DateTime、string)
    /// </summary>
    public class TCommonUtility
    {
        public static DateTime ParseDateTime(string aDate = "", string aTime = "")
        {
            DateTime lDateTime;
            string lDateTimeString = string.Empty;
            string lDateTimeFormat = string.Empty;

            // A date alone is parsed as yyyyMMdd, a time alone as HHmmss with today's date, and
            // both together as one yyyyMMddHHmmss string. Inputs must be zero-padded: a time of
            // 93000 fails, while 093000 gives 09:30:00.
            if (!string.IsNullOrWhiteSpace(aDate))
            {
                lDateTimeString = aDate;
                lDateTimeFormat = "yyyyMMdd";
            }


            if (!string.IsNullOrWhiteSpace(aTime))
            {
                lDateTimeString += aTime;
                lDateTimeFormat += "HHmmss";
            }

            // Any input that fails to parse, including both arguments blank, yields DateTime.Now.
            if (!DateTime.TryParseExact(lDateTimeString, lDateTimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out lDateTime))
            {
                lDateTime = DateTime.Now;
            }

            return lDateTime;
        }
    }

    /// <summary>
    /// 此時間為非交易時間(5:00 ~ 08:30)
    /// </summary>
    public static class TradingTime
    {
        public static TimeSpan iDayStart = new TimeSpan(05, 00, 00);
        public static TimeSpan iDayEnd = new TimeSpan(08, 30, 00);

        public static bool IsOffTime()
        {
            TimeSpan tNow=DateTime.Now.TimeOfDay;
            // Both ends are exclusive, so exactly 05:00 and exactly 08:30 are not off time.
            if (TimeSpan.Compare(tNow, iDayStart) > 0 && TimeSpan.Compare(tNow, iDayEnd) < 0) return true;
            return false;
        }

        public static bool IsSimulateTime(ProductType aProductType)
        {
            TimeSpan tStart;
            TimeSpan tEnd;
            TimeSpan tNow = DateTime.Now.TimeOfDay;
            // Only 股票 has simulation windows: strictly between 08:45 and 09:00, or between 13:25
            // and 13:30, by the local clock. Every other product type returns false.
            if (aProductType == ProductType.股票)
            {
                tStart = new TimeSpan(08, 45, 00);
                tEnd = new TimeSpan(09, 00, 00);
                if (IsTimeBetween(tNow, tStart, tEnd))
                    return true;

                tStart = new TimeSpan(13, 25, 00);
                tEnd = new TimeSpan(13, 30, 00);
                if (IsTimeBetween(tNow, tStart, tEnd))
                    return true;
                
                return false;
            }
            return false;
        }

        public static bool IsTimeBetween(TimeSpan aCheckTime, TimeSpan aStartTime, TimeSpan aEndTime)
        {
            // Both bounds are exclusive, and start must be earlier than end for any time to match,
            // so the window cannot cross midnight.
            return (TimeSpan.Compare(aCheckTime, aStartTime) > 0 && TimeSpan.Compare(aCheckTime, aEndTime) < 0);
        }


        public static string OffTimeMessage()
        {
            // Uses TimeSpan's default text, so the times appear as 05:00:00 and 08:30:00; the end
            // time is inserted twice.
            return string.Format("{0}~{1}為清盤時間，系統將於{2}後自動開始連線", iDayStart, iDayEnd,iDayEnd);
        }

        /// <summary>
        /// 判斷傳入時間合為期貨時間，是否為TradingShift.AM or TradingShift.PM or TradingShift.OFF
        /// </summary>
        public static TradingShift IsTradingTime(DateTime tickTime)
        {
            // The AM session runs from after 08:45 through 13:45, and the PM session from after
            // 15:00 through 05:00 across midnight. So 13:45 gives AM, 03:00 gives PM, and exactly
            // 15:00 or exactly 08:45 gives OFF. Only the time of day is used.
            var tAmStart = new TimeSpan(8, 45, 00);
            var tAmEnd = new TimeSpan(13, 45, 00);

            var tPmStart = new TimeSpan(15, 00, 00);
            var tPmEnd = new TimeSpan(5, 00, 00);

            TimeSpan tNow = tickTime.TimeOfDay;
            if (TimeSpan.Compare(tNow, tAmStart) > 0 && TimeSpan.Compare(tNow, tAmEnd) <= 0)
            {
                return TradingShift.AM;
            }
            else if (TimeSpan.Compare(tNow, tPmStart) > 0 || TimeSpan.Compare(tNow, tPmEnd) <= 0)
            {
                return TradingShift.PM;
            }

            return TradingShift.OFF;
        }

    }

    /// <summary>
    /// 交易狀態轉換工具
    /// </summary>
    public class TradingWayModel
    {
        /// <summary>
        /// 轉換進出場狀態
        /// </summary>
        /// <returns></returns>
        public static TradingCommand RevertTradingWay(TradingCommand tradingWay)
        {
            // Anything other than Long, Unknow included, becomes Long.
            switch (tradingWay)
            {
                case TradingCommand.Long:
                    return TradingCommand.Short;
                case TradingCommand.Short:
                default:
                    return TradingCommand.Long;
            }
        }

        /// <summary>
        /// 轉換進出場狀態
        /// </summary>
        /// <returns></returns>
        public static TradingWay RevertTradingWay(TradingWay tradingWay)
        {
            // Anything other than Buy becomes Buy.
            switch (tradingWay)
            {
                case TradingWay.Buy:
                    return TradingWay.Sell;
                case TradingWay.Sell:
                default:
                    return TradingWay.Buy;
            }
        }

        /// <summary>
        /// 依照目前的交易方向，開倉部位，偏移值計算停利的目標點
        /// </summary>
        public static decimal CalTakeBenefitValue(TradingWay tradingWay, decimal openPosition, decimal ValueShift, bool aPercertageMode)
        {
            decimal lMonitorShift =new decimal();
            // Percent mode scales the fraction by the open price, so 0.02 on 100 gives 2. Buy then
            // adds the shift and Sell subtracts it, giving 102 or 98. Any other direction returns
            // the open price.
            if (aPercertageMode)
                lMonitorShift = openPosition * ValueShift;
            else
                lMonitorShift = ValueShift;
            switch (tradingWay)
            {
                case TradingWay.Buy:
                    return openPosition + lMonitorShift;
                case TradingWay.Sell:
                    return openPosition - lMonitorShift;
                default:
                    return openPosition;
            }
        }

        /// <summary>
        /// 依照目前的交易方向，開倉部位，偏移值計算停損的目標點
        /// </summary>
        public static decimal CalStopLoseValue(TradingWay tradingWay, decimal openPosition, decimal ValueShift, bool aPercertageMode)
        {
            // A stop-loss lies on the opposite side, so the direction is flipped: Buy with open
            // 100 and shift 5 gives 95.
            return CalTakeBenefitValue(RevertTradingWay(tradingWay), openPosition, ValueShift, aPercertageMode);
        }

        public static decimal CalMonitorValue(MonitorPosition aMonitorPosition ,TradingWay tradingWay, decimal openPosition, decimal ValueShift, bool aPercertageMode)
        {
            // Take-profit uses CalTakeBenefitValue; stop-loss and any other position use
            // CalStopLoseValue.
            switch (aMonitorPosition)
            {
                case MonitorPosition.TakeProfit:
                    return CalTakeBenefitValue(tradingWay, openPosition, ValueShift, aPercertageMode);
                case MonitorPosition.StopLoss:
                default:
                    return CalStopLoseValue(tradingWay, openPosition, ValueShift, aPercertageMode);
            }
        }

        public static string OrderRespondTypeToString(OrderRespondType aOrderRespondType)
        {
            // Error and any unlisted type share the error label.
            switch (aOrderRespondType)
            {
                case OrderRespondType.Accept:
                    return "委托回報";
                case OrderRespondType.Sold:
                    return "成交回報";
                case OrderRespondType.Cancel:
                    return "刪單回報";
                case OrderRespondType.Error:
                default:
                    return "錯誤回報";
            }
        }

        public static TradeHandle ParseTradeHandle(string aString)
        {
            // Matches enum names exactly and case-sensitively, and an unknown string gives
            // Ordinary. The match index is cast to TradeHandle, so the names must map to values
            // 0..n-1 in order.
            TradeHandle result = TradeHandle.Ordinary;
            string[] names = Enum.GetNames(typeof(TradeHandle));
            for (int j = 0; j < names.Length; j++)
            {
                if (names[j].Equals(aString))
                {
                    result = (TradeHandle)j;
                }
            }
            return result;
        }
    }

    public class tx_15mins : ICloneable
    {
        public int id { get; set; }
        public string stockName { get; set; }

        public DateTime dataTime { get; set; }

        public decimal open { get; set; }
        public decimal high { get; set; }
        public decimal low { get; set; }
        public decimal close { get; set; }
        public int valum {get; set;}

        /// <summary>
        /// Copies member by member. Every member is a value type or a string, so the copy shares no
        /// mutable state with the source.
        /// </summary>
        public object Clone()
        {
            return new tx_15mins
            {
                id = this.id,
                stockName = this.stockName,
                dataTime = this.dataTime,
                open = this.open,
                high = this.high,
                low = this.low,
                close = this.close,
                valum = this.valum
            };
        }

        public override string ToString()
        {
            return "" + this.stockName
                    + " D: " + this.dataTime.ToString()
                    + " O: " + this.open.ToString()
                    + " H: " + this.high.ToString()
                    + " L: " + this.low.ToString()
                    + " C: " + this.close.ToString()
                    + " Q: " + this.valum.ToString();
        }
    }

    public class UIConfig
    {
        [JsonProperty]
        public bool DayTradeAlert { get; set; }

        [JsonProperty]
        public BrokerConf BrokerConf { get; set; }

        /// <summary>
        /// Stored in JSON by enum name rather than by number.
        /// </summary>
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public StrategyOut DefultStrategyOut { get; set; }

        public UIConfig()
        {
            // Defaults when nothing is saved: a BrokerConf holding only the stock entry, and
            // 時間平倉1310 as the exit strategy.
            BrokerConf = new BrokerConf();
            this.DefultStrategyOut = StrategyOut.時間平倉1310;
        }
    }

    public class BrokerConf
    {
        /// <summary>
        /// Keyed by GetCode, so each broker and product-type pair has at most one entry.
        /// </summary>
        [JsonProperty]
        public Dictionary<int, TradeShiftConf> ConfigDictionary{get;set;}

        /// <summary>
        /// Shared default shifts, with percentages given as fractions. Stocks get 2% profit and 1%
        /// loss, futures 30 and 60 points, options 100% and 60%. These instances are returned by
        /// reference, so changing one changes it for every caller.
        /// </summary>
        public static TradeShiftConf ShiftStock = new TradeShiftConf() { TakeProfit = new ShiftUnit(MonitorPosition.TakeProfit, IndirectSetting.PercentageMode, 0.02m), StopLose = new ShiftUnit(MonitorPosition.StopLoss, IndirectSetting.PercentageMode, 0.01m) };
        public static TradeShiftConf ShiftFuture = new TradeShiftConf() { TakeProfit = new ShiftUnit(MonitorPosition.TakeProfit, IndirectSetting.ValueMode, 30), StopLose = new ShiftUnit(MonitorPosition.StopLoss, IndirectSetting.ValueMode, 60) };
        public static TradeShiftConf ShiftOption = new TradeShiftConf() { TakeProfit = new ShiftUnit(MonitorPosition.TakeProfit, IndirectSetting.PercentageMode, 1.00m), StopLose = new ShiftUnit(MonitorPosition.StopLoss, IndirectSetting.PercentageMode, 0.6m) };
        public static TradeShiftConf ShiftDefault = new TradeShiftConf() { TakeProfit = new ShiftUnit(MonitorPosition.TakeProfit, IndirectSetting.ValueMode, 30), StopLose = new ShiftUnit(MonitorPosition.StopLoss, IndirectSetting.ValueMode, 60) };
        public static int GetCode(Broker aBroker, ProductType aProductType)
        {
            // Packs broker and product type into one key, so broker 2 with product 1 gives 201.
            // Keys stay distinct only while product-type values are below 100.
            return (int)aBroker * 100 + (int)aProductType;
        }

        public static TradeShiftConf GetDefaultTradeShiftConf(ProductType aProductType){
            switch (aProductType)
            {
                case ProductType.股票:
                    return ShiftStock;
                case ProductType.期貨:
                    return ShiftFuture;
                case ProductType.選擇權:
                    return ShiftOption;
                default:
                    return ShiftDefault;

            }

        }

        public BrokerConf()
        {
            ConfigDictionary = new Dictionary<int, TradeShiftConf>();
            // Starts with one entry for Broker.Unknow stocks, which points at the shared
            // ShiftStock.
            ConfigDictionary.Add(GetCode(Broker.Unknow, ProductType.股票), ShiftStock);
        }

        public TradeShiftConf GetTradeShiftConf(Broker aBroker, ProductType aProductType)
        {
            int lConfigCode = GetCode(aBroker, aProductType);
            // A pair with no entry falls back to the shared default for its product type.
            if (ConfigDictionary.ContainsKey(lConfigCode))
            {
                return ConfigDictionary[lConfigCode];
            }
            else
            {
                return GetDefaultTradeShiftConf(aProductType);
            }



        }
    }

    public class TradeShiftConf
    {
        [JsonProperty]
        public string Account { get; set; }

        [JsonProperty]
        public ShiftUnit TakeProfit { get; set; }

        [JsonProperty]
        public ShiftUnit StopLose { get; set; }


        public TradeShiftConf()
        {

        }
    }

    public class ShiftUnit
    {
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public MonitorPosition MonitorPosition { get; set; }

        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public IndirectSetting IndirectSetting { get; set; }

        [JsonProperty]
        public decimal Value { get; set; }

        public ShiftUnit(MonitorPosition aMonitorPosition, IndirectSetting aIndirectSetting, decimal aValue)
        {
            this.MonitorPosition = aMonitorPosition;
            this.IndirectSetting = aIndirectSetting;
            this.Value = aValue;
        }
    }

    public class UIConfigUtility
    {
        const string UI_CONFIG = "UICONFIG";
        public static UIConfig ReadUIConfig(string aUserId)
        {
            UIConfig lUIConfig=null;

            try
            {
                // Settings are stored per user under SmallHash of the user id plus "_UICONFIG". An
                // empty result is raised as ArgumentNullException so the first catch can create
                // and save defaults.
                string lJsonText = Encrypt.GetDataFromFile(Encrypt.SmallHash(aUserId) + "_" +  UI_CONFIG);
                if (string.IsNullOrEmpty(lJsonText)) { throw new ArgumentNullException(); }
                lUIConfig = JsonConvert.DeserializeObject<UIConfig>(lJsonText);
            }
            catch (ArgumentNullException){
                // Defaults are written back only when nothing was stored. A failed write throws
                // FieldAccessException out of this method.
                lUIConfig = new UIConfig();
                WriteUIConfig(aUserId, lUIConfig);
            }
            catch (Exception){
                // 讀不出已存的設定時不覆寫它
                lUIConfig = new UIConfig();
            }

            return lUIConfig;
        }

        public static void WriteUIConfig(string aUserId, UIConfig aUIConfig)
        {

            string lDataName = Encrypt.SmallHash(aUserId) + "_" + UI_CONFIG;
            // Serializes indented and echoes the JSON to the console before saving. A false result
            // from the save is raised as FieldAccessException.
            string lJsonText = JsonConvert.SerializeObject(aUIConfig, Newtonsoft.Json.Formatting.Indented);
            Console.WriteLine(lJsonText);
            bool lResult=Encrypt.SaveDataForControlItem(lDataName, lJsonText);
            if (!lResult) throw new FieldAccessException();
            
        }
    
    }

    public static class Utility
    {
        public static DateTime TickTime2Date(int nDate, int lTimehms)
        {
            // Same as the three-argument form with no sub-second part.
            return TickTime2Date(nDate, lTimehms,0);
        }
        public static DateTime TickTime2Date(int nDate, int lTimehms, int lTimemillismicros)
        {
            // Stays DateTime.Now unless nDate has exactly eight digits, read as yyyyMMdd.
            DateTime lResult = DateTime.Now;

            string lDate = nDate.ToString();
            if(lDate.Length==8)
            {
                int lYear = int.Parse(lDate.Substring(0, 4));
                int lMonth = int.Parse(lDate.Substring(4, 2));
                int lDay = int.Parse(lDate.Substring(6, 2));
                string lTime = lTimehms.ToString();
                int lHour;
                int lMin;
                int lSec;
                // Left-pads the time to six digits, so 93005 becomes 093005 and parses as
                // 09:30:05.
                for (int i = lTime.Length; i < 6; i++)
                {
                    lTime = "0" + lTime;
                }
                lHour = int.Parse(lTime.Substring(0, 2));
                lMin = int.Parse(lTime.Substring(2, 2));
                lSec = int.Parse(lTime.Substring(4, 2));
                lResult = new DateTime(lYear, lMonth, lDay, lHour, lMin, lSec);
                // The third argument is integer-divided by 1000, and each remaining unit adds
                // 10000 ticks, which is one millisecond. So 123456 gives 123 ms, and its last
                // three digits are dropped.
                long lMicro = lTimemillismicros / 1000 * 10000L; //微秒
                lResult = lResult.AddTicks(lMicro);//微秒                
            }
            return lResult;
        }

        /// <summary>
        /// 單位轉換
        /// </summary>
        /// <param name="aBaseQty">成交張(股)數</param>
        /// <param name="aMarketStockValue">成交價</param>
        /// <param name="aCurrentTradeUnit">單位</param>
        /// <param name="aTradeUnitPost">轉換後單位</param>
        /// <returns></returns>
        public static decimal UnitConverter(decimal aBaseQty, decimal aMarketStockValue, TradeUnit aCurrentTradeUnit,TradeUnit aTradeUnitPost)
        {
            if (aCurrentTradeUnit == TradeUnit.萬 && aTradeUnitPost == TradeUnit.千)
            {
                // From 萬 to 千: quantity times price over 10, rounded up. Quantity 3 at price 25
                // gives 7.5, then 8.
                return Math.Ceiling(aBaseQty * aMarketStockValue / 10);
            }
            else if (aCurrentTradeUnit == TradeUnit.千 && aTradeUnitPost == TradeUnit.萬)
            {
                // From 千 to 萬: quantity times 10 over price, rounded down. Quantity 8 at price 25
                // gives 3.2, then 3. A zero price throws DivideByZeroException.
                return Math.Floor(aBaseQty * 10 / aMarketStockValue);
            }
            // Any other pair of units, same-unit included, returns the quantity unchanged.
            return aBaseQty;
        }
    }
}
