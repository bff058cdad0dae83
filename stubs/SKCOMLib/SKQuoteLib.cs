// Stand-in of Capital's (群益) SKCOM quote classes SKQuoteLib (domestic) and SKOSQuoteLib (overseas):
// the members and events that the project calls. They serve the stand-in broker's product table
// (SKBroker.cs): snapshots, ticks built from the trades it matched, best five levels, server time,
// product lists and one-minute K lines. Nothing connects to a quote host.
#pragma warning disable CS0067 // events of the API that this stand-in never raises
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SKCOMLib
{
    /// <summary>
    /// 國內報價
    /// </summary>
    public class SKQuoteLib
    {
        private const int iMaxConnections = 2;

        private bool iInMonitor;
        private readonly HashSet<SKProduct> iQuotes = new HashSet<SKProduct>();
        private readonly Dictionary<SKProduct, bool> iTicks = new Dictionary<SKProduct, bool>(); // 值：是否含五檔

        public event _ISKQuoteLibEvents_OnConnectionEventHandler OnConnection;

        public event _ISKQuoteLibEvents_OnNotifyQuoteEventHandler OnNotifyQuote;

        public event _ISKQuoteLibEvents_OnNotifyTicksEventHandler OnNotifyTicks;

        public event _ISKQuoteLibEvents_OnNotifyHistoryTicksEventHandler OnNotifyHistoryTicks;

        public event _ISKQuoteLibEvents_OnNotifyBest5EventHandler OnNotifyBest5;

        public event _ISKQuoteLibEvents_OnNotifyServerTimeEventHandler OnNotifyServerTime;

        public event _ISKQuoteLibEvents_OnNotifyKLineDataEventHandler OnNotifyKLineData;

        public event _ISKQuoteLibEvents_OnNotifyStockListEventHandler OnNotifyStockList;

        public SKQuoteLib()
        {
            lock (SKBroker.iLock)
            {
                SKBroker.iQuoteLibs.Add(this);
            }
        }

        #region 連線

        public int SKQuoteLib_EnterMonitor()
        {
            lock (SKBroker.iLock)
            {
                if (!SKBroker.QuoteLoggedIn)
                {
                    return SKBroker.SK_ERROR_LOGIN_FIRST;
                }
                iInMonitor = true;
                SKBroker.Raise(() => OnConnection?.Invoke(SKBroker.SK_SUBJECT_CONNECTION_CONNECTED, SKBroker.SK_SUCCESS));
                SKBroker.Raise(() => OnConnection?.Invoke(SKBroker.SK_SUBJECT_CONNECTION_STOCKS_READY, SKBroker.SK_SUCCESS));
                return SKBroker.SK_SUCCESS;
            }
        }

        public int SKQuoteLib_LeaveMonitor()
        {
            lock (SKBroker.iLock)
            {
                iInMonitor = false;
                iQuotes.Clear();
                iTicks.Clear();
                SKBroker.Raise(() => OnConnection?.Invoke(SKBroker.SK_SUBJECT_CONNECTION_DISCONNECT, SKBroker.SK_SUCCESS));
                return SKBroker.SK_SUCCESS;
            }
        }

        public int SKQuoteLib_IsConnected() => iInMonitor ? 1 : 0;

        public int SKQuoteLib_GetQuoteStatus(ref int nConnectionCount, ref bool bIsExceedMax)
        {
            lock (SKBroker.iLock)
            {
                nConnectionCount = SKBroker.iQuoteLibs.Count(x => x.iInMonitor);
                bIsExceedMax = nConnectionCount > iMaxConnections;
                return SKBroker.SK_SUCCESS;
            }
        }

        public int SKQuoteLib_RequestServerTime()
        {
            if (!iInMonitor)
            {
                return SKBroker.SK_ERROR_SERVER_NOT_CONNECTED;
            }
            DateTime tNow = DateTime.Now;
            int tTotal = SKBroker.iProducts.Count(x => x.Market >= 0);
            // The time comes from the local machine clock, not from a quote server as in the real
            // library.
            SKBroker.Raise(() => OnNotifyServerTime?.Invoke((short)tNow.Hour, (short)tNow.Minute, (short)tNow.Second, tTotal));
            return SKBroker.SK_SUCCESS;
        }

        #endregion 連線

        #region 商品

        public int SKQuoteLib_GetStockByNo(string bstrStockNo, ref SKSTOCK pSKStock) =>
            Snapshot(SKBroker.FindProduct(bstrStockNo, x => x.Market >= 0), ref pSKStock);

        public int SKQuoteLib_GetStockByIndex(short sMarketNo, short sStockIdx, ref SKSTOCK pSKStock) =>
            Snapshot(SKBroker.iProducts.FirstOrDefault(x => x.Market == sMarketNo && x.Index == sStockIdx), ref pSKStock);

        private int Snapshot(SKProduct aProduct, ref SKSTOCK aSKStock)
        {
            lock (SKBroker.iLock)
            {
                int tCode = Check(aProduct);
                if (tCode == SKBroker.SK_SUCCESS)
                {
                    aSKStock = SKBroker.ToSKSTOCK(aProduct);
                }
                return tCode;
            }
        }

        private int Check(SKProduct aProduct) => !iInMonitor ? SKBroker.SK_ERROR_SERVER_NOT_CONNECTED : aProduct == null ? SKBroker.SK_SUBJECT_STOCKNO_IS_INVALID : SKBroker.SK_SUCCESS;

        /// <summary>
        /// 商品清單：商品,名稱,類別,參考價 以 ';' 相接，最後以 "##" 結束
        /// </summary>
        public int SKQuoteLib_RequestStockList(short sMarketNo)
        {
            if (!iInMonitor)
            {
                return SKBroker.SK_ERROR_SERVER_NOT_CONNECTED;
            }
            string tData = string.Join(";", SKBroker.iProducts.Where(x => x.Market == sMarketNo).Select(x => string.Join(",", x.No, x.Name, x.TypeNo, x.Price(x.Ref))));
            SKBroker.Raise(() => OnNotifyStockList?.Invoke(sMarketNo, tData));
            SKBroker.Raise(() => OnNotifyStockList?.Invoke(sMarketNo, "##"));
            return SKBroker.SK_SUCCESS;
        }

        #endregion 商品

        #region 訂閱

        public int SKQuoteLib_RequestStocks(ref short psPageNo, string bstrStockNos)
        {
            lock (SKBroker.iLock)
            {
                // The page number psPageNo is neither read nor written here, while the real
                // library uses it as an in/out page number for the subscription.
                List<SKProduct> tProducts = bstrStockNos.Split(',').Where(x => x.Trim().Length > 0).Select(x => SKBroker.FindProduct(x, y => y.Market >= 0)).ToList();
                int tCode = tProducts.Count == 0 ? Check(null) : tProducts.Select(Check).FirstOrDefault(x => x != SKBroker.SK_SUCCESS);
                if (tCode != SKBroker.SK_SUCCESS)
                {
                    return tCode;
                }
                foreach (SKProduct tProduct in tProducts)
                {
                    iQuotes.Add(tProduct);
                    SKBroker.Raise(() => OnNotifyQuote?.Invoke(tProduct.Market, tProduct.Index));
                }
                return SKBroker.SK_SUCCESS;
            }
        }

        public int SKQuoteLib_CancelRequestStocks(string bstrStockNos)
        {
            lock (SKBroker.iLock)
            {
                iQuotes.RemoveWhere(x => bstrStockNos.Split(',').Contains(x.No));
                return SKBroker.SK_SUCCESS;
            }
        }

        /// <summary>
        /// 成交明細與五檔：先送今日已成交的歷史明細與目前五檔，之後每筆成交即時送出
        /// </summary>
        public int SKQuoteLib_RequestTicks(ref short psPageNo, string bstrStockNo) => RequestTicks(bstrStockNo, true);

        /// <summary>
        /// 只收之後的即時成交
        /// </summary>
        public int SKQuoteLib_RequestLiveTick(ref short psPageNo, string bstrStockNo) => RequestTicks(bstrStockNo, false);

        private int RequestTicks(string aStockNo, bool aBest5)
        {
            lock (SKBroker.iLock)
            {
                SKProduct tProduct = SKBroker.FindProduct(aStockNo, x => x.Market >= 0);
                int tCode = Check(tProduct);
                if (tCode != SKBroker.SK_SUCCESS)
                {
                    return tCode;
                }
                iTicks[tProduct] = aBest5;
                if (aBest5)
                {
                    int[] tBest5 = SKBroker.Best5(tProduct);
                    foreach (int[] tTrade in tProduct.Trades)
                    {
                        SKBroker.Raise(() => OnNotifyHistoryTicks?.Invoke(tProduct.Market, tProduct.Index, tTrade[0], tTrade[1], tTrade[2], tTrade[3], tBest5[0], tBest5[10], tTrade[4], tTrade[5], 0));
                    }
                    RaiseBest5(tProduct, tBest5);
                }
                return SKBroker.SK_SUCCESS;
            }
        }

        public int SKQuoteLib_CancelRequestTicks(string bstrStockNo)
        {
            lock (SKBroker.iLock)
            {
                SKProduct tProduct = SKBroker.FindProduct(bstrStockNo, x => x.Market >= 0);
                if (tProduct != null)
                {
                    iTicks.Remove(tProduct);
                }
                return SKBroker.SK_SUCCESS;
            }
        }

        /// <summary>
        /// 一分 K：以今日成交逐分鐘彙總，每根 "yyyy/MM/dd HH:mm,開,高,低,收,量"
        /// </summary>
        public int SKQuoteLib_RequestKLineAM(string bstrStockNo, short sKLineType, short sOutType, short sTradeSession)
        {
            lock (SKBroker.iLock)
            {
                SKProduct tProduct = SKBroker.FindProduct(bstrStockNo, x => x.Market >= 0);
                int tCode = Check(tProduct);
                if (tCode != SKBroker.SK_SUCCESS)
                {
                    return tCode;
                }
                // sKLineType, sOutType and sTradeSession are ignored, so every request gives
                // one-minute bars built from today's matched trades. The real library uses these
                // arguments to choose the bar type, output format and trading session.
                foreach (IGrouping<string, int[]> tMinute in tProduct.Trades.GroupBy(x => DateTime.ParseExact($"{x[1]}{x[2]:D6}", "yyyyMMddHHmmss", CultureInfo.InvariantCulture).ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture)))
                {
                    string tRow = string.Join(",", tMinute.Key, tProduct.Price(tMinute.First()[4]), tProduct.Price(tMinute.Max(x => x[4])),
                        tProduct.Price(tMinute.Min(x => x[4])), tProduct.Price(tMinute.Last()[4]), tMinute.Sum(x => x[5]));
                    SKBroker.Raise(() => OnNotifyKLineData?.Invoke(bstrStockNo, tRow));
                }
                return SKBroker.SK_SUCCESS;
            }
        }

        /// <summary>
        /// 撮合成交後由 SKBroker 呼叫(已在鎖內)：推送報價、成交明細與五檔
        /// </summary>
        internal void Notify(SKProduct aProduct, int[] aTrade)
        {
            if (iQuotes.Contains(aProduct))
            {
                SKBroker.Raise(() => OnNotifyQuote?.Invoke(aProduct.Market, aProduct.Index));
            }
            if (iTicks.TryGetValue(aProduct, out bool tBest5Enable))
            {
                int[] tBest5 = SKBroker.Best5(aProduct);
                SKBroker.Raise(() => OnNotifyTicks?.Invoke(aProduct.Market, aProduct.Index, aTrade[0], aTrade[1], aTrade[2], aTrade[3], tBest5[0], tBest5[10], aTrade[4], aTrade[5], 0));
                if (tBest5Enable)
                {
                    RaiseBest5(aProduct, tBest5);
                }
            }
        }

        private void RaiseBest5(SKProduct aProduct, int[] b)
        {
            SKBroker.Raise(() => OnNotifyBest5?.Invoke(aProduct.Market, aProduct.Index,
                b[0], b[5], b[1], b[6], b[2], b[7], b[3], b[8], b[4], b[9], 0, 0,
                b[10], b[15], b[11], b[16], b[12], b[17], b[13], b[18], b[14], b[19], 0, 0, 0));
        }

        #endregion 訂閱
    }

    /// <summary>
    /// 海外報價：商品以 "交易所,代碼" 指定。此處的使用者沒有海期帳號，不會有海外成交，故只有快照
    /// </summary>
    public class SKOSQuoteLib
    {
        public event _ISKOSQuoteLibEvents_OnConnectEventHandler OnConnect;

        public event _ISKOSQuoteLibEvents_OnNotifyQuoteEventHandler OnNotifyQuote;

        public event _ISKOSQuoteLibEvents_OnNotifyTicksEventHandler OnNotifyTicks;

        public event _ISKOSQuoteLibEvents_OnNotifyHistoryTicksEventHandler OnNotifyHistoryTicks;

        public int SKOSQuoteLib_GetStockByNo(string bstrStockNo, ref SKFOREIGN pSKStock) =>
            Snapshot(SKBroker.FindForeign(bstrStockNo), ref pSKStock);

        public int SKOSQuoteLib_GetStockByIndex(short sIndex, ref SKFOREIGN pSKStock) =>
            Snapshot(SKBroker.iProducts.FirstOrDefault(x => x.Market == -1 && x.Index == sIndex), ref pSKStock);

        private static int Snapshot(SKProduct aProduct, ref SKFOREIGN aSKStock)
        {
            lock (SKBroker.iLock)
            {
                if (aProduct == null)
                {
                    return SKBroker.SK_SUBJECT_STOCKNO_IS_INVALID;
                }
                aSKStock = SKBroker.ToSKFOREIGN(aProduct);
                return SKBroker.SK_SUCCESS;
            }
        }

        /// <summary>
        /// 多個商品以 '#' 相接
        /// </summary>
        public int SKOSQuoteLib_RequestStocks(ref short psPageNo, string bstrStockNos)
        {
            List<SKProduct> tProducts = bstrStockNos.Split('#').Where(x => x.Length > 0).Select(SKBroker.FindForeign).ToList();
            if (tProducts.Count == 0 || tProducts.Contains(null))
            {
                return SKBroker.SK_SUBJECT_STOCKNO_IS_INVALID;
            }
            foreach (SKProduct tProduct in tProducts)
            {
                SKBroker.Raise(() => OnNotifyQuote?.Invoke(tProduct.Index));
            }
            return SKBroker.SK_SUCCESS;
        }

        /// <summary>
        /// 頁碼 50 為取消
        /// </summary>
        public int SKOSQuoteLib_RequestLiveTick(ref short psPageNo, string bstrStockNo) =>
            SKBroker.FindForeign(bstrStockNo) == null ? SKBroker.SK_SUBJECT_STOCKNO_IS_INVALID : SKBroker.SK_SUCCESS;
    }
}
