/*
 * Connects order flow to the LibrarySino component. The constructor requires the library to be
 * initialized, builds account entries from its account strings and subscribes to its order
 * responses, which go straight to OnOrderResponseHandler. Orders and cancels are delegated to the
 * library, with cancel failures turned into a TradingResponse instead of thrown. GetOpenInterest
 * rebuilds iOrderResults from stock and futures balance queries, then raises the positions-ready
 * event on a background task whether or not the queries succeed. Dispose unsubscribes and disposes
 * the library.
 */
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Core
{
    public class OrderServiceSino : OrderService
    {
        Timer iOpenBalanceTimer;
        AutoResetEvent iOpenBalanceEvent;
        Timer iResultReplyTimer;
        AutoResetEvent iResultReplyEvent;
        TradingOrder iTradingOrder;      

        int m_nCode;
        bool m_bfirst = true;
        bool OrderJustSand;

        Random rnd = new Random();
        String Oseq_No = string.Empty;
        String Order_No = string.Empty;

        /// <summary>
        /// Overrides the base logger with one named Sino.
        /// </summary>
        protected override NLog.Logger iLogger { get; set; } = NLog.LogManager.GetLogger("Sino");

        public OrderServiceSino(AuthInformation aAccountInformation)
            : base(aAccountInformation)
        {            
            // Fails fast with ArgumentException when the library is not initialized, before any
            // event subscription is made.
            if (!LibrarySino.Initialized)
            {
                throw new ArgumentException("下單元件初始化未完成");
            }

            this.Broker = Broker.Sino;
            iOpenBalanceEvent = new AutoResetEvent(false);
            iResultReplyEvent = new AutoResetEvent(false);

            // Library order responses reach the base handler directly, without a fill/cancel
            // check; Dispose removes this subscription.
            LibrarySino.OrderResponse += OnOrderResponseHandler;

            if (LibrarySino.Accounts != null)
            {
                foreach (string item in LibrarySino.Accounts)
                {
                    ProductType tPtype = ProductType.Unknow;
                    switch (item[0])
                    {
                        case 'F':
                            tPtype = ProductType.期貨;
                            break;
                        case 'S':
                            tPtype = ProductType.股票;
                            break;
                        default:
                            continue;
                    }

                    // The first part minus its leading type letter is the branch and the second
                    // part is the account number; e.g. F1234-567 gives branch 1234 and account
                    // 567.
                    string[] tSector = item.Split('-');
                    AccountDetail tAccountDetail = new AccountDetail();
                    tAccountDetail.Broker = Core.Broker.Sino;
                    tAccountDetail.ProductType = tPtype;
                    tAccountDetail.BranchID = tSector[0].Substring(1);
                    tAccountDetail.AccountNo = tSector[1];
                    AccountInfoList.Add(tAccountDetail);

                    //若為期貨帳號則另外建立一個選擇權的帳號
                    if (tAccountDetail.ProductType == ProductType.期貨)
                    {//期貨
                        // A futures account gets a cloned entry typed as options; the
                        // AddCertToAccount call below then uses the clone, whose branch and
                        // account match the original.
                        tAccountDetail = tAccountDetail.Clone() as AccountDetail;
                        tAccountDetail.ProductType = ProductType.選擇權;
                        AccountInfoList.Add(tAccountDetail);
                    }
                    LibrarySino.AddCertToAccount(tAccountDetail.BranchID, tAccountDetail.AccountNo);
                }
            }
        }

        public override bool CheckingStatus()
        {
            return true;
        }

        public override bool PreOrderSupported()
        {
            return true;
        }

        public override TradingResponse SendOrder(TradingOrder aTradingOrder, List<AccountDetail> aTradeAccounts)
        {
            base.SendOrder(aTradingOrder, aTradeAccounts);

            iLogger.Info("Order", 0, aTradingOrder.ToString());
            // Keeps only the latest order sent.
            iTradingOrder = aTradingOrder;          
            TradingResponse sr = LibrarySino.SendOrder(aTradingOrder, aTradeAccounts);
            // Registers the library's sequence number with the base class, passing it as both
            // arguments.
            RequestKeyKeeper(sr.SeqNumber, sr.SeqNumber);
            return sr;
        }


        /// <summary>
        /// Never throws: a TradingResponse thrown by the library, which is an exception type, is
        /// returned as is, and any other exception becomes a TradingResponse with its message and
        /// code 999.
        /// </summary>
        public override TradingResponse CancelOrderByKeyNo(iTradingProduct aTradingProduct, string strSeqNo, List<AccountDetail> aTradeAccounts)
        {
            TradingResponse sr = null;
            try
            {
                sr = LibrarySino.CancelOrderByKeyNo(aTradingProduct, strSeqNo, aTradeAccounts);
                iLogger.Info("刪單：", sr.StatusCode, sr.StatusMessage);
            }
            catch (Exception ex)
            {
                if (ex is TradingResponse)
                    sr = ex as TradingResponse;
                else
                    sr = new TradingResponse(ex.Message, 999);
            }
            return sr;
        }


        public override string OrderServiceInfo()
        {
            return "永豐";
        }

        public override void GetOpenInterest(List<AccountDetail> aTradeAccounts, bool FullPositionsReadyMode = false, UIMessage aUIMessage = null)
        {
            // Cleared first, so positions are rebuilt from scratch; if a query throws, entries
            // merged so far remain and the ready event is still raised from the catch block.
            iOrderResults.Clear();

            try
            {
                var stockBalanceSum = LibrarySino.QueryStockBalance(aTradeAccounts);
                if (stockBalanceSum != null && stockBalanceSum.ItemList != null)
                {//股票-現貨、融資、融券}
                    foreach (var stockBalance in stockBalanceSum.ItemList)
                    {
                        iLogger.Info($"{GetType()}-{nameof(GetOpenInterest)}-ID[{stockBalance.stock}]");

                        var detail = LibrarySino.QueryStockBalanceDetail(aTradeAccounts, stockBalance.stock, stockBalance.ttype);

                        // Only items whose detail query reports status code 0 and has at least one
                        // row are used; default here is 0.
                        if (int.TryParse(detail.statusCode, out int statusCode) && statusCode == 0 && detail.ItemList.Count != default)
                        {
                            var stInfo = OnFindStockChineseNameById(stockBalance.stock);
                            if (stInfo == null)
                                continue;

                            // real_qty is divided by 1000 and rounded, e.g. 3000 gives 3, and 2500
                            // rounds half to even to 2. It only decides buy or sell for non-margin
                            // types, where a positive value means Buy.
                            decimal decimalRealQty = Math.Round(decimal.Parse(stockBalance.real_qty) / new decimal(1000), 0);

                            Core.SinoModels.ttypename tradingWayEnum = (Core.SinoModels.ttypename)int.Parse(stockBalance.ttype);
                            TradingWay tradingWay = TradingWay.Buy;
                            Margin tradeMargin = Margin.None;
                            // The open date comes from the first detail row.
                            var openDat = TCommonUtility.ParseDateTime(detail.ItemList[0].tdate, string.Empty);

                            switch (tradingWayEnum)
                            {
                                case Core.SinoModels.ttypename.融資:
                                    tradingWay = TradingWay.Buy;
                                    tradeMargin = Margin.MarginTrading;
                                    break;
                                case Core.SinoModels.ttypename.融券:
                                    tradingWay = TradingWay.Sell;
                                    tradeMargin = Margin.ShortSelling;
                                    break;
                                default:
                                    if (decimalRealQty > decimal.Zero)
                                        tradingWay = TradingWay.Buy;
                                    else
                                        tradingWay = TradingWay.Sell;
                                    break;
                            }

                            var price = decimal.Parse(stockBalance.avgprice);
                            //轉換成內部訊息格式
                            OrderResultModel newModel = new OrderResultModel(stInfo);
                            newModel.TradingWay = tradingWay;
                            newModel.Price = detail.AvePrice;
                            // Price and quantity come from the detail query, not the balance row;
                            // quantity is divided by 1000 as with real_qty.
                            newModel.Quantity = detail.Qty / 1000;
                            newModel.Margin = tradeMargin;
                            newModel.CreateTime = openDat;
                            newModel.TradeDate = openDat;

                            OrderResultModel.MergeIntoList(iOrderResults, newModel);
                        }
                    }

                } //end-of-quiry-stock

                var futureBalanceSum = LibrarySino.QueryFutureBalance(aTradeAccounts);
                if (futureBalanceSum != null && futureBalanceSum.FutureQueryRecordList != null)
                {//期貨
                    foreach (var futureBalance in futureBalanceSum.FutureQueryRecordList)
                    {
                        iLogger.Info($"{GetType()}-{nameof(GetOpenInterest)}-ID[{futureBalance.code}]");

                        var stInfo = OnFindStockChineseNameById(futureBalance.code);
                        if (stInfo == null)
                            continue;

                        // vol is parsed as decimal and truncated to int, e.g. 2.0 gives 2.
                        int productQty = (int)decimal.Parse(futureBalance.vol);
                        // Any ord_bs other than B is treated as Sell.
                        TradingWay tradingWay = futureBalance.ord_bs.Equals("B") ? TradingWay.Buy : TradingWay.Sell;
                        // Formatting with 0.## and parsing back rounds the average price to at
                        // most two decimals, e.g. 123.456 becomes 123.46.
                        var price = decimal.Parse(decimal.Parse(futureBalance.avg_price).ToString("0.##"));
                        //轉換成內部訊息格式
                        OrderResultModel newModel = new OrderResultModel(stInfo);
                        newModel.TradingWay = tradingWay;
                        newModel.Price = price;
                        newModel.Quantity = productQty;

                        OrderResultModel.MergeIntoList(iOrderResults, newModel);
                    }
                }//end-of-quiry-future

                // Raised on a background task so GetOpenInterest returns before listeners run.
                Task.Factory.StartNew(new Action(() =>
                {
                    OnOpenPositionsReadyEvent(PositionPriority.Normal);
                }));
            }
            catch (Exception ex)
            {
                iLogger.Info($"{GetType()}-{nameof(GetOpenInterest)}-{ex.Message}");
                Task.Factory.StartNew(new Action(() =>
                {
                    OnOpenPositionsReadyEvent(PositionPriority.Normal);
                }));
            }
        }


        /// <summary>
        /// Unsubscribes the response handler first, then disposes both events and the library
        /// itself.
        /// </summary>
        public override void Dispose()
        {
            LibrarySino.OrderResponse -= OnOrderResponseHandler;
            iOpenBalanceEvent.Dispose();
            iResultReplyEvent.Dispose();
            LibrarySino.Dispose();
        }
    }
}
