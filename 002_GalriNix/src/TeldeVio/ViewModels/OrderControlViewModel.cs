/*
 * Order panel view model for one window (iWindowNo) that trades one selected product through the
 * shared OrderService and QueryService. Each price tick enters QueryStockUpdateHandle, which
 * updates price and fee and then runs the entry and exit strategies and the take-profit and
 * stop-loss checks; any of these may call SendOrder or CoverPosition. Orders this window sends are
 * recorded in iTradingOrderRecorder under the broker sequence number, and OrderResponseHandle
 * matches reports against that record. Covering with open pre-orders takes two steps: cancel them,
 * then cover once a cancel report arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using Caliburn.Micro;
using Core;
using Core.Interfaces;
using NLog;
using TeldeVio.Models;

namespace TeldeVio.ViewModels
{
    /// <summary>
    /// 下單視窗的控制項：選商品、市價買賣與平倉、停利停損與監控下單、進出場策略、委託回報與部位
    /// </summary>
    public class OrderControlViewModel : Screen, IDisposable
    {
        #region Fields

        /// <summary>
        /// One logger is shared by all windows, and each entry is prefixed with iWindowNo to tell
        /// the windows apart.
        /// </summary>
        private static Logger iLogger = LogManager.GetLogger("OrderControl");
        private readonly IWindowManager iWindowManager;
        private readonly OrderService iOrderService;
        protected readonly QueryService iQueryService;
        private readonly int iWindowNo;
        private readonly UIConfig iUIConfig;
        /// <summary>
        /// Orders sent by this window, keyed by broker sequence number. An entry lives until it is
        /// fully filled, cancelled or rejected. The recorder also holds the cover to run after a
        /// cancel.
        /// </summary>
        private readonly TradingOrderRecorder iTradingOrderRecorder = new TradingOrderRecorder();
        /// <summary>
        /// DisplayUnit is the amount as entered, in TradeUnit. QtyOfOrder is computed from it at
        /// send time.
        /// </summary>
        private readonly TradeUnitSet iTradeUnitSet = new TradeUnitSet() { TradeUnit = TradeUnit.張數, DisplayUnit = 1 };
        /// <summary>
        /// Open position of the selected product. Quantity 0 means flat and switches the monitors
        /// and strategies to their no-position behaviour.
        /// </summary>
        private readonly PositionUnit iPositionUnit = new PositionUnit();
        /// <summary>
        /// Take-profit and stop-loss trigger prices (MonitorValue), each derived from a base price
        /// and a shift.
        /// </summary>
        private readonly MonitorUnit iMonitorTakeBenefit = new MonitorUnit();
        private readonly MonitorUnit iMonitorStopLose = new MonitorUnit();
        /// <summary>
        /// Guards only the read-modify-write of the status text in AddStatus, which can run on
        /// several event threads.
        /// </summary>
        private readonly object iStatusLocker = new object();
        /// <summary>
        /// Set to 1 while SendPreOrder is sending, through Interlocked.Exchange, so overlapping
        /// calls from position updates and toggles send only one pre-order.
        /// </summary>
        private int iPreOrderSending;
        /// <summary>
        /// Sequence number of the last Ordinary order. SendPreOrder waits while this order is still
        /// in the recorder.
        /// </summary>
        private string iOrderKeyInFlight = string.Empty;
        private DayTradingType iDayTradingType = DayTradingType.Unavailable;
        private ProductType iQueryProductType = ProductType.Unknow;
        /// <summary>
        /// Time of the previous tick, so the exit strategy fires on the tick that crosses its time
        /// and not on every later tick.
        /// </summary>
        private TimeSpan iLastTickTime;

        #endregion

        #region .ctors

        public OrderControlViewModel(IWindowManager aWindowManager, object parentModelView, OrderService aOrderService, QueryService aQueryService, int aWindowNo)
        {
            iWindowManager = aWindowManager;
            iOrderService = aOrderService;
            iQueryService = aQueryService;
            iWindowNo = aWindowNo;
            // Per-user UI settings, keyed by the account's personal ID, supply the default monitor
            // shifts and the default exit strategy.
            iUIConfig = UIConfigUtility.ReadUIConfig(iOrderService.PersonalID);
            // The day-trade list is static and shared, so only the first window to open loads it.
            if (QueryService.iDayTradeInfos.Count == 0)
            {
                QueryService.UpdateDayTradeList();
            }

            iMonitorTakeBenefit.SetWindowNo(iWindowNo, MonitorPosition.TakeProfit);
            iMonitorStopLose.SetWindowNo(iWindowNo, MonitorPosition.StopLoss);
            // MonitorUnit raises PropertyUpdate when its shift changes, and the bound input
            // properties read straight from it, so the view is told to re-read them.
            iMonitorTakeBenefit.PropertyUpdate += () => NotifyOfPropertyChange(nameof(MonitorTakeBenefitInput));
            iMonitorStopLose.PropertyUpdate += () => NotifyOfPropertyChange(nameof(MonitorStopLoseInput));
            // At this point _selectedStock is still the empty default product; the real product
            // arrives through SelectedStock.
            iMonitorTakeBenefit.SetProduct(_selectedStock);
            iMonitorStopLose.SetProduct(_selectedStock);
            ApplyMonitorDefaults();
            iPositionUnit.AiEnable += AiStopHandle;

            StrategiesIn = StrategyInModel.GetStrategisCollection();
            StrategiesOut = StrategyOutModel.GetStrategisCollection();
            // Assigned to the field, bypassing the setter that would disable the exit strategy. It
            // is null when no strategy has the configured DefultStrategyOut index.
            _selectedStrategiesOut = StrategiesOut.FirstOrDefault(x => x.StrategyIndex == iUIConfig.DefultStrategyOut);

            // Dispose removes each of these service subscriptions. A window that is not disposed
            // keeps receiving events.
            iOrderService.OrderResponse += OrderResponseHandle;
            iOrderService.OpenPositionsReadyEvent += OpenPositionsReadyHandle;
            iOrderService.UIMessageOrderEvent += UIMessageOrderHandle;
            iOrderService.OnMarginQtyInfoEvent += MarginQtyInfoHandle;
            iQueryService.QueryStockUpdateEvent += QueryStockUpdateHandle;
            iQueryService.DayTradingTypeNotify += DayTradingTypeNotifyHandle;
            iQueryService.Best5UpdateEvent += Best5UpdateHandle;
            // Loads any position that is already open, so the monitors start from it.
            OpenPositionsReadyHandle(PositionPriority.Normal);
        }

        #endregion

        #region Properties

        public Window WindowInstance { get; set; }

        private bool _isSimulate;
        /// <summary>報價為試撮（模擬）時段：市價單改以漲跌停價限價送出</summary>
        public bool IsSimulate
        {
            get { return _isSimulate; }
            set
            {
                _isSimulate = value;
                NotifyOfPropertyChange(() => IsSimulate);
            }
        }

        private string _up = string.Empty;
        /// <summary>商品查詢關鍵字</summary>
        public string up
        {
            get { return _up; }
            set
            {
                _up = value;
                NotifyOfPropertyChange(() => up);
                // The search re-runs on every change. A null result becomes an empty list, so the
                // bound list is never null.
                StockQueries = QueryService.FindThinProductsByKeyword(value, iQueryProductType) ?? new List<ThinProduct>();
            }
        }

        private List<ThinProduct> _stockQueries = new List<ThinProduct>();
        public List<ThinProduct> StockQueries
        {
            get { return _stockQueries; }
            private set
            {
                _stockQueries = value;
                NotifyOfPropertyChange(() => StockQueries);
            }
        }

        private ThinProduct _selectedStockQuery;
        public ThinProduct SelectedStockQuery
        {
            get { return _selectedStockQuery; }
            set
            {
                _selectedStockQuery = value;
                NotifyOfPropertyChange(() => SelectedStockQuery);
                // Clearing the choice, or picking the product already selected, does nothing, so
                // the subscription and the state reset in SelectedStock are not repeated.
                if (value == null || value.StockId.Equals(_selectedStock.StockId))
                {
                    return;
                }
                // Looks up the full quote details. SelectedStock changes only on success, which is
                // how CommandHandler detects a failed lookup by comparing stock ids.
                TradingProduct tProduct = iQueryService.OnFindTradingProductByKeyWord(value.StockId, value.ProductType);
                if (tProduct == null)
                {
                    OnMessage($"查無{value.DisplayName}商品資料", "商品");
                    return;
                }
                SelectedStock = tProduct;
            }
        }

        private TradingProduct _selectedStock = new TradingProduct();
        /// <summary>此視窗交易的商品：訂閱報價、重設部位、監控與單位</summary>
        public TradingProduct SelectedStock
        {
            get { return _selectedStock; }
            set
            {
                _selectedStock = value;
                NotifyOfPropertyChange(() => SelectedStock);
                // The steps run in order: subscribe this window to the new product's quotes, then
                // clear everything tied to the previous product. MarketStockValue becomes 0, so
                // unit conversion, monitor arming and market prices wait for the new product's
                // first tick.
                iQueryService.SubscribingStocks(value, iWindowNo, OnMessage);
                MarketStockValue = 0;
                iDayTradingType = QueryService.QueryDayTradingType(value.StockId);
                DayTradeEnable = false;
                MarginTradeEnable = false;
                // Stocks are ordered in 張數 and every other product in 口數, always starting from one
                // unit.
                iTradeUnitSet.TradeUnit = (value.ProductType == ProductType.股票) ? TradeUnit.張數 : TradeUnit.口數;
                iTradeUnitSet.DisplayUnit = 1;
                NotifyOfPropertyChange(nameof(UnitNameButton));
                // Armed monitor commands, stop checks and strategies are dropped, so none fires on
                // the new product with values set for the old one.
                MonitorCommondUpBuy = MonitorCommondUpSell = MonitorCommondDownBuy = MonitorCommondDownSell = false;
                CheckMonitorValuesAllUI = false;
                StrategiesInEnable = StrategiesOutEnable = false;
                iPositionUnit.ResetProduct(value);
                iMonitorTakeBenefit.SetProduct(value);
                iMonitorStopLose.SetProduct(value);
                // The shift defaults are applied first; the position reload then sets the monitor
                // base price from any open position.
                ApplyMonitorDefaults();
                OpenPositionsReadyHandle(PositionPriority.Normal);
                AddStatus($"商品 {value}");
            }
        }

        private decimal _marketStockValue;
        public decimal MarketStockValue
        {
            get { return _marketStockValue; }
            set
            {
                _marketStockValue = value;
                NotifyOfPropertyChange(() => MarketStockValue);
            }
        }

        private bool _marginTradeEnable;
        /// <summary>股票信用交易（資買券賣，由 OrderService 依買賣別決定）</summary>
        public bool MarginTradeEnable
        {
            get { return _marginTradeEnable; }
            set
            {
                // Only stocks can use margin. Any other product is forced back to false, with a
                // status line.
                if (value && _selectedStock.ProductType != ProductType.股票)
                {
                    AddStatus("信用交易僅限股票");
                    value = false;
                }
                _marginTradeEnable = value;
                NotifyOfPropertyChange(() => MarginTradeEnable);
                if (value)
                {
                    // Requests the margin and short quantities for the product. The answer arrives
                    // through MarginQtyInfoHandle.
                    iOrderService.MarginQtyInfo(_selectedStock, iOrderService.ActiveAccounts);
                }
            }
        }

        private bool _dayTradeEnable;
        public bool DayTradeEnable
        {
            get { return _dayTradeEnable; }
            set
            {
                // Blocked only for stocks marked Unavailable. BuyThanSell stocks are accepted
                // here, and their short entries are rejected later in SendOrder. Other product
                // types are never blocked.
                if (value && _selectedStock.ProductType == ProductType.股票 && iDayTradingType == DayTradingType.Unavailable)
                {
                    AddStatus($"{_selectedStock.DisplayName}不可當沖");
                    value = false;
                }
                _dayTradeEnable = value;
                NotifyOfPropertyChange(() => DayTradeEnable);
            }
        }

        /// <summary>下單單位：張（口）或萬元（股票，依現價換算張數）</summary>
        public bool UnitNameButton
        {
            get => iTradeUnitSet.TradeUnit == TradeUnit.萬;
            set
            {
                // A toggle acts only when it changes the current unit. The view is notified in
                // every case, so a refused toggle snaps back.
                if (value != UnitNameButton)
                {
                    // Conversion needs a stock and a positive price. Otherwise the unit and amount
                    // stay as they were, and the status line reports the unchanged setting.
                    if (_selectedStock.ProductType == ProductType.股票 && MarketStockValue > 0)
                    {
                        // 張數即千股
                        iTradeUnitSet.DisplayUnit = value ? Utility.UnitConverter(iTradeUnitSet.DisplayUnit, MarketStockValue, TradeUnit.萬, TradeUnit.千)
                                                          : Utility.UnitConverter(iTradeUnitSet.DisplayUnit, MarketStockValue, TradeUnit.千, TradeUnit.萬);
                        iTradeUnitSet.TradeUnit = value ? TradeUnit.萬 : TradeUnit.張數;
                    }
                    else
                    {
                        AddStatus("以萬元為單位需有股票報價");
                    }
                    AddStatus($"下單數量 {iTradeUnitSet.DisplayUnit} {iTradeUnitSet.TradeUnit}");
                }
                NotifyOfPropertyChange(nameof(UnitNameButton));
            }
        }

        private bool _preSendOrderEnable;
        /// <summary>預先下單：持倉且無進行中的委託時，先以停利價送出限價平倉單（OrderMotive.PreOrder）</summary>
        public bool PreSendOrderEnable
        {
            get { return _preSendOrderEnable; }
            set
            {
                // Refused when the broker service reports no pre-order support.
                if (value && !iOrderService.PreOrderSupported())
                {
                    AddStatus($"{iOrderService.OrderServiceInfo()}券商不支援預先下單");
                    value = false;
                }
                _preSendOrderEnable = value;
                NotifyOfPropertyChange(() => PreSendOrderEnable);
                // Called on every set. With the flag off, SendPreOrder returns at once; with it
                // on, a pre-order may be sent immediately.
                SendPreOrder();
            }
        }

        private bool _monitorCommondUpBuy;
        private bool _monitorCommondUpSell;
        private bool _monitorCommondDownBuy;
        private bool _monitorCommondDownSell;
        /// <summary>無部位時，價格漲破上緣（停利值）買進</summary>
        public bool MonitorCommondUpBuy
        {
            get { return _monitorCommondUpBuy; }
            set
            {
                // Arming goes through ArmMonitorCommond, which may refuse and return false.
                // Disarming always succeeds. The three properties below work the same way.
                _monitorCommondUpBuy = ArmMonitorCommond(value);
                NotifyOfPropertyChange(() => MonitorCommondUpBuy);
            }
        }
        /// <summary>無部位時，價格漲破上緣（停利值）賣出</summary>
        public bool MonitorCommondUpSell
        {
            get { return _monitorCommondUpSell; }
            set
            {
                _monitorCommondUpSell = ArmMonitorCommond(value);
                NotifyOfPropertyChange(() => MonitorCommondUpSell);
            }
        }
        /// <summary>無部位時，價格跌破下緣（停損值）買進</summary>
        public bool MonitorCommondDownBuy
        {
            get { return _monitorCommondDownBuy; }
            set
            {
                _monitorCommondDownBuy = ArmMonitorCommond(value);
                NotifyOfPropertyChange(() => MonitorCommondDownBuy);
            }
        }
        /// <summary>無部位時，價格跌破下緣（停損值）賣出</summary>
        public bool MonitorCommondDownSell
        {
            get { return _monitorCommondDownSell; }
            set
            {
                _monitorCommondDownSell = ArmMonitorCommond(value);
                NotifyOfPropertyChange(() => MonitorCommondDownSell);
            }
        }

        private bool _checkMonitorTakeBenefitValue;
        private bool _checkMonitorStopLoseValue;
        /// <summary>
        /// CheckMonitorValues consumes these flags and clears a flag when it fires, so one arming
        /// covers once.
        /// </summary>
        public bool CheckMonitorTakeBenefitValue
        {
            get { return _checkMonitorTakeBenefitValue; }
            set
            {
                _checkMonitorTakeBenefitValue = value;
                NotifyOfPropertyChange(() => CheckMonitorTakeBenefitValue);
            }
        }
        public bool CheckMonitorStopLoseValue
        {
            get { return _checkMonitorStopLoseValue; }
            set
            {
                _checkMonitorStopLoseValue = value;
                NotifyOfPropertyChange(() => CheckMonitorStopLoseValue);
            }
        }
        /// <summary>停利位移（點數或百分比）</summary>
        public decimal MonitorTakeBenefitInput { get => iMonitorTakeBenefit.MonitorShift; set => iMonitorTakeBenefit.MonitorShift = value; }
        /// <summary>停損位移（點數或百分比）</summary>
        public decimal MonitorStopLoseInput { get => iMonitorStopLose.MonitorShift; set => iMonitorStopLose.MonitorShift = value; }

        public bool PercentModeInBenefit
        {
            get => iMonitorTakeBenefit.IndirectSetting == IndirectSetting.PercentageMode;
            set
            {
                // ChangeIndirectSetting is called only when the requested mode differs from the
                // current one, so it works as a switch between point and percentage shifts.
                if (value != PercentModeInBenefit)
                {
                    iMonitorTakeBenefit.ChangeIndirectSetting();
                }
                NotifyOfPropertyChange(nameof(PercentModeInBenefit));
            }
        }

        public bool PercentModeInLose
        {
            get => iMonitorStopLose.IndirectSetting == IndirectSetting.PercentageMode;
            set
            {
                if (value != PercentModeInLose)
                {
                    iMonitorStopLose.ChangeIndirectSetting();
                }
                NotifyOfPropertyChange(nameof(PercentModeInLose));
            }
        }

        private bool _enableAIStop;
        /// <summary>AI停損：獲利達停損百分比時，停損移至成本價</summary>
        public bool EnableAIStop
        {
            get { return _enableAIStop; }
            set
            {
                // With AI stop off, the threshold is 1 (a 100 % gain) and the shift is 0. With it
                // on, both equal OrderService.StopLosePercentage, and iPositionUnit's AiEnable
                // event leads to AiStopHandle.
                iPositionUnit.AiThresholdPercentage = value ? OrderService.StopLosePercentage : 1m;
                iPositionUnit.AiShiftValuePercentage = value ? OrderService.StopLosePercentage : 0m;
                AIMessage = value ? $"獲利達{OrderService.StopLosePercentage:P1}時停損移至成本價" : string.Empty;
                _enableAIStop = value;
                NotifyOfPropertyChange(() => EnableAIStop);
            }
        }

        private string _aIMessage = string.Empty;
        public string AIMessage
        {
            get { return _aIMessage; }
            set
            {
                _aIMessage = value;
                NotifyOfPropertyChange(() => AIMessage);
            }
        }

        public IList<StrategyInModel> StrategiesIn { get; }

        private StrategyInModel _selectedStrategiesIn;
        public StrategyInModel SelectedStrategiesIn
        {
            get { return _selectedStrategiesIn; }
            set
            {
                // The previous strategy is disabled before the selection changes, so
                // FunctionEnable is cleared on the old object, not the new one.
                StrategiesInEnable = false;
                _selectedStrategiesIn = value;
                NotifyOfPropertyChange(() => SelectedStrategiesIn);
            }
        }

        private bool _strategiesInEnable;
        public bool StrategiesInEnable
        {
            get { return _strategiesInEnable; }
            set
            {
                // A strategy without an ID cannot be enabled.
                if (value && string.IsNullOrEmpty(SelectedStrategiesIn?.ID))
                {
                    value = false;
                }
                if (SelectedStrategiesIn != null)
                {
                    // Runs on both enable and disable, so every toggle also resets the strategy's
                    // bar history through SetStrategyInRule.
                    SetStrategyInRule(SelectedStrategiesIn);
                    SelectedStrategiesIn.FunctionEnable = value;
                }
                _strategiesInEnable = value;
                NotifyOfPropertyChange(() => StrategiesInEnable);
            }
        }

        public IList<StrategyOutModel> StrategiesOut { get; }

        private StrategyOutModel _selectedStrategiesOut;
        public StrategyOutModel SelectedStrategiesOut
        {
            get { return _selectedStrategiesOut; }
            set
            {
                // As with entry strategies, the exit strategy is switched off before another one
                // is selected.
                StrategiesOutEnable = false;
                _selectedStrategiesOut = value;
                NotifyOfPropertyChange(() => SelectedStrategiesOut);
            }
        }

        private bool _strategiesOutEnable;
        /// <summary>出場策略：報價時間越過策略時間點時市價平倉</summary>
        public bool StrategiesOutEnable
        {
            get { return _strategiesOutEnable; }
            set
            {
                if (value && (SelectedStrategiesOut == null || SelectedStrategiesOut.TimeSpan == TimeSpan.Zero))
                {
                    AddStatus("此出場策略沒有出場時間");
                    value = false;
                }
                // Reset to the current time on every toggle, so a strategy time that passed before
                // enabling does not count as crossed. Example: a 13:25 strategy enabled at 13:30
                // never fires that day. Enabled at 13:20, it fires on the first tick at or after
                // 13:25.
                iLastTickTime = DateTime.Now.TimeOfDay;
                _strategiesOutEnable = value;
                NotifyOfPropertyChange(() => StrategiesOutEnable);
            }
        }

        private bool _monitorAfterSendOrderSuccess;
        /// <summary>進場單成交後自動開啟停利停損監控</summary>
        public bool MonitorAfterSendOrderSuccess
        {
            get { return _monitorAfterSendOrderSuccess; }
            set
            {
                _monitorAfterSendOrderSuccess = value;
                NotifyOfPropertyChange(() => MonitorAfterSendOrderSuccess);
            }
        }

        private bool _checkMonitorValuesAllUI;
        public bool CheckMonitorValuesAllUI
        {
            get { return _checkMonitorValuesAllUI; }
            set
            {
                // Arms or disarms the take-profit and stop-loss checks together.
                CheckMonitorTakeBenefitValue = CheckMonitorStopLoseValue = value;
                _checkMonitorValuesAllUI = value;
                NotifyOfPropertyChange(() => CheckMonitorValuesAllUI);
            }
        }

        /// <summary>
        /// Starts at 50, an even split, until the first best-five update.
        /// </summary>
        private double _buySellIndicator = 50;
        /// <summary>最佳五檔委買量佔委買賣總量的百分比</summary>
        public double BuySellIndicator
        {
            get { return _buySellIndicator; }
            set
            {
                _buySellIndicator = value;
                NotifyOfPropertyChange(() => BuySellIndicator);
            }
        }

        private decimal _tradingFee;
        public decimal TradingFee
        {
            get { return _tradingFee; }
            set
            {
                _tradingFee = value;
                NotifyOfPropertyChange(() => TradingFee);
            }
        }

        private string _statusContent = string.Empty;
        /// <summary>
        /// Newest line first; AddStatus builds this text.
        /// </summary>
        public string StatusContent => _statusContent;

        private List<OrderResultModel> _orderResults = new List<OrderResultModel>();
        public List<OrderResultModel> OrderResults
        {
            get { return _orderResults; }
            // Replaced as a whole list rather than edited, so the setter notifies the binding.
            private set
            {
                _orderResults = value;
                NotifyOfPropertyChange(() => OrderResults);
            }
        }

        /// <summary>
        /// Values used are 30 when sent, 60 when accepted and 100 when fully filled.
        /// </summary>
        private int _progressBarIndex;
        /// <summary>最近一筆委託的進度：送出、委託回報、全部成交</summary>
        public int ProgressBarIndex
        {
            get { return _progressBarIndex; }
            set
            {
                _progressBarIndex = value;
                NotifyOfPropertyChange(() => ProgressBarIndex);
            }
        }

        #endregion

        #region Interactions

        public void BuyAtMarketPriceUI()
        {
            SendMarketOrder(TradingCommand.Long);
        }

        public void SellAtMarketPriceUI()
        {
            SendMarketOrder(TradingCommand.Short);
        }

        public void CoverAtMarketPriceUI()
        {
            CoverPosition("市價平倉");
        }

        /// <summary>商品查詢範圍：全部、股票、期貨輪替</summary>
        public void StockFuture()
        {
            // Cycles Unknow (all products) → 股票 → 期貨 → Unknow.
            iQueryProductType = (iQueryProductType == ProductType.Unknow) ? ProductType.股票 : (iQueryProductType == ProductType.股票) ? ProductType.期貨 : ProductType.Unknow;
            AddStatus("查詢" + ((iQueryProductType == ProductType.Unknow) ? "全部商品" : iQueryProductType.ToString()));
            // Re-assigning the current keyword re-runs the search with the new product type.
            up = _up;
        }

        /// <summary>
        /// 外部程式經命令管道送來的參數：Symbol=;Command=;StrategyInQty=;StrategyInUnit=;TakeBenefit=;StopLoss=;StrategyIn=;StInParameterA=(B、C、D);StrategyOut=;PreSendOrderEnable=
        /// </summary>
        public bool CommandHandler(string parameter)
        {
            try
            {
                // Pairs are separated by ';' and keys from values by '='. For example,
                // "StrategyInQty=2;Command=Long" sets two units in the current unit and sends a
                // market buy.
                CommandStructure tCommand = CommandStructure.String2JObject(parameter ?? string.Empty, ';', '=').ToObject<CommandStructure>();
                // The product switches first because the SelectedStock setter resets units,
                // monitors and strategies; every setting applied afterwards survives.
                if (!string.IsNullOrWhiteSpace(tCommand.Symbol))
                {
                    // An unknown symbol throws a TradingResponse, which the catch below turns into
                    // a status line and false.
                    SelectedStockQuery = QueryService.FindThinProductByKeyword(tCommand.Symbol, ProductType.Unknow) ?? throw new TradingResponse($"查無商品{tCommand.Symbol}", 999);
                    // If the full product lookup failed, the selection did not change, and none of
                    // the remaining settings are applied.
                    if (!_selectedStock.StockId.Equals(SelectedStockQuery.StockId))
                    {
                        return false;
                    }
                }
                // A missing or unparsable number leaves the current value untouched.
                if (decimal.TryParse(tCommand.StrategyInQty, out decimal tQty))
                {
                    iTradeUnitSet.DisplayUnit = tQty;
                }
                if (!string.IsNullOrWhiteSpace(tCommand.StrategyInUnit))
                {
                    // 萬 is accepted only for stocks. Any other unit text falls back to 張數 for
                    // stocks and 口數 for other products.
                    iTradeUnitSet.TradeUnit = ("萬".Equals(tCommand.StrategyInUnit) && _selectedStock.ProductType == ProductType.股票) ? TradeUnit.萬
                                            : (_selectedStock.ProductType == ProductType.股票) ? TradeUnit.張數 : TradeUnit.口數;
                    NotifyOfPropertyChange(nameof(UnitNameButton));
                }
                if (decimal.TryParse(tCommand.TakeBenefit, out decimal tTakeBenefit))
                {
                    // Setting a shift also arms that check.
                    MonitorTakeBenefitInput = tTakeBenefit;
                    CheckMonitorTakeBenefitValue = true;
                }
                if (decimal.TryParse(tCommand.StopLoss, out decimal tStopLoss))
                {
                    MonitorStopLoseInput = tStopLoss;
                    CheckMonitorStopLoseValue = true;
                }
                if (!string.IsNullOrWhiteSpace(tCommand.StrategyIn))
                {
                    // Matched by ID or by name. With no match the selection becomes null, and the
                    // enable below is refused.
                    SelectedStrategiesIn = StrategiesIn.FirstOrDefault(x => tCommand.StrategyIn.Equals(x.ID) || tCommand.StrategyIn.Equals(x.StrategyName));
                    if (SelectedStrategiesIn != null)
                    {
                        if (decimal.TryParse(tCommand.StInParameterA, out decimal tParameterA)) SelectedStrategiesIn.ParameterA = tParameterA;
                        if (decimal.TryParse(tCommand.StInParameterB, out decimal tParameterB)) SelectedStrategiesIn.ParameterB = tParameterB;
                        if (decimal.TryParse(tCommand.StInParameterC, out decimal tParameterC)) SelectedStrategiesIn.ParameterC = tParameterC;
                        if (decimal.TryParse(tCommand.StInParameterD, out decimal tParameterD)) SelectedStrategiesIn.ParameterD = tParameterD;
                    }
                    StrategiesInEnable = true;
                }
                if (!string.IsNullOrWhiteSpace(tCommand.StrategyOut))
                {
                    // Matched by ID or by StrategyIndex as text. With no match, enabling is
                    // refused with a status line.
                    SelectedStrategiesOut = StrategiesOut.FirstOrDefault(x => tCommand.StrategyOut.Equals(x.ID) || tCommand.StrategyOut.Equals(x.StrategyIndex.ToString()));
                    StrategiesOutEnable = true;
                }
                if (tCommand.PreSendOrderEnable)
                {
                    PreSendOrderEnable = true;
                }
                // The command runs last, after every setting above is in effect, and its result
                // becomes the return value. An unrecognised command returns false even though the
                // settings were already applied.
                if (!string.IsNullOrWhiteSpace(tCommand.Command))
                {
                    switch (Enum.TryParse(tCommand.Command, out TradingCommand tTradingCommand) ? tTradingCommand : TradingCommand.Unknow)
                    {
                        case TradingCommand.Long:
                        case TradingCommand.Short:
                            return SendMarketOrder(tTradingCommand);
                        case TradingCommand.CoverLong:
                        case TradingCommand.CoverShort:
                            return CoverPosition("命令平倉");
                        default:
                            return false;
                    }
                }
                // Also true when no command was given and only settings changed.
                return true;
            }
            catch (Exception ex)
            {
                iLogger.Error($"{iWindowNo} CommandHandler {parameter} {ex.Message}");
                AddStatus(ex.Message);
                return false;
            }
        }

        #endregion

        #region Orders

        private bool SendMarketOrder(TradingCommand aCommand)
        {
            // A market order passes the last price as both market value and order price. SendOrder
            // sets the restriction to MarketPrice unless FinalCheck chose one.
            return SendOrder(aCommand, TradingRestriction.None, MarketStockValue, OrderMotive.Ordinary);
        }

        /// <summary>組成委託（TradingFullOrder.FinalCheck 決定當沖、試撮與數量），送往使用中的帳號並登記其序號</summary>
        private bool SendOrder(TradingCommand aCommand, TradingRestriction aRestriction, decimal aPrice, OrderMotive aMotive)
        {
            try
            {
                bool tCover = aCommand == TradingCommand.CoverLong || aCommand == TradingCommand.CoverShort;
                // When day trading is on, a short entry on a stock that may only be bought first
                // is refused.
                if (DayTradeEnable && aCommand == TradingCommand.Short && iDayTradingType == DayTradingType.BuyThanSell && _selectedStock.ProductType == ProductType.股票)
                {
                    throw new TradingResponse($"{_selectedStock.DisplayName}僅可先買後賣", 999);
                }
                // A cover reuses the open position's margin type. An entry uses MarginDayTrade
                // when margin is on, and no margin otherwise.
                TradingFullOrder tOrder = new TradingFullOrder(_selectedStock)
                {
                    Margin = tCover ? iPositionUnit.Margin : (MarginTradeEnable ? Margin.MarginDayTrade : Margin.None)
                };
                // In 萬 the amount is converted to 千 at the current price; otherwise the entered
                // amount is used. The int cast below drops any fraction, so a converted amount
                // under one gives quantity 0.
                iTradeUnitSet.QtyOfOrder = (iTradeUnitSet.TradeUnit == TradeUnit.萬) ? Utility.UnitConverter(iTradeUnitSet.DisplayUnit, MarketStockValue, TradeUnit.千, TradeUnit.萬) : iTradeUnitSet.DisplayUnit;
                // A cover always uses the whole position quantity and ignores the entered amount.
                int tQuantity = tCover ? iPositionUnit.Quantity : (int)iTradeUnitSet.QtyOfOrder;
                tOrder.SetOrder(aCommand, MarketStockValue, aPrice, tQuantity, aRestriction, aMotive);
                tOrder.FinalCheck(DayTradeEnable, IsSimulate, tQuantity, tQuantity, TradeHandle.Ordinary);
                // Anything FinalCheck left unrestricted goes out as a market order.
                if (tOrder.Restriction == TradingRestriction.None)
                {
                    tOrder.Restriction = TradingRestriction.MarketPrice;
                }
                TradingResponse tResponse = iOrderService.SendOrder(tOrder, iOrderService.ActiveAccounts);
                // A zero status without a sequence number also counts as failure, because the
                // sequence number is the key for matching later reports.
                if (tResponse.StatusCode != 0 || string.IsNullOrEmpty(tResponse.SeqNumber))
                {
                    throw new TradingResponse(string.IsNullOrEmpty(tResponse.StatusMessage) ? $"{tOrder}未受理" : tResponse.StatusMessage, tResponse.StatusCode);
                }
                // The order is recorded before the response subscription, so a report for this key
                // finds its record in OrderResponseHandle.
                tOrder.OrderKey = tResponse.SeqNumber;
                iTradingOrderRecorder.Add(tOrder.OrderKey, tOrder);
                // Only ordinary orders block pre-orders; a pre-order does not set the in-flight
                // key.
                if (aMotive == OrderMotive.Ordinary)
                {
                    iOrderKeyInFlight = tOrder.OrderKey;
                }
                iOrderService.iOrderResponseQueue.Subscription(tOrder.OrderKey);
                // 30 marks the order as sent. OrderResponseHandle raises it to 60 on acceptance
                // and to 100 on a full fill.
                ProgressBarIndex = 30;
                AddStatus($"送單 {tOrder} 序號{tOrder.OrderKey}");
                return true;
            }
            catch (Exception ex)
            {
                iLogger.Error($"{iWindowNo} SendOrder {aCommand} {ex.Message}");
                // Failures do not propagate: they are logged, shown in a message box and reported
                // as false.
                OnMessage(ex.Message, "下單失敗");
                return false;
            }
        }

        /// <summary>市價平倉；有預先下單時先刪單，刪單回報後才送出平倉單</summary>
        private bool CoverPosition(string aReason)
        {
            AddStatus(aReason);
            // Open pre-orders are cancelled before covering. With none open, the market cover goes
            // out at once.
            List<string> tPreOrderKeys = iTradingOrderRecorder.FindOrderKeyList(OrderMotive.PreOrder).ToList();
            if (tPreOrderKeys.Count == 0)
            {
                return SendMarketOrder(CoverCommand());
            }
            // The cover is stored, and OrderResponseHandle runs it when a Cancel report arrives,
            // so it is sent only after the pre-order is gone.
            iTradingOrderRecorder.AddPostCancelStorage(() => SendMarketOrder(CoverCommand()));
            try
            {
                foreach (string eleKey in tPreOrderKeys)
                {
                    TradingResponse tCancel = iOrderService.CancelOrderByKeyNo(_selectedStock, eleKey, iOrderService.ActiveAccounts);
                    AddStatus($"刪單 {eleKey} {tCancel?.StatusMessage}");
                    // A null reply counts as success and waits for its cancel report.
                    if (tCancel != null && tCancel.StatusCode != 0)
                    {
                        throw tCancel;
                    }
                }
            }
            catch (TradingResponse tr)
            {
                // 刪單失敗不會有刪單回報：平倉單現在送出，不留給之後別的刪單
                OnMessage(tr.StatusMessage, "刪單失敗");
                // A rejected cancel produces no cancel report, so the stored cover runs here
                // instead.
                iTradingOrderRecorder.ExecPostCancelStorage();
            }
            // Returns true even when the cover is only stored for later. Exceptions other than
            // TradingResponse are not caught here.
            return true;
        }

        private TradingCommand CoverCommand()
        {
            // Any direction other than Buy, including a flat position, maps to CoverShort.
            return (iPositionUnit.TradingWay == TradingWay.Buy) ? TradingCommand.CoverLong : TradingCommand.CoverShort;
        }

        private void SendPreOrder()
        {
            // Sending needs the option on, an open position, no ordinary order still in the
            // recorder, and no other call in progress. These checks run before the Interlocked
            // flag is taken, so the flag is set only when a send is attempted, and the finally
            // block always clears it.
            if (!PreSendOrderEnable || iPositionUnit.Quantity == 0 || iTradingOrderRecorder.Find(iOrderKeyInFlight) != null || Interlocked.Exchange(ref iPreOrderSending, 1) == 1)
            {
                return;
            }
            try
            {
                // At most one pre-order at a time: none is sent while one is still recorded.
                if (iTradingOrderRecorder.FindOrderKeyList(OrderMotive.PreOrder).Count == 0)
                {
                    AddStatus($"預先下單 停利 {iMonitorTakeBenefit.MonitorValue}");
                    // A limit cover at the take-profit trigger price, tagged PreOrder so
                    // CoverPosition can find and cancel it.
                    SendOrder(CoverCommand(), TradingRestriction.LimitPrice, iMonitorTakeBenefit.MonitorValue, OrderMotive.PreOrder);
                }
            }
            finally
            {
                iPreOrderSending = 0;
            }
        }

        #endregion

        #region Monitors and Strategies

        private void ApplyMonitorDefaults()
        {
            // Default shifts come from the config for the current broker and product type.
            TradeShiftConf tConf = iUIConfig.BrokerConf.GetTradeShiftConf(iOrderService.Broker, _selectedStock.ProductType);
            iMonitorTakeBenefit.SetMonitorShift(tConf.TakeProfit.IndirectSetting, tConf.TakeProfit.Value);
            iMonitorStopLose.SetMonitorShift(tConf.StopLose.IndirectSetting, tConf.StopLose.Value);
            // The defaults may change the mode, so the percentage toggles are refreshed.
            NotifyOfPropertyChange(nameof(PercentModeInBenefit));
            NotifyOfPropertyChange(nameof(PercentModeInLose));
        }

        /// <summary>無部位時以現價為基準，上緣為停利值、下緣為停損值</summary>
        private bool ArmMonitorCommond(bool aValue)
        {
            if (!aValue)
            {
                return false;
            }
            // With no price yet there is no base, so arming is refused.
            if (MarketStockValue <= 0)
            {
                AddStatus("尚無報價，無法監控");
                return false;
            }
            // When flat, both monitors are rebased on the current price as if long. With a
            // position open, they keep the position price set in OpenPositionsReadyHandle.
            if (iPositionUnit.Quantity == 0)
            {
                iMonitorTakeBenefit.TradingWay = iMonitorStopLose.TradingWay = TradingWay.Buy;
                iMonitorTakeBenefit.SetBaseValue(MarketStockValue);
                iMonitorStopLose.SetBaseValue(MarketStockValue);
            }
            AddStatus($"監控 上緣{iMonitorTakeBenefit.MonitorValue} 下緣{iMonitorStopLose.MonitorValue}");
            // The returned value becomes the command flag, so a refused arming leaves the flag
            // off.
            return true;
        }

        private void CheckMonitorValues(decimal aPrice)
        {
            decimal tUpper = iMonitorTakeBenefit.MonitorValue;
            decimal tLower = iMonitorStopLose.MonitorValue;
            // With a position, only the take-profit and stop-loss checks apply; the flat-only
            // commands stay armed but are ignored.
            if (iPositionUnit.Quantity > 0)
            {
                bool tLong = iPositionUnit.TradingWay == TradingWay.Buy;
                // A long takes profit at or above the upper value and stops at or below the lower;
                // a short reverses both comparisons. Example: long with upper 105 and lower 97: a
                // tick at 105 covers as take-profit, and a tick at 97 as stop-loss. The flag is
                // cleared before covering, so later ticks do not cover again.
                if (CheckMonitorTakeBenefitValue && (tLong ? aPrice >= tUpper : aPrice <= tUpper))
                {
                    CheckMonitorTakeBenefitValue = false;
                    CoverPosition($"停利 {tUpper}");
                }
                else if (CheckMonitorStopLoseValue && (tLong ? aPrice <= tLower : aPrice >= tLower))
                {
                    CheckMonitorStopLoseValue = false;
                    CoverPosition($"停損 {tLower}");
                }
                return;
            }
            // When flat, the break above is checked before the break below. Buy wins over Sell
            // when both are armed. Both commands on the triggered side are cleared before sending,
            // so only one order goes out.
            if (aPrice >= tUpper && (MonitorCommondUpBuy || MonitorCommondUpSell))
            {
                TradingCommand tCommand = MonitorCommondUpBuy ? TradingCommand.Long : TradingCommand.Short;
                MonitorCommondUpBuy = MonitorCommondUpSell = false;
                AddStatus($"漲破 {tUpper}");
                SendMarketOrder(tCommand);
            }
            else if (aPrice <= tLower && (MonitorCommondDownBuy || MonitorCommondDownSell))
            {
                TradingCommand tCommand = MonitorCommondDownBuy ? TradingCommand.Long : TradingCommand.Short;
                MonitorCommondDownBuy = MonitorCommondDownSell = false;
                AddStatus($"跌破 {tLower}");
                SendMarketOrder(tCommand);
            }
        }

        /// <summary>啟用、停用時K棒重新累積；追漲停（價格到漲停價）市價買、追跌停（價格到跌停價）市價賣，其他策略的規則在 StrategyInModel</summary>
        private void SetStrategyInRule(StrategyInModel aStrategy)
        {
            // Clearing KBar restarts bar accumulation each time the strategy is enabled or
            // disabled.
            aStrategy.KBar = null;
            // The chase rules are installed only when the limit price is known (above 0);
            // otherwise the strategy keeps its own IsMatchFunc and parameters. Chasing limit-up
            // sets range A..B to UpLimit..MonitorUnit.MAXVALUE_Decimal. Chasing limit-down sets it
            // to 0..DownLimit.
            if (aStrategy.StrategyName == nameof(StrategyIn.追漲停市價買) && _selectedStock.UpLimit > 0)
            {
                aStrategy.IsMatchFunc = StrategyInModel.LongInRangeAB;
                aStrategy.ParameterA = _selectedStock.UpLimit;
                aStrategy.ParameterB = MonitorUnit.MAXVALUE_Decimal;
            }
            else if (aStrategy.StrategyName == nameof(StrategyIn.追跌停市價賣) && _selectedStock.DownLimit > 0)
            {
                aStrategy.IsMatchFunc = StrategyInModel.ShortInRangeAB;
                aStrategy.ParameterA = decimal.Zero;
                aStrategy.ParameterB = _selectedStock.DownLimit;
            }
        }

        private void CheckStrategies(decimal aPrice, TimeSpan aTime)
        {
            // StrategiesInEnable can only be true when the selected strategy has an ID, so
            // SelectedStrategiesIn is not null here.
            if (StrategiesInEnable)
            {
                TradingCommand tCommand = SelectedStrategiesIn.IsMatch(aPrice, aTime);
                if (tCommand == TradingCommand.Long || tCommand == TradingCommand.Short)
                {
                    AddStatus($"進場策略 {SelectedStrategiesIn}");
                    // Disabled before sending, so an entry strategy triggers one order.
                    StrategiesInEnable = false;
                    if (SelectedStrategiesIn.StrategyName.StartsWith("尾盤"))
                    {
                        // A strategy whose name starts with 尾盤 sends a limit order instead of a
                        // market order: at the limit-up price for a buy, or the limit-down price
                        // for a sell.
                        SendOrder(tCommand, TradingRestriction.LimitPrice, (tCommand == TradingCommand.Long) ? _selectedStock.UpLimit : _selectedStock.DownLimit, OrderMotive.Ordinary);
                    }
                    else
                    {
                        SendMarketOrder(tCommand);
                    }
                }
            }
            // Updated on every tick, even while the exit strategy is disabled. The previous time
            // is kept so the exit fires only when the strategy time lies in (previous tick, this
            // tick]. Example: with a 13:25 strategy and ticks at 13:24:59 and 13:25:00, it fires
            // on the second tick.
            TimeSpan tLastTickTime = iLastTickTime;
            iLastTickTime = aTime;
            // Needs an open position. Enabling guarantees a selected strategy with a non-zero
            // time.
            if (StrategiesOutEnable && iPositionUnit.Quantity > 0 && tLastTickTime < SelectedStrategiesOut.TimeSpan && SelectedStrategiesOut.TimeSpan <= aTime)
            {
                StrategiesOutEnable = false;
                CoverPosition($"出場策略 {SelectedStrategiesOut.StrategyName}");
            }
        }

        private void AiStopHandle(decimal aShiftValuePercentage)
        {
            // In percentage mode the stop shift becomes StopLosePercentage minus the given shift.
            // When the two are equal, e.g. 0.03 − 0.03 = 0, the stop sits at the base price, which
            // is the position price.
            iMonitorStopLose.SetMonitorShift(IndirectSetting.PercentageMode, OrderService.StopLosePercentage - aShiftValuePercentage);
            NotifyOfPropertyChange(nameof(PercentModeInLose));
            // The stop check is armed so the moved stop applies from the next tick.
            CheckMonitorStopLoseValue = true;
            AIMessage = $"AI停損啟動：停損移至{iMonitorStopLose.MonitorValue}";
        }

        #endregion

        #region Event Handlers

        public virtual void QueryStockUpdateHandle(TradingPriceNotify aTradingPriceNotify, bool aTickMode)
        {
            // Ignores quotes without a product, quotes for other products, and quotes with a
            // non-positive price.
            if (aTradingPriceNotify.Product == null || !_selectedStock.StockId.Equals(aTradingPriceNotify.Product.StockId) || aTradingPriceNotify.Close <= 0)
            {
                return;
            }
            decimal tPrice = aTradingPriceNotify.Close;
            // Price and position base are updated first, so the fee, the strategies and the
            // monitors all see this tick's price.
            MarketStockValue = tPrice;
            IsSimulate = aTradingPriceNotify.Simulative;
            iPositionUnit.SetBaseValue(tPrice);
            // Fee estimate for closing the open position at this price; 0 when flat.
            TradingFee = (iPositionUnit.Quantity > 0) ? OrderResultModel.TradingFee(iPositionUnit.StockId, iPositionUnit.TradingWay, tPrice, iPositionUnit.Price, iPositionUnit.Quantity) : 0;
            CheckStrategies(tPrice, aTradingPriceNotify.Time.TimeOfDay);
            CheckMonitorValues(tPrice);
        }

        /// <summary>此視窗送出的委託（依序號登記於 TradingOrderRecorder）的回報</summary>
        private void OrderResponseHandle(OrderResponseArgs aOrderResponseArgs)
        {
            OrderResultModel tResult = aOrderResponseArgs.OrderResultModel;
            TradingResponse tResponse = aOrderResponseArgs.TradingResponse;
            // Maps the report's key to this window's sequence number when the response queue knows
            // it, then looks up the record by that key, or else by matching the result.
            string tKey = iOrderService.iOrderResponseQueue.FindKeyNo(tResult.OrderKey) ?? tResult.OrderKey;
            TradingOrderRecord tRecord = iTradingOrderRecorder.Find(tKey) ?? iTradingOrderRecorder.Find(tResult);
            // Reports for orders this window did not send, such as those of other windows sharing
            // the services, are ignored.
            if (tRecord == null)
            {
                return;
            }
            tKey = tRecord.OrderKey;
            AddStatus($"{TradingWayModel.OrderRespondTypeToString(aOrderResponseArgs.OrderRespondType)} {tResult.DisplayName} {tResult.PositionType} {tResult.Quantity}@{tResult.Price} {tResponse?.StatusMessage}");
            // A failed reply drops the record. If it was the in-flight order, this also unblocks
            // SendPreOrder.
            if (tResponse != null && tResponse.StatusCode != 0)
            {
                iTradingOrderRecorder.Remove(tKey, out _);
                OnMessage(tResponse.StatusMessage, "委託失敗");
                return;
            }
            switch (aOrderResponseArgs.OrderRespondType)
            {
                case OrderRespondType.Accept:
                    // Pairs the sequence number with the report's OrderNo, so later reports keyed
                    // by OrderNo find the record.
                    iTradingOrderRecorder.AddKeyPair(tKey, tResult.OrderNo);
                    ProgressBarIndex = 60;
                    break;
                case OrderRespondType.Sold:
                    // Partial fills accumulate. For example, an order of 3 filled by 1 and then 2
                    // reaches 3 and is removed.
                    tRecord.SoldQuantity += tResult.Quantity;
                    if (tRecord.SoldQuantity >= tRecord.Quantity)
                    {
                        iTradingOrderRecorder.Remove(tKey, out _);
                        ProgressBarIndex = 100;
                        // Auto-arming applies only to entry orders, not to covers.
                        if (MonitorAfterSendOrderSuccess && (tRecord.Command == TradingCommand.Long || tRecord.Command == TradingCommand.Short))
                        {
                            CheckMonitorValuesAllUI = true;
                        }
                    }
                    break;
                case OrderRespondType.Cancel:
                    // The stored cover runs before the record is removed; this completes the
                    // two-step cover started in CoverPosition.
                    iTradingOrderRecorder.ExecPostCancelStorage();
                    iTradingOrderRecorder.Remove(tKey, out _);
                    break;
            }
        }

        /// <summary>部位更新：列出 OrderService.iOrderResults，此商品的部位成為停利停損的基準</summary>
        private void OpenPositionsReadyHandle(PositionPriority aPositionPriority)
        {
            // Reloads the whole list from the service each time. The first entry for this product
            // with a positive quantity is taken as the position.
            OrderResults = iOrderService.iOrderResults.Values.ToList();
            OrderResultModel tPosition = OrderResults.FirstOrDefault(x => _selectedStock.StockId.Equals(x.StockId) && x.Quantity > 0);
            // With no position, or one that iPositionUnit does not accept, the position is reset
            // to flat.
            if (tPosition == null || !iPositionUnit.SetOrderResult(tPosition))
            {
                iPositionUnit.Reset();
                return;
            }
            // The monitors follow the position's direction and use its price as base, so
            // take-profit and stop-loss are measured from that price.
            iMonitorTakeBenefit.TradingWay = iMonitorStopLose.TradingWay = tPosition.TradingWay;
            iMonitorTakeBenefit.SetBaseValue(tPosition.Price);
            iMonitorStopLose.SetBaseValue(tPosition.Price);
            // A changed position may make a pre-order possible.
            SendPreOrder();
        }

        private void UIMessageOrderHandle(UIMessageOrder aUIMessageOrder)
        {
            // Shows only broadcasts and messages addressed to this window number.
            if (aUIMessageOrder.Id == UIMessage.Broadcast || aUIMessageOrder.Id == iWindowNo)
            {
                AddStatus($"{aUIMessageOrder.Header}{aUIMessageOrder.Content}");
            }
        }

        private void MarginQtyInfoHandle(StockMarginInfo aStockMarginInfo)
        {
            if (_selectedStock.StockId.Equals(aStockMarginInfo.StockId))
            {
                AddStatus($"{aStockMarginInfo.DisplayName} 資{aStockMarginInfo.MarginQty} 券{aStockMarginInfo.ShortQty}");
            }
        }

        private void DayTradingTypeNotifyHandle(DayTradingTypeNotify aDayTradingTypeNotify)
        {
            if (_selectedStock.StockId.Equals(aDayTradingTypeNotify.StockId))
            {
                iDayTradingType = aDayTradingTypeNotify.DayTradingType;
                AddStatus($"當沖 {iDayTradingType}");
                // Re-assigning runs the setter's check with the new type, which switches day
                // trading off if the stock became Unavailable.
                DayTradeEnable = DayTradeEnable;
            }
        }

        private void Best5UpdateHandle(TradingBest5 aTradingBest5)
        {
            if (aTradingBest5.Product != null && _selectedStock.StockId.Equals(aTradingBest5.Product.StockId))
            {
                // A missing queue counts as 0.
                double tBid = aTradingBest5.BidQueue?.Sum() ?? 0;
                double tAsk = aTradingBest5.AskQueue?.Sum() ?? 0;
                // If both sides are empty, the previous value stays. Example: bids of 300 and asks
                // of 100 give 300 * 100 / 400 = 75.
                if (tBid + tAsk > 0)
                {
                    BuySellIndicator = tBid * 100 / (tBid + tAsk);
                }
            }
        }

        #endregion

        #region Misc

        private void AddStatus(string aLine)
        {
            iLogger.Info($"{iWindowNo} {aLine}");
            lock (iStatusLocker)
            {
                // Prepends, so the newest line is on top.
                _statusContent = $"{DateTime.Now:HH:mm:ss} {aLine}\r\n{_statusContent}";
            }
            // The notification is raised outside the lock.
            NotifyOfPropertyChange(nameof(StatusContent));
        }

        private void OnMessage(string aContent, string aTitle)
        {
            AddStatus($"{aTitle}：{aContent}");
            // Opened through Execute.OnUIThread, so the message box can be shown even when called
            // from a quote or report thread.
            Execute.OnUIThread(() => AsyncMessageBox.MessageAsync(WindowInstance, iWindowManager, aContent, aTitle));
        }

        public void Dispose()
        {
            // Removes all seven service subscriptions made in the constructor.
            iOrderService.OrderResponse -= OrderResponseHandle;
            iOrderService.OpenPositionsReadyEvent -= OpenPositionsReadyHandle;
            iOrderService.UIMessageOrderEvent -= UIMessageOrderHandle;
            iOrderService.OnMarginQtyInfoEvent -= MarginQtyInfoHandle;
            iQueryService.QueryStockUpdateEvent -= QueryStockUpdateHandle;
            iQueryService.DayTradingTypeNotify -= DayTradingTypeNotifyHandle;
            iQueryService.Best5UpdateEvent -= Best5UpdateHandle;
            // Finally calls SubscribingStocks with a null product for this window number.
            iQueryService.SubscribingStocks(null, iWindowNo, OnMessage);
        }

        #endregion
    }
}
