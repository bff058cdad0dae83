/*
 * Wraps the SKCOMLib center, order, reply and quote objects in one static class: it logs in,
 * starts the order and reply services, connects the domestic quote monitor, and turns library
 * callbacks into TradingPriceNotify, TradingBest5, DayTradingTypeNotify and OrderResultModel
 * events. InitialSKCenterLib logs in and starts the order service; ConnectingQuoteLib then enters
 * the quote monitor. The connect callback for code 3001 waits for the end of the stock list, which
 * leads to QueryServiceReady and sets QueryStatusCode to 1. Calls that must run on the library's
 * own thread go through a blocking queue served by one dedicated thread started in the static
 * constructor. A watchdog timer and several callbacks raise LoseConnection, which runs DisQuoteLib
 * to tear down and rebuild the order and reply side.
 */
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Core
{
    public static partial class LibraryCapital
    {
        #region 聲明欄位

        /// <summary>
        /// Readiness flag read through QueryStatusCode: OnQueryServiceReady moves it from 0 to 1
        /// and DisQuoteLib moves it from 1 back to 0, both with Interlocked.CompareExchange so each
        /// change happens only from the expected prior value.
        /// </summary>
        private static int iQueryStatusCode = 0;

        public static int QueryStatusCode => iQueryStatusCode;

        private static event Action _queryServiceReady;

        /// <summary>
        /// 開放數據
        /// </summary>
        public static event Action QueryServiceReady;

        /// <summary>
        /// 五檔報價通知事件
        /// </summary>
        public static event Action<TradingBest5> Best5UpdateEvent;

        /// <summary>
        /// 行情變動通知
        /// </summary>
        public static event Action<TradingPriceNotify, bool> QueryStockUpdateEvent;

        /// <summary>
        /// 日內沖銷通知
        /// </summary>
        public static event Action<DayTradingTypeNotify> DayTradingTypeNotify;

        /// <summary>
        /// 訊息通知
        /// </summary>
        public static event Action<string, string> Message;

        private static DateTime tickTime = DateTime.Today;
        /// <summary>
        /// Shared between the connect callback and the stock-list callback: it is set either by
        /// connect kind 3003 or by a stock-list chunk starting with "##", and waited on by
        /// OnQueryConnect and WaitStockListTerminat. Being auto-reset, one Set releases a single
        /// waiter.
        /// </summary>
        private static AutoResetEvent iStockListTerminated = new AutoResetEvent(false);
        /// <summary>
        /// Set once by InitialSKCenterLib; while false, ConnectingQuoteLib does nothing.
        /// </summary>
        private static bool iQueryEnable = false;
        /// <summary>
        /// Maps a stock id to the tick page it was given by RequestTick, so CancelRequestTick can
        /// return that page to its pool.
        /// </summary>
        private static ConcurrentDictionary<string, short> iPagesDictionary = new ConcurrentDictionary<string, short>();
        /// <summary>
        /// Only decides whether the first ConnectQuoteServer call writes the "Init" log line.
        /// </summary>
        private static bool m_bfirst = true;
        private static bool iTick2FileEnable = false;

        /// <summary>
        /// Gate for both quote-update callbacks; while false, OnQuoteUpdateTW and OnQuoteUpdateOS
        /// return at once. SubscribingStock sets it back to true.
        /// </summary>
        private static bool iAllowQuoteUpdate = true;

        /// <summary>
        /// Holds the watchdog timer created in StartOrderService; keeping the reference in a static
        /// field keeps the System.Threading.Timer alive for the life of the process.
        /// </summary>
        private static Timer iThreadingTimer;

        /// <summary>
        /// Filled by OnAccount from the library's account callbacks; created empty in the static
        /// constructor.
        /// </summary>
        public static List<AccountDetail> iAccountInfoList { get; set; }

        #endregion 聲明欄位

        #region 登入與報價連線

        //https://activex.ewtrade.net/download/group_product/QuoteCOM_BETA/FUTURE_OPTION/OSQuoteLib.htm
        //此處請記得一定要用賬號所屬身份證 API_ID , API_PASSWORD 登入步驟尚未完成呼叫此 function 會發生預期外的錯誤唷
        //請先登入再呼叫此 function
        public static void ConnectingQuoteLib()
        {
            // The quote connection is made only when InitialSKCenterLib was called with
            // aQueryEnable set to true.
            if (iQueryEnable == false)
            {
                return;
            }

            try
            {
                ConnectQuoteServer();
            }
            catch (Exception ex)
            {
                iLogger.Error("ConnectingQuoteLib Exception: " + ex.Message);

                // Any failure waits through TaskDelayModel.Wait10S and then calls this method
                // again, so retries continue without a limit until ConnectQuoteServer returns
                // without throwing.
                TaskDelayModel.Wait10S();
                ConnectingQuoteLib();
            }
        }

        /// <summary>
        /// Stores the credentials in PersonalID and PersonalToken before Login, because
        /// StartOrderService and the reply handlers read PersonalID later. Login throws a
        /// TradingResponse when the login code is not accepted.
        /// </summary>
        public static void InitialSKCenterLib(string aAccount, string aPassword, bool aQueryEnable = false)
        {
            PersonalID = aAccount;
            PersonalToken = aPassword;
            iQueryEnable = aQueryEnable;
            Login(aAccount, aPassword);
        }

        /// <summary>
        /// Throws on every failure so that ConnectingQuoteLib can log it and retry; it returns
        /// normally only after the monitor is entered and the connection count is below the limit.
        /// </summary>
        public static void ConnectQuoteServer()
        {
            iLogger.Info("QueryService ConnectMarket");

            if (m_bfirst == true)
            {
                iLogger.Info("QueryService Init");
                m_bfirst = false;
            }

            if (SKQuoteLib.SKQuoteLib_EnterMonitor() != (int)ReturnCodeEnumeration.SK_SUCCESS)
            {
                throw new Exception("SKQuoteLib 國內報價登入失敗！");
            }

            iLogger.Info("Quote SKQuoteLib_EnterMonitor");

            int tConnectionCount = 0;
            bool tIsExceedMax = false;
            // The status call fills the two ref values; a non-success code throws before
            // tIsExceedMax is looked at.
            if (SKQuoteLib.SKQuoteLib_GetQuoteStatus(ref tConnectionCount, ref tIsExceedMax) != (int)ReturnCodeEnumeration.SK_SUCCESS)
            {
                throw new Exception("SKQuoteLib_GetQuoteStatus 國內連線查詢失敗！");
            }

            if (tIsExceedMax == true)
            {
                throw new Exception($"SKQuoteLib_GetQuoteStatus 連線數{tConnectionCount}已到達群益設定之最大值，請關閉其它未使用之主程式後重新執行！");
            }
        }

        #endregion 登入與報價連線

        #region SkCenterLib

        /// <summary>
        /// 群益物件實體
        /// </summary>
        private static SKCOMLib.SKCenterLib _SKCenterLib;

        /// <summary>
        /// 群益內部通訊訊息
        /// </summary>
        private static int iSKCenterLibTime = 0;

        public static SKCOMLib.SKCenterLib SKCenterLib => _SKCenterLib;

        /// <summary>
        /// 刷任程式使用
        /// </summary>
        public static event Action<int> SKCenterTimer;

        #endregion SkCenterLib

        #region SkOrderLib

        /// <summary>
        /// 委託回報用物件
        /// </summary>
        private static SKCOMLib.SKOrderLib _SKOrderLib;

        public static SKCOMLib.SKOrderLib SKOrderLib => _SKOrderLib;

        #endregion SkOrderLib

        #region SKReplyLib

        /// <summary>
        /// 群益即時回報物件實體
        /// </summary>
        private static SKCOMLib.SKReplyLib _SKReplyLib;

        public static SKCOMLib.SKReplyLib SKReplyLib => _SKReplyLib;

        #endregion SKReplyLib

        #region SKQuoteLib

        /// <summary>
        /// 返回碼字典
        /// </summary>
        public static Dictionary<int, ReturnCode> iReturnCodeDictionary { get; set; } = new Dictionary<int, ReturnCode>();

        private static SKCOMLib.SKQuoteLib _SKQuoteLib;

        public static SKCOMLib.SKQuoteLib SKQuoteLib => _SKQuoteLib;

        /// <summary>
        /// 國內報價
        /// </summary>
        private static bool iInitThinTable;

        /// <summary>
        /// Handles the domestic quote connection callback. Per the return-code table in this class,
        /// kind 3001 is connected, 3002 disconnected, 3003 stocks ready and 3021 connection failed.
        /// Any non-success nCode, and any kind not listed, raises LoseConnection.
        /// </summary>
        private static void OnQueryConnect(int nKind, int nCode)
        {
            iLogger.Info($"{nameof(OnQueryConnect)} ({nKind},{nCode})");

            if (nCode == (int)ReturnCodeEnumeration.SK_SUCCESS)
            {
                switch (nKind)
                {
                    // Kind 3002 is deliberately ignored here; the watchdog and other paths detect
                    // a dead connection.
                    case 3002:
                        break;

                    case 3001:
                        // Cleared first so that a signal left from an earlier session cannot be
                        // mistaken for this session's 3003 or end-of-list marker.
                        iStockListTerminated.Reset();

                        // Runs on its own long-running task so the library callback returns at
                        // once, leaving the library free to deliver the 3003 or "##" signal that
                        // the task waits for. If no signal arrives within 10 seconds the
                        // connection is treated as lost.
                        Task.Factory.StartNew(() =>
                        {
                            if (iStockListTerminated.WaitOne(TimeSpan.FromSeconds(10)))
                            {
                                iStockListTerminated.Reset();

                                OnQueryServiceReady();
                            }
                            else
                            {
                                iLogger.Error("3003 回報逾時");

                                iStockListTerminated.Reset();
                                OnLoseConnection();
                            }
                        }, TaskCreationOptions.LongRunning);

                        break;

                    case 3003:
                        // Releases the waiter started for kind 3001; OnNotifyStockList releases
                        // the same event when it sees the "##" terminator.
                        iStockListTerminated.Set();
                        break;

                    case 3021:
                    case 3033:
                    default:
                        OnLoseConnection();
                        break;
                }
            }
            else
            {
                OnLoseConnection();
            }
        }

        /// <summary>
        /// Called when a subscribed domestic quote changes. It reads the stock record by market and
        /// index, maps it to a known TradingProduct, raises QueryStockUpdateEvent with tick mode
        /// false and a DayTradingTypeNotify, then cancels the subscription once a non-zero close
        /// price is seen. So a SubscribingStock call delivers updates only until the first traded
        /// price arrives.
        /// </summary>
        private static void OnQuoteUpdateTW(short sMarketNo, short sStockIdx)
        {
            if (iAllowQuoteUpdate == false)
            {
                return;
            }

            try
            {
                SKCOMLib.SKSTOCK pSKStock = new SKCOMLib.SKSTOCK();

                SKQuoteLib.SKQuoteLib_GetStockByIndex(sMarketNo, sStockIdx, ref pSKStock);

                // Products not present in QueryService.iTradingProducts are ignored without a
                // notification.
                TradingProduct tStockQuery = GetTradingProduct(sMarketNo, sStockIdx);
                if (tStockQuery == null)
                {
                    return;
                }

                TradingPriceNotify tQueryStockModel = new TradingPriceNotify(tStockQuery, pSKStock);
                // Every snapshot from this path is flagged Simulative, unlike the tick path, which
                // takes the flag from the library.
                tQueryStockModel.Simulative = true;

                OnQueryStockUpdateEvent(tQueryStockModel, false);

                OnDayTradingTypeNotify(new DayTradingTypeNotify(tQueryStockModel.Product.StockId, tQueryStockModel.DayTradingType));

                if (tQueryStockModel.Close != 0)
                {
                    UnsubscribingStock(tStockQuery);
                }
            }
            catch (TradingResponse) { }
            catch (Exception ex)
            {
                iLogger.Warn("SKQuoteLib_GetStockByIndex " + ex.Message);
            }
        }

        /// <summary>
        /// Plain lookup by stock id in the shared product dictionary; returns null when the id is
        /// unknown.
        /// </summary>
        public static TradingProduct GetTradingProduct(string StockId)
        {
            TradingProduct tResult = null;
            if (QueryService.iTradingProducts.TryGetValue(StockId, out tResult) == false)
            {
                tResult = null;
            }

            return tResult;
        }

        /// <summary>
        /// Resolves a domestic market number and index to a product. The cached search needs a
        /// non-zero index matching both fields, so an index of 0 always falls through to the
        /// library lookup. That lookup fetches the stock number, finds the product by id and fills
        /// its Index, MarketNo and price limits, so the next call for the same pair is served from
        /// the cache.
        /// </summary>
        public static TradingProduct GetTradingProduct(short sMarketNo, short aIndex)
        {
            // A linear scan over all cached products; cost grows with the size of
            // QueryService.iTradingProducts.
            TradingProduct tStockQuery = QueryService.iTradingProducts.Values.FirstOrDefault(x => aIndex != 0 && x.Index == aIndex && x.MarketNo == sMarketNo);

            if (tStockQuery == null)
            {
                SKCOMLib.SKSTOCK pSKStock = new SKCOMLib.SKSTOCK();
                if (SKQuoteLib.SKQuoteLib_GetStockByIndex(sMarketNo, aIndex, ref pSKStock) == (int)ReturnCodeEnumeration.SK_SUCCESS)
                {
                    tStockQuery = GetTradingProduct(pSKStock.bstrStockNo);
                    // When the library knows the index but the stock number is not in the
                    // dictionary, null is returned and nothing is cached.
                    if (tStockQuery != null)
                    {
                        tStockQuery.Index = pSKStock.sStockIdx;
                        // short.Parse throws if the library's market field is not a number.
                        tStockQuery.MarketNo = short.Parse(pSKStock.bstrMarketNo);
                        // Limits arrive as scaled integers: nDown 10550 with sDecimal 2 gives
                        // 10550 / 10^2 = 105.50.
                        tStockQuery.DownLimit = (decimal)(pSKStock.nDown / Math.Pow(10, pSKStock.sDecimal));
                        tStockQuery.UpLimit = (decimal)(pSKStock.nUp / Math.Pow(10, pSKStock.sDecimal));
                    }
                }
            }

            return tStockQuery;
        }

        #endregion SKQuoteLib

        #region SKOSQuoteLib

        private static SKCOMLib.SKOSQuoteLib _SKOSQuoteLib;
        private static object iLoseConnectLocker = new object();

        public static SKCOMLib.SKOSQuoteLib SKOSQuoteLib => _SKOSQuoteLib;

        /// <summary>
        /// Overseas quote connection callback: kinds 3002 (disconnected) and 3021 (connection
        /// failed) raise LoseConnection; every other kind is only logged.
        /// </summary>
        private static void OnConnectOS(int nKind, int nCode)
        {   //https://activex.ewtrade.net/download/doc/Quote_COM/OnConnect.htm
            iLogger.Info($"{nameof(OnConnectOS)} ({nKind},{nCode})");

            switch (nKind)
            {
                case 3002:
                    OnLoseConnection();
                    break;

                case 3021:
                    OnLoseConnection();
                    break;
            }
        }

        /// <summary>
        /// Overseas counterpart of OnQuoteUpdateTW: it builds a TradingPriceNotify from the foreign
        /// record, raises the update with tick mode false and cancels the subscription once a
        /// non-zero close arrives. It leaves the Simulative flag as built and raises no day-trading
        /// notification.
        /// </summary>
        private static void OnQuoteUpdateOS(short sStockidx)
        {
            if (iAllowQuoteUpdate == false)
            {
                return;
            }

            try
            {
                SKCOMLib.SKFOREIGN pSKStock = new SKCOMLib.SKFOREIGN();

                SKOSQuoteLib.SKOSQuoteLib_GetStockByIndex(sStockidx, ref pSKStock);

                // Resolved by index only, without a market number, through the single-argument
                // overload.
                TradingProduct tStockQuery = GetTradingProduct(sStockidx);
                if (tStockQuery == null)
                {
                    return;
                }

                TradingPriceNotify tQueryStockModel = new TradingPriceNotify(tStockQuery, pSKStock);
                OnQueryStockUpdateEvent(tQueryStockModel, false);

                if (tQueryStockModel.Close != 0)
                {
                    UnsubscribingStock(tStockQuery);
                }
            }
            catch (TradingResponse) { }
            catch (Exception ex)
            {
                iLogger.Warn($"{nameof(SKOSQuoteLib.SKOSQuoteLib_GetStockByIndex)}" + ex.Message);
            }
        }

        /// <summary>
        /// Overseas lookup by index: the cached search matches Index alone, so a product whose
        /// Index is 0 matches a request for index 0. On a miss the library record is fetched and
        /// the found product's Index and MarketNo are filled in, but not its limits.
        /// </summary>
        public static TradingProduct GetTradingProduct(short aIndex)
        {
            TradingProduct tStockQuery = QueryService.iTradingProducts.Values.FirstOrDefault(x => x.Index == aIndex);

            if (tStockQuery == null)
            {
                SKCOMLib.SKFOREIGN pSKStock = new SKCOMLib.SKFOREIGN();
                if (SKOSQuoteLib.SKOSQuoteLib_GetStockByIndex(aIndex, ref pSKStock) == (int)ReturnCodeEnumeration.SK_SUCCESS)
                {
                    tStockQuery = GetTradingProduct(pSKStock.bstrStockNo);
                    if (tStockQuery != null)
                    {
                        tStockQuery.Index = pSKStock.sStockIdx;
                        tStockQuery.MarketNo = short.Parse(pSKStock.bstrMarketNo);
                    }
                }
            }

            return tStockQuery;
        }

        #endregion SKOSQuoteLib

        #region 訂閱/取消 即時報價(On Quote)

        /// <summary>
        /// Requests a quote subscription on page 1. Overseas futures and options are requested as
        /// "exchange,id"; everything else uses the plain stock id, with an empty string when
        /// StockId is null.
        /// </summary>
        public static void SubscribingStock(TradingProduct aStockQuery)
        {
            iAllowQuoteUpdate = true;
            short sPageNo = 1;
            switch (aStockQuery.ProductType)
            {
                case ProductType.海期:
                case ProductType.海選:
                    SKOSQuoteLib.SKOSQuoteLib_RequestStocks(ref sPageNo, aStockQuery.StockExchange + "," + aStockQuery.StockId);
                    break;

                default:
                    SKQuoteLib.SKQuoteLib_RequestStocks(ref sPageNo, aStockQuery.StockId ?? "");
                    break;
            }
        }

        /// <summary>
        /// Cancels a domestic quote subscription by stock id.
        /// </summary>
        public static void UnsubscribingStock(string aStockId)
        {
            SKQuoteLib.SKQuoteLib_CancelRequestStocks(aStockId);
        }

        public static void UnsubscribingStock(TradingProduct aStockQuery)
        {
            UnsubscribingStock(aStockQuery.StockId);
        }

        #endregion 訂閱/取消 即時報價(On Quote)

        #region QuoteNotify Event

        public static event Action LoseConnection;

        #endregion QuoteNotify Event

        #region OnEvent

        /// <summary>
        /// open QuoteApi server time
        /// </summary>
        /// <param name="sHour">小時</param>
        /// <param name="sMinute">分鐘</param>
        /// <param name="sSecond">秒</param>
        /// <param name="nTotal">已下載商品數量</param>
        private static void OnQuoteServerTime(Int16 sHour, Int16 sMinute, Int16 sSecond, Int32 nTotal)
        {
            // Keeps the last server time as zero-padded "HH:MM:SS", for example 9, 5, 7 gives
            // "09:05:07". The watchdog compares this value between runs to see whether the server
            // is still answering; nTotal is not used.
            iPastOnServerTime = $"{sHour:D2}:{sMinute:D2}:{sSecond:D2}";
        }

        #endregion OnEvent

        #region OnQuoteNotify

        /// <summary>
        /// Live domestic tick callback. Ticks with a zero close are dropped, the product is
        /// resolved by market and index, and the close is scaled by the product's Decimal: nClose
        /// 17550 with Decimal 2 gives 175.50. The result is raised with tick mode true; bid and ask
        /// are not used.
        /// </summary>
        private static void OnNotifyTicks(
            short sMarketNo,
            short sStockIdx,
            int nPtr,
            int nDate,
            int lTimehms,
            int lTimemillismicros,
            int nBid,
            int nAsk,
            int nClose,
            int nQty,
            int nSimulate)
        {
            if (nClose == 0)
            {
                return;
            }

            // Unknown products are logged and skipped, so a tick for an index that neither the
            // cache nor the library resolves never reaches subscribers.
            TradingProduct pQueryStockModel = GetTradingProduct(sMarketNo, sStockIdx);
            if (pQueryStockModel == null)
            {
                iLogger.Info("OnNotifyTicks No iAllStockQueries Match");
                return;
            }

            TradingPriceNotify tTradingPriceNotify = new TradingPriceNotify
            {
                Index = nPtr,
                Time = Utility.TickTime2Date(nDate, lTimehms, lTimemillismicros),
                Product = pQueryStockModel,
                Close = (decimal)(nClose / Math.Pow(10, pQueryStockModel.Decimal)),
                Quantity = nQty,
                Simulative = nSimulate == 1
            };
            OnQueryStockUpdateEvent(tTradingPriceNotify, true);
        }   //https://activex.ewtrade.net/download/doc/Quote_COM/OnnotifyTicks.htm

        /// <summary>
        /// Overseas live tick callback: same flow as the domestic one, but the product is resolved
        /// by index alone, the time has no sub-second part and Simulative is always false.
        /// </summary>
        private static void OnNotifyTicksOS(short sStockIdx, int nPtr, int nDate, int lTimehms, int nClose, int nQty)
        {   //https://activex.ewtrade.net/download/doc/Quote_COM/OnnotifyTicksOS.htm
            if (nClose == 0)
            {
                return;
            }

            TradingProduct pQueryStockModel = GetTradingProduct(sStockIdx);
            if (pQueryStockModel == null)
            {
                iLogger.Info("OnNotifyTicks No iAllStockQueries Match");
                return;
            }

            TradingPriceNotify tTradingPriceNotify = new TradingPriceNotify
            {
                Time = Utility.TickTime2Date(nDate, lTimehms),
                Product = pQueryStockModel,
                Close = (decimal)(nClose / Math.Pow(10, pQueryStockModel.Decimal)),
                Quantity = nQty,
                Simulative = false
            };

            OnQueryStockUpdateEvent(tTradingPriceNotify, true);
        }

        #endregion OnQuoteNotify

        #region SKQuoterLibSinalNotify

        /// <summary>
        /// Historic domestic tick callback. Replayed ticks (nSimulate 1) and zero closes are
        /// dropped, and surviving ticks are only written to the debug log; no event is raised from
        /// here.
        /// </summary>
        private static void OnNotifyHistoryTicks(
           short sMarketNo,
           short sStockIdx,
           int nPtr,
           int nDate,
           int lTimehms,
           int lTimemillismicros,
           int nBid,
           int nAsk,
           int nClose,
           int nQty,
           int nSimulate)
        {
            if (nSimulate == 1)//表示走敞開後資料重播
            {
                return;
            }

            if (nClose == 0)
            {
                return;
            }

            TradingProduct pQueryStockModel = GetTradingProduct(sMarketNo, sStockIdx);
            if (pQueryStockModel == null)
            {
                iLogger.Debug("No iAllStockQueries Match");
                return;
            }

            TradingPriceNotify tTradingPriceNotify = new TradingPriceNotify
            {
                Index = nPtr,
                Time = Utility.TickTime2Date(nDate, lTimehms, lTimemillismicros),
                Product = pQueryStockModel,
                Close = (decimal)(nClose / Math.Pow(10, pQueryStockModel.Decimal)),
                Quantity = nQty,
                Simulative = nSimulate == 1
            };
            // Because replayed ticks were already rejected above, Simulative is always false when
            // this line runs.
            iLogger.Debug(tTradingPriceNotify.ToString());
        }

        /// <summary>
        /// 五檔回報，
        /// 使用外部的一個執行緒
        /// </summary>
        private static void OnNotifyBest5(
            short sMarketNo,
            short sStockIdx,
            int nBestBid1, int nBestBidQty1,
            int nBestBid2, int nBestBidQty2,
            int nBestBid3, int nBestBidQty3,
            int nBestBid4, int nBestBidQty4,
            int nBestBid5, int nBestBidQty5,
            int nExtendBid, int nExtendBidQty,
            int nBestAsk1, int nBestAskQty1,
            int nBestAsk2, int nBestAskQty2,
            int nBestAsk3, int nBestAskQty3,
            int nBestAsk4, int nBestAskQty4,
            int nBestAsk5, int nBestAskQty5,
            int nExtendAsk, int nExtendAskQty,
            int nSimulate)
        {
            // A quote with both top quantities zero is treated as empty and skipped.
            if (nBestBidQty1 == 0 && nBestAskQty1 == 0)
            {
                return;
            }

            TradingProduct pQueryStockModel = GetTradingProduct(sMarketNo, sStockIdx);
            if (pQueryStockModel == null)
            {
                iLogger.Info("OnNotifyBest5 No iAllStockQueries Match");
                return;
            }
            // Prices are copied as the raw scaled integers from the callback, not divided by the
            // product's Decimal as the tick paths do. The extended bid and ask levels are not
            // copied.
            TradingBest5 tTradingBest5 = new TradingBest5(pQueryStockModel, nSimulate == 1);
            tTradingBest5.Bid = new int[] { nBestBid1, nBestBid2, nBestBid3, nBestBid4, nBestBid5 };
            tTradingBest5.BidQueue = new int[] { nBestBidQty1, nBestBidQty2, nBestBidQty3, nBestBidQty4, nBestBidQty5 };

            tTradingBest5.Ask = new int[] { nBestAsk1, nBestAsk2, nBestAsk3, nBestAsk4, nBestAsk5 };
            tTradingBest5.AskQueue = new int[] { nBestAskQty1, nBestAskQty2, nBestAskQty3, nBestAskQty4, nBestAskQty5 };

            OnBest5UpdateEvent(tTradingBest5);
        }

        private static void OnNotifyKLineData(string bstrStockNo, string bstrData)
        {
            //https://activex.ewtrade.net/download/doc/Quote_COM/OnNotifyKLineData.htm

            string[] lObject = bstrData.Split(new char[] { ',' });

            DateTime ldtQuoteTime = DateTime.Parse(lObject[0]).AddMinutes(-1);
        }

        #endregion SKQuoterLibSinalNotify

        #region SKOSQuoterLibSinalNotify

        private static void OnNotifyHistoryTicksOS(short sStockIdx, int nPtr, int nDate, int lTimehms, int nClose, int nQty)
        {
        }

        #endregion SKOSQuoterLibSinalNotify

        #region GetStockList

        /// <summary>
        /// Receives the domestic stock list in chunks. A chunk starting with "##" marks the end and
        /// releases the waiter; other chunks are entries separated by ';', each with
        /// comma-separated fields, and only entries with exactly four fields are kept. Kept entries
        /// go into QueryService.iThinProducts with exchange "TW" and a product type taken from the
        /// market number.
        /// </summary>
        public static void OnNotifyStockList(short sMarketNo, string bstrStockData)
        {
            if (bstrStockData.StartsWith("##"))
            {
                iStockListTerminated.Set();
            }
            else
            {
                ProductType tStockExchange;
                // Market numbers 0, 1 and 4 map to stocks, 2 to futures, 3 to options, and any
                // other number to Unknow.
                switch (sMarketNo)
                {
                    case 0:
                    case 1:
                    case 4:
                        tStockExchange = ProductType.股票;
                        break;

                    case 2:
                        tStockExchange = ProductType.期貨;
                        break;

                    case 3:
                        tStockExchange = ProductType.選擇權;
                        break;

                    default:
                        tStockExchange = ProductType.Unknow;
                        break;
                }
                // 解碼
                string[] StockArray = bstrStockData.Split(new char[] { ';' });
                int iOptionIndex = 0;
                for (int i = 0; i < StockArray.Length; i++)
                {
                    string[] CommodityStr = StockArray[i].Split(new char[] { ',' });

                    if (CommodityStr.Length == 4)
                    {
                        // 若為選擇權且非月份結算之商品，跳出
                        if (tStockExchange == ProductType.選擇權)
                        {
                            // An option entry is dropped when its code ends in "AM", its name
                            // lacks "台選", or its name has neither "C" nor "P".
                            if (CommodityStr[0].EndsWith("AM") == true || CommodityStr[1].Contains("台選") == false || (CommodityStr[1].Contains("C")==false && CommodityStr[1].Contains("P") == false))
                            {
                                continue;
                            }
                            else
                            {
                                // Of the options that pass that filter, the first 66 in each call
                                // are skipped as well; iOptionIndex is local, so the count starts
                                // again at 0 for every chunk.
                                if(iOptionIndex < 66)
                                {
                                    iOptionIndex++;
                                    continue;
                                }
                            }

                        }


                        if (tStockExchange == ProductType.期貨)
                        {
                            // Futures codes ending in "00" are not added.
                            if (CommodityStr[0].EndsWith("00"))
                            {
                                continue;
                            }
 
                        }

                        // Any code containing "/" is skipped, whatever its market.
                        if (CommodityStr[0].Contains("/") == true)
                        {
                            continue;
                        }

                        QueryService.iThinProducts.Add(new ThinProduct
                        {
                            DisplayName = CommodityStr[1],
                            StockId = CommodityStr[0],
                            StockExchange = "TW",
                            ProductType = tStockExchange,
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Publishes readiness: clears iInitThinTable, resets the stock-list event so a late signal
        /// cannot affect the next connection, raises QueryServiceReady and then moves
        /// QueryStatusCode from 0 to 1.
        /// </summary>
        private static void OnQueryServiceReady()
        {
            if (iInitThinTable == true)
            {
                iInitThinTable = false;
            }

            iLogger.Info($"{nameof(LibraryCapital)} {nameof(OnQueryServiceReady)}");
            _ = iStockListTerminated.Reset();
            QueryServiceReady?.Invoke();
            _ = Interlocked.CompareExchange(ref iQueryStatusCode, 1, 0);
        }

        /// <summary>
        /// Requests one stock list and blocks up to 3 seconds for the "##" terminator. When the
        /// request itself fails, nothing is waited on; on timeout the event is reset and only an
        /// error is logged.
        /// </summary>
        private static void WaitStockListTerminat(short aListNumber)
        {
            TimeSpan tTimeOut = TimeSpan.FromSeconds(3);
            int Code = SKQuoteLib.SKQuoteLib_RequestStockList(aListNumber);
            iLogger.Info($"SKQuoteLib Code:{Code} RequestStockList({aListNumber})");
            if (Code == (int)ReturnCodeEnumeration.SK_SUCCESS)
            {
                if (iStockListTerminated.WaitOne(tTimeOut))
                {
                    iLogger.Info($"RequestStockList({aListNumber}) OK");
                }
                else
                {
                    iLogger.Error("SKQuoteLib_RequestStockList 查詢逾時");
                    iStockListTerminated.Reset();
                }
            }
        }

        #endregion GetStockList

        /// <summary>
        /// Server time seen at the previous watchdog run; compared against iPastOnServerTime to
        /// detect a server that has stopped answering.
        /// </summary>
        private static string iTimerServerTime = string.Empty;
        private static string iPastOnServerTime = string.Empty;

        /// <summary>
        /// 返回碼與內容的對照
        /// </summary>
        private static string[][] iReturnCodeArray = new string[][]
        {
            new string[]{"151","SK_ERROR_LOGIN_WRONG_PASSWORD","密碼錯誤"},
            new string[]{"152","SK_ERROR_LOGIN_WRONG_PASSWORD_OVER_LIMIT","密碼輸入錯誤次數超過上限"},
            new string[]{"153","SK_ERROR_LOGIN_WRONG_ID","您輸入的資料錯誤！請輸入正確的身份證字號"},
            new string[]{"155","SK_ERROR_CHANGE_PASSWORD_IN_FIRST_TIME","首次使用，請先更改密碼 （可使用群益策略王更改）"},
            new string[]{"1000","SK_ERROR_LOGIN_FIRST","請先由Center 進行登入動作"},
            new string[]{"1001","SK_ERROR_INITIALIZE_FAIL","登入失敗，請由LOG查看失敗原因。"},
            new string[]{"1002","SK_ERROR_ACCOUNT_NOT_EXIST","交易帳號不存在。"},
            new string[]{"1003","SK_ERROR_ACCOUNT_MARKET_NOT_MATCH","下單帳號類型不正確，是否有證券帳號下期貨之情行。"},
            new string[]{"1004","SK_ERROR_PERIOD_OUT_OF_RANGE","PERIOD 超出選擇範圍。"},
            new string[]{"1005","SK_ERROR_FLAG_OUT_OF_RANGE","FLAG 超出選擇範圍。"},
            new string[]{"1006","SK_ERROR_BUYSELL_OUT_OF_RANGE","BUYSELL 超出選擇範圍。"},
            new string[]{"1007","SK_ERROR_ORDER_SERVER_INVALID","下單主機不存在。"},
            new string[]{"1008","SK_ERROR_PERMISSION_DENIED","權限不足，請確認API權限已開通"},
            new string[]{"1009","SK_ERROR_TRADE_TYPR_OUT_OF_RANGE","TRADE TYPE 超出選擇範圍。"},
            new string[]{"1010","SK_ERROR_DAY_TRADE_OUT_OF_RANGE","DAY TRADE超出選擇範圍。"},
            new string[]{"1011","SK_ERROR_ORDER_SIGN_INVALID",""},
            new string[]{"1012","SK_ERROR_NEW_CLOSE_OUT_OF_RANGE","NEW CLOSE 超出選擇範圍。"},
            new string[]{"1013","SK_ERROR_PRODUCT_INVALID","下單商品不存在。"},
            new string[]{"1014","SK_ERROR_QTY_INVALID","單量錯誤，請確認是否為數字。"},
            new string[]{"1015","SK_ERROR_DAYTRADE_DENIED","商品不支援當沖"},
            new string[]{"1016","SK_ERROR_SPCIAL_TRADE_TYPE_INVALID","商品不支援該下單類型。"},
            new string[]{"1017","SK_ERROR_PRICE_INVALID","下單價格錯誤。"},
            new string[]{"1018","SK_ERROR_INDEX_OUT_OF_RANGE","INDEX 超出選擇範圍。"},
            new string[]{"1019","SK_ERROR_QUERY_IN_PROCESSING","查詢尚未結束請稍後再試。"},
            new string[]{"1020","SK_ERROR_LOGIN_INVALID",""},
            new string[]{"1021","SK_ERROR_REGISTER_CALLBACK",""},
            new string[]{"1022","SK_ERROR_FUNCTION_PERMISSION_DENIED",""},
            new string[]{"1023","SK_ERROR_MARKET_OUT_OF_RANGE","MARKET 超出選擇範圍。"},
            new string[]{"1024","SK_ERROR_PERMISSION_TIMEOUT","太久未使用API，請重新申請權限開放。"},
            new string[]{"1025","SK_ERROR_FOREIGNSTOCK_PRICE_OUT_OF_RANGE",""},
            new string[]{"1026","SK_ERROR_FOREIGNSTOCK_UNDEFINE_COINTYPE",""},
            new string[]{"1027","SK_ERROR_FOREIGNSTOCK_SAME_COINSTYPE",""},
            new string[]{"1028","SK_ERROR_FOREIGNSTOCK_SALE_SHOULD_ORIGINAL_COIN",""},
            new string[]{"1029","SK_ERROR_FOREIGNSTOCK_TRADE_UNIT_INVALID",""},
            new string[]{"1030","SK_ERROR_FOREIGNSTOCK_STOCKNO_INVALID",""},
            new string[]{"1031","SK_ERROR_FOREIGNSTOCK_ACCOUNTTYPE_INVALID",""},
            new string[]{"1032","SK_ERROR_FOREIGNSTOCK_INITIALIZE_FAIL",""},
            new string[]{"1033","SK_ERROR_TS_INITIALIZE_FAIL",""},
            new string[]{"1034","SK_ERROR_OVERSEA_TRADE_PRODUCT_FAIL",""},
            new string[]{"1035","SK_ERROR_OVERSEA_TRADE_DATA_NOT_COMPLETE","海期交易商品尚未初使完成，請先執行SKOrderLib_LoadOSCommodity"},
            new string[]{"1036","SK_ERROR_CERT_VERIFY_CN_INVALID","憑證CN錯誤，"},
            new string[]{"1037","SK_ERROR_CERT_VERIFY_SERVER_REJECT","憑證驗章失敗，請確認憑證有效性"},
            new string[]{"1038","SK_ERROR_CERT_NOT_VERIFIED","憑證尚未驗章，請先執行ReadCertByID"},
            new string[]{"1039","SK_ERROR_OVERSEA_ACCOUNT_NOT_EXIST","海期帳號不存在。"},
            new string[]{"1040","SK_ERROR_ORDER_LOCK","下單上鎖，請先執行UnlockOrder進行解鎖。"},
            new string[]{"1041","SK_ERROR_SERVER_NOT_CONNECTED","與主機尚未連線。"},
            new string[]{"1042","SK_ERROR_OVERSEA_KLINE_DATA_TYPE_NOT_FOUND","KLINE TYPE 超出選擇範圍。"},
            new string[]{"1043","SK_ERROR_STRIKEPRICE_INVALID","履約價不正確。"},
            new string[]{"1044","SK_ERROR_CALLPUT_INVALID","CALL PUT 不正確。"},
            new string[]{"1045","SK_ERROR_CERT_NOT_FOUND","憑證不存在，請先匯入憑證到IE 中。"},
            new string[]{"1046","SK_ERROR_RESERVED_OUT_OF_RANGE","委託盤別超出範圍"},
            new string[]{"1047","SK_ERROR_SMART_TRADE_ORDER_SERVER_INVALID","智慧單中台主機不存在"},
            new string[]{"1048","SK_ERROR_CANCEL_ORDER_SMARTKEY_INVALID","智慧單(停損單)序號為無效值"},
            new string[]{"1049","SK_ERROR_OVERSEA_FUTURE_SPREAD_ORDER","海期價差委託時，（價格為非０數值）出現分子填入負號之錯誤"},
            new string[]{"1050","SK_ERROR_MIT_ORDER_EXCLUDE_SPREAD_PRODUCT","智慧單MIT不可委託價差商品"},
            new string[]{"1051","SK_ERROR_SGX_API_ORDER_SEQNO_CONFILICT","SGX API 委託序號重覆"},
            new string[]{"1052","SK_ERROR_OVERSEA_FUTURE_SPREAD_ORDER_NO_DAYTRADE","海期價差委託不可帶當沖"},
            new string[]{"1053","SK_ERROR_SGX_API_LOGON_FAIL","SGX API登入失敗"},
            new string[]{"1054","SK_ERROR_MIT_ORDER_MUST_GIVE_TRIGGER_PRICE","MIT委託內容需含觸發價"},
            new string[]{"1056","SK_ERROR_MIT_ORDER_MUST_GIVE_DEAL_PRICE","MIT委託內容需含成交價"},
            new string[]{"1057","SK_ERROR_WITHDRAW_WITHOUT_PASSWORD","未輸入出入金密碼"},
            new string[]{"1058","SK_ERROR_WITHDRAWINOUT_TYPE_OUT_OF_RANGE","出入金互轉類別錯誤"},
            new string[]{"1059","SK_ERROR_CURRENCY_OUT_OF_RANGE","幣別錯誤"},
            new string[]{"1060","SK_ERROR_AP_GW_SERVER_INVALID","AP GW主機位址錯誤"},
            new string[]{"1061","SK_ERROR_STRATEGY_ORDER_BUYSELL_INVALID","證券智慧單買賣別錯誤"},
            new string[]{"1062","SK_ERROR_STRATEGY_ORDER_SMARTKEY_TYPE_INVALID","證券智慧單號錯誤"},
            new string[]{"1063","SK_ERROR_STRATEGY_ORDER_MARKET_TYPE_INVALID","證券智慧單市場代碼錯誤"},
            new string[]{"1064","SK_ERROR_STRATEGY_ORDER_TRADE_TYPE_INVALID","證券智慧單單別錯誤"},
            new string[]{"1065","SK_ERROR_CORRECT_PRICE_ONLY_LMT_RANGE","海期改價僅限限價單委託"},
            new string[]{"1066","SK_ERROR_PROHIBIT_EMERGING_STOCK_IN_CONTINUOUS_TRADING","逐筆擬真不支援興櫃股票"},
            new string[]{"1067","SK_ERROR_SPECIAL_TRADE_TYPE_OUT_OF_RANGE","(逐筆擬真)委託價格類型有誤"},
            new string[]{"1068","SK_ERROR_SPECIAL_TRADE_TYPE_IS_MARKETPRICE_AND_ORDERPRICE_SHOULD_BE_ZERO","(逐筆擬真)凡市價單之委託價應為0"},
            new string[]{"1069","SK_ERROR_MARKET_TYPE_INVALID","市場別有誤"},
            new string[]{"1070","SK_ERROR_PROHIBIT_ODDLOTS_AFTERHOURS_CONTINUOUS_TRADING","逐筆擬真不支援零股及盤後交易"},
            new string[]{"2001","SK_WARNING_OF_COM_DATA_MISSING","海期交易商品檔下載失敗"},
            new string[]{"2002","SK_WARNING_TS_READY",""},
            new string[]{"2003","SK_WARNING_LOGIN_ALREADY","ID已登入，無需重覆登入。"},
            new string[]{"2004","SK_WARNING_LOGIN_SPECIAL_ALREADY",""},
            new string[]{"2005","SK_WARNING_CERT_VERIFIED_ALREADY","驗章已過，無需重覆驗章。"},
            new string[]{"2006","SK_WARNING_ORDER_DID_NOT_LOCKED","下單市埸未上鎖。"},
            new string[]{"2007","SK_WARNING_OO_COM_QUOTEDATA_MISSING","海選商品檔下載失敗"},
            new string[]{"2008","SK_WARNING_OO_COM_ORDERDATA_MISSING","海選交易商品檔下載失敗"},
            new string[]{"2009","SK_WARNING_SIGN_TS_SMARTTRADE_RISK_NOITICE_FIRST","提醒簽署證券智慧單風險預告書"},
            new string[]{"2010","SK_WARNING_SIGN_TF_SMARTTRADE_RISK_NOITICE_FIRST","提醒簽署期貨智慧單風險預告書"},
            new string[]{"2011","SK_WARNING_NO_FUNCTION_IN_CONTINUOUS_TRADING","逐筆擬真未提供此功能"},
            new string[]{"2012","SK_WARNING_OSQUOTECENTER_IS_NOT_EXIST","下單:下載海期/海選元件不存在"},
            new string[]{"2013","SK_WARNING_INITIALIZE_OSQUOTECENTER_CONNECTION_FAIL","下單:下載海期商品檔元件連線失敗"},
            new string[]{"2014","SK_WARNING_INITIALIZE_OSQUOTECENTER_OO_CONNECTION_FAIL","下單:下載海選商品檔元件連線失敗"},
            new string[]{"2015","SK_WARNING_DOWNLOAD_OF_COM_DATA_IS_TIMEOUT","下單:下載海期商品檔未完成"},
            new string[]{"2016","SK_WARNING_DOWNLOAD_OO_COM_DATA_IS_TIMEOUT","下單:下載海選商品檔未完成"},
            new string[]{"2017","SK_WARNING_REGISTER_REPLYLIB_ONREPLYMESSAGE_FIRST","請（註冊）接收公告再登入"},
            new string[]{"3001","SK_SUBJECT_CONNECTION_CONNECTED","連線"},
            new string[]{"3002","SK_SUBJECT_CONNECTION_DISCONNECT","斷線"},
            new string[]{"3003","SK_SUBJECT_CONNECTION_STOCKS_READY","報價商品載入完成"},
            new string[]{"3004","SK_SUBJECT_CONNECTION_CLEAR",""},
            new string[]{"3005","SK_SUBJECT_CONNECTION_RECONNECT",""},
            new string[]{"3006","SK_SUBJECT_QUOTE_PAGE_EXCEED","PageNo 大於上限"},
            new string[]{"3007","SK_SUBJECT_QUOTE_PAGE_INCORRECT",""},
            new string[]{"3008","SK_SUBJECT_TICK_PAGE_EXCEED","Tick PageNo 大於上限"},
            new string[]{"3009","SK_SUBJECT_TICK_PAGE_INCORRECT",""},
            new string[]{"3010","SK_SUBJECT_TICK_STOCK_NOT_FOUND","Tick 商品不存在"},
            new string[]{"3011","SK_SUBJECT_BEST5_DATA_NOT_FOUND","商品五檔不存在"},
            new string[]{"3012","SK_SUBJECT_QUOTEREQUEST_NOT_FOUND",""},
            new string[]{"3013","SK_SUBJECT_SERVER_TIME_NOT_FOUND",""},
            new string[]{"3015","SK_SUBJECT_ALL_MARKET_OK",""},
            new string[]{"3016","SK_SUBJECT_MARKET_INFO_READY",""},
            new string[]{"3017","SK_SUBJECT_CATALOG_LIST_READY",""},
            new string[]{"3018","SK_SUBJECT_INITIALIZESTOCKS",""},
            new string[]{"3019","SK_SUBJECT_MACD_DATA_NOT_FOUND","MACD不存在"},
            new string[]{"3020","SK_SUBJECT_BOOLTUNEL_DATA_NOT_FOUND","BOOL通道不存在"},
            new string[]{"3021","SK_SUBJECT_CONNECTION_FAIL","連線失敗"},
            new string[]{"3022","SK_SUBJECT_CONNECTION_SOLCLIENTAPI_FAIL","Solace底層連線錯誤"},
            new string[]{"3023","SK_SUBJECT_STOCKNO_IS_INVALID","商品代碼無效"},
            new string[]{"3024","SK_SUBJECT_MARKET_NO_IS_OUT_OF_RANGE","國內市場代碼超出範圍 (0~4)"},
            new string[]{"3025","SK_SUBJECT_CANT_ACCEPT_SPREAD_STOCKNO","不可委託價差商品"},
            new string[]{"3026","SK_SUBJECT_CONNECTION_SGX_API_READY","SGX API專線建立完成"},
            new string[]{"4001","SK_KLINE_DATA_TYPE_NOT_FOUND","KLINE TYPE 超出選擇範圍。"},
            new string[]{"9999","SK_FAIL","未知的錯誤"},
        };

        /// <summary>
        /// 監控時間切換的活動
        /// </summary>
        /// <param name="stateInfo"></param>
        private static void TimeChangeWatchDogHandel(object stateInfo)
        {
            // Watchdog run by iThreadingTimer, first after 80 seconds and then every 5 minutes.
            // Each run raises LoseConnection when the quote library reports no connection, during
            // off-trading time, or when no new server time arrived since the previous run;
            // otherwise it records the current time for the next comparison.
            try
            {
                int Code = SKQuoteLib.SKQuoteLib_IsConnected();
                switch (Code)
                {
                    // IsConnected 0 ends the run at once; 1 and 2 continue, and any other value
                    // falls through to the server-time request as well.
                    case 0:
                        OnLoseConnection();
                        return;

                    case 1:
                    case 2:
                        break;
                }
                // The reply arrives later through OnQuoteServerTime, so it is what the next run
                // compares, not this one.
                Code = SKQuoteLib.SKQuoteLib_RequestServerTime();
            }
            catch (Exception)
            {
                iLogger.Info($"Exception SKQuoteLib_RequestServerTime");
            }

            iLogger.Info($"WatchDog Task thread ID: {Thread.CurrentThread.ManagedThreadId} Checking status.{iTimerServerTime}-{iPastOnServerTime}");

            if (TradingTime.IsOffTime() == true)
            {
                iLogger.Info("LibraryCapital IsOffTime");
                OnLoseConnection();
                return;
            }

            // Example: a run that stored "09:00:00" is followed five minutes later by one that
            // still reads "09:00:00", so the connection is dropped. If no server time has ever
            // arrived, both strings are empty and equal, and the first run also drops the
            // connection.
            if (iTimerServerTime.Equals(iPastOnServerTime) == true)
            {
                OnLoseConnection();
                return;
            }
            else
            {
                iTimerServerTime = iPastOnServerTime;
            }

            // Copies the heartbeat value stored by OnHeartBeat.
            iPastSKCenterLibTime = iSKCenterLibTime;
        }

        private static int iPastSKCenterLibTime = 1;

        /// <summary>
        /// Subscribed to SKCenterTimer in the static constructor, so every center timer tick stores
        /// its value here.
        /// </summary>
        public static void OnHeartBeat(int aSKCenterLibTime)
        {
            iSKCenterLibTime = aSKCenterLibTime;
        }

        /// <summary>
        /// aTickMode is true from the live tick callbacks and false from the quote-snapshot
        /// callbacks, so subscribers can tell the two apart.
        /// </summary>
        public static void OnQueryStockUpdateEvent(TradingPriceNotify aTradingPriceNotify, bool aTickMode)
        {
            QueryStockUpdateEvent?.Invoke(aTradingPriceNotify, aTickMode);
        }

        public static void OnBest5UpdateEvent(TradingBest5 aTradingBest5)
        {
            Best5UpdateEvent?.Invoke(aTradingBest5);
        }

        /// <summary>
        /// 取得 添加國內/國外 商品
        /// </summary>
        /// <returns></returns>
        public static TradingProduct GetTradingProductById(string aStockId, ProductType aProductType)
        {
            // Builds a TradingProduct from the library's own records. Ids containing a comma are
            // treated as overseas and must already be known to OrderService; other ids are looked
            // up as domestic stocks through the library thread. Returns null when either lookup
            // fails.
            TradingProduct iQueryStock = null;

            if (aStockId.Contains(","))
            {
                // 海期 OF 海選 00
                TradingProduct foreignItemDetail = OrderService.FindOverseaProductByNo(aStockId);

                if (foreignItemDetail != null)
                {
                    // The id is rebuilt as "exchange,id" from the found product, since that is the
                    // form the overseas lookup takes.
                    aStockId = foreignItemDetail.StockExchange + "," + foreignItemDetail.StockId;

                    SKCOMLib.SKFOREIGN pSKStock = new SKCOMLib.SKFOREIGN();

                    if (SKOSQuoteLib.SKOSQuoteLib_GetStockByNo(aStockId, ref pSKStock) == (int)ReturnCodeEnumeration.SK_SUCCESS)
                    {
                        foreignItemDetail.Index = pSKStock.sStockIdx;
                        foreignItemDetail.Decimal = pSKStock.sDecimal;

                        iQueryStock = foreignItemDetail;
                    }
                }
            }
            else
            {
                // Runs on the library thread; a null result means the stock was not found or the
                // call did not finish within WaitInCapitalThread's timeout.
                var tResult = SKQuoteLib_GetStockByNo(aStockId);

                if (tResult is SKCOMLib.SKSTOCK pSKStock)
                {
                    ProductType tProductType = ProductType.期貨;
                    // Type numbers 201 and 208 map to futures, 203 to options, and every other
                    // number to stock.
                    switch (pSKStock.sTypeNo)
                    {
                        case 201: //201	台期全
                        case 208: //208	臺指期權商品類
                            tProductType = ProductType.期貨;
                            break;

                        case 203: //203	臺指選擇權商品類
                            tProductType = ProductType.選擇權;
                            break;

                        default:
                            tProductType = ProductType.股票;
                            break;
                    }

                    iQueryStock = new TradingProduct()
                    {
                        DisplayName = OrderResultModel.IsOption(aStockId) ? $"{pSKStock.bstrStockName}{aStockId.Substring(3, 5)}" : pSKStock.bstrStockName,
                        StockId = pSKStock.bstrStockNo,
                        StockExchange = "TW",
                        ProductType = tProductType,
                        DownLimit = (decimal)(pSKStock.nDown / Math.Pow(10, pSKStock.sDecimal)),
                        UpLimit = (decimal)(pSKStock.nUp / Math.Pow(10, pSKStock.sDecimal)),
                        Currency = Currency.NTD,
                        Index = pSKStock.sStockIdx,
                        MarketNo = short.Parse(pSKStock.bstrMarketNo),
                        Decimal = pSKStock.sDecimal
                    };

                    // Set after the object is built because GetUnitValueByProdct takes the
                    // finished product as its input.
                    iQueryStock.UnitValue = OrderResultModel.GetUnitValueByProdct(iQueryStock);
                }
            }

            return iQueryStock;
        }

        /// <summary>
        /// 透過字池得到 國內金融商品
        /// </summary>
        /// <param name="aStockNumber"></param>
        /// <returns></returns>
        public static object SKQuoteLib_GetStockByNo(string aStockNumber)
        {
            // Queued on the library thread and awaited there; a blank stock name is taken to mean
            // the number is unknown, and null is returned instead of the empty record.
            return WaitInCapitalThread(() =>
            {
                SKCOMLib.SKSTOCK pSKStock = new SKCOMLib.SKSTOCK();

                SKQuoteLib.SKQuoteLib_GetStockByNo(aStockNumber, ref pSKStock);

                if (string.IsNullOrWhiteSpace(pSKStock.bstrStockName) == true)
                {
                    return null;
                }

                return pSKStock;
            });
        }

        /// <summary>
        /// LoseConnection handler. It runs on a long-running task so the caller is not blocked,
        /// marks the query service as not ready, and tears down and restarts the order side. The
        /// 200 ms TryEnter lets only one teardown run at a time; a second trigger arriving
        /// meanwhile just logs "DisQuoteLib Timeout".
        /// </summary>
        public static void DisQuoteLib()
        {
            Task.Factory.StartNew(() =>
            {
                _ = Interlocked.CompareExchange(ref iQueryStatusCode, 0, 1);

                if (Monitor.TryEnter(iLoseConnectLocker, 200) == true)
                {
                    try
                    {
                        OnMessage("系統網路中斷，一般情況下，系統將於網路回復後自動連線！", "連線中斷");

                        int Code = -1;

                        // LeaveMonitor runs on its own task and is given 10 seconds; on timeout
                        // the teardown continues without its return code.
                        Task<int> task = Task.Factory.StartNew(() => /* code to execute in separate thread */
                         {
                             return SKQuoteLib.SKQuoteLib_LeaveMonitor();
                         }, TaskCreationOptions.LongRunning);
                        TimeSpan timespan = TimeSpan.FromSeconds(10);

                        if (task.Wait(timespan))
                        {
                            Code = task.Result;
                            iLogger.Info($"{nameof(DisQuoteLib)} {nameof(SKQuoteLib.SKQuoteLib_LeaveMonitor)} {Code}");
                        }
                        else
                        {
                            iLogger.Error($"{nameof(DisQuoteLib)} The timeout interval elapsed.");
                        }

                        // Closes the reply connection, then waits for internet connectivity with
                        // 5000 as its argument before StartOrderService connects the reply side
                        // again.
                        SKReplyHandler.DisConnectMarket(PersonalID);
                        _ = InternetConnectionChecker.WaitUntilInternetConnected(5000);

                        StartOrderService();
                        OnMessage("系統網路已回復！", "連線回復");
                    }
                    catch (Exception ex)
                    {
                        // Any failure, including a TradingResponse from StartOrderService, is
                        // passed to subscribers through the Message event instead of being
                        // rethrown, and the lock is still released.
                        OnMessage(ex.Message, "群益 Error");
                    }
                    finally
                    {
                        Monitor.Exit(iLoseConnectLocker);
                    }
                }
                else
                {
                    iLogger.Info("DisQuoteLib Timeout");
                }
            }, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Subscribes live ticks on a page taken from a pool of 50 (0 to 49): domestic products use
        /// the TW pool, all others the OS pool. The first call takes page 0, because the static
        /// constructor pushes 49 down to 0. Returns true or throws; an empty pool leaves sResult at
        /// 999 and leads to the throw.
        /// </summary>
        public static bool RequestTick(TradingProduct aTradingProduct, bool aBest5Enable = false)
        {
            int sResult = 999;
            bool sIsOk = false;
            short tPageNumber = 0;
            if (aTradingProduct.StockExchange.Contains("TW"))
            {
                if (iPegeNumberStackTW.TryPop(out tPageNumber))
                {
                    // With aBest5Enable the ticks request is used, otherwise the live-tick-only
                    // request.
                    if (aBest5Enable == true)
                    {
                        sResult = SKQuoteLib.SKQuoteLib_RequestTicks(ref tPageNumber, aTradingProduct.StockId);
                    }
                    else
                    {
                        sResult = SKQuoteLib.SKQuoteLib_RequestLiveTick(ref tPageNumber, aTradingProduct.StockId);
                    }

                    // A failed request puts the page straight back into the pool so it is not
                    // lost.
                    if (sResult != (int)ReturnCodeEnumeration.SK_SUCCESS) iPegeNumberStackTW.Push(tPageNumber);
                    // Resetting Index forces the next lookup by index to fetch fresh details from
                    // the library.
                    aTradingProduct.Index = 0;
                }
            }
            else
            {
                if (iPegeNumberStackOS.TryPop(out tPageNumber))
                {
                    sResult = SKOSQuoteLib.SKOSQuoteLib_RequestLiveTick(ref tPageNumber, aTradingProduct.StockExchange + "," + aTradingProduct.StockId);
                    if (sResult != (int)ReturnCodeEnumeration.SK_SUCCESS) iPegeNumberStackOS.Push(tPageNumber);
                    aTradingProduct.Index = 0;
                }
            }

            if (sResult == (int)ReturnCodeEnumeration.SK_SUCCESS)
            {
                // The page is remembered per stock id; subscribing the same id again overwrites
                // the earlier page, and that earlier page is not returned to the pool.
                _ = iPagesDictionary.AddOrUpdate(aTradingProduct.StockId, tPageNumber, (key, value) => { return tPageNumber; });

                sIsOk = true;
            }
            else
            {
                throw new TradingResponse("訂閱商品錯誤！", 999);
            }

            try
            {
                // Also asks for the server time, which feeds the watchdog; failures here are only
                // logged and do not change the result.
                sResult = SKQuoteLib.SKQuoteLib_RequestServerTime();
            }
            catch (Exception)
            {
                iLogger.Info($"Exception", 999, $"SKQuoteLib_RequestServerTime");
            }

            return sIsOk;
        }

        /// <summary>
        /// Convenience overload: unknown ids are ignored, and a failed subscription still throws
        /// from the inner call.
        /// </summary>
        public static void RequestTick(string aStockId)
        {
            TradingProduct tProduct = GetTradingProduct(aStockId);
            if (tProduct != null)
            {
                _ = RequestTick(tProduct);
            }
        }

        /// <summary>
        /// Cancels a tick subscription and, when a page was recorded for the stock, returns it to
        /// the matching pool. Returns true or throws a TradingResponse.
        /// </summary>
        public static bool CancelRequestTick(TradingProduct aTradingProduct)
        {
            int sResult = 999;
            bool sIsOk = false;
            short tCancelPageNumber = 50;
            short tPageNumber = 0;
            if (aTradingProduct.StockExchange.Contains("TW"))
            {
                sResult = SKQuoteLib.SKQuoteLib_CancelRequestTicks(aTradingProduct.StockId);
                aTradingProduct.Index = 0;
            }
            else
            {
                // The overseas branch re-requests live ticks on page 50, a number outside the 0 to
                // 49 pool.
                sResult = SKOSQuoteLib.SKOSQuoteLib_RequestLiveTick(ref tCancelPageNumber, aTradingProduct.StockExchange + "," + aTradingProduct.StockId);
                aTradingProduct.Index = 0;
            }

            if (sResult == (int)ReturnCodeEnumeration.SK_SUCCESS)
            {
                // With no recorded page, for example a stock that was never subscribed through
                // RequestTick, the call still succeeds but no page goes back to a pool.
                if (iPagesDictionary.TryRemove(aTradingProduct.StockId, out tPageNumber))
                {
                    if (aTradingProduct.StockExchange.Contains("TW"))
                    {
                        iPegeNumberStackTW.Push(tPageNumber);
                    }
                    else
                    {
                        iPegeNumberStackOS.Push(tPageNumber);
                    }
                }

                sIsOk = true;
            }
            else
            {
                throw new TradingResponse("取消商品錯誤！", 999);
            }

            try
            {
                sResult = SKQuoteLib.SKQuoteLib_RequestServerTime();
            }
            catch (Exception)
            {
                iLogger.Info($"Exception", 999, $"SKQuoteLib_RequestServerTime");
            }

            return sIsOk;
        }

        #region Unused function

        public static void Dispose()
        {
        }

        #endregion

        #region 日內沖銷通知

        public static void OnDayTradingTypeNotify(DayTradingTypeNotify aDayTradingTypeNotify)
        {
            DayTradingTypeNotify?.Invoke(aDayTradingTypeNotify);
        }

        #endregion 日內沖銷通知

        #region 私密的

        public static string PersonalID { get; set; }

        public static string PersonalToken { get; set; }

        #endregion 私密的

        /// <summary>
        /// One row of the return-code table: column 0 is parsed as the numeric code, column 1 is
        /// the symbolic name and column 2 the user-facing text.
        /// </summary>
        public class ReturnCode
        {
            public ReturnCode(string[] aStringArray)
            {
                Code = int.Parse(aStringArray[0]);
                ITMessage = aStringArray[1];
                FriendlyMessage = aStringArray[2];
            }

            public int Code { get; set; }

            public string ITMessage { get; set; }

            public string FriendlyMessage { get; set; }
        }

        private static NLog.Logger iLogger = LogManager.GetCurrentClassLogger();

        #region SKOrderLib

        /// <summary>
        /// True until the first StartOrderService run gets an account reply, so the account query
        /// and the watchdog timer are set up only once.
        /// </summary>
        private static bool iAccountsInit = true;

        /// <summary>
        /// Set by OnAccount and waited on, for up to 60 seconds, by StartOrderService.
        /// </summary>
        private static AutoResetEvent iAccountStatusEvent = new AutoResetEvent(false);

        public static ConcurrentDictionary<string, string> iOrderNoBookKeeper = new ConcurrentDictionary<string, string>();

        /// <summary>
        /// Work queue for the dedicated library thread; each TaskPackage carries a function, a
        /// result slot and an event to signal.
        /// </summary>
        private static BlockingCollection<TaskPackage> iCollection = new BlockingCollection<TaskPackage>();

        /// <summary>
        /// Tick page pools, 50 pages each; RequestTick pops a page and CancelRequestTick pushes it
        /// back.
        /// </summary>
        private static ConcurrentStack<short> iPegeNumberStackTW = new ConcurrentStack<short>();
        private static ConcurrentStack<short> iPegeNumberStackOS = new ConcurrentStack<short>();
        /// <summary>
        /// Builds the return-code dictionary, fills both page pools and starts the single library
        /// thread. That thread runs the init methods, hooks DisQuoteLib to LoseConnection, and then
        /// serves the work queue for the life of the process.
        /// </summary>
        static LibraryCapital()
        {
            ReturnCodeDictionaryInitial();

            // Pushing 49 first and 0 last leaves 0 on top, so pages are handed out in ascending
            // order.
            for (short sDefaultPage = 49; sDefaultPage >= 0; sDefaultPage--)
            {
                iPegeNumberStackTW.Push(sDefaultPage);
                iPegeNumberStackOS.Push(sDefaultPage);
            }

            new Thread(() =>
            {
                SKCenterInit();
                SKReplyInit();
                SKOrderInit();
                SKQuoteInit();

                // Subscribed only after the init calls, so a lost connection before then does not
                // start a teardown.
                LoseConnection += DisQuoteLib;

                // Blocks until work is queued; all queued functions run one at a time on this
                // thread.
                foreach (TaskPackage tTaskPackage in iCollection.GetConsumingEnumerable())
                {
                    try
                    {
                        tTaskPackage.Result = tTaskPackage.Function?.Invoke();
                        tTaskPackage.AutoResetEvent.Set();
                    }
                    catch (Exception ex)
                    {
                        // When a function throws, its event is not set, so the waiting caller runs
                        // out its full wait and reads whatever Result holds.
                        OnMessage(ex.Message, "群益 Error");
                    }
                }

                iCollection.Dispose();
            })
            { Name = "CapitalThread", Priority = ThreadPriority.Highest, IsBackground = true }.Start();
            SKCenterTimer += OnHeartBeat;

            iAccountInfoList = new List<AccountDetail>();
        }

        /// <summary>
        /// Fire-and-forget form of WaitInCapitalThread: the caller does not wait and the result is
        /// discarded.
        /// </summary>
        public static void OnCapitalThread(Func<object> aFunc) =>
            Task.Factory.StartNew(() =>
              WaitInCapitalThread(aFunc));

        /// <summary>
        /// Queues the function on the library thread and waits for it to finish.
        /// </summary>
        public static object WaitInCapitalThread(Func<object> aFunc)
        {
            const int TimeOut = 1000;
            using (TaskPackage tTaskPackage = new TaskPackage(aFunc))
            {
                iCollection.Add(tTaskPackage);
                // The wait is capped at 1000 ms; after that Result is read as it stands, whether
                // or not the queued function has run.
                tTaskPackage.AutoResetEvent.WaitOne(TimeOut);
                return tTaskPackage.Result;
            }
        }

        #endregion SKOrderLib

        public static void Initialize()
        {
        }

        /// <summary>
        /// Sets the authority flag to 1, logs in with quote login enabled ("Y"), and on success or
        /// "already logged in" starts the order service. Any other code throws a TradingResponse
        /// whose text comes from GetReturnCodeMessage.
        /// </summary>
        public static void Login(string bstrUserID, string bstrPassword)
        {
            int Code = (int)ReturnCodeEnumeration.SK_FAIL;

            //設定權限
            /*0:沒有權限，1:一般使用者，2:網路單位（XQ）元件Alive，3:金鑰讀取者A，
             * 4:金鑰讀取者B，5:GenTest 交易API測試Tool，6:不讀GriP，
             * 7:關閉 RTD，8:智慧單嘗鮮版Hide，9:報價測試程式使用，
             * 10:群益百一專用，11:外呼下單專用，99:不判斷權限*/
            /*0:海外報價和歷史報價不會進來 1:不管權限*/
            //需要海外報價就把40打開，但如果沒有權限的話，海外報價不會進來
            //30:不會有海外連線紀錄
            //40:會有海外連線紀錄
            //41:會有海外連線紀錄 (有多做降低流量)
            SKCenterLib.SKCenterLib_SetAuthority(1);

            //https://activex.ewtrade.net/download/doc/Login/SKCenterLib_LoginSetQuote.htm
            //Y：啟動連線並登入報價主機
            Code = SKCenterLib.SKCenterLib_LoginSetQuote(bstrUserID, bstrPassword, "Y");
            switch (Code)
            {
                case (int)ReturnCodeEnumeration.SK_SUCCESS:
                case (int)ReturnCodeEnumeration.SK_WARNING_LOGIN_ALREADY:
                    {
                        string tApiVersion = SKCenterLib.SKCenterLib_GetSKAPIVersionAndBit(bstrUserID);
                        iLogger.Info("ApiVersion: " + tApiVersion);
                        StartOrderService();
                    }
                    break;

                default:
                    throw new TradingResponse($"群益API登入錯誤[{GetReturnCodeMessage(Code)}]", 999);
            }
        }

        public static string GetReturnCodeMessage(int aReturnCode)
        {
            // Returns the table's friendly text when the code is listed. A listed code with empty
            // text, such as 1011, gives an empty string rather than the library text. Unlisted
            // codes from 500 to 599 get a certificate hint, and any other unlisted code is asked
            // of the library with a 3 second limit.
            string tMessage = "發生未知的錯誤，請確認網路連線是否正常";

            //優先使用本地端的返回碼列表提高執行性能
            if (iReturnCodeDictionary.ContainsKey(aReturnCode))
            {
                tMessage = iReturnCodeDictionary[aReturnCode].FriendlyMessage;
            }
            else
            {
                Task<string> task = Task.Factory.StartNew(() => /* code to execute in separate thread */
                {
                    if (aReturnCode >= 500 && aReturnCode <= 599)
                    {
                        return $"\nCode:{aReturnCode}請先確認是否安裝「有效憑證」，可至群益融網->憑證專區->下單軟體憑證申請/展延確認及申請。*新申請憑證，可能需使用RAWinApp.exe開通";
                    }
                    else
                    {
                        return SKCenterLib.SKCenterLib_GetReturnCodeMessage(aReturnCode);
                    }
                }, TaskCreationOptions.LongRunning);
                TimeSpan timespan = TimeSpan.FromSeconds(3);

                if (task.Wait(timespan))
                {
                    tMessage = task.Result;
                }
                else
                {
                    tMessage = "The timeout interval elapsed.";
                }
            }

            return tMessage;
        }

        /// <summary>
        /// 加載返回碼對照表
        /// </summary>
        private static void ReturnCodeDictionaryInitial()
        {
            // Dictionary.Add throws on a repeated code, which would fail the static constructor,
            // so each code may appear in the table only once.
            foreach (string[] s in iReturnCodeArray)
            {
                iReturnCodeDictionary.Add(int.Parse(s[0]), new ReturnCode(s));
            }
        }

        public static int CancelOrderBySeqNo(string bstrLogInID, bool bAsyncOrder, string bstrAccount, string bstrSeqNo, out string bstrMessage)
        {
            return SKOrderLib.CancelOrderBySeqNo(bstrLogInID, bAsyncOrder, bstrAccount, bstrSeqNo, out bstrMessage);
        }

        public static int OverSeaCancelOrderBySeqNo(string bstrLogInID, bool bAsyncOrder, string bstrAccount, string bstrSeqNo, out string bstrMessage)
        {
            return SKOrderLib.OverSeaCancelOrderBySeqNo(bstrLogInID, bAsyncOrder, bstrAccount, bstrSeqNo, out bstrMessage);
        }

        private static void OnMessage(string aContent, string aTitle)
        {
            Message?.Invoke(aContent, aTitle);
        }

        /// <summary>
        /// Raising LoseConnection runs DisQuoteLib, hooked up in the static constructor, and any
        /// other subscribers.
        /// </summary>
        public static void OnLoseConnection()
        {
            iLogger.Info("LibraryCapitalQuery OnLoseConnection");
            LoseConnection?.Invoke();
        }

        /// <summary>
        /// Initializes the order library and reads the certificate for PersonalID; a certificate
        /// code other than success or "already verified" throws. On the first successful run it
        /// also asks for the user accounts and starts the watchdog. It then connects the reply
        /// channel and checks the reply connection state, throwing a TradingResponse on either
        /// failure.
        /// </summary>
        public static void StartOrderService()
        {
            int Code = (int)ReturnCodeEnumeration.SK_FAIL;
            iLogger.Info($"StartOrderService");

            Code = SKOrderLib.SKOrderLib_Initialize();
            iLogger.Info($"[{Code}]{nameof(SKOrderLib.SKOrderLib_Initialize)}");

            Code = SKOrderLib.ReadCertByID(PersonalID);
            iLogger.Info($"[{Code}]ReadCertByID");

            switch (Code)
            {
                case (int)ReturnCodeEnumeration.SK_SUCCESS:
                case (int)ReturnCodeEnumeration.SK_WARNING_CERT_VERIFIED_ALREADY:
                    if (iAccountsInit == true)
                    {
                        Code = SKOrderLib.GetUserAccount();

                        // OnAccount signals the event on its first callback. If none comes within
                        // 60 seconds, iAccountsInit stays true and the next StartOrderService run
                        // tries the account query again.
                        if (iAccountStatusEvent.WaitOne(60000) == true)
                        {
                            iLogger.Info($"[{Code}]GetUserAccount");
                            TaskDelayModel.Wait3S();
                            iAccountsInit = false;

                            // The watchdog is created only here, so it exists only after the
                            // accounts were answered.
                            iThreadingTimer = new Timer(TimeChangeWatchDogHandel, null, 80 * 1000, 5 * 60 * 1000);
                        }
                        else
                        {
                            iLogger.Error($"[{Code}]GetUserAccount Timeout");
                        }
                    }

                    Code = -1;

                    //建立回報監聽連線
                    Task<int> task = Task.Factory.StartNew(() => /* code to execute in separate thread */
                    {
                        return LibraryCapital.SKReplyHandler.ConnectMarket(PersonalID);
                    }, TaskCreationOptions.LongRunning);
                    // The reply connect runs on its own task with a one-minute limit; a
                    // non-success code throws, while a timeout is only logged and the state check
                    // below still runs.
                    TimeSpan timespan = TimeSpan.FromSeconds(1 * 60);
                    if (task.Wait(timespan))
                    {
                        Code = task.Result;
                        if (Code != (int)ReturnCodeEnumeration.SK_SUCCESS)
                        {
                            throw new TradingResponse("群益回報元件連線錯誤", Code);
                        }
                    }
                    else
                    {
                        iLogger.Info("The timeout interval elapsed. GetUserAccount");
                    }

                    // States 0, 1 and 2 are accepted, that is not yet connected, connecting and
                    // connected per the list in CheckingStatus; any other state throws.
                    Code = SKReplyLib.SKReplyLib_IsConnectedByID(PersonalID);
                    switch (Code)
                    {
                        case 0:
                        case 1:
                        case 2:
                            Code = (int)ReturnCodeEnumeration.SK_SUCCESS;
                            break;

                        default:
                            throw new TradingResponse("權限不足，請確認API權限已開通", Code);
                    }
                    break;

                default:
                    throw new TradingResponse("請確認此電腦已安裝下單憑證", Code);
            }
        }

        /// <summary>
        /// Account callback: signals StartOrderService on every call, then adds one AccountDetail
        /// per line with at least three comma-separated fields. Field 0 picks the type, with "TS"
        /// for stock and "TF" for futures; "OF" and "OS" lines are skipped, and other prefixes are
        /// added without a ProductType.
        /// </summary>
        private static void OnAccount(string bstrLogInID, string bstrAccountData)
        {
            iAccountStatusEvent.Set();

            string[] sPostData = bstrAccountData.Split(new char[] { ',' });

            if (sPostData.Length < 3)
            {
                return;
            }

            AccountDetail accountDetail = new AccountDetail();
            accountDetail.Broker = Broker.Capital;
            accountDetail.BranchID = sPostData[1];
            // The account number joins field 1, also used as the branch id, with field 3.
            accountDetail.AccountNo = sPostData[1] + sPostData[3];

            if (sPostData[0] == "TS")
            {
                accountDetail.ProductType = ProductType.股票;
            }
            else if (sPostData[0] == "TF")
            {
                accountDetail.ProductType = ProductType.期貨;
            }
            else if (sPostData[0] == "OF")
            {
                return;
            }
            else if (sPostData[0] == "OS")
            {
                return;
            }

            iAccountInfoList.Add(accountDetail);
        }

        /// <summary>
        /// Handles reply-library callbacks and turns order reports into OrderResponse events.
        /// </summary>
        public static class SKReplyHandler
        {
            public static event Action<OrderResultModel, OrderRespondType, TradingResponse> OrderResponse;

            public static void OnOrderResponse(OrderResultModel aOrderResultModel, OrderRespondType aOrderRespondType, TradingResponse aTradingResponse)
            {
                OrderResponse?.Invoke(aOrderResultModel, aOrderRespondType, aTradingResponse);
            }

            /// <summary>
            /// Closes both the regular and the Solace reply connections for the id and always
            /// returns true; the codes are only logged.
            /// </summary>
            public static bool DisConnectMarket(string aPersonalID)
            {
                int code = (int)ReturnCodeEnumeration.SK_FAIL;

                code = LibraryCapital.SKReplyLib.SKReplyLib_CloseByID(aPersonalID);
                iLogger.Info($"{nameof(SKReplyLib.SKReplyLib_CloseByID)} Code:{code}");

                code = LibraryCapital.SKReplyLib.SKReplyLib_SolaceCloseByID(aPersonalID);
                iLogger.Info($"{nameof(SKReplyLib.SKReplyLib_SolaceCloseByID)} Code:{code}");

                return true;
            }

            /// <summary>
            /// Connects, closes both connections and then connects again; only the last connect
            /// code is returned and checked by StartOrderService.
            /// </summary>
            public static int ConnectMarket(string aPersonalID)
            {
                int returnCode = LibraryCapital.SKReplyLib.SKReplyLib_ConnectByID(aPersonalID);
                iLogger.Info($"{nameof(SKReplyLib.SKReplyLib_ConnectByID)} Code:{returnCode}");

                returnCode = LibraryCapital.SKReplyLib.SKReplyLib_CloseByID(aPersonalID);
                iLogger.Info($"{nameof(SKReplyLib.SKReplyLib_CloseByID)} Code:{returnCode}");

                returnCode = LibraryCapital.SKReplyLib.SKReplyLib_SolaceCloseByID(aPersonalID);
                iLogger.Info($"{nameof(SKReplyLib.SKReplyLib_SolaceCloseByID)} Code:{returnCode}");

                returnCode = LibraryCapital.SKReplyLib.SKReplyLib_ConnectByID(aPersonalID);
                iLogger.Info($"{nameof(SKReplyLib.SKReplyLib_ConnectByID)} Code:{returnCode}");

                return returnCode;
            }

            public static void OnConnect(string strUserID, int nErrorCode)
            {
                iLogger.Info($"{nameof(SKReplyLib)} {nameof(OnConnect)} {strUserID}[{nErrorCode}]");
            }

            public static void OnDisconnect(string strUserID, int nErrorCode)
            {
                iLogger.Info($"{nameof(SKReplyLib)} {nameof(OnDisconnect)} {strUserID}[{nErrorCode}]");
            }

            public static void OnComplete(string strUserID)
            {
                iLogger.Info($"{nameof(SKReplyLib)} {nameof(OnComplete)} " + strUserID);
            }

            public static void OnMessage(string bstrUserId, string bstrMessage, out short sConfirmCode)
            {
                iLogger.Info($"{nameof(SKReplyLib)} {nameof(OnMessage)} ID：" + bstrUserId + " Message：" + bstrMessage);
                sConfirmCode = -1;
            }

            public static void OnClear(string bstrMarket)
            {
                iLogger.Info($"{nameof(SKReplyLib)} Clear Market：" + bstrMarket);
            }

            public static void OnSolaceReplyConnection(string bstrUserId, int nCode)
            {
                iLogger.Info($"{nameof(SKReplyLib)} {nameof(OnSolaceReplyConnection)} {bstrUserId}[{nCode}]");
            }

            public static void OnData(string strUserID, string bstrData)
            {
            }

            public static void OnNewData(string strUserID, string bstrData)
            {
                // Every new report is delayed through TaskDelayModel.DelayAndWait(500) before it
                // is parsed.
                TaskDelayModel.DelayAndWait(500);

                OnNewDataHandler(strUserID, bstrData);
            }

            /// <summary>
            /// Only logs the current connection state; it returns true whatever the state is.
            /// </summary>
            public static bool CheckingStatus()
            {
                //0.尚未連線。
                //1.網路連線中。
                //2.線路已連線（已個人化）。
                //3.線路已中斷。
                int Code = LibraryCapital.SKReplyLib.SKReplyLib_IsConnectedByID(LibraryCapital.PersonalID);
                iLogger.Info($"{nameof(SKReplyLib)} {Code} {nameof(SKReplyLib.SKReplyLib_IsConnectedByID)}");
                return true;
            }

            /// <summary>
            /// Parses one comma-separated order report with at least 48 fields; shorter reports are
            /// ignored. Report type "N", "D" or "C" in field 2 becomes Accept, Sold or Cancel and
            /// is raised through OrderResponse; any other type stays Error and is not raised.
            /// </summary>
            public static void OnNewDataHandler(string aUserID, string aBstrData)
            {
                iLogger.Info("OnNewData|" + aBstrData);

                //備註：海期，如只有一個交易所為： OF，如有海期選擇權為： OO
                string[] sPostData = aBstrData.Split(new char[] { ',' });

                if (sPostData.Length >= 48)
                {
                    string tReportType = sPostData[2];
                    string fKEY;
                    // Cancel reports take their key from field 0; all others take it from field
                    // 47.
                    if (tReportType.Equals("C"))
                    {
                        fKEY = sPostData[0];
                    }
                    else
                    {
                        fKEY = sPostData[47];
                    }
                    string tOrderErr = sPostData[3];
                    string Account = sPostData[5];

                    // Any "B" in field 6 means buy. Margin is read only when that field has at
                    // least three characters and the second is '0': "B03" gives Buy with
                    // MarginTrading, and a third character of '4' gives ShortSelling.
                    TradingWay tradingWay = sPostData[6].Contains("B") == true ? TradingWay.Buy : TradingWay.Sell;

                    char[] tBuySellChars = sPostData[6].ToCharArray();
                    Margin tMargin = Margin.None;
                    if (tBuySellChars.Length >= 3 && tBuySellChars[1] == '0')
                    {
                        switch (tBuySellChars[2])
                        {
                            case '3':
                                tMargin = Margin.MarginTrading;

                                break;

                            case '4':
                                tMargin = Margin.ShortSelling;

                                break;
                        }
                    }
                    string sStockNo = sPostData[8];
                    string sPrice = sPostData[11];
                    string tOrderNo = sPostData[10];
                    string iQty = sPostData[20];
                    ProductType tProductType = ProductType.Unknow;
                    switch (sPostData[1])
                    {
                        case "TS":
                        case "TA":
                        case "TL":
                            tProductType = ProductType.股票;
                            // Stock quantities in field 20 are divided by 1000 and truncated, so
                            // "2000" becomes 2 and "1500" becomes 1; other markets keep the field
                            // as is.
                            iQty = ((int)(decimal.Parse(sPostData[20]) / 1000)).ToString();
                            break;

                        case "TF":
                            tProductType = ProductType.期貨;
                            break;

                        case "TO":
                            tProductType = ProductType.選擇權;
                            break;

                        case "OF":
                            tProductType = ProductType.海期;
                            break;

                        case "OO":
                            tProductType = ProductType.海選;
                            break;
                    }

                    // ParseExact throws when fields 23 and 24 are not "yyyyMMdd" and "HH:mm:ss";
                    // the same holds for field 29 as the trade date.
                    DateTime dtTime = DateTime.ParseExact(sPostData[23] + " " + sPostData[24], "yyyyMMdd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
                    DateTime dtTradeDate = DateTime.ParseExact(sPostData[29] ?? "", "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
                    string Agent = sPostData[28];
                    string ErrorCode = sPostData[30];
                    string tExecutionNo = sPostData[38];

                    OrderRespondType tOrderRespondType = OrderRespondType.Error;

                    switch (tReportType)
                    {
                        case "N": //狀態查詢
                            tOrderRespondType = OrderRespondType.Accept;
                            break;

                        case "D": //成交
                            tOrderRespondType = OrderRespondType.Sold;
                            break;

                        case "C": //刪單
                            tOrderRespondType = OrderRespondType.Cancel;
                            break;

                        default:
                            break;
                    }

                    OrderResultModel tOrderResultModel = new OrderResultModel
                    {
                        ProductType = tProductType,
                        StockId = sStockNo,
                        OrderKey = fKEY,
                        OrderNo = tOrderNo,
                        Quantity = int.Parse(iQty),
                        Price = decimal.Parse(sPrice),
                        TradingWay = tradingWay,
                        Margin = tMargin,
                        AccountNo = Account,
                        CreateTime = dtTime,
                        TradeDate = dtTradeDate,
                        MsgNo = ErrorCode,
                        ExecutionNo = tExecutionNo,
                        RespondType = tOrderRespondType,
                        Agent = Agent
                    };

                    TradingResponse tTradingResponse = new TradingResponse
                    {
                        SeqNumber = fKEY,
                        StatusCode = (int)ReturnCodeEnumeration.SK_SUCCESS,
                        StatusMessage = string.Empty
                    };

                    // Field 3 "N" produces a success response. Every other value, including "Y"
                    // and "T", builds a 999 response from the message fields 44 to 46 and logs the
                    // raw report.
                    switch (tOrderErr)
                    {
                        case "N": //狀態查詢
                            tTradingResponse = new TradingResponse(string.Empty, 999)
                            {
                                SeqNumber = fKEY,
                                StatusCode = (int)ReturnCodeEnumeration.SK_SUCCESS
                            };
                            break;

                        case "Y": //確認回覆
                        case "T": //逾時回覆
                        default:
                            string tErrorMsg = sPostData[44];
                            string tCancelOrderMarkByExchange = sPostData[45];
                            string tExchangeTandemMsg = sPostData[46];

                            tTradingResponse = new TradingResponse($"{tErrorMsg} {tCancelOrderMarkByExchange}{tExchangeTandemMsg}", 999)
                            {
                                SeqNumber = fKEY,
                                StatusCode = 999
                            };
                            iLogger.Info(aBstrData);
                            break;
                    }

                    if (tOrderRespondType != OrderRespondType.Error)
                    {
                        OnOrderResponse(tOrderResultModel, tOrderRespondType, tTradingResponse);
                    }
                }
            }
        }

        public static class SKCenterHandler
        {
            //刷任處理
            public static void TimerHandler(int nTime)
            {
                // Forwards the center timer value to SKCenterTimer, which feeds OnHeartBeat.
                SKCenterTimer?.Invoke(nTime);
            }

            public static void OnShowAgreement(string aString)
            {
                iLogger.Info(aString);
            }
        }
    }
}
