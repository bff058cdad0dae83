/*
 * Provides the broker-independent base for order services: it keeps the open positions, loads
 * shared trading defaults from file storage, and checks and adjusts orders before a subclass sends
 * them to a broker. Each subclass sets Broker after construction. That assignment looks up
 * PersonalID in AuthInformation, so the base constructor must have stored AuthInformation first.
 * Fill reports from a broker library go through the three-argument OnOrderResponseHandler, which
 * merges them into iOrderResults under iMergeLocker on a background task. OnOrderResponse then
 * queues each accepted response and raises OrderResponse to the UI. Static members hold the
 * defaults and product lists shared by every instance.
 */
namespace Core
{
    using Core.Interfaces;
    using NLog;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// 這是證券服務者
    /// </summary>
    public abstract class OrderService : IDisposable, iTradingAgent
    {
        /// <summary>
        /// 現在券商
        /// </summary>
        public Broker Broker
        {
            get
            {
                return this._broker;
            }

            set
            {
                this._broker = value;
                // Reads this.AuthInformation, so AuthInformation must be assigned before Broker is
                // set or this throws; when no login entry matches the broker, PersonalID becomes
                // an empty string rather than keeping a stale value.
                LoginInfo tLoginInfo = this.AuthInformation.iLoginInfoList.Find(x => x.Broker == this.Broker);
                if (tLoginInfo == null)
                {
                    this.PersonalID = string.Empty;
                }
                else
                {
                    this.PersonalID = tLoginInfo.PersonalID;
                }
            }
        }

        public string PersonalID { get; set; }

        public AuthInformation AuthInformation { get; set; }

        public List<AccountDetail> AccountInfoList { get; set; }

        public List<AccountDetail> ActiveAccounts { get; set; }

        /// <summary>
        /// Open positions keyed by OrderResultModel.GetRecordId. Filled orders and open-interest
        /// reports are merged into it, and SendOrder reads it to validate closing orders.
        /// </summary>
        public ConcurrentDictionary<string, OrderResultModel> iOrderResults;

        /// <summary>
        /// Cleared once a fill has been merged, so later code can tell that positions were updated
        /// from fills rather than only from a full position query.
        /// </summary>
        protected bool iFullPositionsReadyMode = true;

        /// <summary>
        /// Serialises merges into iOrderResults; the fill handler waits at most one second for it.
        /// </summary>
        protected object iMergeLocker = new object();

        private Broker _broker = Broker.Unknow;

        protected virtual Logger iLogger { get; set; } = LogManager.GetCurrentClassLogger();

        public OrderResponseQueue iOrderResponseQueue { get; set; }

        /// <summary>
        /// These statics are shared by every OrderService; each constructor call overwrites them
        /// from stored settings, so the last service built decides the values.
        /// </summary>
        public static decimal TakeProfitPercentage = 0.085m;

        public static decimal StopLosePercentage = 0.022m;

        public static StrategyOut DefultStrategyOut = StrategyOut.時間平倉1310;

        public static string DefaultStockAccount = string.Empty;

        public static string DefaultFutureAccount = string.Empty;

        /// <summary>
        /// Product table searched by GetIncrement and FindOverseaProductByNo; both see an empty
        /// list until something fills it.
        /// </summary>
        public static List<TradingProduct> iOverseaTradingProducts = new List<TradingProduct>();

        /// <summary>
        /// 各商品交易時間不同，目前用這個方式來決定是於交易時間內
        /// </summary>
        /// <returns></returns>
        public virtual bool IsTradingTime()
        {
            // Both bounds are compared strictly, so exactly 08:45 or 13:45 counts as outside the
            // stock session.
            TimeSpan tTimeForStockBegin = new TimeSpan(8, 45, 0);

            TimeSpan tTimeForStockEnd = new TimeSpan(13, 45, 0);

            TimeSpan tTimeForFutureBegin = new TimeSpan(15, 00, 0);

            // The futures window crosses midnight: its end is earlier in the day than its start,
            // so the check below joins the two halves with OR.
            TimeSpan tTimeForFutureEnd = new TimeSpan(5, 00, 0);

            TimeSpan now = DateTime.Now.TimeOfDay;

            if (TimeSpan.Compare(now, tTimeForStockBegin) > 0 && TimeSpan.Compare(now, tTimeForStockEnd) < 0)
            {
                return true;
            }

            // For example, 02:00 is earlier than 05:00 and 16:00 is later than 15:00, so both
            // count as trading time; 14:00 fails both checks and returns false.
            if (TimeSpan.Compare(now, tTimeForFutureBegin) > 0 || TimeSpan.Compare(now, tTimeForFutureEnd) < 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the tick size of the first product whose StockId equals aStockId exactly, or 1
        /// when no product matches.
        /// </summary>
        public static decimal GetIncrement(string aStockId, decimal aValue)
        {
            TradingProduct tTradingProduct = iOverseaTradingProducts.Find(x => x.StockId.Equals(aStockId));
            if (tTradingProduct != null)
            {
                return tTradingProduct.TickSize;
            }

            return 1;
        }

        public static IList<string> InitQueryStocks()
        {
            // Builds the quote query list. It starts with up to 30 trimmed custom entries, then
            // adds two monthly MTX and TX contracts and two products from each of five option
            // keyword groups.
            List<string> tResult = Encrypt.GetStringListFromFile("自定義商品列表");
            int tCustomLimit = 30;
            if (tResult.Count > 0)
            {
                for (int tIndex = 0; tIndex < (tResult.Count > tCustomLimit ? tCustomLimit : tResult.Count); tIndex++)
                {
                    tResult[tIndex] = tResult[tIndex].Trim();
                }
                // Entries past the 30th are dropped without being trimmed, because the loop above
                // only trims the first 30.
                if (tResult.Count > tCustomLimit) tResult.RemoveRange(tCustomLimit, tResult.Count - tCustomLimit);
            }

            // 自動化交易商品辨認規則加入查詢清單
            DateTime tToday = DateTime.Today;
            // Walks forward from the 15th to the first Wednesday on or after it, which is always
            // the month's third Wednesday, because the 15th to the 21st covers every weekday once.
            DateTime tStartDay = new DateTime(tToday.Year, tToday.Month, 15);
            for (; tStartDay.DayOfWeek != DayOfWeek.Wednesday; tStartDay = tStartDay.AddDays(1))
            {
            }

            int tMonthOffset;
            // Up to and including that Wednesday, the current month comes first. After it, the
            // list starts at next month, so on the 20th with the cutoff on the 19th, month 03
            // yields MTX04, MTX05, TX04 and TX05.
            if (tToday <= tStartDay)
            {
                tMonthOffset = 0;
            }
            else
            {
                tMonthOffset = 1;
            }

            for (int tIndex = tMonthOffset; tIndex < tMonthOffset + 2; tIndex++)
            {
                // AddMonths rolls the year over, so month 12 with offset 1 gives "01".
                string tMonth = tToday.AddMonths(tIndex).ToString("MM");
                tResult.Add($"MTX{tMonth}");
            }

            for (int tIndex = tMonthOffset; tIndex < tMonthOffset + 2; tIndex++)
            {
                string tMonth = tToday.AddMonths(tIndex).ToString("MM");
                tResult.Add($"TX{tMonth}");
            }

            foreach (string tOptionSuffix in new string[] { "O", "1", "2", "4", "5" })
            {
                // Only the first two matches are added, and only when at least two are returned;
                // groups with fewer matches add nothing.
                List<ThinProduct> tThinProducts = QueryService.FindThinProductsByKeyword("TX" + tOptionSuffix, ProductType.選擇權);
                if (tThinProducts != null && tThinProducts.Count >= 2)
                {
                    tResult.Add(tThinProducts[0]?.StockId);
                    tResult.Add(tThinProducts[1]?.StockId);
                }
            }

            return tResult;
        }

        public static string CurrentMonth()
        {
            DateTime tToday = DateTime.Today;
            // Same third-Wednesday cutoff as InitQueryStocks, returning just the two-digit month
            // of the nearer contract.
            DateTime tStartDay = new DateTime(tToday.Year, tToday.Month, 15);
            for (; tStartDay.DayOfWeek != DayOfWeek.Wednesday; tStartDay = tStartDay.AddDays(1))
            {
            }

            int tMonthOffset;
            if (tToday <= tStartDay)
            {
                tMonthOffset = 0;
            }
            else
            {
                tMonthOffset = 1;
            }

            return tToday.AddMonths(tMonthOffset).ToString("MM");
        }

        public static TradingProduct FindOverseaProductByNo(string keyword)
        {
            // Expects "exchange,number". Any other number of comma parts, or a blank number,
            // returns null.
            string[] tParams = keyword.Split(',');
            if (tParams.Length == 2)
            {
                string tExchange = tParams[0];
                string tStockNumber = tParams[1];
                if (string.IsNullOrWhiteSpace(tStockNumber))
                {
                    return null;
                }

                // Candidates are products whose DisplayName contains the number or whose StockId
                // starts with it; the checks below pick from them in decreasing strictness.
                List<TradingProduct> tMatched = iOverseaTradingProducts.FindAll(x => x.DisplayName.Contains(tStockNumber) || x.StockId.StartsWith(tStockNumber));

                if (tMatched.Count > 0)
                {
                    // Order of preference: same exchange with a StockId prefix, then any StockId
                    // prefix, then a DisplayName prefix, then a DisplayName containing the number.
                    // For "X,AB", an AB-prefixed product on exchange X wins over one elsewhere.
                    TradingProduct tTradingProduct = tMatched.Find(x => x.StockExchange.Equals(tExchange) && x.StockId.StartsWith(tStockNumber));
                    if (tTradingProduct != null)
                    {
                        return tTradingProduct;
                    }

                    tTradingProduct = tMatched.Find(x => x.StockId.StartsWith(tStockNumber));
                    if (tTradingProduct != null)
                    {
                        return tTradingProduct;
                    }

                    tTradingProduct = tMatched.Find(x => x.DisplayName.StartsWith(tStockNumber));

                    if (tTradingProduct != null)
                    {
                        return tTradingProduct;
                    }

                    tTradingProduct = tMatched.Find(x => x.DisplayName.Contains(tStockNumber));

                    if (tTradingProduct != null)
                    {
                        return tTradingProduct;
                    }
                }
            }

            return null;
        }

        public virtual event Action<PositionPriority> OpenPositionsReadyEvent;

        public virtual event Action<OrderResponseArgs> OrderResponse;

        public virtual event Action<StockMarginInfo> OnMarginQtyInfoEvent;

        public virtual event Action<UIMessageOrder> UIMessageOrderEvent;

        public event Func<string, ProductType, iTradingProductDetail> FindTradingProductByKeyWord;

        /// <summary>
        /// Each setting below takes the first non-blank stored line. When the entry is missing or
        /// cannot be parsed, the current static default is written back so the next start finds a
        /// value.
        /// </summary>
        public OrderService(AuthInformation aAccountInformation)
        {
            this.AccountInfoList = new List<AccountDetail>();
            this.ActiveAccounts = new List<AccountDetail>();
            this.iOrderResponseQueue = new OrderResponseQueue();
            string tStorage = string.Empty;
            string tKey = "股票停利百分比";

            try
            {
                // If no non-blank line exists, Find returns null and the else branch saves the
                // default; a parse failure takes the catch path to the same result.
                tStorage = Encrypt.GetStringListFromFile(tKey).Find(str => !string.IsNullOrWhiteSpace(str));
                if (tStorage != null)
                {
                    OrderService.TakeProfitPercentage = decimal.Parse(tStorage);
                }
                else
                {
                    Encrypt.SaveStringToFile(tKey, OrderService.TakeProfitPercentage.ToString());
                }
            }
            catch (Exception ex)
            {
                Encrypt.SaveStringToFile(tKey, OrderService.TakeProfitPercentage.ToString());
            }

            // -----
            tKey = "股票停損百分比";

            try
            {
                tStorage = Encrypt.GetStringListFromFile(tKey).Find(str => !string.IsNullOrWhiteSpace(str));
                if (tStorage != null)
                {
                    OrderService.StopLosePercentage = decimal.Parse(tStorage);
                }
                else
                {
                    Encrypt.SaveStringToFile(tKey, OrderService.StopLosePercentage.ToString());
                }
            }
            catch (Exception ex)
            {
                Encrypt.SaveStringToFile(tKey, OrderService.StopLosePercentage.ToString());
            }

            // -----
            tKey = "證券預設帳號";

            try
            {
                tStorage = Encrypt.GetStringListFromFile(tKey).Find(str => !string.IsNullOrWhiteSpace(str));
                if (tStorage != null)
                {
                    OrderService.DefaultStockAccount = tStorage;
                }
                else
                {
                    // Throwing here routes a missing account into the catch block, which saves the
                    // current default account.
                    throw new Exception("Null List");
                }
            }
            catch (Exception ex)
            {
                Encrypt.SaveStringToFile(tKey, OrderService.DefaultStockAccount.ToString());
            }

            // -----
            tKey = "期貨預設帳號";

            try
            {
                tStorage = Encrypt.GetStringListFromFile(tKey).Find(str => !string.IsNullOrWhiteSpace(str));
                if (tStorage != null)
                {
                    OrderService.DefaultFutureAccount = tStorage;
                }
                else
                {
                    throw new Exception("Null List");
                }
            }
            catch (Exception ex)
            {
                Encrypt.SaveStringToFile(tKey, OrderService.DefaultFutureAccount.ToString());
            }

            // -----
            tKey = "策略出場時間點";

            try
            {
                tStorage = Encrypt.GetStringListFromFile(tKey).Find(str => !string.IsNullOrWhiteSpace(str));
                if (tStorage != null)
                {
                    // Matches the stored text against the enum names and takes the matching
                    // position as the StrategyOut value; a text that matches no name throws and
                    // the default is saved instead.
                    Array tNames = Enum.GetNames(typeof(StrategyOut));
                    bool tIsSuccess = false;
                    for (int i = 0; i < tNames.Length; i++)
                    {
                        if (tNames.GetValue(i).Equals(tStorage))
                        {
                            OrderService.DefultStrategyOut = (StrategyOut)i;
                            tIsSuccess = true;
                        }
                    }

                    if (!tIsSuccess)
                    {
                        throw new Exception("Not Match");
                    }
                }
                else
                {
                    throw new Exception("Null List");
                }
            }
            catch (Exception ex)
            {
                Encrypt.SaveStringToFile(tKey, OrderService.DefultStrategyOut.ToString());
            }

            // AuthInformation and iOrderResults are set before LinkServicesLibery, so an override
            // can use them. A subclass that sets Broker in its own constructor runs after this
            // point and can rely on AuthInformation being present.
            this.userAccountNoSelected = true;
            this.AuthInformation = aAccountInformation;
            this.iOrderResults = new ConcurrentDictionary<string, OrderResultModel>();
            this.LinkServicesLibery();
            // Subscribes through the virtual accessor, so a subclass that overrides this event
            // gets a no-op handler too, and invoking it without a null check cannot throw.
            this.OnMarginQtyInfoEvent += (ele) => { };
            // Responses the queue releases come back through the one-argument handler and are
            // raised as OrderResponse.
            this.iOrderResponseQueue.OrderResultResponse += this.OnOrderResponseHandler;
        }

        public virtual void LinkServicesLibery()
        {
        }

        public virtual void SetTradingAccount()
        {
        }

        // ------------------------------
        public virtual TradingResponse CancelOrderByKeyNo(iTradingProduct aTradingProduct, string strSeqNo, List<AccountDetail> aTradeAccounts)
        {
            // Default for brokers without cancellation: returns, rather than throws, a response
            // carrying code 999.
            return new TradingResponse($"{OrderServiceInfo()}券商不支持刪單功能", 999);
        }

        public virtual void Dispose()
        {
        }

        /// <summary>
        /// [Require] is come from  Trader(UI) is in monitor page
        /// </summary>
        /// <returns></returns>
        public virtual bool InMoniterPage()
        {
            return true;
        }

        // 預先下單功能支援
        public virtual bool PreOrderSupported()
        {
            return false;
        }

        public virtual string OrderServiceInfo()
        {
            return string.Empty;
        }

        public virtual bool CheckingStatus()
        {
            return true;
        }

        public virtual void GetOpenInterest(List<AccountDetail> aTradeAccounts, bool FullPositionsReadyMode = false, UIMessage aUIMessage = null)
        {
        }

        protected bool SuccessOfReturning(int returnCode)
        {
            // A return code of 0 means success; any other code counts as failure.
            return returnCode == 0 ? true : false;
        }

        protected bool TestDecimalStingBiggerThanZero(string wordString)
        {
            // Decimal.Parse throws on text that is not a number, so callers must pass numeric
            // strings.
            return Decimal.Parse(wordString) > 0 ? true : false;
        }

        private string GetDataFromOrderResultSet(string wordString)
        {
            // Returns the text between the first and second '=': "Qty=5" gives "5" and "A=B=C"
            // gives "B". Text without '=' throws IndexOutOfRangeException.
            return wordString.Split('=')[1];
        }

        // -----------------
        public virtual TradingResponse SendOrder(TradingOrder aTradingOrder, List<AccountDetail> aTradeAccounts)
        {
            // Closing orders are checked against iOrderResults first, and each failure is thrown
            // as a TradingResponse with code 999. Subclasses call this before sending to the
            // broker.
            switch (aTradingOrder.Command)
            {
                case TradingCommand.CoverLong:
                case TradingCommand.CoverShort:
                    OrderResultModel tTempOrderResultModel = null;
                    this.iOrderResults.TryGetValue(OrderResultModel.GetRecordId(aTradingOrder), out tTempOrderResultModel);
                    if (tTempOrderResultModel == null)
                    {
                        throw new TradingResponse($"執行平倉但無{aTradingOrder.DisplayName}庫存，取消送單", 999);
                    }

                    // A position held in the same direction as the closing order means there is
                    // nothing opposite to close.
                    if (tTempOrderResultModel.TradingWay == aTradingOrder.TradingWay)
                    {
                        throw new TradingResponse($"執行平倉但無{aTradingOrder.DisplayName}可平倉部位，取消送單", 999);
                    }

                    // For example, holding 3 lots and asking to close 5 throws; closing 3 or fewer
                    // passes.
                    if (tTempOrderResultModel.Quantity < aTradingOrder.Quantity)
                    {
                        throw new TradingResponse($"執行平倉{aTradingOrder.Quantity}張但{aTradingOrder.DisplayName}可平倉部位{tTempOrderResultModel.Quantity}張，取消送單", 999);
                    }

                    break;
                default:
                    break;
            }

            // Day-trade margin is mapped per side and written back into the caller's order: Long
            // and CoverShort become MarginTrading, every other command becomes ShortSelling.
            switch (aTradingOrder.Command)
            {
                case TradingCommand.Long:
                case TradingCommand.CoverShort:
                    if (aTradingOrder.Margin == Margin.MarginDayTrade)
                    {
                        aTradingOrder.Margin = Margin.MarginTrading;
                    }

                    break;
                default:
                    if (aTradingOrder.Margin == Margin.MarginDayTrade)
                    {
                        aTradingOrder.Margin = Margin.ShortSelling;
                    }

                    break;
            }

            // Returns null on success; only the derived override produces a real TradingResponse.
            return null;
        }

        public virtual bool MarginQtyInfo(iTradingProduct aTradingProduct, List<AccountDetail> aTradeAccounts)
        {
            return false;
        }

        /// <summary>
        /// 供 LibraryCapital  ，凱基 return Result Transfer to UI 
        /// </summary>
        /// <param name="aOrderResponseArgs"></param>
        public virtual void OnOrderResponseHandler(OrderResponseArgs aOrderResponseArgs)
        {
            this.OrderResponse?.Invoke(aOrderResponseArgs);
        }

        /// <summary>
        ///  供OnOrderResponseHandler 使用
        /// </summary>
        /// <param name="aOrderResultModel"></param>
        /// <param name="aOrderRespondType"></param>
        /// <param name="aTradingResponse"></param>
        public void OnOrderResponse(OrderResultModel aOrderResultModel, OrderRespondType aOrderRespondType, TradingResponse aTradingResponse)
        {
            // Only successful responses whose OrderKey the queue is not already subscribed to are
            // queued; every response is still raised directly below.
            if (!this.iOrderResponseQueue.IsSubscription(aOrderResultModel.OrderKey))
            {
                if (aTradingResponse.StatusCode == 0)
                {
                    this.iOrderResponseQueue.TryAdd(new OrderResponseArgs(aOrderResultModel, aOrderRespondType, aTradingResponse));
                }
            }

            this.OrderResponse?.Invoke(new OrderResponseArgs(aOrderResultModel, aOrderRespondType, aTradingResponse));
        }

        public virtual void RequestKeyKeeper(string tRequestNo, string tKeyNo)
        {
            // Stores the pairing of request number and key number so CancelOrderByKeyNo can find
            // the request number later.
            this.iOrderResponseQueue.RequestKeyKeeper(tRequestNo, tKeyNo);
        }

        public virtual void OnUIMessageOrder(UIMessageOrder aUIMessageOrder)
        {
            this.UIMessageOrderEvent?.Invoke(aUIMessageOrder);
        }

        public virtual void OnOpenPositionsReadyEvent(PositionPriority aPositionPriority)
        {
            this.OpenPositionsReadyEvent?.Invoke(aPositionPriority);
        }

        public virtual iTradingProductDetail OnFindStockChineseNameById(string aStockNo)
        {
            // Resolves product details through whoever handles FindTradingProductByKeyWord, with
            // an unknown product type; returns null when nothing is subscribed.
            return FindTradingProductByKeyWord?.Invoke(aStockNo, ProductType.Unknow);
        }

        protected void OnOrderResponseHandler(OrderResultModel aOrderResultModel, OrderRespondType aOrderRespondType, TradingResponse aTradingResponse)
        {
            // Only fills (Sold) change positions; the merge runs on a pool task, so
            // OnOrderResponse below may run before iOrderResults reflects this fill.
            if (aOrderRespondType == OrderRespondType.Sold)
            {
                Task.Factory.StartNew(() =>
                {
                    // If the lock is not obtained within one second, this fill is logged and not
                    // merged.
                    if (Monitor.TryEnter(this.iMergeLocker, 1000))
                    {
                        try
                        {
                            OrderResultModel.MergeIntoList(this.iOrderResults, aOrderResultModel);

                            this.iFullPositionsReadyMode = false;
                            // The high-priority positions-ready event is raised on its own task so
                            // listeners do not run while iMergeLocker is held.
                            Task.Factory.StartNew(() =>
                            {
                                this.OnOpenPositionsReadyEvent(PositionPriority.High);
                            });
                        }
                        finally
                        {
                            Monitor.Exit(this.iMergeLocker);
                        }
                    }
                    else
                    {
                        this.iLogger.Error($"{this.Broker} OnOrderResponseHandler Timeout");
                    }
                });
            }

            this.OnOrderResponse(aOrderResultModel, aOrderRespondType, aTradingResponse);
        }

        protected bool userAccountNoSelected;
    }
}
