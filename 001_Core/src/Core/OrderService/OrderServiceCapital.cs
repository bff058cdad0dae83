/*
 * Sends and cancels orders and rebuilds open positions through the SKCOMLib order object reached
 * as LibraryCapital.SKOrderLib. SendOrder maps a TradingOrder onto a STOCKORDER, FUTUREORDER or
 * OVERSEAFUTUREORDER by product type and hands it to one of the CaptialSendOrder overloads, which
 * turn the library's return code and message into a TradingResponse. GetOpenInterest runs
 * GetOpenInterestCore on a background task under a lock and a 30-second limit; the core issues one
 * report query at a time and waits on a shared AutoResetEvent that the matching report callback
 * sets when it receives a line starting with "##". Report callbacks parse comma-separated rows
 * into OrderResultModel entries in iOrderResultsTemp, which OnOpenPositionsReadyEvent merges into
 * iOrderResults when full-positions mode is on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using SKCOMLib;
using Core;
using Core.Interfaces;

namespace Core
{
    /// <summary>
    /// Broker-specific OrderService; the constructor must run before any query so that the report
    /// callbacks feeding iOrderResultsTemp and the AutoResetEvent are attached.
    /// </summary>
    public class OrderServiceCapital : OrderService
    {
        /// <summary>
        /// Staging list of positions built by the report callbacks; GetOpenInterestCore clears it
        /// at the start of each query run, and OnOpenPositionsReadyEvent copies it into
        /// iOrderResults only in full-positions mode.
        /// </summary>
        public IList<OrderResultModel> iOrderResultsTemp;
        bool iFirstRun = true;
        /// <summary>
        /// Last library return code, written by the stock, futures, oversea and cancel paths and by
        /// the GetStockCreateTime loop, all through this one field.
        /// </summary>
        int iReturnCode;
        /// <summary>
        /// Row counters reset by GetOpenInterestCore and used in log lines; iStockCount rises once
        /// per parsed row in both OnProfitLossGWReport and OnRealBalanceReport.
        /// </summary>
        int iFutureCount;
        int iStockCount;
        int iOverseaFutureCount;
        /// <summary>
        /// Lock object taken with Monitor.TryEnter in GetOpenInterest so that only one position
        /// query run holds it at a time.
        /// </summary>
        object iGetOpenInterestLocker;
        /// <summary>
        /// Handshake between GetOpenInterestCore and the report callbacks: the core resets it
        /// before each query and waits up to ten seconds, and a callback sets it on a "##" line.
        /// Being auto-reset, one Set releases one wait, and the reset before each query drops a
        /// signal left over from an earlier report.
        /// </summary>
        AutoResetEvent iAutoResetEvent;

        public override event Action<StockMarginInfo> OnMarginQtyInfoEvent;
        protected override NLog.Logger iLogger { get; set; }

        /// <summary>
        /// Attaches this instance's handlers to the library's order events and reply handler, then
        /// loads the account list from the library.
        /// </summary>
        public OrderServiceCapital(AuthInformation aAccountInformation) : base(aAccountInformation)
        {
            iLogger = NLog.LogManager.GetLogger("Capital");
            this.Broker = Broker.Capital;
            iOrderResultsTemp = new List<OrderResultModel>();
            iGetOpenInterestLocker = new object();
            iAutoResetEvent = new AutoResetEvent(false);

            SKOrderLib tSKOrderLib = LibraryCapital.SKOrderLib;
            tSKOrderLib.OnAsyncOrder += AsyncOrderDispatcher_OnAsyncOrder;
            tSKOrderLib.OnOpenInterest += OnOpenInterest;
            tSKOrderLib.OnOverseaFutureOpenInterest += OnOverseaFutureOpenInterest;
            tSKOrderLib.OnProfitLossGWReport += OnProfitLossGWReport;
            tSKOrderLib.OnRealBalanceReport += OnRealBalanceReport;
            tSKOrderLib.OnRequestProfitReport += OnRequestProfitReport;
            tSKOrderLib.OnOverSeaFutureRight += OnOverSeaFutureRight;
            tSKOrderLib.OnStopLossReport += OnStopLossReport;
            tSKOrderLib.OnOverseaFuture += OnOverseaFuture;
            tSKOrderLib.OnOverseaOption += OnOverseaOption;
            tSKOrderLib.OnMarginPurchaseAmountLimit += OnMarginPurchaseAmountLimit;

            LibraryCapital.SKReplyHandler.OrderResponse += OnOrderResponseHandler;

            // Replaces the account list with the library's accounts rather than appending, so
            // constructing again does not duplicate entries.
            this.AccountInfoList.Clear();
            this.AccountInfoList.AddRange(LibraryCapital.iAccountInfoList);
        }

        /// <summary>
        /// In full-positions mode the current iOrderResults is discarded and rebuilt from the
        /// staging list with MergeIntoList, so entries for the same product can combine; the base
        /// handler runs afterwards in both modes and so sees the rebuilt list.
        /// </summary>
        public override void OnOpenPositionsReadyEvent(PositionPriority aPositionPriority)
        {
            if (iFullPositionsReadyMode)
            {
                iOrderResults.Clear();

                foreach (var item in iOrderResultsTemp)
                {
                    OrderResultModel.MergeIntoList(iOrderResults ,item);
                }
            }
            base.OnOpenPositionsReadyEvent(aPositionPriority);
        }

        /// <summary>
        /// Builds the library order struct for the order's product type and sends it; the returned
        /// response is null when nothing is sent (a 海期 id shorter than six characters, or
        /// ProductType.海選, Unknow or any other type). A missing account for the product type is
        /// raised as a thrown TradingResponse with code 999.
        /// </summary>
        public override TradingResponse SendOrder(TradingOrder aTradingOrder, List<AccountDetail> aTradeAccounts)
        {
            base.SendOrder(aTradingOrder, aTradeAccounts);

            var tIsAsyncOrder = true;
            var tResponse = default(TradingResponse);
            // Picks the account whose type matches the order's product type from the caller's
            // list, not from AccountInfoList.
            var tAccountDetail = AccountDetail.GetAccountByType(aTradeAccounts , aTradingOrder.ProductType);

            if(tAccountDetail == null)
            {
                throw new TradingResponse(string.Format( "無{0}商品下單帳號，帳號共{1}組。", aTradingOrder.ProductType, aTradeAccounts.Count), 999);
            }
            iLogger.Info("Order " + aTradingOrder.ToString());

            switch (aTradingOrder.ProductType)
            {
                case ProductType.股票:
                    var tOrderStockInfo = new STOCKORDER() { bstrFullAccount = tAccountDetail.AccountNo, bstrStockNo = aTradingOrder.StockId, sPrime = 0 };
                    // Market restrictions send price "0" with nSpecialTradeType 1; every other
                    // restriction, including LimitPrice and values not listed, sends the order's
                    // price with nSpecialTradeType 2. nTradeType is 0 on both paths.
                    switch (aTradingOrder.Restriction)
                    {
                        case TradingRestriction.MarketPrice:
                        case TradingRestriction.MarketPriceDayTrade:
                            tOrderStockInfo.nTradeType = 0;
                            tOrderStockInfo.nSpecialTradeType = 1;
                            tOrderStockInfo.bstrPrice = 0.ToString();
                            break;
                        case TradingRestriction.LimitPriceDayTrade:
                        default:
                            tOrderStockInfo.nTradeType = 0;
                            tOrderStockInfo.nSpecialTradeType = 2;
                            tOrderStockInfo.bstrPrice = aTradingOrder.Price.ToString();
                            break;
                    }

                    // sFlag follows Margin first: MarginTrading gives 1 and ShortSelling gives 2
                    // for any of the four commands. With no margin, Long, CoverShort and CoverLong
                    // give 0 while Short gives 3. A command outside these four leaves sFlag at the
                    // struct's default.
                    switch (aTradingOrder.Command)
                    {
                        case TradingCommand.Long:
                        case TradingCommand.CoverShort:
                            switch (aTradingOrder.Margin)
                            {
                                case Margin.MarginTrading:
                                    tOrderStockInfo.sFlag = 1;
                                    break;
                                case Margin.ShortSelling:
                                    tOrderStockInfo.sFlag = 2;
                                    break;
                                default:
                                    tOrderStockInfo.sFlag = 0;
                                    break;
                            }
                            break;
                        case TradingCommand.Short:
                        case TradingCommand.CoverLong:
                            switch (aTradingOrder.Margin)
                            {
                                case Margin.MarginTrading:
                                    tOrderStockInfo.sFlag = 1;
                                    break;
                                case Margin.ShortSelling:
                                    tOrderStockInfo.sFlag = 2;
                                    break;
                                default:
                                    if (aTradingOrder.Command == TradingCommand.CoverLong)
                                    {
                                        tOrderStockInfo.sFlag = 0;
                                    }
                                    else
                                    {
                                        tOrderStockInfo.sFlag = 3;
                                    }
                                    break;
                            }                    
                            break;
                    }

                    // sBuySell is the numeric value of the TradingWay enum, so its member values
                    // must match what the library expects for buy and sell.
                    tOrderStockInfo.sBuySell = (short)aTradingOrder.TradingWay;
                    tOrderStockInfo.nQty = aTradingOrder.Quantity;
                    tResponse = CaptialSendOrder(PersonalID, tIsAsyncOrder, tOrderStockInfo);
                    break;
                // Futures and options share FUTUREORDER; the CaptialSendOrder overload then picks
                // the option or future call from the symbol itself, not from ProductType.
                case ProductType.期貨:
                case ProductType.選擇權:
                    var tOrderFutureInfo = new FUTUREORDER() { bstrFullAccount = tAccountDetail.AccountNo, bstrStockNo= aTradingOrder.StockId, nQty = aTradingOrder.Quantity, sBuySell = (short)aTradingOrder.TradingWay};

                    // Market orders send the price "P" with sTradeType 1, limit orders send the
                    // order's price with sTradeType 0, and the day-trade variants set sDayTrade to
                    // 1. This switch has no default, so another restriction leaves these fields
                    // unset.
                    switch (aTradingOrder.Restriction)
                    {
                        case TradingRestriction.MarketPrice:
                            tOrderFutureInfo.sDayTrade = 0;
                            tOrderFutureInfo.sTradeType = 1;
                            tOrderFutureInfo.bstrPrice = "P";
                            break;
                        case TradingRestriction.MarketPriceDayTrade:
                            tOrderFutureInfo.sDayTrade = 1;
                            tOrderFutureInfo.sTradeType = 1;
                            tOrderFutureInfo.bstrPrice = "P";
                            break;
                        case TradingRestriction.LimitPrice:
                            tOrderFutureInfo.sDayTrade = 0;
                            tOrderFutureInfo.sTradeType = 0;
                            tOrderFutureInfo.bstrPrice = aTradingOrder.Price.ToString();
                            break;                        
                        case TradingRestriction.LimitPriceDayTrade:
                            tOrderFutureInfo.sDayTrade = 1;
                            tOrderFutureInfo.sTradeType = 0;
                            tOrderFutureInfo.bstrPrice = aTradingOrder.Price.ToString();
                            break;
                    }

                    // Opening commands set sNewClose 0 for ProductType.選擇權 and 2 for futures; both
                    // cover commands set 1.
                    switch (aTradingOrder.Command)
                    {
                        case TradingCommand.Long:
                        case TradingCommand.Short:
                            if (aTradingOrder.ProductType == ProductType.選擇權)
                            {
                                tOrderFutureInfo.sNewClose = 0;
                            }
                            else
                            {
                                tOrderFutureInfo.sNewClose = 2;
                            }
                            break;
                        case TradingCommand.CoverLong:
                        case TradingCommand.CoverShort:
                            tOrderFutureInfo.sNewClose = 1;
                            break;
                    }
                    tResponse = CaptialSendOrder(PersonalID, tIsAsyncOrder, tOrderFutureInfo);
                    break;
                case ProductType.海期:
                    Console.WriteLine("Oversea");
                    // The id must hold a symbol followed by a four-character year-month suffix;
                    // shorter ids return null without sending.
                    if (aTradingOrder.StockId.Length < 6)
                    {
                        return tResponse;
                    }
                    var tExchange = aTradingOrder.StockExchange;
                    // The last four characters are split off and prefixed with "20" to form
                    // bstrYearMonth, so a seven-character id yields a three-character symbol and a
                    // six-character year-month; OnOverseaFuture builds ids the same way in
                    // reverse.
                    var tStockId = aTradingOrder.StockId.Substring(0, aTradingOrder.StockId.Length - 4);
                    var tDateMonth = string.Format("20{0}", aTradingOrder.StockId.Substring(aTradingOrder.StockId.Length - 4, 4));

                    var tOrderOverSeaFutureInfo = new OVERSEAFUTUREORDER() { bstrFullAccount = tAccountDetail.AccountNo, bstrExchangeNo= tExchange, bstrStockNo= tStockId, bstrYearMonth= tDateMonth, bstrOrderNumerator= "0", sBuySell = (short)(aTradingOrder.TradingWay), sTradeType = 0, nQty = aTradingOrder.Quantity };

                    // Same restriction mapping as futures except that market orders send bstrOrder
                    // "0" and mark sSpecialTradeType 1; with no default branch, other restrictions
                    // leave the price and flags unset.
                    switch (aTradingOrder.Restriction)
                    {
                        case TradingRestriction.MarketPrice:
                            tOrderOverSeaFutureInfo.sDayTrade = 0;
                            tOrderOverSeaFutureInfo.sSpecialTradeType = 1;
                            tOrderOverSeaFutureInfo.bstrOrder = "0";
                            break;
                        case TradingRestriction.MarketPriceDayTrade:
                            tOrderOverSeaFutureInfo.sDayTrade = 1;
                            tOrderOverSeaFutureInfo.sSpecialTradeType = 1;
                            tOrderOverSeaFutureInfo.bstrOrder = "0";
                            break;
                        case TradingRestriction.LimitPrice:
                            tOrderOverSeaFutureInfo.sDayTrade = 0;
                            tOrderOverSeaFutureInfo.sSpecialTradeType = 0;
                            tOrderOverSeaFutureInfo.bstrOrder = aTradingOrder.Price.ToString();
                            break;
                        case TradingRestriction.LimitPriceDayTrade:
                            tOrderOverSeaFutureInfo.sDayTrade = 1;
                            tOrderOverSeaFutureInfo.sSpecialTradeType = 0;
                            tOrderOverSeaFutureInfo.bstrOrder = aTradingOrder.Price.ToString();
                            break;
                    }

                    // Oversea orders use sNewClose 0 for opening and 1 for covering, unlike
                    // domestic futures, which use 2 for opening.
                    switch (aTradingOrder.Command)
                    {
                        case TradingCommand.Long:
                        case TradingCommand.Short:
                            tOrderOverSeaFutureInfo.sNewClose = 0;
                            break;
                        case TradingCommand.CoverLong:
                        case TradingCommand.CoverShort:
                            tOrderOverSeaFutureInfo.sNewClose = 1;
                            break;
                    }
                    tResponse = CaptialSendOrder(PersonalID, tIsAsyncOrder, tOrderOverSeaFutureInfo);
                    break;
                // No order is built for these types, so SendOrder returns null for them.
                case ProductType.海選:
                    break;
                case ProductType.Unknow:
                    break;
                default:
                    break;
            }
            return tResponse;
        }

        /// <summary>
        /// Stock path; it fills the response directly rather than through
        /// UpdateTradingResponseOfRequest, and keeps the call's result in the shared iReturnCode
        /// field.
        /// </summary>
        TradingResponse CaptialSendOrder(string strLogInID, bool bAsyncOrder, STOCKORDER pStock)
        {
            var aTradingResponse = new TradingResponse();

            iReturnCode = LibraryCapital.SKOrderLib.SendStockOrder(strLogInID, bAsyncOrder, ref pStock, out var strMessage);            
            aTradingResponse.StatusCode = iReturnCode;
            aTradingResponse.StatusMessage = strMessage;
            iLogger.Info(string.Format("委託股票 Code {0} SendStockOrder {1}", iReturnCode, strMessage));

            // When SuccessOfReturning accepts the code, the library message itself is stored as
            // the sequence number.
            if (SuccessOfReturning(iReturnCode))
            {
                aTradingResponse.SeqNumber = strMessage;
                aTradingResponse.StatusMessage = "委託成功" + aTradingResponse.SeqNumber;
            }
            else if (iReturnCode == 5) //先接受
            {
                // Code 5 takes the sequence number from between the first '[' and the following
                // ']', for example a message "...[12345]..." gives "12345". Without a '[' the
                // index throws, the exception is logged, and the response keeps code 5 with the
                // raw message as StatusMessage and no sequence number.
                try
                {
                    var pScNo = strMessage.Split('[')[1].Split(']');
                    aTradingResponse.SeqNumber = pScNo[0];
                    aTradingResponse.StatusMessage = "委託成功" + aTradingResponse.SeqNumber;
                }
                catch (Exception e)
                {
                    iLogger.Info("委託股票：EXECPTION " + e.Message + " " + strMessage);
                }
            }
            return aTradingResponse;
        }

        /// <summary>
        /// FUTUREORDER path shared by futures and options; OrderResultModel.IsOption on bstrStockNo
        /// decides which library call is made, and both results are folded into the response the
        /// same way.
        /// </summary>
        TradingResponse CaptialSendOrder(string strLogInID, bool bAsyncOrder, FUTUREORDER pStock)
        {
            var aTradingResponse = new TradingResponse();
            var strData = string.Empty;

            if (OrderResultModel.IsOption(pStock.bstrStockNo))
            {                
                iReturnCode = LibraryCapital.SKOrderLib.SendOptionOrder(strLogInID, bAsyncOrder, ref pStock, out strData);
                UpdateTradingResponseOfRequest(iReturnCode, strData, ref aTradingResponse);
                iLogger.Info(string.Format("選擇權委託[{0}]：{1}", iReturnCode, strData));
            }
            else
            {                
                iReturnCode = LibraryCapital.SKOrderLib.SendFutureOrder(strLogInID, bAsyncOrder, ref pStock, out strData);
                UpdateTradingResponseOfRequest(iReturnCode, strData, ref aTradingResponse);
                iLogger.Info(string.Format("期貨委託：[{0}]：{1}", iReturnCode, strData));                
            }

            return aTradingResponse;
        }

        /// <summary>
        /// Only code 0 counts as success here: the message becomes SeqNumber and gets the success
        /// prefix. Any other code, including 5, which the stock path accepts, clears SeqNumber and
        /// gets the failure prefix.
        /// </summary>
        static void UpdateTradingResponseOfRequest(int aCode, string aStrMessage, ref TradingResponse aTradingResponse)
        {
            aTradingResponse.StatusCode = aCode;            
            if (aCode == 0)
            {
                aTradingResponse.SeqNumber = aStrMessage;
                aTradingResponse.StatusMessage = string.Format("委託成功{0}", aStrMessage);
                return;
            }
            aTradingResponse.SeqNumber = string.Empty;
            aTradingResponse.StatusMessage = string.Format("委託失敗{0}", aStrMessage);
        }

        /// <summary>
        /// Cancel results carry no sequence number; code 0 gets the success prefix and any other
        /// code the failure prefix, with the library message appended in both cases.
        /// </summary>
        static void UpdateTradingResponseOfCancel(int aCode, string aStrMessage, ref TradingResponse aTradingResponse)
        {
            aTradingResponse.StatusCode = aCode;
            aTradingResponse.SeqNumber = string.Empty;
            if (aCode == 0)
            {
                aTradingResponse.StatusMessage = string.Format("刪單成功{0}", aStrMessage);
                return;
            }
            aTradingResponse.StatusMessage = string.Format("刪單失敗{0}", aStrMessage);
        }

        /// <summary>
        /// Oversea futures use the same code handling as domestic futures: only code 0 yields a
        /// sequence number.
        /// </summary>
        TradingResponse CaptialSendOrder(string strLogInID, bool bAsyncOrder, OVERSEAFUTUREORDER pStock)
        {
            TradingResponse aTradingResponse = new TradingResponse();
            var strData = "";

            iReturnCode = LibraryCapital.SKOrderLib.SendOverseaFutureOrder(strLogInID, bAsyncOrder, ref pStock, out strData);
            UpdateTradingResponseOfRequest(iReturnCode, strData, ref aTradingResponse);
            iLogger.Info(string.Format("海期委託：[{0}]：{1}", iReturnCode, strData));

            return aTradingResponse;
        }

        /// <summary>
        /// Cancels by the request key stored for strSeqNo in iOrderResponseQueue. With no account
        /// for the product type it returns an empty response without calling the library; with no
        /// stored key it throws a TradingResponse with code 999.
        /// </summary>
        public override TradingResponse CancelOrderByKeyNo(iTradingProduct aTradingProduct, string strSeqNo, List<AccountDetail> aTradeAccounts)
        {
            TradingResponse aTradingResponse = new TradingResponse();
            var tAccountDetail = AccountDetail.GetAccountByType(aTradeAccounts, aTradingProduct.ProductType);

            if (tAccountDetail == null)
            {
                return aTradingResponse;
            }
            var tMessage = string.Empty;
            var requestKey = iOrderResponseQueue.FindRequestNo(strSeqNo);

            if (string.IsNullOrWhiteSpace(requestKey))
            {
                throw new TradingResponse("查無刪單資訊", 999);
            }

            // Stocks, futures and options share one cancel call and 海期 has its own; other types
            // get code 999 and a message without a library call, which
            // UpdateTradingResponseOfCancel then reports as a failed cancel.
            switch (aTradingProduct.ProductType)
            {
                case ProductType.股票:
                case ProductType.期貨:
                case ProductType.選擇權:
                    iReturnCode = LibraryCapital.CancelOrderBySeqNo(PersonalID, false, tAccountDetail.AccountNo, requestKey, out tMessage);
                    break;
                case ProductType.海期:
                    iReturnCode = LibraryCapital.OverSeaCancelOrderBySeqNo(PersonalID, false, tAccountDetail.AccountNo, requestKey, out tMessage);
                    break;
                default:
                    iReturnCode = 999;
                    tMessage = "失敗，未支援刪單商品。";
                    break;
            }
            UpdateTradingResponseOfCancel(iReturnCode, tMessage, ref aTradingResponse);
            iLogger.Info(string.Format("刪單：[{0}]：{1}", iReturnCode, tMessage));

            return aTradingResponse;
        }

        /// <summary>
        /// Returns the text after the first '=' up to the next one: "a=b" gives "b" and "a=b=c"
        /// gives "b"; input without '=' throws IndexOutOfRangeException.
        /// </summary>
        string GetDataFromOrderResultSet(string wordString)
        {
            return wordString.Split('=')[1];
        }

        public override bool PreOrderSupported()
        {
            return true;
        }

        /// <summary>
        /// Fixed display name for this broker.
        /// </summary>
        public override string OrderServiceInfo()
        {
            return "群益";
        }

        /// <summary>
        /// Returns at once; the query runs on a pool task. aTradeAccounts is only passed on to the
        /// retry, since GetOpenInterestCore is given ActiveAccounts. The mode flag is set before
        /// the task starts and is read later by GetOpenInterestCore and OnOpenPositionsReadyEvent.
        /// </summary>
        public override void GetOpenInterest(List<AccountDetail> aTradeAccounts, bool aFullPositionsReadyMode = false, UIMessage aUIMessage=null)
        {
            iFullPositionsReadyMode = aFullPositionsReadyMode;
            Task.Factory.StartNew(() =>
            {                
                // If another run holds the lock for more than a second, this request is dropped
                // and only a UI message is posted.
                if (Monitor.TryEnter(iGetOpenInterestLocker, 1000))
                {
                    try
                    {
                        using (var tCts = new System.Threading.CancellationTokenSource())
                        {
                            var tToken = tCts.Token;

                            // The inner task has 30 seconds; finishing in time posts the success
                            // message and returns, releasing the lock in finally. If the inner
                            // task faults, Wait throws and the lock is still released.
                            if (Task.Factory.StartNew(()=> {
                                GetOpenInterestCore(ActiveAccounts, tToken);
                                if (tToken.IsCancellationRequested)
                                {
                                    iLogger.Info("IsCancellationRequested");
                                }
                                OnUIMessageOrder(new UIMessageOrder(aUIMessage) { Content = "查詢成功", Id = 0 });
                            }, tToken).Wait(TimeSpan.FromSeconds(30)))
                            {
                                return;
                            }
                            // On timeout the token is cancelled, but GetOpenInterestCore only
                            // notices at the start of its next query attempt, so the old run may
                            // keep waiting on the event for a while.
                            tCts.Cancel();
                            OnUIMessageOrder(new UIMessageOrder(aUIMessage) { Content = "查詢逾時，重新查詢" });
                            // The retry starts a fresh outer task, which must take the lock within
                            // its own one-second window after this task releases it in finally;
                            // failing that, the retry is dropped with the UI message.
                            GetOpenInterest(aTradeAccounts, aFullPositionsReadyMode, aUIMessage);                            
                        }
                    }
                    finally
                    {
                        iLogger.Info("Monitor.Exit(iGetOpenInterestLocker);");
                        Monitor.Exit(iGetOpenInterestLocker);
                    }
                }
                else
                {
                    OnUIMessageOrder(new UIMessageOrder(aUIMessage) { Content = "快查好了" });
                }
            });
        }

        /// <summary>
        /// Queries futures positions, then stock positions and balances, then oversea futures
        /// positions, for whichever account types exist in the list. Each query is retried every
        /// ten seconds until the library accepts it with code 0, then waits up to ten seconds for
        /// the callback's "##" line; the wait result is not checked, so a missing terminator only
        /// costs the timeout. The stock balance query must follow the stock position query because
        /// OnRealBalanceReport updates entries that OnProfitLossGWReport added.
        /// </summary>
        public void GetOpenInterestCore(List<AccountDetail> aTradeAccounts, CancellationToken aToken = default(CancellationToken))
        {
            // Clearing here, not in the callbacks, means rows from the previous run are gone
            // before any new report arrives.
            iOrderResultsTemp.Clear();

            iFutureCount = 0;
            iStockCount = 0;
            iOverseaFutureCount = 0;
            const int tWaitTime = 10 * 1000;

            //1
            var tAccountDetail = AccountDetail.GetAccountByType(aTradeAccounts, ProductType.期貨);

            if (tAccountDetail != null)
            {
                var tReturnCode = 999;
                do
                {
                    // The cancellation check sits at the top of each attempt, so a cancel issued
                    // by GetOpenInterest stops the run between attempts, not during a wait.
                    aToken.ThrowIfCancellationRequested();
                    iAutoResetEvent.Reset();
                    tReturnCode = LibraryCapital.SKOrderLib.GetOpenInterest(PersonalID, tAccountDetail.AccountNo);
                    iLogger.Info(string.Format("GetOpenInterest [{0}]", tReturnCode));
                    if (tReturnCode != 0)
                    {
                        TaskDelayModel.Wait10S();
                    }
                    else
                    {
                        iAutoResetEvent.WaitOne(tWaitTime);
                    }

                } while (tReturnCode != 0);
            }
                                    
            tAccountDetail = AccountDetail.GetAccountByType(aTradeAccounts, ProductType.股票);

            //2 股票
            if (tAccountDetail != null)
            {
                var tReturnCode = 999;
                do
                {
                    aToken.ThrowIfCancellationRequested();
                    iAutoResetEvent.Reset();

                    TSPROFITLOSSGWQUERY tQuery;
                    tQuery = new TSPROFITLOSSGWQUERY
                    {                        
                        bstrFullAccount = tAccountDetail.AccountNo,
                        nTPQueryType = 0,
                        nFunc = 0
                    };
                    // This query uses nFunc 0 and its rows arrive in OnProfitLossGWReport;
                    // GetStockCreateTime sends the same struct with nFunc 1 and a fixed stock
                    // number.
                    tReturnCode = LibraryCapital.SKOrderLib.GetProfitLossGWReport(PersonalID, ref tQuery);
                    iLogger.Info(string.Format("GetProfitLossGWReport [{0}]", tReturnCode));
                    if (tReturnCode != 0)
                    {
                        TaskDelayModel.Wait10S();
                    }
                    else
                    {
                        iAutoResetEvent.WaitOne(tWaitTime);                        
                    }

                } while (tReturnCode != 0);

                // Runs only after the position query above has been answered or timed out, so
                // OnRealBalanceReport can find the entries it adjusts.
                tReturnCode = 999;
                do
                {
                    aToken.ThrowIfCancellationRequested();
                    iAutoResetEvent.Reset();
                    tReturnCode = LibraryCapital.SKOrderLib.GetRealBalanceReport(PersonalID, tAccountDetail.AccountNo);
                    iLogger.Info(string.Format("GetRealBalanceReport [{0}]", tReturnCode));
                    if (tReturnCode != 0)
                    {
                        TaskDelayModel.Wait10S();
                    }
                    else
                    {
                        iAutoResetEvent.WaitOne(tWaitTime);                        
                    }

                } while (tReturnCode != 0);
            }

            tAccountDetail = AccountDetail.GetAccountByType(aTradeAccounts, ProductType.海期);

            //3
            if (tAccountDetail != null)
            {
                var tReturnCode = 999;
                do
                {
                    aToken.ThrowIfCancellationRequested();
                    iAutoResetEvent.Reset();
                    tReturnCode = LibraryCapital.SKOrderLib.GetOverseaFutureOpenInterest(PersonalID, tAccountDetail.AccountNo);
                    iLogger.Info(string.Format("GetOverseaFutureOpenInterest [{0}]", tReturnCode));
                    if (tReturnCode != 0)
                    {
                        TaskDelayModel.Wait10S();
                    }
                    else
                    {
                        iAutoResetEvent.WaitOne(tWaitTime);                        
                    }

                } while (tReturnCode != 0);
            }

            // Only full-positions mode publishes here; otherwise the staging list stays as it is
            // without being copied.
            if (iFullPositionsReadyMode)
            {
                OnOpenPositionsReadyEvent(PositionPriority.Normal);
            }
        }

        /// <summary>
        /// Throws ArgumentException when no stock account exists. Otherwise it starts a background
        /// loop that waits ten seconds, sends the profit-loss query with nFunc 1, and repeats until
        /// the call returns 0; the method does not wait for that loop and returns DateTime.Now.
        /// </summary>
        public DateTime GetStockCreateTime(List<AccountDetail> aTradeAccounts)
        {
            var aAccountDetail = AccountDetail.GetAccountByType(aTradeAccounts, ProductType.股票);
            const int tWaitTime = 10 * 1000;

            if (aAccountDetail == null)
            {
                throw new ArgumentException();
            }
            TSPROFITLOSSGWQUERY tQuery;
            tQuery = new TSPROFITLOSSGWQUERY
            {
                bstrFullAccount = aAccountDetail.AccountNo,
                nTPQueryType = 0,
                nFunc = 1,
                bstrStockNo = "2888",
                bstrTradeType = "4"
            };

            Task.Factory.StartNew(() => {
                do
                {
                    TaskDelayModel.DelayAndWait(tWaitTime);
                    // The loop writes the shared iReturnCode field, which the order and cancel
                    // paths also write.
                    iReturnCode = LibraryCapital.SKOrderLib.GetProfitLossGWReport(PersonalID, ref tQuery);

                } while (iReturnCode != 0);
                iLogger.Info(string.Format("[{0}]GetProfitLossGWReport", iReturnCode));
            });

            return DateTime.Now;
        }
        
        /// <summary>
        /// Parses one stock position row. A "##" row ends the report and releases
        /// GetOpenInterestCore; rows with 27 or fewer fields, an empty first field or an unknown
        /// stock id are skipped.
        /// </summary>
        private void OnProfitLossGWReport(String aResultString)
        {
            iLogger.Info(string.Format("OnProfitLossGWReport {0}:Org>{1}", iStockCount, aResultString));
            var tStockId = string.Empty;
            var tTradingWay = TradingWay.Buy;
            var tMargin = Margin.None;
            var tPrice = default(decimal);
            var tQuantity = 0;
            var tSignedQuantity = 0;

            if (aResultString.StartsWith("##"))
            {
                iAutoResetEvent.Set();
                return;
            }

            String[] tPack = aResultString.Split(',');
            if( tPack.Count() <= 27)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(tPack[0]))
            {
                return;
            }

            tStockId = tPack[1].Trim();

            // Field 4 is a signed share count converted to lots by integer division: "2500" gives
            // 2 and "-1500" gives -1, truncating toward zero.
            tSignedQuantity = (int)Decimal.Parse(tPack[4]) / 1000;

            var tTradingProductDetail = OnFindStockChineseNameById(tStockId);

            if(tTradingProductDetail == null)
            {
                return;
            }
             
            // Quantity is stored unsigned; the side is carried by TradingWay.
            tQuantity = Math.Abs(tSignedQuantity);

            // Field 26 value 3 marks a margin buy and 4 a short sale; any other value takes the
            // side from the sign of the quantity, where zero counts as Sell.
            switch (Int32.Parse(tPack[26]))
            {
                case 3:
                    tTradingWay = TradingWay.Buy;
                    tMargin = Margin.MarginTrading;
                    break;
                case 4:
                    tTradingWay = TradingWay.Sell;
                    tMargin = Margin.ShortSelling;
                    break;
                default:
                    if (tSignedQuantity > 0)
                    {
                        tTradingWay = TradingWay.Buy;
                    }
                    else
                    {
                        tTradingWay = TradingWay.Sell;
                    }
                    break;
            }

            // Average price is field 12 divided by the absolute unrounded share count, e.g. 120000
            // over 2000 shares gives 60; a zero count makes this division throw.
            tPrice = Decimal.Parse(tPack[12]) / Math.Abs(Decimal.Parse(tPack[4]));

            var tOrderResult = new OrderResultModel(tTradingProductDetail);
            tOrderResult.TradingWay = tTradingWay;
            tOrderResult.Price = tPrice;
            tOrderResult.Quantity = tQuantity;
            tOrderResult.Margin = tMargin;
            // These rows carry yesterday's date for both creation and trade date.
            tOrderResult.CreateTime = DateTime.Today.AddDays(-1);
            tOrderResult.TradeDate = DateTime.Today.AddDays(-1);

            iOrderResultsTemp.Add(tOrderResult);
            iStockCount++;
        }

        /// <summary>
        /// A nonzero code reports a rejected async order: the thread id serves as both keys and as
        /// the sequence number, and OnOrderResponse is raised with type Accept carrying that code.
        /// Code 0 registers the library's message as the request number for this thread id.
        /// </summary>
        void OnAsyncOrder(int nThreaID, int nCode, string bstrMessage)
        {
            var tKeyData = nThreaID.ToString();
            var tRequestNo = bstrMessage;

            if (nCode != 0)
            {
                var tOrder = new OrderResultModel()
                {
                    OrderKey = tKeyData,
                    OrderNo = tKeyData
                };
                var tResponse = new TradingResponse(bstrMessage, 999);
                tResponse.SeqNumber = nThreaID.ToString();
                tResponse.StatusCode = nCode;

                RequestKeyKeeper(tKeyData, tKeyData);

                OnOrderResponse(tOrder, OrderRespondType.Accept, tResponse);
            }
            else
            {
                RequestKeyKeeper(tRequestNo, tKeyData);
            }
        }

        /// <summary>
        /// Adjusts the Margin of a stock already staged by OnProfitLossGWReport, using field 1 and
        /// the day's net buy and sell; rows for stocks not yet staged are ignored, and "##"
        /// releases the waiting query.
        /// </summary>
        void OnRealBalanceReport(String aResultString)
        {
            iLogger.Info(string.Format("{0}:{1} OnRealBalanceReport", iStockCount, aResultString));
            if (aResultString.StartsWith("##"))
            {
                iAutoResetEvent.Set();
                return;
            }
            string[] sPackage;
            string strStockId = string.Empty;

            sPackage = aResultString.Split(',');
            if (sPackage.Count() <= 2)
            {
                return;
            }
            strStockId = sPackage[0].Trim();
            var tProductDetail = OnFindStockChineseNameById(strStockId);
            if (tProductDetail == null)
            {
                return;
            }
            // Only the first staged entry with this StockId is changed.
            var tOrderResult = iOrderResultsTemp.FirstOrDefault(x => x.StockId.Equals(tProductDetail.StockId));

            if(tOrderResult == null)
            {
                return;
            }

            var tTodayBuyCost = Int32.Parse(sPackage[6]) / 1000;  //11當日買進成本
            var tTodaySellCost = Int32.Parse(sPackage[9]) / 1000; //14當日賣出成本
            var tSettledProfitLoss = Int32.Parse(sPackage[10]) / 1000; //16已實現損益
            var tTodayNetSell = Int32.Parse(sPackage[12]) / 1000; //18當日淨賣
            var tTodayNetBuy = Int32.Parse(sPackage[13]) / 1000; //19當日淨買
            // A "C" row with no net buy today becomes MarginTrading, otherwise MarginDayTrade; "L"
            // does the same with net sell and ShortSelling. Other values leave Margin as it was.
            switch (sPackage[1])  //1現貨T信C資L
            {
                case "T":
                    tOrderResult.Margin = Margin.None;
                    break;
                case "C":
                    if (tTodayNetBuy == 0)
                    {
                        tOrderResult.Margin = Margin.MarginTrading;
                    }
                    else
                    {
                        tOrderResult.Margin = Margin.MarginDayTrade;
                    }
                    break;
                case "L":
                    if (tTodayNetSell == 0)
                    {
                        tOrderResult.Margin = Margin.ShortSelling;
                    }
                    else
                    {
                        tOrderResult.Margin = Margin.MarginDayTrade;
                    }
                    break;
            }
            // Counted again here, so iStockCount reflects rows from both stock reports.
            iStockCount++;
        }

        /// <summary>
        /// Refines the price of a staged entry with a nonzero quantity: buys use field 11 divided
        /// by field 4, other sides take field 5 directly. "ERROR" replies and rows with 19 or fewer
        /// fields are ignored.
        /// </summary>
        void OnRequestProfitReport(string Results)
        {
            var stockNoOfOrder = string.Empty;

            decimal price;
            iLogger.Info("OnRequestProfitReport " + GetType().ToString() + " " + Results);
            var package = Results.Split(',');


            if (Results.StartsWith("ERROR") || package.Count() <= 19)
            {
                return;
            }
            stockNoOfOrder = package[2];
            price = decimal.Parse(package[5]);
            var orderResult = iOrderResultsTemp.FirstOrDefault(x => x.StockId.Equals(stockNoOfOrder));
            if (orderResult != null && orderResult.Quantity != 0)
            {
                if (orderResult.TradingWay == TradingWay.Buy)
                {
                    orderResult.Price = decimal.Parse(package[11]) / decimal.Parse(package[4]);
                }
                else
                {
                    orderResult.Price = price;
                }
            }
        }

        /// <summary>
        /// Parses one domestic futures or options row into the staging list; "##" releases
        /// GetOpenInterestCore.
        /// </summary>
        void OnOpenInterest(string Results)
        {

            iLogger.Info(string.Format("OnOpenInterest CAP[{0}]>{1}", iFutureCount, Results));
            string tStockId = string.Empty;
            TradingWay tTradingWay = TradingWay.Buy;
            decimal tPrice = default(decimal);
            int tQuantity = default(int);
            
            if (Results.StartsWith("##"))
            {
                iAutoResetEvent.Set();
                return;
            }
            Console.WriteLine(Results);
            String[] tPack = Results.Split(',');
            if (Enumerable.Count<String>(tPack) <= 2)
            {
                return;
            }
            // Counted before the product lookup, so rows for unknown ids still raise iFutureCount.
            iFutureCount++;
            tStockId = tPack[2];
            tQuantity = int.Parse(tPack[4]);

            // Any "S" in field 3 means a short position; everything else is treated as long.
            if (tPack[3].Contains("S"))
            {
                tTradingWay = TradingWay.Sell;
            }
            else
            {
                tTradingWay = TradingWay.Buy;
            }

            // Price arrives scaled by 1000, e.g. "17500000" becomes 17500.
            tPrice = Decimal.Parse(tPack[6])/1000;

            var aTradingProductDetail = OnFindStockChineseNameById(tStockId);

            if (aTradingProductDetail == null)
            {
                return;
            }
            var tOrderResult = new OrderResultModel(new TradingProduct(aTradingProductDetail));
            tOrderResult.TradingWay = tTradingWay;
            tOrderResult.Price = tPrice;
            tOrderResult.Quantity = tQuantity;

            iOrderResultsTemp.Add(tOrderResult);
        }

        /// <summary>
        /// Parses one oversea futures row; rows with fewer than 11 fields are skipped and "##"
        /// releases GetOpenInterestCore.
        /// </summary>
        void OnOverseaFutureOpenInterest(string Results)
        {
            iLogger.Info(GetType().ToString() + ":OnOverseaFutureOpenInterest " + Results);
            string tStockId = string.Empty;
            TradingWay tTradingWay = TradingWay.Buy;
            decimal tPrice = default(decimal);
            int tQuantity = default(int);

            if (Results.StartsWith("##"))
            {
                iAutoResetEvent.Set();
                return;
            }
            String[] tPack = Results.Split(',');
            if (tPack.Length<11)
            {
                return;
            }
            // The lookup id is field 0, a comma, the first word of field 3, and the last four
            // characters of field 3.
            tStockId = tPack[0] + "," + tPack[3].Split(' ')[0] + tPack[3].Substring(tPack[3].Length - 4, 4);

            tQuantity = int.Parse(tPack[6]);
            if (tPack[5].Contains("S"))
            {
                tTradingWay = TradingWay.Sell;
            }
            else
            {
                tTradingWay = TradingWay.Buy;
            }

            tPrice = decimal.Parse(tPack[8]);

            decimal tProfitAmount;
            var aResult = decimal.TryParse(tPack[10], out tProfitAmount);

            decimal tUnitValue = default(decimal);

            // Unit value is the reported profit divided by the price move from field 8 to field 7,
            // made positive: profit 500 with a move from 100 to 105 gives 100. A zero move divides
            // by 1, and an unparsable or zero profit leaves it at 0.
            if (aResult && tProfitAmount != 0)
            {
                decimal TotalDiff = decimal.Parse(tPack[7]) - tPrice;

                tUnitValue = tProfitAmount / (TotalDiff != 0 ? TotalDiff : 1);
                tUnitValue = Math.Abs(tUnitValue);
            }

            var tTradingProductDetail = OnFindStockChineseNameById(tStockId);

            if(tTradingProductDetail == null)
            {
                return;
            }

            // A nonzero unit value is written onto the product detail returned by the lookup,
            // before it is wrapped in a new TradingProduct.
            if(tUnitValue != 0)
            {
                tTradingProductDetail.UnitValue = tUnitValue;
            }

            var aOrderResult = new OrderResultModel(new TradingProduct(tTradingProductDetail));
            aOrderResult.TradingWay = tTradingWay;
            aOrderResult.Price = tPrice;
            aOrderResult.Quantity = tQuantity;

            iOrderResultsTemp.Add(aOrderResult);
            iOverseaFutureCount++;
        }

        /// <summary>
        /// Only logged.
        /// </summary>
        void OnOverSeaFutureRight(string bstrData)
        {
            iLogger.Info("OverSeaFutureRight" + bstrData);
        }

        /// <summary>
        /// Only printed to the console.
        /// </summary>
        void OnStopLossReport(string bstrData)
        {
            Console.WriteLine(bstrData);
        }
        
        /// <summary>
        /// Adds one tradable product per row with more than eight ';'-separated fields to the
        /// static iOverseaTradingProducts list, with currency fixed to USD. The StockId is field 2
        /// plus four characters of field 4 starting at index 2, the same four-character suffix
        /// SendOrder later splits off and prefixes with "20".
        /// </summary>
        void OnOverseaFuture(string bstrData)
        {
            var tFields = bstrData.Split(';');
            if (tFields.Length > 8)
            {
                OrderService.iOverseaTradingProducts.Add(new TradingProduct()
                {
                    DisplayName = tFields[3],
                    StockId = string.Format("{0}{1}", tFields[2], tFields[4].Substring(2, 4)),
                    StockExchange = tFields[0],
                    TickSize = decimal.Parse(tFields[5]),
                    Currency = Currency.USD,
                    ProductType = ProductType.海期
                });
            }

        }

        /// <summary>
        /// Only logged.
        /// </summary>
        void OnOverseaOption(string bstrData)
        {
            iLogger.Info("海選商品檔 " + bstrData);
        }

        /// <summary>
        /// Only stocks trigger a library query, and the answer arrives later through
        /// OnMarginPurchaseAmountLimit; true here means the request was accepted with code 0. A
        /// stock without a matching account returns false, and the other product types return true
        /// without a query.
        /// </summary>
        public override bool MarginQtyInfo(iTradingProduct aTradingProduct, List<AccountDetail> aTradeAccounts)
        {
            var OK = false;
            var  tAccountDetail = default(AccountDetail);

            switch (aTradingProduct.ProductType)
            {
                case ProductType.股票:
                    tAccountDetail = AccountDetail.GetAccountByType(aTradeAccounts, aTradingProduct.ProductType);
                    if (tAccountDetail != null)
                    {
                        if (LibraryCapital.SKOrderLib.GetMarginPurchaseAmountLimit(PersonalID, tAccountDetail.AccountNo, aTradingProduct.StockId) == 0)
                        {
                            OK = true;
                        }
                    }
                    break;
                case ProductType.期貨:
                case ProductType.選擇權:                    
                case ProductType.海期:                    
                case ProductType.海選:                    
                default:
                    OK = true;
                    break;
            }
            return OK;
        }

        /// <summary>
        /// Raises OnMarginQtyInfoEvent for rows with at least 20 fields and a stock id of four or
        /// more characters; the stock id doubles as display name, and a margin quantity of "9999"
        /// is shown as "∞".
        /// </summary>
        void OnMarginPurchaseAmountLimit(string bstrData)
        {
            var tSplitString = bstrData.Split(',');
            if (tSplitString.Length >= 20 && tSplitString[0].Length >= 4)
            {
                const string tUnlimited = "9999";
                OnMarginQtyInfoEvent(
                    new StockMarginInfo
                    {
                        StockId = tSplitString[0],
                        DisplayName = tSplitString[0],
                        MarginQty = tSplitString[2].Equals(tUnlimited) ? "∞" : tSplitString[2],
                        ShortQty = tSplitString[5],
                        ProductType = ProductType.股票,
                        Margin = Margin.MarginDayTrade
                    });
            }
        }

        /// <summary>
        /// Moves the library's async-order callback onto a pool task, so OnAsyncOrder calls may run
        /// concurrently and finish in a different order than they arrived.
        /// </summary>
        void AsyncOrderDispatcher_OnAsyncOrder(int nThreaID, int nCode, string bstrMessage)
        {
            Task.Factory.StartNew(() =>
            {
                OnAsyncOrder(nThreaID, nCode, bstrMessage);
            });
        }

        /// <summary>
        /// Runs OnOpenInterest on a pool task in the same way as the async-order dispatcher.
        /// </summary>
        void SKReplyLibDispatcher_OnOpenInterest(string ele)
        {
            Task.Factory.StartNew(() =>
            {
                OnOpenInterest(ele);
            });
        }
    }
}
