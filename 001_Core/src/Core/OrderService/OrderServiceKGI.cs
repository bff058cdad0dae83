/*
 * Connects the base order service to LibraryKGI. Orders, cancels and margin queries are forwarded
 * to the library. Fills and position reports coming back from the library are turned into entries
 * in iOrderResults. A position refresh starts in GetOpenInterest, which resets a report counter
 * and issues a stock query and a futures query. Each report the library sends back arrives in
 * OpenPositionsReadyEventHandler. There the first report of a cycle clears the positions, and each
 * later one merges into them. Once both reports are in, the normal-priority positions-ready event
 * is raised. Cancelling relies on the request number recorded earlier through RequestKeyKeeper.
 */
namespace Core
{
    using Core.Interfaces;
    using Intelligence;
    using NLog;
    using Package;
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;

    public class OrderServiceKGI : OrderService
    {
        protected override Logger iLogger { get; set; } = LogManager.GetLogger("KGI");

        private AccountDetail iTempStockAccountDetail = new AccountDetail();

        private AccountDetail iTempOverseaAccountDetail = new AccountDetail();

        /// <summary>
        /// Makes report handling one at a time; a report that waits more than a second is logged
        /// and skipped.
        /// </summary>
        private object iPositionsReadyLocker = new object();

        // =========

        public IList<OrderResultModel> iOrderResultsTemp;

        /// <summary>
        /// Number of position reports received since the last GetOpenInterest call; 0 means the
        /// next report starts a fresh position set.
        /// </summary>
        private int iOpenInterestReportTime;
        /// <summary>
        /// The base constructor's no-op subscription lands on this overriding event, which keeps
        /// the forwarding lambda below from invoking null.
        /// </summary>
        public override event Action<StockMarginInfo> OnMarginQtyInfoEvent;

        public OrderServiceKGI(AuthInformation aAccountInformation) : base(aAccountInformation)
        {
            // Set after base construction so the Broker setter finds AuthInformation and fills
            // PersonalID.
            this.Broker = Broker.KGI;

            // The library's events are static, so every instance constructed adds its own
            // handlers.
            LibraryKGI.OnOrderResponse += this.OnOrderResponseHandler;
            LibraryKGI.OpenPositionsReadyEvent += this.OpenPositionsReadyEventHandler;

            LibraryKGI.OnMarginQtyInfoEvent += (ele) =>
            {
                this.OnMarginQtyInfoEvent.Invoke(ele);
            };

            LibraryKGI.RequestKeyKeeper += this.RequestKeyKeeper;

            this.AccountInfoList.Clear();
            // Replaces any accounts with those the library reports; ActiveAccounts stays empty
            // until something selects from this list.
            this.AccountInfoList.AddRange(LibraryKGI.GetAccounts());
        }

        private void OpenPositionsReadyEventHandler(DT aDT)
        {
            if (Monitor.TryEnter(iPositionsReadyLocker, 1000))
            {
                try
                {
                    OpenPositionsReadyEventHandlerCore(aDT);
                }
                catch (Exception ex)
                {
                    iLogger.Error($"OpenPositionsReadyEventHandlerCore Exception {ex.Message}");
                }
                finally
                {
                    Monitor.Exit(iPositionsReadyLocker);
                }
            }
            else
            {
                iLogger.Error($"OpenPositionsReadyEventHandler Timeout");
            }
        }

        private void OpenPositionsReadyEventHandlerCore(DT aDT)
        {
            // The first report after GetOpenInterest clears positions collected from earlier
            // fills. Later reports in the same cycle merge into what the first one rebuilt.
            if (this.iOpenInterestReportTime == 0)
            {
                this.iOrderResults.Clear();
            }

            string tStockId = string.Empty;
            switch (aDT)
            {
                case DT.p004308:

                    // Stock report: each row whose symbol resolves to a product becomes a
                    // position, and rows that do not resolve are skipped.
                    this.iOpenInterestReportTime++;
                    foreach (PT04308_1 tStockPosition in LibraryKGI.list4308)
                    {
                        DateTime tResponseTime = TCommonUtility.ParseDateTime(tStockPosition.TradeDate, string.Empty);
                        iLogger.Info($"{this.GetType()}-{"GetOpenInterest"}-ID[{tStockPosition.Symbol}]");
                        iTradingProductDetail tStockVerbose = this.OnFindStockChineseNameById(tStockPosition.Symbol);
                        if (tStockVerbose == null)
                        {
                            continue;
                        }

                        // Shares are converted to lots with banker's rounding: QTY 2500 gives 2.5,
                        // which rounds to 2, while 3500 gives 3.5, which rounds to 4. The absolute
                        // value keeps the quantity positive.
                        int tVolume = Math.Abs((int)Math.Round(Decimal.Parse(tStockPosition.QTY) / 1000, 0));
                        Margin tMargin = Margin.None;
                        TradingWay tTradingWay = TradingWay.Buy;
                        decimal tLastPrice = Decimal.Parse(tStockPosition.PRICE);
                        // "S" means a plain sell, "3" a buy on MarginTrading and "4" a sell on
                        // ShortSelling; any other value stays a buy without margin.
                        switch (tStockPosition.ordClass)
                        {
                            case "S":
                                tTradingWay = TradingWay.Sell;
                                break;
                            case "3":
                                tTradingWay = TradingWay.Buy;
                                tMargin = Margin.MarginTrading;
                                break;
                            case "4":
                                tTradingWay = TradingWay.Sell;
                                tMargin = Margin.ShortSelling;
                                break;
                            default:
                                break;
                        }

                        OrderResultModel tOrderResultModel = new OrderResultModel(tStockVerbose);
                        tOrderResultModel.TradingWay = tTradingWay;
                        tOrderResultModel.Price = tLastPrice;
                        tOrderResultModel.Quantity = tVolume;
                        tOrderResultModel.Margin = tMargin;
                        tOrderResultModel.CreateTime = tResponseTime;
                        tOrderResultModel.TradeDate = tResponseTime;

                        OrderResultModel.MergeIntoList(this.iOrderResults, tOrderResultModel);
                    }

                    break;
                case DT.p001616:
                    this.iOpenInterestReportTime++;
                    foreach (P001616_2 tFuturePosition in LibraryKGI.list1616)
                    {
                        // Futures rows are converted back to the StockId format used for product
                        // lookup; these positions always carry MarginTrading and get no trade
                        // dates.
                        tStockId = KGIIdToCapitalIdConverter.StockIdConvertBack(tFuturePosition.ComID, tFuturePosition.ComYM, tFuturePosition.ComType);
                        iLogger.Info($"{this.GetType()}-{"GetOpenInterest"}-ID[{tStockId}]");
                        iTradingProductDetail tStockVerbose = this.OnFindStockChineseNameById(tStockId);
                        if (tStockVerbose == null)
                        {
                            continue;
                        }

                        int tVolume = Math.Abs(int.Parse(tFuturePosition.OTQty));
                        Margin tMargin = Margin.MarginTrading;
                        TradingWay tTradingWay = TradingWay.Buy;
                        decimal tLastPrice = Decimal.Parse(tFuturePosition.DealPrice);

                        if (tFuturePosition.BS.Equals("S"))
                        {
                            tTradingWay = TradingWay.Sell;

                            tLastPrice = Decimal.Parse(tFuturePosition.DealPrice);
                        }

                        OrderResultModel tOrderResultModel = new OrderResultModel(tStockVerbose);
                        tOrderResultModel.TradingWay = tTradingWay;
                        tOrderResultModel.Price = tLastPrice;
                        tOrderResultModel.Quantity = tVolume;
                        tOrderResultModel.Margin = tMargin;
                        OrderResultModel.MergeIntoList(this.iOrderResults, tOrderResultModel);
                    }

                    break;
            }

            // Raised once both the stock and futures reports have arrived. Any further report
            // without a new GetOpenInterest call also raises it, without clearing first.
            if (this.iOpenInterestReportTime >= 2)
            {
                this.OnOpenPositionsReadyEvent(PositionPriority.Normal);
            }
        }

        /// <summary>
        /// Feeds three successful responses for one OrderKey through the fill handler: an Accept of
        /// 8 lots, then two Sold reports of 4. Only the two Sold reports are merged into positions.
        /// </summary>
        public void TEST_A()
        {
            var tTradingResponse = new TradingResponse("", 999);
            tTradingResponse.SeqNumber = "2020032398";
            tTradingResponse.StatusCode = 0;
            var t1Order = new OrderResultModel() { StockId = "2603", OrderKey = "2020032398", OrderNo = "Y00OC", Quantity = 8, Price = 138, TradingWay = TradingWay.Buy, Margin = Margin.None, AccountNo = "1234567", CreateTime = new DateTime(2022, 1, 7, 9, 15, 01), TradeDate = new DateTime(2022, 1, 7), MsgNo = "20220107091501284", ExecutionNo = "Y00OC", RespondType = OrderRespondType.Accept, Agent = "827", ProductType = ProductType.股票 };
            OnOrderResponseHandler(t1Order, t1Order.RespondType, tTradingResponse);

            tTradingResponse = new TradingResponse("", 999);
            tTradingResponse.SeqNumber = "2020032398";
            tTradingResponse.StatusCode = 0;
            var t2Order = new OrderResultModel() { StockId = "2603", OrderKey = "2020032398", OrderNo = "Y00OC", Quantity = 4, Price = 138, TradingWay = TradingWay.Buy, Margin = Margin.None, AccountNo = "1234567", CreateTime = new DateTime(2022, 1, 7, 9, 15, 02), TradeDate = new DateTime(2022, 1, 7), MsgNo = "20220107091501315", ExecutionNo = "Y00OC", RespondType = OrderRespondType.Sold, Agent = "827", ProductType = ProductType.股票 };
            OnOrderResponseHandler(t2Order, t2Order.RespondType, tTradingResponse);

            tTradingResponse = new TradingResponse("", 999);
            tTradingResponse.SeqNumber = "2020032398";
            tTradingResponse.StatusCode = 0;
            var t3Order = new OrderResultModel() { StockId = "2603", OrderKey = "2020032398", OrderNo = "Y00OC", Quantity = 4, Price = 138, TradingWay = TradingWay.Buy, Margin = Margin.None, AccountNo = "1234567", CreateTime = new DateTime(2022, 1, 7, 9, 15, 03), TradeDate = new DateTime(2022, 1, 7), MsgNo = "20220107091501316", ExecutionNo = "Y00OC", RespondType = OrderRespondType.Sold, Agent = "827", ProductType = ProductType.股票 };
            OnOrderResponseHandler(t3Order, t3Order.RespondType, tTradingResponse);
        }

        public override bool CheckingStatus()
        {
            return true;
        }

        // -----------------
        public override TradingResponse SendOrder(TradingOrder aTradingOrder, List<AccountDetail> aTradeAccounts)
        {
            // The base call throws a TradingResponse when a closing order has no matching
            // position, and may change the order's Margin before the library sends it.
            base.SendOrder(aTradingOrder, aTradeAccounts);
            return LibraryKGI.SendOrder(aTradingOrder, aTradeAccounts, string.Empty);
        }

        // -----------
        // Private

        private static void UpdateTradingResponseOfRequest(int aCode, string aStrMessage, ref TradingResponse aTradingResponse)
        {
            // On success the message becomes the sequence number and is added after the success
            // text; on failure SeqNumber is cleared and the message is added after the failure
            // text.
            aTradingResponse.StatusCode = aCode;
            if (aCode == 0)
            {
                aTradingResponse.SeqNumber = aStrMessage;
                aTradingResponse.StatusMessage = "委託成功" + aStrMessage;
            }
            else
            {
                aTradingResponse.SeqNumber = string.Empty;
                aTradingResponse.StatusMessage = "委託失敗" + aStrMessage;
            }
        }

        private static void UpdateTradingResponseOfCancel(int aCode, string aStrMessage, ref TradingResponse aTradingResponse)
        {
            // A cancel response never carries a sequence number; only the message prefix depends
            // on the code.
            aTradingResponse.StatusCode = aCode;
            aTradingResponse.SeqNumber = string.Empty;
            if (aCode == 0)
            {
                aTradingResponse.StatusMessage = "刪單成功" + aStrMessage;
            }
            else
            {
                aTradingResponse.StatusMessage = "刪單失敗" + aStrMessage;

            }
        }

        public override TradingResponse CancelOrderByKeyNo(iTradingProduct aTradingProduct, string strSeqNo, List<AccountDetail> aTradeAccounts)
        {
            // The request number exists only if RequestKeyKeeper recorded it for this sequence
            // number; without it the cancel is refused before reaching the library.
            string tRequestNo = this.iOrderResponseQueue.FindRequestNo(strSeqNo);
            if (string.IsNullOrWhiteSpace(tRequestNo))
            {
                throw new TradingResponse("查無刪單資訊", 999);
            }

            var tResponse = LibraryKGI.CancelOrderByKeyNo(aTradingProduct, strSeqNo, tRequestNo, aTradeAccounts);
            // On success the library's message is dropped and only the success text remains; on
            // failure its message is kept after the failure prefix.
            UpdateTradingResponseOfCancel(tResponse.StatusCode, tResponse.StatusCode == 0 ? string.Empty : tResponse.StatusMessage, ref tResponse);
            iLogger.Info("刪單：");
            return tResponse;
        }

        private string GetDataFromOrderResultSet(string wordString)
        {
            // Same split as the base version: the text between the first two '=' signs, throwing
            // when there is no '='.
            return wordString.Split('=')[1];
        }

        public override bool PreOrderSupported()
        {
            return true;
        }

        public override string OrderServiceInfo()
        {
            return "凱基";
        }

        public override void GetOpenInterest(List<AccountDetail> aTradeAccounts, bool aFullPositionsReadyMode = false, UIMessage aUIMessage = null)
        {
            // The counter is reset before the queries start, so the first report that arrives
            // clears the old positions.
            this.iOpenInterestReportTime = 0;
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // Both queries use ActiveAccounts; their results come back later as the two
                    // position reports handled above.
                    LibraryKGI.QueryStockBalance(this.ActiveAccounts);
                    LibraryKGI.QueryFutureBalance(this.ActiveAccounts);
                    // Posted once both query calls return without throwing; any exception from
                    // them is posted as the message text instead.
                    OnUIMessageOrder(new UIMessageOrder(aUIMessage)
                    {
                        Content = "查詢成功",
                        Id = 0,
                    });
                }
                catch (Exception ex)
                {
                    OnUIMessageOrder(new UIMessageOrder(aUIMessage)
                    {
                        Content = ex.Message,
                        Id = 0,
                    });
                }

            }, TaskCreationOptions.LongRunning);
        }

        public override void Dispose()
        {
            // Disposes the library shared by this class's static event subscriptions.
            LibraryKGI.Dispose();
        }
        public override bool MarginQtyInfo(iTradingProduct aTradingProduct, List<AccountDetail> aTradeAccounts)
        {
            // Margin quantities the library reports back reach listeners through the
            // OnMarginQtyInfoEvent forwarding set up in the constructor.
            return LibraryKGI.MarginQtyInfo(aTradingProduct, aTradeAccounts);
        }

    }
}
