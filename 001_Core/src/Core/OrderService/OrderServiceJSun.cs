/*
 * Connects the generic OrderService to a native trade client DLL through P/Invoke. Orders, cancels
 * and position queries go out as comma-separated Key=Value strings, and every answer comes back
 * later as a WM_COPYDATA window message that WndProc decodes. Sending and cancelling share one
 * pending TradingResponse: the sender marks it with -999, a background task polls it every 200 ms
 * for up to five seconds, and WndProc overwrites it when the reply arrives. AccountInitial or
 * GetOpenInterest must run after WindowHandle is set, so that the subscriptions and the periodic
 * position queries name the window whose messages reach WndProc. Position report lines are
 * gathered into a temporary table, which is published once the query cycle repeats.
 */
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Core
{
    /// <summary>
    /// Keeps three pieces of state across calls: orders accepted but not yet filled or cancelled
    /// (iTransactionResults), a position table being rebuilt from report lines (iOrderResultsTemp),
    /// and the single in-flight reply (iTradingResponse). Sends and cancels both run under iLocker,
    /// so only one request at a time owns the in-flight reply within an instance.
    /// </summary>
    public class OrderServiceJSun : OrderService
    {
        #region
        /// <summary>
        /// 宣告 DLL 匯出函式
        /// </summary>
        [DllImport(@"C:\JIHSUN\HTSAPI3\HTSAPITradeClient.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern void HTSOrder([In, MarshalAs(UnmanagedType.LPStr)] string msg);   // 送單

        /// <summary>
        /// Called by CancelOrderByKeyNoProcess with a Key=Value list that names the OrderID and the
        /// quantity to remove. Like HTSOrder it returns nothing, so the outcome is known only from
        /// the later WM_COPYDATA reply of kind 2 or 4.
        /// </summary>
        [DllImport(@"C:\JIHSUN\HTSAPI3\HTSAPITradeClient.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern void HTSOrderMinus([In, MarshalAs(UnmanagedType.LPStr)] string msg);   //刪量

        [DllImport(@"C:\JIHSUN\HTSAPI3\HTSAPITradeClient.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern int HTSCurContract([In, MarshalAs(UnmanagedType.LPStr)] string msg);    // 查詢目前月份代號、進位方式

        /// <summary>
        /// Called by the open-balance timer for the first futures account. It receives
        /// WindowHandle, the same window whose WM_COPYDATA messages WndProc decodes. A non-zero
        /// return becomes a thrown TradingResponse through ResultCodeChecking.
        /// </summary>
        [DllImport(@"C:\JIHSUN\HTSAPI3\HTSAPITradeClient.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern int HTSReportFutOpt([In, MarshalAs(UnmanagedType.LPStr)] string msg,[MarshalAs(UnmanagedType.U4)] int aWindowHandle);   // 查詢未平倉

        /// <summary>
        /// Stock counterpart of HTSReportFutOpt, also called on every tick of the open-balance
        /// timer. Its result code goes through the same ResultCodeChecking, which throws on
        /// anything other than 0.
        /// </summary>
        [DllImport(@"C:\JIHSUN\HTSAPI3\HTSAPITradeClient.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern int HTSReportStock([In, MarshalAs(UnmanagedType.LPStr)] string msg, int aWindowHandle);   // 查詢股票庫存

        /// <summary>
        /// Subscribed from AccountInitial, where a non-zero return aborts initialisation, and again
        /// from GetOpenInterest, where the return code is only logged.
        /// </summary>
        [DllImport(@"C:\JIHSUN\HTSAPI3\HTSAPITradeClient.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern int HTSReportFutOptRT([In, MarshalAs(UnmanagedType.LPStr)] string msg, int aWindowHandle);   // 期貨委託回報訂閱

        /// <summary>
        /// Takes no account string, only the window handle. It is called right after
        /// HTSReportFutOptRT for the futures account in both AccountInitial and GetOpenInterest.
        /// </summary>
        [DllImport(@"C:\JIHSUN\HTSAPI3\HTSAPITradeClient.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern int HTSReportFutOptKWRT(int aWindowHandle);   // 成交回報訂閱

        /// <summary>
        /// Stock subscription, called for the first stock account found. AccountInitial requires it
        /// to return 0, while GetOpenInterest only logs the code.
        /// </summary>
        [DllImport(@"C:\JIHSUN\HTSAPI3\HTSAPITradeClient.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern int HTSReportStockRT([In, MarshalAs(UnmanagedType.LPStr)] string msg, int aWindowHandle);   // 股票委託回報訂閱

        /// <summary>
        /// Must be set before AccountInitial or GetOpenInterest, because every subscription and
        /// query call passes this value as the window for its reports.
        /// </summary>
        public int WindowHandle { get; set; }
        /// <summary>
        /// Created once, by the first GetOpenInterest call, and released in Dispose. It fires
        /// HTSReportStock and HTSReportFutOpt repeatedly so that report lines keep arriving for
        /// OpenPositionsReadyChecking.
        /// </summary>
        private Timer iOpenBalanceTimer;
        private AutoResetEvent iOpenBalanceEvent;
        private Timer iResultReplyTimer;
        private AutoResetEvent iResultReplyEvent;
        /// <summary>
        /// Held for the whole of SendOrderLoop and CancelOrderByKeyNoProcess. This serialises
        /// requests, because both reset and wait on the one shared iTradingResponse.
        /// </summary>
        private readonly object iLocker = new object();
        private TradingOrder iTradingOrder;
        /// <summary>
        /// Hand-off slot between the polling task and WndProc. A StatusCode of -999 means "no reply
        /// yet", and the message cases 2 and 4 overwrite it under a lock on this same object.
        /// </summary>
        private TradingResponse iTradingResponse = new TradingResponse();
        protected override NLog.Logger iLogger { get; set; } = LogManager.GetLogger("JSun");
        /// <summary>
        /// Holds the first report line of the current query cycle. Seeing that exact line again
        /// marks the point where the cycle has wrapped around. GetOpenInterest resets it to empty.
        /// </summary>
        private string iFirstStrOfQuery = string.Empty;
        /// <summary>
        /// Orders whose send was answered within the timeout. Fill reports (message kind 3) and
        /// cancels look orders up here, and each removes its entry once the order is done.
        /// </summary>
        private List<OrderResultModel> iTransactionResults;
        /// <summary>
        /// Positions keyed by stock id, built from filled report lines during one query cycle. An
        /// entry whose merged quantity drops to zero is removed straight away.
        /// </summary>
        private IDictionary<string, OrderResultModel> iOrderResultsTemp;
        /// <summary>
        /// Last return code from a native call; it is also written to the log lines in
        /// AccountInitial and GetOpenInterest.
        /// </summary>
        private int m_nCode = 0;
        private bool OrderJustSand;
        #endregion

        /// <summary>
        /// No native call is made here; subscriptions start only when AccountInitial or
        /// GetOpenInterest runs.
        /// </summary>
        public OrderServiceJSun(AuthInformation aAccountInformation) : base(aAccountInformation)
        {
            iOpenBalanceEvent = new AutoResetEvent(false);
            iResultReplyEvent = new AutoResetEvent(false);
            iTransactionResults = new List<OrderResultModel>();
            iOrderResultsTemp = new Dictionary<string, OrderResultModel>();
        }

        /// <summary>
        /// Has the shape of a window-procedure hook. dwData of the copied structure selects one of
        /// four text layouts, and lpData carries the ANSI text. Each layout is split into a field
        /// map that may update positions, fill tracking or the in-flight reply, and is then echoed
        /// to the console. Always returns IntPtr.Zero.
        /// </summary>
        public IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // 0x04A is WM_COPYDATA. Any other message sets handled to false so the next handler in
            // the chain can still process it.
            if (msg == 0x04A)
            {
                int status = 0;
                string strResult = string.Empty;
                try
                {
                    COPYDATASTRUCT cds;
                    // cbData is not consulted; the text is read up to its terminating null by
                    // PtrToStringAnsi.
                    cds = (COPYDATASTRUCT)Marshal.PtrToStructure(lParam, typeof(COPYDATASTRUCT));
                    status = (int)cds.dwData;
                    strResult = Marshal.PtrToStringAnsi(cds.lpData);
                    Dictionary<string, string> keyValues = new Dictionary<string, string>();
                    // Defaults to the raw text, so a line that matches no known layout is still
                    // printed unchanged.
                    string hResult = strResult;
                    TradingWay iTW = TradingWay.Buy;
                    string[] tStatusArray;
                    string[] tStatusKeys;
                    int nStatus = 0;
                    decimal tPrice = decimal.Zero;
                    // Kinds 1 and 3 are space-separated report lines whose first token picks a
                    // field layout. Kinds 2 and 4 are pipe-separated replies, and they are the
                    // only messages that change iTradingResponse, which releases a waiting send or
                    // cancel.
                    switch (status)
                    {
                        case 1:
                            // The first token selects the layout: 1 is unfilled, 2 is filled, 3 is
                            // rejected. Any other token gives an empty key list, which can never
                            // equal the length of a split result, so such lines are ignored.
                            tStatusArray = strResult.Split(' ');
                            switch (tStatusArray[0])
                            {
                                case "1": //未成交委託
                                    tStatusKeys = new[] { "未成交委託", "時間", "買賣別", "商品", "委託價", "原委託", "成交均價", "已成交", "已取消", "可交易量" };
                                    break;
                                case "2": //已成交委託
                                    tStatusKeys = new[] { "已成交委託", "時間", "買賣別", "商品", "委託價", "原委託", "成交均價", "已成交", "已取消", "可交易量" };
                                    break;
                                case "3":
                                    tStatusKeys = new[] { "被拒絕委託", "時間", "買賣別", "商品", "委託價", "原委託", "原因" };
                                    break;
                                default:
                                    tStatusKeys = new string[] { };
                                    break;
                            }
                            // A field count that differs from the chosen layout skips the line
                            // entirely, including query-cycle tracking. For example, a filled line
                            // with nine tokens against the ten expected keys is only echoed raw.
                            if (tStatusArray.Length == tStatusKeys.Length)
                            {
                                // Runs before this line is parsed. If the line repeats the first
                                // line of the cycle, the table is published and cleared first, and
                                // this line then becomes the first entry of the next cycle.
                                OpenPositionsReadyChecking(strResult);
                                for (int i = 0; i < tStatusKeys.Length; i++)
                                {
                                    keyValues.Add(tStatusKeys[i], tStatusArray[i]);
                                }
                                string stockId = keyValues["商品"] ?? "";
                                // Only filled lines whose product contains MXF become positions.
                                // Every other valid line is just reformatted for the console.
                                if (tStatusArray[0].Equals("2") && keyValues["商品"].Contains("MXF"))
                                {
                                    // Splits the product token at its first 'F' into at most two
                                    // parts. For a token made of "MXF" plus a suffix, the suffix
                                    // is in part two, and its first letter is turned into a month
                                    // number.
                                    var contractCode = tStatusArray[3].Split(new[] { 'F' }, 2);
                                    if (contractCode.Length == 2)
                                    {
                                        int iMonth = OrderResultModel.LetterToMonth(contractCode[1].Substring(0, 1));
                                        // Builds an id such as "MTX" followed by a two-digit
                                        // month, for example "MTX07" when the month is 7. This is
                                        // the same form SendOrderLoop parses back with
                                        // Substring(3, 2).
                                        iTradingProductDetail tProductDetail = OnFindStockChineseNameById("MTX" + iMonth.ToString("D2"));
                                        if (tProductDetail == null)
                                        {
                                            // Thrown exceptions are caught by the outer handler,
                                            // which logs them. The line is then lost for this
                                            // cycle and is not echoed.
                                            throw new TradingResponse("tProductDetail == null", 999);
                                        }
                                        var tOrderResultModel = new OrderResultModel(new TradingProduct(tProductDetail))
                                        {
                                            Price = decimal.Parse(keyValues["成交均價"]),
                                            Quantity = int.Parse(keyValues["已成交"]),
                                            TradingWay = keyValues["買賣別"].Contains("買") ? TradingWay.Buy : TradingWay.Sell,
                                        };
                                        stockId = tOrderResultModel.StockId;
                                        // A second fill for the same stock id is merged into the
                                        // existing entry. A merge that reports failure aborts the
                                        // line through the catch block.
                                        if (iOrderResultsTemp.ContainsKey(stockId))
                                        {
                                            OrderResultModel tOrderResult = iOrderResultsTemp[stockId];
                                            if (!OrderResultModel.MergeOrderResult(tOrderResultModel, tOrderResult))
                                            {
                                                throw new TradingResponse("MergeOrderResult Failure", 999);
                                            }
                                            iOrderResultsTemp[stockId] = tOrderResult;
                                        }
                                        else
                                        {
                                            iOrderResultsTemp.Add(stockId, tOrderResultModel);
                                        }
                                        // A zero quantity after merging means the opposite trades
                                        // cancelled each other out, so the entry is removed and no
                                        // flat position is published.
                                        if (iOrderResultsTemp[stockId].Quantity == 0)
                                        {
                                            iOrderResultsTemp.Remove(stockId);
                                        }
                                    }
                                }
                                // Console form of a parsed line, for example "商品:X, 時間:Y", joined
                                // with ", ".
                                hResult = String.Join(", ", keyValues.Select(x => x.Key + ":" + x.Value).ToArray());
                            }
                            break;
                        case 2:
                            // Reply to a sent order with sixteen pipe-separated fields, including
                            // contract month and day-trade flag. Any other count leaves the
                            // waiting task polling until its five-second timeout.
                            tStatusArray = strResult.Split('|');
                            tStatusKeys = new[] { "序號", "時間", "種類", "帳號", "送單狀態", "委託編號", "商品", "月份", "倉別", "買賣", "數量", "價格別", "價格", "委託別", "當沖", "送單結果" };
                            if (tStatusArray.Length == tStatusKeys.Length)
                            {
                                for (int i = 0; i < tStatusKeys.Length; i++)
                                {
                                    keyValues.Add(tStatusKeys[i], tStatusArray[i]);
                                }
                                // Any 買賣 value containing "B" counts as a buy; everything else
                                // counts as a sell.
                                iTW = keyValues["買賣"].Contains("B") ? TradingWay.Buy : TradingWay.Sell;

                                // Taken on the same object the polling task locks, so the task
                                // never sees a half-written reply.
                                lock (iTradingResponse)
                                {
                                    iTradingResponse.SeqNumber = keyValues["委託編號"];
                                    // A non-numeric status becomes 9992. That is still not -999,
                                    // so the waiting task is released with a failure code instead
                                    // of timing out.
                                    iTradingResponse.StatusCode = int.TryParse(keyValues["送單狀態"], out nStatus) ? nStatus : 9992;
                                    iTradingResponse.StatusMessage = keyValues["送單結果"];
                                    // ResponseObject is the OrderResultModel that SendOrderLoop
                                    // attached before sending. During a cancel it is null, so no
                                    // Accept event is raised for cancel replies.
                                    OrderResultModel tOrderResult = iTradingResponse.ResponseObject as OrderResultModel;
                                    if (tOrderResult != null)
                                    {
                                        tOrderResult.OrderKey = keyValues["委託編號"] ?? "";
                                        tOrderResult.OrderNo = keyValues["委託編號"] ?? "";
                                        tOrderResult.Quantity = int.TryParse(keyValues["數量"], out nStatus) ? nStatus : 0;
                                        tOrderResult.Price = decimal.TryParse(keyValues["價格"], out tPrice) ? tPrice : decimal.Zero;
                                        tOrderResult.TradingWay = iTW;
                                        // Raised while the lock is held, so Accept handlers run
                                        // before the polling task can return the reply.
                                        OnOrderResponse(tOrderResult, OrderRespondType.Accept, iTradingResponse);
                                    }
                                }

                                hResult = String.Join(", ", keyValues.Select(x => x.Key + ":" + x.Value).ToArray());
                            }
                            break;
                        case 3:
                            // Stock report layouts chosen by the first token: 1 unfilled, 2
                            // filled, 3 rejected, 4 cancelled, 5 after-hours fixed price. Each
                            // layout has a different field count, and an unknown token again gives
                            // an empty key list.
                            tStatusArray = strResult.Split(' ');
                            switch (tStatusArray[0])
                            {
                                case "1": //未成交
                                    tStatusKeys = new[] { "未成交", "時間", "股名", "交易別", "委託條件", "張數", "股價", "已成交量", "可交易量", "減量取消", "委託編號" };
                                    break;
                                case "2": //已成交
                                    tStatusKeys = new[] { "已成交", "時間", "股名", "交易別", "委託條件", "張數", "成交均價", "已成交量", "減量取消", "成交時間", "委託編號" };
                                    break;
                                case "3":
                                    tStatusKeys = new[] { "被拒絕", "時間", "股名", "交易別", "委託條件", "張數", "股價", "減量取消", "原因" };
                                    break;
                                case "4":
                                    tStatusKeys = new[] { "已取消", "時間", "股名", "交易別", "委託條件", "張數", "股價", "已成交量", "可交易量", "減量取消", "委託編號" };
                                    break;
                                case "5":
                                    tStatusKeys = new[] { "盤後定價", "時間", "股名", "交易別", "委託條件", "張數", "已成交量", "可交易量", "減量取消" };
                                    break;
                                default:
                                    tStatusKeys = new string[] { };
                                    break;
                            }
                            if (tStatusArray.Length == tStatusKeys.Length)
                            {
                                OpenPositionsReadyChecking(strResult);
                                for (int i = 0; i < tStatusKeys.Length; i++)
                                {
                                    keyValues.Add(tStatusKeys[i], tStatusArray[i]);
                                }
                                string stockId = keyValues["股名"] ?? "";
                                // Only filled lines (token "2") update fill tracking and
                                // positions; the other kinds are only tracked for query-cycle
                                // detection and echoed.
                                if (tStatusArray[0].Equals("2"))
                                {
                                    iTradingProductDetail tProductDetail = OnFindStockChineseNameById(stockId);
                                    if (tProductDetail == null)
                                    {
                                        throw new TradingResponse("tProductDetail == null", 999);
                                    }
                                    var tOrderResultModel = new OrderResultModel(new TradingProduct(tProductDetail))
                                    {
                                        Price = decimal.Parse(keyValues["成交均價"]),
                                        Quantity = int.Parse(keyValues["已成交量"]),
                                        TradingWay = keyValues["交易別"].Contains("買") ? TradingWay.Buy : TradingWay.Sell,
                                        OrderNo = keyValues["委託編號"],
                                    };
                                    OrderResultModel PriorResult;
                                    // Matches a tracked order whose stored number ends with the
                                    // reported order number. The lookup runs under the list's lock
                                    // because sends add to the list from another thread.
                                    lock (iTransactionResults) PriorResult = iTransactionResults.FirstOrDefault(x => x.OrderNo.EndsWith(tOrderResultModel.OrderNo));
                                    if (PriorResult != null)
                                    {
                                        // The tracked order takes on the reported filled quantity,
                                        // average price and side before the Sold event, so
                                        // handlers see the filled values rather than the ones
                                        // sent.
                                        PriorResult.Quantity = tOrderResultModel.Quantity;
                                        PriorResult.Price = tOrderResultModel.Price;
                                        PriorResult.TradingWay = tOrderResultModel.TradingWay;
                                        OnOrderResponse(PriorResult, OrderRespondType.Sold, new TradingResponse()
                                        {
                                            SeqNumber = PriorResult.OrderNo,
                                            StatusCode = 0,
                                            StatusMessage = string.Empty
                                        });
                                        iLogger.Info($"[OrderRespondType.Sold]{PriorResult.ToString()}");
                                        // Once removed, a later cancel of this order finds no
                                        // record and fails with the "no order record" message.
                                        lock (iTransactionResults) iTransactionResults.Remove(PriorResult);
                                    }

                                    if (iOrderResultsTemp.ContainsKey(stockId))
                                    {
                                        OrderResultModel tOrderResult = iOrderResultsTemp[stockId];
                                        // A line carrying the same order number as the stored
                                        // entry is a repeat of the same fill, so it is not merged
                                        // a second time.
                                        if (!tOrderResultModel.OrderNo.Equals(tOrderResult.OrderNo))
                                        {
                                            if (!OrderResultModel.MergeOrderResult(tOrderResultModel, tOrderResult))
                                            {
                                                throw new TradingResponse("MergeOrderResult Failure", 999);
                                            }
                                            iOrderResultsTemp[stockId] = tOrderResult;
                                        }
                                    }
                                    else
                                    {
                                        iOrderResultsTemp.Add(stockId, tOrderResultModel);
                                    }
                                    // As in the futures case, a merged quantity of zero drops the
                                    // stock from the table being built.
                                    if (iOrderResultsTemp[stockId].Quantity == 0)
                                    {
                                        iOrderResultsTemp.Remove(stockId);
                                    }
                                }
                                hResult = String.Join(", ", keyValues.Select(x => x.Key + ":" + x.Value).ToArray());
                            }
                            break;
                        case 4:
                            // Reply with thirteen pipe-separated fields and no month or day-trade
                            // field. It updates the in-flight reply the same way as kind 2.
                            tStatusArray = strResult.Split('|');
                            tStatusKeys = new[] { "序號", "時間", "種類", "帳號", "送單狀態", "委託編號", "商品", "買賣", "數量", "價格別", "價格", "委託別", "送單結果" };
                            if (tStatusArray.Length == tStatusKeys.Length)
                            {
                                for (int i = 0; i < tStatusKeys.Length; i++)
                                {
                                    keyValues.Add(tStatusKeys[i], tStatusArray[i]);
                                }
                                // Unlike kind 2, the side is a buy only when the field is exactly
                                // "B".
                                iTW = keyValues["買賣"].Equals("B") ? TradingWay.Buy : TradingWay.Sell;
                                lock (iTradingResponse)
                                {
                                    iTradingResponse.SeqNumber = keyValues["委託編號"];
                                    // A non-numeric status becomes 9994, which still releases the
                                    // waiter.
                                    iTradingResponse.StatusCode = int.TryParse(keyValues["送單狀態"], out nStatus) ? nStatus : 9994;
                                    // An empty order number forces 999 even when the status parsed
                                    // successfully, so the sender sees a failure instead of an
                                    // order it could never cancel.
                                    if (String.IsNullOrWhiteSpace(iTradingResponse.SeqNumber))
                                    {
                                        iTradingResponse.StatusCode = 999;
                                    }
                                    iTradingResponse.StatusMessage = keyValues["送單結果"];
                                    OrderResultModel tOrderResult = iTradingResponse.ResponseObject as OrderResultModel;
                                    if (tOrderResult != null)
                                    {
                                        tOrderResult.OrderKey = keyValues["委託編號"] ?? "";
                                        tOrderResult.OrderNo = keyValues["委託編號"] ?? "";
                                        tOrderResult.Quantity = int.TryParse(keyValues["數量"], out nStatus) ? nStatus : 0;
                                        tOrderResult.Price = decimal.TryParse(keyValues["價格"], out tPrice) ? tPrice : decimal.Zero;
                                        tOrderResult.TradingWay = iTW;
                                        OnOrderResponse(tOrderResult, OrderRespondType.Accept, iTradingResponse);
                                    }
                                }
                                hResult = String.Join(", ", keyValues.Select(x => x.Key + ":" + x.Value).ToArray());
                            }
                            break;
                    }
                    // Replies are always written to the log; report lines only go to the console.
                    if (status == 2 || status == 4)
                    {
                        iLogger.Info($"[{status}]{strResult}");
                    }
                    Console.WriteLine(hResult ?? "");
                }
                catch (Exception ex)
                {
                    iLogger.Error($"{GetType()} WndProc[] {ex.Message}");
                    iLogger.Info($"[{status}]{strResult}");
                }
                finally
                {
                    handled = true;
                }
            }
            else
            {
                handled = false;
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Detects the end of a query cycle. The first line after a reset is remembered; when that
        /// exact line arrives again, every line of the cycle has been seen once, so the gathered
        /// positions replace iOrderResults and OnOpenPositionsReadyEvent fires.
        /// </summary>
        private void OpenPositionsReadyChecking(string aMessage)
        {
            if (string.IsNullOrEmpty(iFirstStrOfQuery))
            {
                iFirstStrOfQuery = aMessage;
            }
            //only the first callback has been received, it means all message has been received from Broker.
            else if (iFirstStrOfQuery.Equals(aMessage))
            {
                // Clearing the old dictionary before replacing it also empties it for any code
                // still holding the previous reference.
                iOrderResults.Clear();
                // A new ConcurrentDictionary copies the current entries, so the Clear on the next
                // line does not empty the published table.
                iOrderResults = new ConcurrentDictionary<string, OrderResultModel>(iOrderResultsTemp);
                iOrderResultsTemp.Clear();
                OnOpenPositionsReadyEvent(PositionPriority.Normal);
            }
        }

        /// <summary>
        /// Always reports the service as ready; no connection state is checked.
        /// </summary>
        public override bool CheckingStatus()
        {
            return true;
        }
        /// <summary>
        /// Guards AccountInitial. It is set to false only after every subscription has succeeded,
        /// so a call that throws can be retried.
        /// </summary>
        bool m_bfirst = true;
        private Random rnd = new Random();
        /// <summary>
        /// Loads the accounts, then subscribes to stock order reports and to futures order and fill
        /// reports for the first account of each type. Any non-zero return throws a TradingResponse
        /// carrying that code and a message asking the user to start the API and open a new order
        /// window.
        /// </summary>
        public void AccountInitial()
        {
            if (m_bfirst == false)
                return;

            iLogger.Info(GetType().ToString(), m_nCode, "SetUserAccount");
            m_nCode = 0;

            // The accounts are appended to AccountInfoList, which the open-balance timer reads
            // later to choose which accounts to query.
            List<AccountDetail> tAccounts = JSunAccount.JSunAccounts;
            AccountInfoList.AddRange(tAccounts);

            AccountDetail tOrderAccount;
            tOrderAccount = tAccounts.FirstOrDefault(x => x.ProductType == ProductType.股票);
            if (tOrderAccount != null)
            {
                // A stock subscription failure throws before the futures subscriptions are tried.
                m_nCode = HTSReportStockRT($"Account={tOrderAccount.AccountNo}", WindowHandle);
                ResultCodeChecking(m_nCode, 0, "日盛下單模組啟動失敗，請確認已開啟日盛API 3.0後開新下單視窗！");
            }
            tOrderAccount = tAccounts.FirstOrDefault(x => x.ProductType == ProductType.期貨);
            if (tOrderAccount != null)
            {
                m_nCode = HTSReportFutOptRT($"Account={tOrderAccount.AccountNo}", WindowHandle);
                ResultCodeChecking(m_nCode, 0, "日盛下單模組啟動失敗，請確認已開啟日盛API 3.0後開新下單視窗！");
                m_nCode = HTSReportFutOptKWRT(WindowHandle);
                ResultCodeChecking(m_nCode, 0, "日盛下單模組啟動失敗，請確認已開啟日盛API 3.0後開新下單視窗！");
            }
            System.Console.WriteLine(string.Format("{0} Handle: {1}", GetType(), WindowHandle));
            m_bfirst = false;
        }

        /// <summary>
        /// Converts a native return code into a thrown TradingResponse. For example, a result of 1
        /// with expected value 0 throws with StatusCode 1 and the given message.
        /// </summary>
        private void ResultCodeChecking(int aResult, int aExpectValue, string aErrorMessage)
        {
            if (aResult != aExpectValue)
            {
                throw new TradingResponse()
                {
                    StatusCode = aResult,
                    StatusMessage = aErrorMessage
                };
            }
        }

        /// <summary>
        /// Always reports that orders may be sent before positions are known.
        /// </summary>
        public override bool PreOrderSupported()
        {
            return true;
        }

        /// <summary>
        /// Runs the base bookkeeping once, then up to three attempts. It retries only while the
        /// reply is a failure whose message contains "無集保庫存"; any success or any other failure
        /// returns immediately.
        /// </summary>
        public override TradingResponse SendOrder(TradingOrder aTradingOrder, List<AccountDetail> aTradeAccounts)
        {
            base.SendOrder(aTradingOrder, aTradeAccounts);
            int tryCount = 0;
            TradingResponse tTradingResponse = null;
            do
            {
                tTradingResponse = SendOrderLoop(aTradingOrder, aTradeAccounts);
                tryCount++;
            } while (tryCount < 3 && (tTradingResponse.StatusCode != 0 && tTradingResponse.StatusMessage.Contains("無集保庫存")));
            return tTradingResponse;
        }
        /// <summary>
        /// Builds the native order string for the order's product type, sends it on a background
        /// task and waits up to five seconds for WndProc to fill in the shared reply. On success
        /// the order is added to the tracked orders that cancels and fill reports use.
        /// </summary>
        TradingResponse SendOrderLoop(TradingOrder aTradingOrder, List<AccountDetail> aTradeAccounts)
        {
            TradingResponse tTradingResponse;
            lock (iLocker)
            {
                // Starts as a failure (999) so that each early exit returns an error; a missing
                // account only replaces the message.
                tTradingResponse = new TradingResponse("JSun SendOrder", 999);
                // The first account matching the order's product type is used; an order for a type
                // with no account never reaches the native call.
                AccountDetail tOrderAccount = AccountDetail.GetAccountByType(aTradeAccounts, aTradingOrder.ProductType);
                if (tOrderAccount == null)
                {
                    tTradingResponse.StatusMessage = string.Format("無{0}商品下單帳號，帳號共{1}組。", aTradingOrder.ProductType, aTradeAccounts.Count);
                    return tTradingResponse;
                }
                iTradingOrder = aTradingOrder;
                var tOutput = string.Empty;
                List<string> tKeyList = new List<string>();
                // Fixes which keys the string contains. Stocks use Units and Symbol, futures use
                // Lots, ContractName and ContractDate; the other product types add no keys here.
                switch (aTradingOrder.ProductType)
                {
                    case ProductType.股票:
                        tKeyList.Add("Market");
                        tKeyList.Add("Account");
                        tKeyList.Add("Symbol");
                        tKeyList.Add("BuySell");
                        tKeyList.Add("Units");
                        tKeyList.Add("OrderType");
                        tKeyList.Add("Price");
                        tKeyList.Add("CashMarginShort");
                        tKeyList.Add("OverSell");
                        tKeyList.Add("Session");
                        tKeyList.Add("WholeOdd");
                        tKeyList.Add("MarketLimit");
                        tKeyList.Add("RodFokIoc");
                        break;
                    case ProductType.期貨:
                        tKeyList.Add("Market");
                        tKeyList.Add("Account");
                        tKeyList.Add("ContractName");
                        tKeyList.Add("ContractDate");
                        tKeyList.Add("OpenCloseAuto");
                        tKeyList.Add("BuySell");
                        tKeyList.Add("Lots");
                        tKeyList.Add("OrderType");
                        tKeyList.Add("Price");
                        tKeyList.Add("FokIocRod");
                        tKeyList.Add("DayTrade");
                        break;
                    case ProductType.選擇權:
                        break;
                    case ProductType.海期:
                        break;
                    case ProductType.海選:
                        break;
                }
                // Every listed key starts as an empty value, so a field not set below is still
                // sent as "Key=".
                Dictionary<string, string> keyValues = new Dictionary<string, string>();
                foreach (string key in tKeyList)
                {
                    keyValues.Add(key, string.Empty);
                }
                keyValues["Account"] = tOrderAccount.AccountNo;
                switch (aTradingOrder.ProductType)
                {
                    case ProductType.股票:
                        keyValues["Market"] = "S";
                        keyValues["Units"] = (aTradingOrder.Quantity).ToString();
                        keyValues["Symbol"] = aTradingOrder.StockId;
                        keyValues["CashMarginShort"] = "C";
                        keyValues["Session"] = "W";
                        keyValues["WholeOdd"] = "W";
                        // Market orders are sent with price 0 and RodFokIoc "I"; OrderType is "C"
                        // for a buy and "F" for a sell. Limit orders use OrderType "L", the
                        // order's price and "R". The day-trade variants map to the same stock
                        // fields as the plain ones.
                        switch (aTradingOrder.Restriction)
                        {
                            case TradingRestriction.MarketPrice:
                                switch (aTradingOrder.TradingWay)
                                {
                                    case TradingWay.Buy:
                                        keyValues["OrderType"] = "C";
                                        break;
                                    case TradingWay.Sell:
                                        keyValues["OrderType"] = "F";
                                        break;
                                }
                                keyValues["Price"] = "0";
                                keyValues["MarketLimit"] = "L";
                                keyValues["RodFokIoc"] = "I";
                                break;
                            case TradingRestriction.MarketPriceDayTrade:
                                switch (aTradingOrder.TradingWay)
                                {
                                    case TradingWay.Buy:
                                        keyValues["OrderType"] = "C";
                                        break;
                                    case TradingWay.Sell:
                                        keyValues["OrderType"] = "F";
                                        break;
                                }
                                keyValues["Price"] = "0";
                                keyValues["MarketLimit"] = "L";
                                keyValues["RodFokIoc"] = "I";
                                break;
                            case TradingRestriction.LimitPrice:
                                keyValues["OrderType"] = "L";
                                keyValues["Price"] = aTradingOrder.Price.ToString();
                                keyValues["MarketLimit"] = "L";
                                keyValues["RodFokIoc"] = "R";
                                break;
                            case TradingRestriction.LimitPriceDayTrade:
                                keyValues["OrderType"] = "L";
                                keyValues["Price"] = aTradingOrder.Price.ToString();
                                keyValues["MarketLimit"] = "L";
                                keyValues["RodFokIoc"] = "R";
                                break;
                        }
                        // OverSell is "Y" only for Short. CoverLong sells and CoverShort buys,
                        // both with OverSell "N".
                        switch (aTradingOrder.Command)
                        {
                            case TradingCommand.Long:
                                keyValues["BuySell"] = "B";
                                keyValues["OverSell"] = "N";
                                break;
                            case TradingCommand.Short:
                                keyValues["BuySell"] = "S";
                                keyValues["OverSell"] = "Y";
                                break;
                            case TradingCommand.CoverLong:
                                keyValues["BuySell"] = "S";
                                keyValues["OverSell"] = "N";
                                break;
                            case TradingCommand.CoverShort:
                                keyValues["BuySell"] = "B";
                                keyValues["OverSell"] = "N";
                                break;
                        }
                        break;
                    case ProductType.期貨:
                        keyValues["Market"] = "F";
                        keyValues["Lots"] = (aTradingOrder.Quantity).ToString();
                        // An MTX id carries a two-digit month at positions 3–4. For example
                        // "MTX03" gives month 3, which is turned into a ContractDate of the form
                        // yyyyMM.
                        if (aTradingOrder.StockId.StartsWith("MTX"))
                        {
                            int tiMonth = int.Parse(aTradingOrder.StockId.Substring(3, 2));
                            // A month number below the current month is taken as next year. For
                            // example, in month 11 an order for month 03 gets next year's 03,
                            // while an order for month 12 keeps the current year.
                            DateTime tDateTime = new DateTime(DateTime.Now.Month > tiMonth ? DateTime.Now.Year + 1 : DateTime.Now.Year, tiMonth, 1);
                            keyValues["ContractName"] = "MXF";
                            keyValues["ContractDate"] = tDateTime.Year.ToString("D4") + tDateTime.Month.ToString("D2");
                        }
                        else
                        {
                            keyValues["ContractName"] = "MXF";
                            keyValues["ContractDate"] = "201912";
                        }
                        // For futures the day-trade variants set DayTrade "Y". Market orders use
                        // OrderType "R" with price 0 and "I", and limit orders use "L" with the
                        // order's price and "R".
                        switch (aTradingOrder.Restriction)
                        {
                            case TradingRestriction.MarketPrice:
                                keyValues["OrderType"] = "R";
                                keyValues["Price"] = "0";
                                keyValues["DayTrade"] = "N";
                                keyValues["FokIocRod"] = "I";
                                break;
                            case TradingRestriction.MarketPriceDayTrade:
                                keyValues["OrderType"] = "R";
                                keyValues["Price"] = "0";
                                keyValues["DayTrade"] = "Y";
                                keyValues["FokIocRod"] = "I";
                                break;
                            case TradingRestriction.LimitPrice:
                                keyValues["OrderType"] = "L";
                                keyValues["Price"] = aTradingOrder.Price.ToString();
                                keyValues["DayTrade"] = "N";
                                keyValues["FokIocRod"] = "R";
                                break;
                            case TradingRestriction.LimitPriceDayTrade:
                                keyValues["OrderType"] = "L";
                                keyValues["Price"] = aTradingOrder.Price.ToString();
                                keyValues["DayTrade"] = "Y";
                                keyValues["FokIocRod"] = "R";
                                break;
                        }

                        // OpenCloseAuto is "A" for opening commands and "C" for covering commands;
                        // BuySell follows the same side mapping as for stocks.
                        switch (aTradingOrder.Command)
                        {
                            case TradingCommand.Long:
                                keyValues["BuySell"] = "B";
                                keyValues["OpenCloseAuto"] = "A";
                                break;
                            case TradingCommand.Short:
                                keyValues["BuySell"] = "S";
                                keyValues["OpenCloseAuto"] = "A";
                                break;
                            case TradingCommand.CoverLong:
                                keyValues["BuySell"] = "S";
                                keyValues["OpenCloseAuto"] = "C";
                                break;
                            case TradingCommand.CoverShort:
                                keyValues["BuySell"] = "B";
                                keyValues["OpenCloseAuto"] = "C";
                                break;
                        }
                        break;
                    // Options fill in only Market, Lots and the contract fields; the remaining
                    // keys are not set for this type.
                    case ProductType.選擇權:
                        keyValues["Market"] = "O";
                        keyValues["Lots"] = (aTradingOrder.Quantity).ToString();
                        keyValues["ContractName"] = "MXF";
                        keyValues["ContractDate"] = "201911";
                        break;
                    case ProductType.海期:
                        break;
                    case ProductType.海選:
                        break;
                }
                iLogger.Info("Order", 0, aTradingOrder.ToString());
                switch (aTradingOrder.ProductType)
                {
                    case ProductType.股票:
                    case ProductType.期貨:
                    case ProductType.選擇權:
                    case ProductType.海期:
                    case ProductType.海選:
                        // Produces, for example, "Market=S,Account=A1,Symbol=X,..." with the
                        // entries in the order the dictionary enumerates them.
                        tOutput = String.Join(",", keyValues.Select(x => x.Key + "=" + x.Value).ToArray());
                        // Marks the shared reply as pending. The attached OrderResultModel is what
                        // WndProc fills in with the broker's order number, quantity and price.
                        iTradingResponse.StatusCode = -999;
                        iTradingResponse.ResponseObject = new OrderResultModel(aTradingOrder);
                        using (var tCancelTokenSource = new CancellationTokenSource())
                        {
                            CancellationToken tToken = tCancelTokenSource.Token;

                            // The native send happens inside the task, so the five-second wait
                            // also covers a slow HTSOrder call.
                            var tTask = Task<TradingResponse>.Factory.StartNew(() =>
                            {
                                HTSOrder(tOutput);
                                while (true)
                                {
                                    // Polls every 200 ms. A cancelled token makes the task return
                                    // null on its next pass, which ends the loop after a timeout.
                                    Thread.Sleep(200);
                                    if (tToken.IsCancellationRequested)
                                    {
                                        Console.WriteLine("Token.IsCancellationRequested is true");
                                        return null;
                                    }
                                    lock (iTradingResponse)
                                    {
                                        if (iTradingResponse.StatusCode != -999)
                                        {
                                            return iTradingResponse;
                                        }
                                    }
                                }
                            }, tToken);
                            // Five seconds is the whole budget for send plus reply; the original
                            // comment notes that shorter times can cause errors.
                            TimeSpan tExecutionTime = TimeSpan.FromSeconds(5);//JSun時間改成五秒，送單時間過短可能會有錯誤
                            if (tTask.Wait(tExecutionTime))
                            {
                                tTradingResponse = tTask.Result;
                                OrderResultModel tOrderResultModel = tTradingResponse.ResponseObject as OrderResultModel;
                                if (tOrderResultModel != null)
                                {
                                    // Only orders answered in time are tracked; the accepted
                                    // OrderResultModel now holds the OrderKey that
                                    // CancelOrderByKeyNo looks up.
                                    lock (iTransactionResults) iTransactionResults.Add(tOrderResultModel);
                                }
                            }
                            else
                            {
                                // Cancelling stops the polling loop. The reply returned is the
                                // local 999 response with a timeout message and an empty
                                // SeqNumber.
                                tCancelTokenSource.Cancel();
                                Console.WriteLine("The timeout interval elapsed.");
                                tTradingResponse.StatusCode = 999;
                                tTradingResponse.StatusMessage = "失敗，作業逾時。";
                                tTradingResponse.SeqNumber = string.Empty;
                            }
                        }
                        break;
                    default:
                        break;
                }
            }
            return tTradingResponse;
        }

        /// <summary>
        /// Up to three attempts, stopping at the first reply with StatusCode 0. For example, two
        /// failures and then a success make three calls.
        /// </summary>
        public override TradingResponse CancelOrderByKeyNo(iTradingProduct aTradingProduct, string strSeqNo, List<AccountDetail> aTradeAccounts)
        {
            int tryCount = 3;
            TradingResponse tTradingResponse = null;
            do
            {
                tTradingResponse = CancelOrderByKeyNoProcess(aTradingProduct, strSeqNo, aTradeAccounts);
                tryCount--;
            } while (tTradingResponse.StatusCode != 0 && tryCount != 0);
            return tTradingResponse;
        }

        /// <summary>
        /// Finds the tracked order by its OrderKey, sends a quantity reduction equal to its stored
        /// quantity, and waits up to five seconds for the reply. The final status and message are
        /// then rewritten by UpdateTradingResponseOfCancel.
        /// </summary>
        public TradingResponse CancelOrderByKeyNoProcess(iTradingProduct aTradingProduct, string strSeqNo, List<AccountDetail> aTradeAccounts)
        {
            lock (iLocker)
            {
                TradingResponse tTradingResponse = new TradingResponse();
                AccountDetail tOrderAccount = AccountDetail.GetAccountByType(aTradeAccounts, aTradingProduct.ProductType);
                if (tOrderAccount == null)
                {
                    // With no account for the product type, a default TradingResponse is returned
                    // without any native call.
                    return tTradingResponse;
                }
                var tContractNo = string.Empty;
                int statusCode = 999;
                string statusMessage = "";
                var tOutput = string.Empty;
                Dictionary<string, string> keyValues = new Dictionary<string, string>();
                OrderResultModel tOrderResultModel;
                // Only orders recorded by SendOrderLoop can be cancelled. An order already removed
                // by a fill report or an earlier cancel gives 999 with the "no order record"
                // message.
                lock (iTransactionResults) tOrderResultModel = iTransactionResults.FirstOrDefault(x => x.OrderKey.Equals(strSeqNo));
                if (tOrderResultModel == null)
                {
                    statusMessage = "查無委託紀錄！";
                    UpdateTradingResponseOfCancel(statusCode, statusMessage, ref tTradingResponse);
                    return tTradingResponse;
                }
                tContractNo = tOrderResultModel.OrderNo;
                switch (aTradingProduct.ProductType)
                {
                    case ProductType.股票:
                        keyValues.Add("Market", "S");
                        keyValues.Add("Account", tOrderAccount.AccountNo);
                        keyValues.Add("Symbol", tOrderResultModel.StockId);
                        // The broker's order number stored at acceptance identifies the order, and
                        // the whole stored quantity is removed.
                        keyValues.Add("OrderID", tContractNo);
                        keyValues.Add("Units", tOrderResultModel.Quantity.ToString());
                        break;
                    case ProductType.期貨:
                        keyValues.Add("Market", "F");
                        keyValues.Add("Account", tOrderAccount.AccountNo);
                        // Uses the same MTX month-to-ContractDate rule as SendOrderLoop, so the
                        // cancel names the same contract month the order was sent for.
                        if (tOrderResultModel.StockId.StartsWith("MTX"))
                        {
                            int tiMonth = int.Parse(tOrderResultModel.StockId.Substring(3, 2));
                            DateTime tDateTime = new DateTime(DateTime.Now.Month > tiMonth ? DateTime.Now.Year + 1 : DateTime.Now.Year, tiMonth, 1);
                            keyValues.Add("ContractName", "MXF");
                            keyValues.Add("ContractDate", tDateTime.Year.ToString("D4") + tDateTime.Month.ToString("D2"));
                        }
                        else
                        {
                            keyValues.Add("ContractName", "MXF");
                            keyValues.Add("ContractDate", "201912");
                        }
                        keyValues.Add("OrderID", tContractNo);
                        keyValues.Add("Lots", tOrderResultModel.Quantity.ToString());
                        break;
                    case ProductType.選擇權:
                        keyValues.Add("Market", "O");
                        keyValues.Add("Account", tOrderAccount.AccountNo);
                        keyValues.Add("ContractName", "");
                        keyValues.Add("ContractDate", "");
                        keyValues.Add("CallPut", "");
                        keyValues.Add("StrikePrice", "");
                        keyValues.Add("OrderID", "");
                        keyValues.Add("Lots", "");
                        break;
                    case ProductType.海期:
                        break;
                    case ProductType.海選:
                        break;
                }
                switch (aTradingProduct.ProductType)
                {
                    case ProductType.股票:
                    case ProductType.期貨:
                    case ProductType.選擇權:
                        // Only stocks, futures and options reach the native call; other types fall
                        // to the default branch and fail with "unsupported product" without
                        // waiting.
                        tOutput = String.Join(",", keyValues.Select(x => x.Key + "=" + x.Value).ToArray());
                        using (var tCancelTokenSource = new CancellationTokenSource())
                        {
                            CancellationToken tToken = tCancelTokenSource.Token;

                            var tTask = Task<TradingResponse>.Factory.StartNew(() =>
                            {
                                // The reply slot is reset inside the task, just before
                                // HTSOrderMinus, so an earlier reply cannot end this wait.
                                iTradingResponse.StatusCode = -999;
                                iTradingResponse.ResponseObject = null;
                                HTSOrderMinus(tOutput);
                                while (true)
                                {
                                    Thread.Sleep(200);
                                    Console.WriteLine($"Wait {DateTime.Now}");
                                    if (tToken.IsCancellationRequested)
                                    {
                                        Console.WriteLine("Token.IsCancellationRequested is true");
                                        return null;
                                    }
                                    lock (iTradingResponse)
                                    {
                                        if (iTradingResponse.StatusCode != -999)
                                        {
                                            return iTradingResponse;
                                        }
                                    }
                                }
                            }, tToken);
                            TimeSpan tExecutionTime = TimeSpan.FromSeconds(5);//JSun時間改成五秒，送單時間過短可能會有錯誤
                            if (tTask.Wait(tExecutionTime))
                            {
                                tTradingResponse = tTask.Result;
                                // The status from WndProc decides success. Only 0 removes the
                                // order from tracking, so a failed cancel can be retried against
                                // the same record.
                                statusCode = tTradingResponse.StatusCode;
                                if (statusCode == 0)
                                {
                                    lock (iTransactionResults) iTransactionResults.Remove(tOrderResultModel);
                                }
                            }
                            else
                            {
                                // After a timeout, statusCode keeps its initial 999, so the final
                                // message reads as a cancel failure.
                                tCancelTokenSource.Cancel();
                                Console.WriteLine("The timeout interval elapsed.");
                                tTradingResponse.StatusCode = 999;
                                tTradingResponse.StatusMessage = "失敗，作業逾時。";
                                tTradingResponse.SeqNumber = string.Empty;
                            }
                        }
                        break;
                    default:
                        statusCode = 999;
                        statusMessage = "失敗，未支援刪單商品。";
                        break;
                }
                // Overwrites the status code and SeqNumber of whichever response object is
                // current. On the success path statusMessage is empty, so the message is just the
                // success prefix.
                UpdateTradingResponseOfCancel(statusCode, statusMessage, ref tTradingResponse);
                iLogger.Info("刪單：", statusCode, statusMessage);


                return tTradingResponse;
            }
        }

        /// <summary>
        /// Forces the final shape of every cancel result: the given code, an empty SeqNumber, and a
        /// success or failure prefix followed by the given detail.
        /// </summary>
        static void UpdateTradingResponseOfCancel(int aCode, string aStrMessage, ref TradingResponse aTradingResponse)
        {
            aTradingResponse.StatusCode = aCode;
            aTradingResponse.SeqNumber = string.Empty;
            if (aCode == 0)
            {
                aTradingResponse.StatusMessage = string.Format("刪單成功{0}", aStrMessage);
            }
            else
            {
                aTradingResponse.StatusMessage = string.Format("刪單失敗{0}", aStrMessage);
            }
        }

        /// <summary>
        /// Applies an order directly to iOrderResults as if it had filled at its own price, keyed
        /// by the order's record id. Orders with a quantity of zero or less are ignored.
        /// </summary>
        protected void VirtulOrderResultUpdate(TradingOrder aTradingOrder)
        {
            if (aTradingOrder.Quantity <= 0)
            {
                return;
            }
            OrderResultModel tOrderResult = null;
            iOrderResults.TryGetValue(OrderResultModel.GetRecordId(aTradingOrder), out tOrderResult);
            if (tOrderResult == null)
            {
                iOrderResults.TryAdd(OrderResultModel.GetRecordId(aTradingOrder), new OrderResultModel(aTradingOrder));
            }
            else
            {
                decimal tPrice = decimal.Zero;
                // Same side: the position grows and the price becomes the weighted average. For
                // example, 2 at 100 plus 3 at 110 gives (200 + 330) / 5 = 106 for 5 units.
                if (tOrderResult.TradingWay == aTradingOrder.TradingWay)
                {
                    // An existing entry with quantity 0 takes price 0 instead of averaging.
                    if (tOrderResult.Quantity == 0)
                    {
                        tPrice = decimal.Zero;
                    }
                    else
                    {
                        tPrice = ((decimal)tOrderResult.Quantity * tOrderResult.Price + aTradingOrder.Quantity * aTradingOrder.Price) / (tOrderResult.Quantity + aTradingOrder.Quantity);
                    }
                    tOrderResult.Quantity += aTradingOrder.Quantity;
                    tOrderResult.Price = tPrice;
                }
                else
                {
                    // Opposite side: the quantities are netted. Exactly zero removes the record, a
                    // positive remainder keeps the old side, and a negative remainder flips the
                    // side.
                    int tUpdateQty = tOrderResult.Quantity - aTradingOrder.Quantity;
                    if (tUpdateQty == 0)
                    {
                        iOrderResults.TryRemove(OrderResultModel.GetRecordId(aTradingOrder), out tOrderResult);
                    }
                    else if (tUpdateQty > 0)
                    {
                        // Example: 5 at 100 reduced by a sell of 2 at 110 leaves 3, priced (500 −
                        // 220) / 3 ≈ 93.33.
                        tPrice = ((decimal)tOrderResult.Quantity * tOrderResult.Price - aTradingOrder.Quantity * aTradingOrder.Price) / (decimal)tUpdateQty;
                        tOrderResult.Price = tPrice;
                        tOrderResult.Quantity = tUpdateQty;
                    }
                    else if (tUpdateQty < 0)
                    {
                        // Example: 2 at 100 against a sell of 5 at 110 gives −3, price (200 − 550)
                        // / −3 ≈ 116.67, quantity 3, and the side becomes the order's side.
                        tPrice = ((decimal)tOrderResult.Quantity * tOrderResult.Price - aTradingOrder.Quantity * aTradingOrder.Price) / tUpdateQty;
                        tOrderResult.Price = tPrice;
                        tOrderResult.Quantity = Math.Abs(tUpdateQty);
                        tOrderResult.TradingWay = aTradingOrder.TradingWay;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the fixed display name of this service.
        /// </summary>
        public override string OrderServiceInfo()
        {
            return "日盛";
        }

        /// <summary>
        /// Re-subscribes to the real-time reports for the first stock and futures accounts, logging
        /// each return code without throwing. It then resets the query-cycle state and starts the
        /// periodic balance query if it is not already running.
        /// </summary>
        public override void GetOpenInterest(List<AccountDetail> aTradeAccounts, bool FullPositionsReadyMode = false, UIMessage aUIMessage = null)
        {
            iLogger.Info(GetType().ToString(), m_nCode, "GetOpenInterest");
            AccountDetail tOrderAccount;
            tOrderAccount = aTradeAccounts.FirstOrDefault(x => x.ProductType == ProductType.股票);
            if (tOrderAccount != null)
            {
                m_nCode = HTSReportStockRT($"Account={tOrderAccount.AccountNo}", WindowHandle);
                iLogger.Info(GetType().ToString(), m_nCode, "HTSReportStockRT");
            }
            tOrderAccount = aTradeAccounts.FirstOrDefault(x => x.ProductType == ProductType.期貨);
            if (tOrderAccount != null)
            {
                m_nCode = HTSReportFutOptRT($"Account={tOrderAccount.AccountNo}", WindowHandle);
                iLogger.Info(GetType().ToString(), m_nCode, "HTSReportFutOptRT");
                m_nCode = HTSReportFutOptKWRT(WindowHandle);
                iLogger.Info(GetType().ToString(), m_nCode, "HTSReportFutOptKWRT");
            }
            System.Console.WriteLine(string.Format("{0} Handle: {1}", GetType(), WindowHandle));
            // Clearing the first-line marker and the temporary table starts a fresh cycle, so the
            // next published table contains only lines received after this call.
            iFirstStrOfQuery = string.Empty;
            iOrderResultsTemp.Clear();
            // The timer is created only once. It first fires after 500 ms and then every 6000 ms,
            // and later calls reuse the running timer.
            if (iOpenBalanceTimer == null)
            {
                iOpenBalanceTimer = new Timer(new TimerCallback(OpenBalanceTimeHandle), iOpenBalanceEvent, 500, 6000);
            }
        }

        /// <summary>
        /// Timer callback that asks for stock balances and futures open positions for the first
        /// account of each type in AccountInfoList. Each query's report lines arrive through
        /// WndProc and feed the query-cycle detection.
        /// </summary>
        private void OpenBalanceTimeHandle(object stateInfo)
        {
            try
            {
                AccountDetail tOrderAccount;
                tOrderAccount = AccountInfoList.FirstOrDefault(x => x.ProductType == ProductType.股票);
                if (tOrderAccount != null)
                {
                    m_nCode = HTSReportStock($"Account={tOrderAccount.AccountNo}", WindowHandle);
                    ResultCodeChecking(m_nCode, 0, "日盛股票查詢失敗，請確認已開啟日盛API 3.0！");
                }
                tOrderAccount = AccountInfoList.FirstOrDefault(x => x.ProductType == ProductType.期貨);
                if (tOrderAccount != null)
                {
                    m_nCode = HTSReportFutOpt($"Account={tOrderAccount.AccountNo}", WindowHandle);
                    ResultCodeChecking(m_nCode, 0, "日盛期貨查詢失敗，請確認已開啟日盛API 3.0！");
                }
            }
            catch (TradingResponse aTradingResponse)
            {
                // A failed query is only logged, so the timer keeps firing and the next tick tries
                // again.
                iLogger.Info("GetOpenInterest", aTradingResponse.StatusCode, aTradingResponse.StatusMessage);
            }
        }

        /// <summary>
        /// Stops the open-balance timer before base disposal so that no further native queries
        /// start.
        /// </summary>
        public override void Dispose()
        {
            iOpenBalanceTimer?.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Sequential layout matching the Win32 COPYDATASTRUCT, so that Marshal.PtrToStructure can
        /// read the lParam of WM_COPYDATA.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct COPYDATASTRUCT
        {
            /// <summary>
            /// Pointer-sized value that WndProc casts to int and uses as the message kind from 1 to
            /// 4.
            /// </summary>
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

    }
}
