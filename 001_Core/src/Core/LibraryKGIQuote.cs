/*
 * Keeps one static QuoteCom quote connection for the whole process. Initialize stores the
 * credentials and calls ConnectServer, which starts the login on a background task and blocks for
 * up to three minutes. OnQuoteGetStatus ends that wait through a shared AutoResetEvent, and a
 * message queue tells ConnectServer whether the login failed. The subscription and lookup methods
 * convert product ids and call the component. OnQuoteRcvMessage counts recovery packages per
 * topic, sends a fixed set of package types to TickReceiving subscribers through an ordered task
 * chain, and writes the rest to the console. A DISCONNECTED status starts LoseConnectHandler,
 * which waits for the network and runs ConnectServer again unless Dispose has set IsDisposed.
 */
using Common;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text;
using Package;
using System.Threading.Tasks;
using System.Threading;
using System.Linq;

namespace Core
{
    public static class LibraryKGIQuote
    {
        /// <summary>
        /// Written by OnQuoteGetStatus when connecting or logging in fails, and read by
        /// ConnectServer once its wait ends. A nonempty queue means the login failed, and the first
        /// entry becomes the exception text.
        /// </summary>
        private static ConcurrentQueue<string> iAPIMessages;
        /// <summary>
        /// Created once in the static constructor and used again by every later connect and
        /// reconnect, so its event handlers are attached only once.
        /// </summary>
        private static Intelligence.QuoteCom iQuoteCom;
        /// <summary>
        /// Replaced at the start of each ConnectServer call. OnQuoteGetStatus calls Set on
        /// whichever instance the field holds when the status arrives.
        /// </summary>
        private static AutoResetEvent iAutoResetEvent;
        /// <summary>
        /// Taken with a 200 ms timeout in LoseConnectHandler, so at most one reconnect runs at a
        /// time.
        /// </summary>
        private static object iLoseConnectLocker;
        /// <summary>
        /// Guards reading and replacing iTickTask, because component callbacks may call
        /// OnTickReceiving from more than one thread.
        /// </summary>
        private static object iTickLocker = new object();
        /// <summary>
        /// The end of the continuation chain built by OnTickReceiving. It starts as a completed
        /// task, so the handler for the first tick can run at once.
        /// </summary>
        private static Task iTickTask = Task.CompletedTask;
        /// <summary>
        /// Raised by ConnectServer after each successful login, including the logins that
        /// LoseConnectHandler starts, so subscribers may see it more than once.
        /// </summary>
        public static event Action QueryServiceReady;
        public static event Action<TradingBest5> Best5UpdateEvent;
        public static event Action<TradingPriceNotify, bool> QueryStockUpdateEvent;
        public static event Action LoseConnection;
        /// <summary>
        /// Raised on a continuation task rather than the component's callback thread, one package
        /// at a time, in the order OnTickReceiving queued them.
        /// </summary>
        public static event Action<PackageBase> TickReceiving;
        public static event Action<DayTradingTypeNotify> DayTradingTypeNotify;
        /// <summary>
        /// Raised through OnMessage with the content first and the title second.
        /// </summary>
        public static event Action<string, string> Message;

        /// <summary>
        /// Starts as true, so a disconnect status that arrives before Initialize does not start a
        /// reconnect. Initialize sets it to false and Dispose sets it back to true.
        /// </summary>
        public static bool IsDisposed { get; set; } = true;

        public static string UserId { get; set; }
        public static string Password { get; set; }
        private static string HOST_ADDR
        {
            get
            {
                // A blank password gives a null host. Password is still null when the static
                // constructor reads this property, because no static member can be set before that
                // constructor runs.
                if (string.IsNullOrWhiteSpace(Password))
                    return null;

                // One fixed password value selects the first host name, and any other nonblank
                // password selects the second. ConnectServer reads this property on every connect,
                // so a change to Password takes effect on the next reconnect.
                return Password.Equals("0000") ? "iquotetest.kgi.com.tw" : "quoteapi.kgi.com.tw";
            }
        }

        /// <summary>
        /// Decodes slices of status messages in OnQuoteGetStatus, such as subscription topics and
        /// recovery topics.
        /// </summary>
        private static UTF8Encoding encoding = new UTF8Encoding();
        /// <summary>
        /// Decodes the whole status message once, at the top of OnQuoteGetStatus. That text is what
        /// gets queued as a failure message.
        /// </summary>
        private static UTF8Encoding iEncoding = new UTF8Encoding();

        /// <summary>
        /// Counts received packages per recovery topic. OnQuoteGetStatus adds a topic and resets
        /// its count to 0 when recovery starts, and prints the count when recovery ends.
        /// OnQuoteRcvMessage adds one for each package whose TOPIC is already a key. For example: a
        /// start for topic T, then three packages with TOPIC T, then an end, prints a count of 3.
        /// </summary>
        private static Dictionary<string, int> RecoverMap = new Dictionary<string, int>();
        private static NLog.Logger iLogger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// 0:還沒登入。1:登入成功。-1:登入逾時。
        /// </summary>
        public static int QueryStatusCode { get; set; } = 0;

        /// <summary>
        /// Runs once, before any static member is first used, so all four handlers are attached
        /// before Initialize can start a login. The host passed here comes from HOST_ADDR while
        /// Password is still unset, so it is null. ConnectServer passes the host again when it
        /// calls Connect2Quote.
        /// </summary>
        static LibraryKGIQuote()
        {
            iLoseConnectLocker = new object();

            iAPIMessages = new ConcurrentQueue<string>();
            iQuoteCom = new Intelligence.QuoteCom(HOST_ADDR, 8000, "API", "TOKEN_PLACEHOLDER");
            // Nothing in this class detaches these handlers, and the component is never recreated,
            // so they stay attached for the life of the process.
            iQuoteCom.OnRcvMessage += OnQuoteRcvMessage;
            iQuoteCom.OnGetStatus += OnQuoteGetStatus;
            iQuoteCom.OnRecoverStatus += OnRecoverStatus;
            iQuoteCom.OnRcvServerTime += OnRcvServerTime;
        }

        /// <summary>
        /// 初始化
        /// </summary>
        public static void Initialize(string aUserID, string aPassword)
        {
            // The credentials must be stored before ConnectServer runs, because both HOST_ADDR and
            // the Connect2Quote call read them.
            iLogger.Info("Initialize " + aUserID);
            UserId = aUserID;
            Password = aPassword;

            // Cleared before connecting, so that a disconnect reported during or after this login
            // is allowed to reconnect.
            IsDisposed = false;
            // Blocks the caller for up to three minutes and throws on a failed or timed-out login.
            // IsDisposed stays false after such a throw, so a later DISCONNECTED status still
            // starts a reconnect.
            ConnectServer(true, true);
        }

        /// <summary>
        /// The login is split across threads. Connect2Quote runs on its own task while this thread
        /// waits on iAutoResetEvent, which only OnQuoteGetStatus sets, either on LOGIN_READY or on
        /// a failure status. The method throws Exception or TimeoutException, so callers must
        /// catch; LoseConnectHandler catches and tries again.
        /// </summary>
        private static void ConnectServer(bool aConnectStock, bool aConnectFuture)
        {
            iLogger.Info("KGI ConnectServer Start");

            // 不釋放：登入逾時或已登入後，元件仍可能送來登入狀態
            iAutoResetEvent = new AutoResetEvent(false);
            {
                // LongRunning gives Connect2Quote its own thread, so a connect call that blocks
                // does not hold a pool worker while this thread waits.
                Task.Factory.StartNew(() =>
                {
                    string retMsg = "";
                    iQuoteCom.Connect2Quote(HOST_ADDR, 8000, UserId, Password, ' ', retMsg);
                },
                    TaskCreationOptions.LongRunning);

                // A true result means some status callback called Set. The queue then separates
                // success from failure, because the failure statuses enqueue their message before
                // they call Set.
                if (iAutoResetEvent.WaitOne(TimeSpan.FromMinutes(3)))
                {
                    if (iAPIMessages.Count > 0)
                    {
                        string errMsg = string.Empty;
                        string message = string.Empty;
                        // The first queued message becomes the exception text, and the loop
                        // empties the rest so they are not read as a failure of the next attempt.
                        // Example: a queue holding A then B throws Exception("A") and leaves the
                        // queue empty.
                        if (iAPIMessages.TryDequeue(out errMsg))
                        {
                            while (iAPIMessages.TryDequeue(out message)) ;
                            throw new Exception(errMsg);
                        }

                        // Reached only when Count was positive but TryDequeue found nothing, for
                        // example if another thread emptied the queue between the two checks.
                        throw new Exception("凱基登入錯誤");
                    }

                    // Set only on this success path. Neither throw changes it, so after a failed
                    // reconnect it still holds 1 from an earlier login.
                    QueryStatusCode = 1;
                    QueryServiceReady?.Invoke();
                }
                else
                {
                    // Thrown when no status arrives within three minutes. The Connect2Quote task
                    // is not stopped and keeps running on its own thread.
                    throw new TimeoutException("凱基登入逾時");
                }
            }
        }

        /// <summary> 初始化-取得報價列表及上市/上櫃股票列表，否則無法訂閱 </summary>
        private static void RetriveProductInfo()
        {
            // Called from the status callback right after LOGIN_READY. The three requests run in
            // order, and CheckReturnCode only logs, so a failed request does not stop the next
            // one.
            short ret = -1;
            ret = iQuoteCom.RetriveQuoteList(); CheckReturnCode(ret, "RetriveQuoteList");
            ret = iQuoteCom.RetriveProductTSE(); CheckReturnCode(ret, "RetriveProductTSE");
            ret = iQuoteCom.RetriveProductOTC(); CheckReturnCode(ret, "RetriveProductOTC");
        }

        /// <summary>
        /// Negative codes count as failures and are logged as aMessage followed by the component's
        /// text for the code in brackets, for example "RetriveProductTSE[...]". Zero and positive
        /// codes are ignored. Nothing is thrown, so callers continue either way.
        /// </summary>
        public static void CheckReturnCode(short aReturnCode, string aMessage = "")
        {
            if (aReturnCode < 0)
            {
                iLogger.Error(aMessage + "[" + iQuoteCom.GetSubQuoteMsg(aReturnCode) + "]");
            }
        }

        /// <summary>
        /// For a stock, this requests the last price, subscribes to matches and, when aBest5Query
        /// is true, to depth. Futures and option ids first pass through StockIdConvert. Each call
        /// overwrites ret, so only the last call decides the result; for a stock with aBest5Query
        /// true, that is the SubQuotesDepth code. A null product, or a product type outside these
        /// cases, leaves ret at 999 and returns false.
        /// </summary>
        public static bool SubscribingStock(ThinProduct aStockQuery, bool aBest5Query = false)
        {
            int ret = 999;
            string id = aStockQuery?.StockId;
            switch (aStockQuery?.ProductType)
            {
                case ProductType.股票:
                    ret = iQuoteCom.RetriveLastPriceStock(id);
                    ret = iQuoteCom.SubQuotesMatch(id);
                    if (aBest5Query)
                    {
                        ret = iQuoteCom.SubQuotesDepth(id);
                    }
                    break;
                case ProductType.期貨:
                case ProductType.選擇權:
                    // The converted id, not the caller's id, is what the log lines below record
                    // for futures and options.
                    id = KGIIdToCapitalIdConverter.StockIdConvert(aStockQuery.StockId);
                    ret = iQuoteCom.RetriveLastPrice(id);
                    ret = iQuoteCom.SubQuote(id);
                    break;
            }

            // Zero is the only return code treated as success.
            if (ret == 0)
            {
                iLogger.Info("KGI " + id + " SubscribingStock Success");
                return true;
            }
            else
            {
                iLogger.Info("KGI " + id + " SubscribingStock Failure");
                return false;
            }
        }

        /// <summary>
        /// Returns true whatever happens, since the component's return codes are not read. A null
        /// product or another product type does nothing. Depth is unsubscribed only when
        /// aBest5Query is true, so a depth subscription made with SubscribingStock(product, true)
        /// stays active if this is called with false.
        /// </summary>
        public static bool UnsubscribingStock(ThinProduct aStockQuery, bool aBest5Query = false)
        {
            string id = aStockQuery?.StockId;
            switch (aStockQuery?.ProductType)
            {
                case ProductType.股票:
                    iQuoteCom.UnSubQuotesMatch(id);
                    if (aBest5Query)
                    {
                        iQuoteCom.UnSubQuotesDepth(id);
                    }
                    break;
                case ProductType.期貨:
                case ProductType.選擇權:
                    id = KGIIdToCapitalIdConverter.StockIdConvert(aStockQuery.StockId);
                    iQuoteCom.UnsubQuote(id);
                    break;
            }

            return true;
        }

        /// <summary>
        /// Sends a last-price request without subscribing. The return value only reports whether
        /// that request call returned 0. For stocks it also calls QueryDayTradingType, and the
        /// outcome of that call does not affect the result.
        /// </summary>
        public static bool GetReferencePrice(ThinProduct aStockQuery)
        {
            int ret = 999;
            string id = aStockQuery?.StockId;
            switch (aStockQuery?.ProductType)
            {
                case ProductType.股票:
                    ret = iQuoteCom.RetriveLastPriceStock(id);
                    LibraryKGI.QueryDayTradingType(aStockQuery);    // 當沖標的
                    break;
                case ProductType.期貨:
                case ProductType.選擇權:
                    id = KGIIdToCapitalIdConverter.StockIdConvert(aStockQuery.StockId);
                    ret = iQuoteCom.RetriveLastPrice(id);
                    break;
            }

            return (ret == 0);
        }

        public static void Dispose()
        {
            // Set before logging out, so a DISCONNECTED status caused by the logout makes
            // LoseConnectHandler return without reconnecting.
            IsDisposed = true;
            iQuoteCom?.Logout();
            iQuoteCom?.Dispose();
        }
        
        /// <summary> 處理斷線 </summary>
        public static void LoseConnectHandler()
        {
            // Returns at once. The work runs on a new long-running task, so the status callback
            // that called this method can finish and reach Processed.
            Task.Factory.StartNew(() =>
            {
                iLogger.Info("KGI LoseConnectHandler Start");

                // A second call that arrives while a reconnect holds the lock waits at most 200
                // ms, then logs a timeout and gives up, so overlapping disconnect reports lead to
                // a single reconnect.
                if (Monitor.TryEnter(iLoseConnectLocker, 200))     // 如果同時量到不同團道下線，可能會造成重連兩次。
                {
                    try
                    {
                        // Checked after the lock is taken, so a Dispose that happened while this
                        // task was waiting stops the reconnect.
                        if (IsDisposed) return;

                        OnMessage("系統網路中斷，一般情況下，系統將於網路回復後自動連線！", "連線中斷");

                        // Blocks this task until InternetConnectionChecker reports a working
                        // connection, before any login is tried.
                        InternetConnectionChecker.WaitUntilInternetConnected(5000);

                        // Runs the full login again. On success this raises QueryServiceReady
                        // again, and the LOGIN_READY status requests the product lists again.
                        LibraryKGIQuote.ConnectServer(true, true);

                        // Sent only after ConnectServer returns without throwing.
                        OnMessage("系統網路已回復！", "連線回復");
                    }
                    catch (Exception ex)
                    {
                        iLogger.Error("KGI Error " + ex.Message);

                        // Any failure, including a login timeout, schedules another attempt on a
                        // new task. There is no attempt counter, so the attempts go on, each
                        // waiting for the network and the login again. The lock is released in
                        // finally right after, and the new task tries to take it within its own
                        // 200 ms window.
                        LoseConnectHandler();
                    }
                    finally
                    {
                        // Runs on every path after TryEnter succeeds, including the early return
                        // for IsDisposed.
                        Monitor.Exit(iLoseConnectLocker);
                    }
                }
                else
                {
                    iLogger.Info("KGI LoseConnectHandler Timeout");
                }
            },
                TaskCreationOptions.LongRunning);
        }

        /// <summary> KGI商品轉TradingProduct </summary>
        public static TradingProduct GetTradingProductById(string aStockId, ProductType aProductType)
        {
            // Returns null when the product is not found or when any step throws, because every
            // exception is caught below.
            TradingProduct result = null;
            string id = aStockId;

            try
            {
                switch (aProductType)
                {
                    case ProductType.股票:
                        // The stock lookup uses the id exactly as given, without conversion.
                        PI30001 stock = iQuoteCom.GetProductSTOCK(id);
                        if (stock == null) break;
                        // Stock limit prices are scaled integers and are divided by 10^4. For
                        // example, a Bull_Price of 1234500 gives an UpLimit of 123.45, and Decimal
                        // is set to 4 to match. Full-width spaces are removed from the stock name.
                        result = new TradingProduct
                        {
                            DisplayName = stock.StockName.Replace("　", string.Empty),
                            StockId = stock.StockNo,
                            StockExchange = "TW",
                            ProductType = aProductType,
                            DownLimit = stock.Bear_Price / (decimal)Math.Pow(10, 4),
                            UpLimit = stock.Bull_Price / (decimal)Math.Pow(10, 4),
                            Currency = Currency.NTD,
                            Index = 0,
                            MarketNo = 0,
                            Decimal = 4
                        };
                        break;
                    case ProductType.期貨:
                    case ProductType.選擇權:
                        // Stays Unknow when Market is neither 'F' nor 'O'. The product is then
                        // still returned, with an empty DisplayName, rather than null.
                        ProductType tProductType = ProductType.Unknow;
                        id = KGIIdToCapitalIdConverter.StockIdConvert(id);
                        // The lookup uses the converted id. The result's StockId is converted back
                        // from Symbol below.
                        PI20008 future = iQuoteCom.GetProdcutBase(id);
                        if (future == null) break;

                        string displayName = string.Empty;
                        switch (future.Market)
                        {
                            case 'F':
                                // A futures name gets the month text that ParseFutureMonthStr
                                // reads from Symbol; an option name gets the raw Symbol instead.
                                displayName = future._PROD_NAME + KGIIdToCapitalIdConverter.ParseFutureMonthStr(future.Symbol);
                                tProductType = ProductType.期貨;
                                break;
                            case 'O':
                                displayName = future._PROD_NAME + future.Symbol;
                                tProductType = ProductType.選擇權;
                                break;
                        }
                        // Futures and option limits are used as they come, and Decimal comes from
                        // PriceDecimal, unlike the fixed 10^4 scaling used for stocks.
                        result = new TradingProduct
                        {
                            DisplayName = displayName,
                            StockId = KGIIdToCapitalIdConverter.StockIdConvertBack(future.Symbol),
                            StockExchange = "TW",
                            ProductType = tProductType,
                            DownLimit = future._FALL_LIMIT_PRICE1,
                            UpLimit = future._RISE_LIMIT_PRICE1,
                            Currency = Currency.NTD,
                            Index = 0,
                            MarketNo = 0,
                            Decimal = future.PriceDecimal
                        };
                        break;
                    default:
                        // An unspecified type tries stocks first, then futures and options. Each
                        // recursive call passes a concrete type, so recursion goes only one level
                        // deep. A match still takes its ProductType from Market, so an option id
                        // comes back as an option.
                        result = GetTradingProductById(aStockId, ProductType.股票);
                        if (result == null)
                        {
                            result = GetTradingProductById(aStockId, ProductType.期貨);
                        }
                        break;
                }
                if (result != null)
                {
                    // Computed after the product is built, because it depends on the product's
                    // fields. In the default case it runs in the inner call and then again here in
                    // the outer call.
                    result.UnitValue = OrderResultModel.GetUnitValueByProdct(result);
                }
            }
            catch (Exception)
            {
                // An exception from a lookup or from GetUnitValueByProdct gives null here, not a
                // partly filled product.
                result = null;
            }

            return result;
        }

        /// <summary> 行情異動 </summary>
        public static void OnTickReceiving(PackageBase aPackage)
        {
            // Each package is added as a continuation of the previous one, so handlers run in
            // arrival order and never at the same time. The lock makes reading and replacing
            // iTickTask one step across callback threads. A continuation with default options runs
            // even when the previous handler threw, so one failing handler does not block later
            // ticks.
            lock (iTickLocker)
            {
                iTickTask = iTickTask.ContinueWith(t =>
                {
                    TickReceiving?.Invoke(aPackage);
                });
            }
        }

        /// <summary>
        /// Only writes the recovery start and end to the console. The end line includes the
        /// RecoverCount the component reports.
        /// </summary>
        private static void OnRecoverStatus(object sender, string Topic, Intelligence.RECOVER_STATUS status, uint RecoverCount)
        {
            var quoteCom = (Intelligence.QuoteCom)sender;

            if (status == Intelligence.RECOVER_STATUS.RECOVER_START)//回補開始
            {
                Console.WriteLine(string.Format("開始回補 Topic:[{0}]", Topic));
            }

            if (status == Intelligence.RECOVER_STATUS.RECOVER_END)//回補結束
            {
                Console.WriteLine(string.Format("結束回補 Topic:[{0}]{1}", Topic, RecoverCount));
            }
        }

        private static void OnRcvServerTime(object sender, DateTime serverTime)
        {
        }

        /// <summary>
        /// The component's status callback. It finishes logins, queues failures, starts reconnects,
        /// tracks recovery topics, and always ends by calling Processed unless a case throws.
        /// </summary>
        private static void OnQuoteGetStatus(object sender, Intelligence.COM_STATUS staus, byte[] msg)
        {
            // Decoded once for every status. This full text is what failure statuses queue for
            // ConnectServer.
            string message = iEncoding.GetString(msg);
            var quoteCom = (Intelligence.QuoteCom)sender;

            string topic = "";

            switch (staus)
            {
                case Intelligence.COM_STATUS.LOGIN_READY:     //登入成功
                    // Set comes before RetriveProductInfo, so ConnectServer may return and raise
                    // QueryServiceReady while this thread is still requesting the product lists.
                    iAutoResetEvent.Set();
                    RetriveProductInfo();
                    break;

                case Intelligence.COM_STATUS.CONNECT_FAIL:
                case Intelligence.COM_STATUS.LOGIN_FAIL:
                case Intelligence.COM_STATUS.LOGIN_UNKNOW:
                    // The message is queued before Set, so the waiting ConnectServer always finds
                    // it once it wakes.
                    iAPIMessages.Enqueue(message);
                    iAutoResetEvent.Set();
                    iLogger.Error($"{staus}{message}");
                    break;

                case Intelligence.COM_STATUS.CONNECT_READY:
                    topic = "QuoteCom: [" + encoding.GetString(msg) + "] MyIP=" + iQuoteCom.MyIP;
                    break;

                case Intelligence.COM_STATUS.DISCONNECTED:
                    topic = encoding.GetString(msg);
                    Console.WriteLine("DISCONNECTED:" + topic);
                    Console.WriteLine("quoteCom.ComStatus = " + iQuoteCom.ComStatus.ToString());
                    // Starts a reconnect without blocking this callback; LoseConnectHandler does
                    // its work on its own task.
                    LoseConnectHandler();
                    break;

                case Intelligence.COM_STATUS.SUBSCRIBE:     //訂閱
                    // The final byte of msg is dropped before the topic is decoded.
                    topic = encoding.GetString(msg, 0, msg.Length - 1);
                    Console.WriteLine(string.Format("SUBSCRIBE:[{0}]", topic));
                    break;

                case Intelligence.COM_STATUS.UNSUBSCRIBE:   //取消訂閱
                    topic = encoding.GetString(msg, 0, msg.Length - 1);
                    Console.WriteLine(string.Format("UNSUBSCRIBE:[{0}]", topic));
                    break;

                case Intelligence.COM_STATUS.ACK_REQUESTID:
                    // The first eight bytes are the request id, read in the machine's byte order,
                    // and byte 8 is its status, so msg must be at least nine bytes long.
                    Int64 request_id = System.BitConverter.ToInt64(msg, 0);
                    byte status = msg[8];
                    Console.WriteLine("Request Id BACK: " + request_id.ToString() + " Status=" + status.ToString());
                    break;

                case Intelligence.COM_STATUS.RECOVER_DATA: //回補狀態
                    {
                        // Byte 0 is the phase flag and the rest is the topic. The topic is added
                        // on first sight, so both phases can index it.
                        string tp = encoding.GetString(msg, 1, msg.Length - 1);
                        if (!RecoverMap.ContainsKey(tp))
                            RecoverMap.Add(tp, 0);

                        // Flag 0 resets the count for a new recovery. Flag 1 prints how many
                        // packages OnQuoteRcvMessage counted since then. Any other flag is
                        // ignored.
                        switch (msg[0])
                        {
                            case 0:     //回補開始
                                RecoverMap[tp] = 0;
                                Console.WriteLine(string.Format("開始回補 Topic:[{0}]", tp));
                                break;
                            case 1:     //回補結束
                                Console.WriteLine(string.Format("結束回補 Topic:[{0} 筆數:{1}]", tp, RecoverMap[tp]));
                                break;
                        }
                    }
                    break;
            }

            // Called after the switch for handled and unhandled statuses alike, provided no case
            // threw.
            quoteCom.Processed();
        }

        /// <summary>
        /// Dispatches on package.DT. Only types 20020, 20022, 20026, 31001, 32001 and 30026 reach
        /// TickReceiving through OnTickReceiving. The other listed types are only written to the
        /// console, and types not listed are ignored. Each case casts the package to the class
        /// whose fields it prints.
        /// </summary>
        private static void OnQuoteRcvMessage(object sender, PackageBase package)
        {
            // Counting happens before dispatch, for every package type, but only for topics that a
            // RECOVER_DATA status has added.
            if (package.TOPIC != null && RecoverMap.ContainsKey(package.TOPIC))
            {
                RecoverMap[package.TOPIC]++;
            }
            switch (package.DT)
            {
                case 1503:
                    P001503 p001503 = (P001503)package;
                    // Only Code 0 prints anything; other codes leave this case silent.
                    if (p001503.Code == 0)
                    {
                        Console.WriteLine("可註冊檔數：" + p001503.Qnum);
                        Console.WriteLine("可註冊檔數：" + p001503.Qnum);
                        if (iQuoteCom.QuoteFuture)
                        {
                            Console.WriteLine("可註冊期貨報價");
                        }
                        if (iQuoteCom.QuoteStock)
                        {
                            Console.WriteLine("可註冊證券報價");
                        }
                    }
                    break;
                case 1701:
                    P001701 p1701 = (P001701)package;
                    Console.WriteLine(p1701.ToLog());
                    break;
                case 1702:
                    P001702 p1702 = (P001702)package;
                    Console.WriteLine(p1702.ToLog());
                    break;
                case 21020:
                    PI20020 iPackage20020 = (PI20020)package;
                    StringBuilder stringBuilder20020 = new StringBuilder(Environment.NewLine);
                    stringBuilder20020.Append("===I020 資料回補 =====").Append(Environment.NewLine);
                    // The custom format inserts literal colons and an escaped dot between digit
                    // pairs. For an integer such as 9301512 it gives 09:30:15.12.
                    stringBuilder20020.Append("資料時間:").Append(String.Format("{0:00:00:00\\.00}", iPackage20020.MatchTime));
                    stringBuilder20020.Append("    Tick序號:").Append(iPackage20020.InfoSeq).Append(Environment.NewLine);
                    stringBuilder20020.Append("最後封包:").Append(iPackage20020.LastItem).Append(Environment.NewLine);
                    stringBuilder20020.Append("期貨/選擇權:").Append(iPackage20020.Market).Append("  [")
                        .Append(iPackage20020.Symbol).Append("]").Append(Environment.NewLine);
                    stringBuilder20020.Append("成交 [價:").Append(iPackage20020.Price).Append("   量:")
                        .Append(iPackage20020.MatchQuantity).Append("]").Append(Environment.NewLine);
                    stringBuilder20020.Append("累計成交  [量:").Append(iPackage20020.MatchTotalQty).Append("  買筆數:")
                        .Append(iPackage20020.MatchBuyCnt).Append("  賣筆數:").Append(iPackage20020.MatchSellCnt).Append("]").Append(Environment.NewLine);
                    Console.WriteLine(stringBuilder20020.ToString());
                    break;
                case 20020:
                case 20022:
                    // Passed on unchanged, so subscribers must cast the PackageBase themselves.
                    OnTickReceiving(package);
                    break;
                case 20026:
                    OnTickReceiving(package);
                    break;
                case 20030:
                    PI20030 iPackage20030 = (PI20030)package;
                    break;
                case 20060:
                    PI20060 iPackage20060 = (PI20060)package;
                    StringBuilder stringBuilder20060 = new StringBuilder();
                    stringBuilder20060.Append("******DataType:").Append(package.DT).Append("********").Append(Environment.NewLine)
                        .Append("商品代碼").Append(iPackage20060.Symbol).Append("資料時間:")
                        .Append(String.Format("{0:00:00:00\\.00}", iPackage20060.MatchTime)).Append("成交價:")
                        .Append(iPackage20060.MatchPrice).Append("買價:").Append(iPackage20060.BidPrice)
                        .Append("賣價:").Append(iPackage20060.AskPrice).Append("定盤價:").Append(iPackage20060.FixPrice)
                        .Append("參考價:").Append(iPackage20060.RefPrice).Append(Environment.NewLine);
                    Console.WriteLine(stringBuilder20060.ToString());
                    break;
                case 20021:
                    PI20021 iPackage20021 = (PI20021)package;
                    StringBuilder stringBuilder20021 = new StringBuilder(Environment.NewLine);
                    stringBuilder20021.Append("******DataType:").Append(package.DT).Append("********");
                    stringBuilder20021.Append("資料時間:")
                        .Append(String.Format("{0:00:00:00\\.00}", iPackage20021.MatchTime));
                    stringBuilder20021.Append("當日最高成交價格:").Append(iPackage20021.DayHighPrice).Append("當日最低成交價格:")
                        .Append(iPackage20021.DayLowPrice).Append(Environment.NewLine);
                    Console.WriteLine(stringBuilder20021.ToString());
                    break;
                case 20023:
                    PI20023 iPackage20023 = (PI20023)package;
                    StringBuilder stringBuilder20023 = new StringBuilder(Environment.NewLine);
                    stringBuilder20023.Append("**********DataType:").Append(package.DT).Append("**********");
                    Console.WriteLine(stringBuilder20023.ToString());
                    break;
                case 20070:
                    PI20070 iPackage20070 = (PI20070)package;
                    StringBuilder stringBuilder20070 = new StringBuilder();
                    stringBuilder20070.Append("期貨/選擇權:").Append(iPackage20070.MESSAGE_KIND).Append(Environment.NewLine)
                                      .Append("商品代號:").Append(iPackage20070.PROD_ID).Append(Environment.NewLine)
                                      .Append("該期最高價:").Append(iPackage20070.TERM_HIGH_PRICE).Append(Environment.NewLine)
                                      .Append("該期最低價:").Append(iPackage20070.TERM_LOW_PRICE).Append(Environment.NewLine)
                                      .Append("該日最高價:").Append(iPackage20070.DAY_HIGH_PRICE).Append(Environment.NewLine)
                                      .Append("該日最低價:").Append(iPackage20070.DAY_LOW_PRICE).Append(Environment.NewLine)
                                      .Append("開盤價:").Append(iPackage20070.OPEN_PRICE).Append(Environment.NewLine)
                                      .Append("最後買價:").Append(iPackage20070.BUY_PRICE).Append(Environment.NewLine)
                                      .Append("最後賣價:").Append(iPackage20070.SELL_PRICE).Append(Environment.NewLine)
                                      .Append("收盤價:").Append(iPackage20070.CLOSE_PRICE).Append(Environment.NewLine)
                                      .Append("委託買進總筆數:").Append(iPackage20070.BO_COUNT_TAL).Append(Environment.NewLine)
                                      .Append("委託買進總口數:").Append(iPackage20070.BO_QNTY_TAL).Append(Environment.NewLine)
                                      .Append("委託賣出總筆數:").Append(iPackage20070.SO_COUNT_TAL).Append(Environment.NewLine)
                                      .Append("委託賣出總口數:").Append(iPackage20070.SO_QNTY_TAL).Append(Environment.NewLine)
                                      .Append("總成交筆數:").Append(iPackage20070.TOTAL_COUNT).Append(Environment.NewLine)
                                      .Append("總成交量:").Append(iPackage20070.TOTAL_QNTY).Append(Environment.NewLine)
                                      .Append("合併委託買進總筆數:").Append(iPackage20070.COMBINE_BO_COUNT_TAL).Append(Environment.NewLine)
                                      .Append("合併委託買進總口數:").Append(iPackage20070.COMBINE_BO_QNTY_TAL).Append(Environment.NewLine)
                                      .Append("合併委託賣出總筆數:").Append(iPackage20070.COMBINE_SO_COUNT_TAL).Append(Environment.NewLine)
                                      .Append("合併委託賣出總口數:").Append(iPackage20070.COMBINE_SO_QNTY_TAL).Append(Environment.NewLine)
                                      .Append("合併總成交量:").Append(iPackage20070.COMBINE_TOTAL_QNTY).Append(Environment.NewLine)
                                      .Append("價格欄位小數點:").Append(iPackage20070.DECIMAL_LOCATOR).Append(Environment.NewLine)
                        .Append("=================");
                    Console.WriteLine(stringBuilder20070.ToString());
                    break;
                case 21080:
                    PI20080 iPackage20080 = (PI20080)package;
                    StringBuilder stringBuilder20080 = new StringBuilder(Environment.NewLine);
                    stringBuilder20080.Append("==I080 回補資料 ===");
                    stringBuilder20080.Append("商品代號:").Append(iPackage20080.Symbol).Append(Environment.NewLine);
                    // Always prints five depth levels on each side, indices 0 to 4, numbered 1 to
                    // 5.
                    for (var i = 0; i < 5; i++)
                    {
                        stringBuilder20080.Append(
                                $"五檔[{i + 1}] 買[價:{iPackage20080.BUY_DEPTH[i].PRICE:N} 量:{iPackage20080.BUY_DEPTH[i].QUANTITY:N}]" +
                                $"    賣[價:{iPackage20080.SELL_DEPTH[i].PRICE:N} 量:{iPackage20080.SELL_DEPTH[i].QUANTITY:N}]")
                            .Append(Environment.NewLine);
                    }

                    stringBuilder20080.AppendLine("衍生委託第一檔買進價格:" + iPackage20080.FIRST_DERIVED_BUY_PRICE);
                    stringBuilder20080.AppendLine("衍生委託第一檔買進數量:" + iPackage20080.FIRST_DERIVED_BUY_QTY);
                    stringBuilder20080.AppendLine("衍生委託第一檔賣出價格:" + iPackage20080.FIRST_DERIVED_SELL_PRICE);
                    stringBuilder20080.AppendLine("衍生委託第一檔賣出數量" + iPackage20080.FIRST_DERIVED_SELL_QTY);
                    stringBuilder20080.AppendLine("資料時間" + iPackage20080.DATA_TIME);
                    Console.WriteLine(stringBuilder20080.ToString());
                    break;
                case 20090:
                    PI20090 iPackage20090 = (PI20090)package;
                    StringBuilder stringBuilder20090 = new StringBuilder(Environment.NewLine);
                    stringBuilder20090.Append("[20090]").Append(iPackage20090.Market).Append("IndexID=")
                        .Append(iPackage20090.IndexID);
                    stringBuilder20090.Append(" IndexTime=").Append(iPackage20090.IndexTime).Append(" IndexPrice=")
                        .Append(iPackage20090.IndexPrice);
                    Console.WriteLine(stringBuilder20090.ToString());
                    break;
                case 20101:
                    PI20101 iPackage20101 = (PI20101)package;
                    Console.WriteLine(iPackage20101.ToLog());
                    StringBuilder stringBuilder20101 = new StringBuilder();
                    stringBuilder20101.Append("漲跌停異動通知: ");
                    stringBuilder20101.Append(iPackage20101.ToLog());
                    stringBuilder20101.Append("==========================");
                    Console.WriteLine(stringBuilder20101.ToString());
                    break;
                case 20140:
                    PI20140 iPackage20140 = (PI20140)package;
                    StringBuilder stringBuilder20140 = new StringBuilder(Environment.NewLine);
                    stringBuilder20140.Append("F/O :").Append(iPackage20140.Market).Append(" kind:")
                        .Append(iPackage20140.Kind).Append(" Reason:").Append(iPackage20140.Reason);
                    stringBuilder20140.Append(" Status:").Append(iPackage20140.Status).Append(" Count:")
                        .Append(iPackage20140.Count);
                    // Prints only as many symbols as Count reports.
                    for (int i = 0; i < iPackage20140.Count; i++)
                    {
                        stringBuilder20140.Append(iPackage20140.Symbols[i]).Append(",");
                    }
                    Console.WriteLine(stringBuilder20140.ToString());
                    break;
                case 5005:
                    PI05005 iPackage05005 = (PI05005)package;
                    StringBuilder stringBuilder05005 = new StringBuilder(Environment.NewLine);
                    stringBuilder05005.Append("F/O :").Append(iPackage05005.Market)
                        .Append(" Symbol:").Append(iPackage05005.Symbol)
                        .Append(" FallLimitPrice:").Append(iPackage05005.FallLimitPrice);
                    stringBuilder05005.Append(" RiseLimitPrice:").Append(iPackage05005.RiseLimitPrice)
                        .Append(" RefPrice:").Append(iPackage05005.RefPrice).Append(" Session:")
                        .Append(iPackage05005.Session).Append(" Status:").Append(iPackage05005.Status);
                    Console.WriteLine(stringBuilder05005.ToString());
                    break;
                case 40020:
                    PI40020 iPackage40020 = (PI40020)package;
                    StringBuilder stringBuilder40020 = new StringBuilder(Environment.NewLine);
                    stringBuilder40020.Append("[40020]交易所:").Append(iPackage40020.ExchangeNm);
                    stringBuilder40020.Append(" 商品代號:").Append(iPackage40020.Symbol).Append(" 類別:")
                        .Append(iPackage40020.ComType);
                    stringBuilder40020.Append(" 盤別:").Append(iPackage40020.Session).Append(Environment.NewLine);
                    stringBuilder40020.Append(" 成交時間:").Append(iPackage40020.TradeTime).Append(" 價格:")
                        .Append(iPackage40020.Price).Append(" 口數:").Append(iPackage40020.Quantity).Append(Environment.NewLine);
                    stringBuilder40020.Append(" 總量:").Append(iPackage40020.TotalQty);
                    Console.WriteLine(stringBuilder40020.ToString());
                    break;
                case 40023:
                    PI40023 iPackage40023 = (PI40023)package;
                    StringBuilder stringBuilder40023 = new StringBuilder(Environment.NewLine);
                    stringBuilder40023.Append("[40020]交易所:").Append(iPackage40023.ExchangeNm);
                    stringBuilder40023.Append(" 商品代號:").Append(iPackage40023.Symbol).Append(" 類別:")
                        .Append(iPackage40023.ComType);
                    stringBuilder40023.Append(" 盤別:").Append(iPackage40023.Session).Append(Environment.NewLine);
                    stringBuilder40023.Append(" 總量:").Append(iPackage40023.TotalQty);
                    Console.WriteLine(stringBuilder40023.ToString());
                    break;
                case 40021:
                    PI40021 iPackage40021 = (PI40021)package;
                    StringBuilder stringBuilder40021 = new StringBuilder(Environment.NewLine);
                    stringBuilder40021.Append("[40021]交易所:").Append(iPackage40021.ExchangeNm);
                    stringBuilder40021.Append(" 商品代號:").Append(iPackage40021.Symbol).Append(" 類別:")
                        .Append(iPackage40021.ComType);
                    stringBuilder40021.Append(" 盤別:").Append(iPackage40021.Session).Append(Environment.NewLine);
                    stringBuilder40021.Append(" 收盤價:").Append(iPackage40021.ClosePrice).Append(" 收盤量:")
                        .Append(iPackage40021.CloseQty).Append(Environment.NewLine);
                    Console.WriteLine(stringBuilder40021.ToString());
                    Console.WriteLine(stringBuilder40021.ToString());
                    break;
                case 40022:
                    PI40022 iPackage40022 = (PI40022)package;
                    StringBuilder stringBuilder40022 = new StringBuilder(Environment.NewLine);
                    stringBuilder40022.Append("[40022]交易所:").Append(iPackage40022.ExchangeNm);
                    stringBuilder40022.Append(" 商品代號:").Append(iPackage40022.Symbol).Append(" 類別:")
                        .Append(iPackage40022.ComType);
                    stringBuilder40022.Append(" 盤別:").Append(iPackage40022.Session);
                    stringBuilder40022.Append(" 結算價:").Append(iPackage40022.SettlementPrice).Append(Environment.NewLine);
                    Console.WriteLine(stringBuilder40022.ToString());
                    Console.WriteLine(stringBuilder40022.ToString());
                    break;
                case 40080:
                    PI40080 iPackage40080 = (PI40080)package;
                    StringBuilder stringBuilder40080 = new StringBuilder(Environment.NewLine);
                    stringBuilder40080.Append("[40080]交易所:").Append(iPackage40080.ExchangeNm)
                        .Append(" 來源:").Append(iPackage40080.Source);
                    stringBuilder40080.Append("商品代號:").Append(iPackage40080.Symbol).Append(" 類別:")
                        .Append(iPackage40080.ComType);
                    stringBuilder40080.Append(" 盤別:").Append(iPackage40080.Session).Append(" 買賣別:")
                        .Append(iPackage40080.Side).Append(Environment.NewLine);
                    stringBuilder40080.Append(" 頂端價:").Append(iPackage40080.TopMark).Append(" 價格:")
                        .Append(iPackage40080.Price);
                    stringBuilder40080.Append(" 口數:").Append(iPackage40080.Quantity).Append("檔位:")
                        .Append(iPackage40080.Position).Append(Environment.NewLine);
                    Console.WriteLine(stringBuilder40080.ToString());
                    break;
                case 40026:
                    PI40026 iPackage40026 = (PI40026)package;
                    StringBuilder stringBuilder40026 = new StringBuilder(Environment.NewLine);
                    stringBuilder40026.Append("[40026]交易所:").Append(iPackage40026.ExchangeNm)
                        .Append(" 類別:").Append(iPackage40026.ComType).Append(" 盤別:")
                        .Append(iPackage40026.Session).Append(" 盤別狀態:").Append(iPackage40026.Status);
                    stringBuilder40026.Append("商品代號:").Append(iPackage40026.Symbol).Append(Environment.NewLine);
                    stringBuilder40026.Append(" 參考價:").Append(iPackage40026.ReferencePrice).Append(" 昨日成交量:")
                        .Append(iPackage40026.YesterdayQty).Append(Environment.NewLine);
                    stringBuilder40026.Append(" 當日最高價:").Append(iPackage40026.DayHighPrice).Append("當日最低價:")
                        .Append(iPackage40026.DayLowPrice).Append(Environment.NewLine);
                    stringBuilder40026.Append(" 開盤價:").Append(iPackage40026.OpenPrice).Append(" 開盤量:")
                        .Append(iPackage40026.OpenQty).Append(Environment.NewLine);
                    stringBuilder40026.Append(" 最新成交價:").Append(iPackage40026.LastPrice).Append(" 最新成交量:")
                        .Append(iPackage40026.LastQty).Append(" 當日成交量:")
                        .Append(iPackage40026.DayTradeQty).Append(Environment.NewLine);
                    stringBuilder40026.Append("盤別狀態:").Append(iPackage40026.Status).Append(Environment.NewLine);
                    stringBuilder40026.Append("昨日收盤價:").Append(iPackage40026.ClosePrice).Append(Environment.NewLine);
                    stringBuilder40026.Append("買方檔數:").Append(iPackage40026.BuyDepthCount).Append(Environment.NewLine);
                    // Unlike the five-level cases, this loop uses the package's own buy and sell
                    // depth counts.
                    for (int i = 0; i < iPackage40026.BuyDepthCount; i++)
                    {
                        stringBuilder40026.Append("價格:").Append(iPackage40026.BUY_DEPTH[i].PRICE).Append("數量:")
                            .Append(iPackage40026.BUY_DEPTH[i].QUANTITY).Append(Environment.NewLine);
                    }
                    stringBuilder40026.Append("賣方檔數:").Append(iPackage40026.SellDepthCount)
                        .Append(Environment.NewLine);
                    for (int i = 0; i < iPackage40026.SellDepthCount; i++)
                    {
                        stringBuilder40026.Append("價格:").Append(iPackage40026.SELL_DEPTH[i].PRICE).Append("數量:")
                            .Append(iPackage40026.SELL_DEPTH[i].QUANTITY).Append(Environment.NewLine);
                    }
                    stringBuilder40026.Append("==========================");
                    Console.WriteLine(stringBuilder40026.ToString());
                    break;
                case 40060:
                    PI40060 iPackage40060 = (PI40060)package;
                    StringBuilder stringBuilder40060 = new StringBuilder(Environment.NewLine);
                    stringBuilder40060.Append("[40060]交易所:").Append(iPackage40060.ExchangeNm);
                    stringBuilder40060.Append(" 商品代號:").Append(iPackage40060.Symbol).Append(" 類別:")
                        .Append(iPackage40060.ComType);
                    stringBuilder40060.Append(" 盤別:").Append(iPackage40060.Session).Append(Environment.NewLine);
                    stringBuilder40060.Append(" 成交時間:").Append(iPackage40060.TradeTime).Append(" 價格:")
                        .Append(iPackage40060.LastPrice).Append(Environment.NewLine);
                    Console.WriteLine(stringBuilder40060.ToString());
                    break;
                case 33001:
                    PI31001 iPackage31001 = (PI31001)package;
                    StringBuilder stringBuilder31001 = new StringBuilder(Environment.NewLine);
                    stringBuilder31001.Append("<").Append(package.DT).Append(">");
                    // Status 0 adds a tag before the product line; any other status prints the
                    // line without it.
                    if (iPackage31001.Status == 0)
                    {
                        stringBuilder31001.Append("<試撮>");
                    }
                    stringBuilder31001.Append("商品代號: ").Append(iPackage31001.StockNo)
                        .Append("  更新時間: ").Append(iPackage31001.Match_Time).Append(Environment.NewLine);
                    stringBuilder31001.Append(" 成交價: ").Append(iPackage31001.Match_Price).Append("  單量: ")
                        .Append(iPackage31001.Match_Qty);
                    stringBuilder31001.Append(" 總量: ").Append(iPackage31001.Total_Qty).Append("  來源: ")
                        .Append(iPackage31001.Source).Append(Environment.NewLine);
                    stringBuilder31001.Append("=========================================");
                    Console.WriteLine(stringBuilder31001.ToString());
                    break;
                case 31002:
                case 32002:
                    PI31002 iPackage31002 = (PI31002)package;
                    StringBuilder stringBuilder31002 = new StringBuilder(Environment.NewLine);
                    // DT picks the label: 31002 gets the first label, and 32002 gets the second.
                    stringBuilder31002.Append(package.DT == 31002 ? "上市 " : "上櫃 ");
                    if (iPackage31002.Status == 0)
                    {
                        stringBuilder31002.Append("<試撮> ");
                    }
                    stringBuilder31002.Append("商品代號: ").Append(iPackage31002.StockNo).Append(" 更新時間: ")
                        .Append(iPackage31002.Match_Time).Append("  來源: ").Append(iPackage31002.Source)
                        .Append(Environment.NewLine);
                    // Five levels are printed from both depth arrays, so each array must have at
                    // least five entries.
                    for (int i = 0; i < 5; i++)
                    {
                        stringBuilder31002.Append(
                                $"五檔[{i + 1}] 買[價:{iPackage31002.BUY_DEPTH[i].PRICE:N} 量:{iPackage31002.BUY_DEPTH[i].QUANTITY:N}]" +
                                $"    賣[價:{iPackage31002.SELL_DEPTH[i].PRICE:N} 量:{iPackage31002.SELL_DEPTH[i].QUANTITY:N}]")
                            .Append(Environment.NewLine);
                    }
                    stringBuilder31002.Append("=========================================");
                    Console.WriteLine(stringBuilder31002.ToString());
                    break;
                case 35001:
                case 35101:
                    PI31001 iPackage35001 = (PI31001)package;
                    StringBuilder stringBuilder35001 = new StringBuilder(Environment.NewLine);
                    // DT 35001 picks the first label and 35101 the second; both share the same
                    // package class and layout.
                    stringBuilder35001.Append(package.DT == 35001 ? "上市零股 " : "上櫃零股 ");
                    if (iPackage35001.Status == 0)
                    {
                        stringBuilder35001.Append("<試撮>");
                    }
                    stringBuilder35001.Append("商品代號: ").Append(iPackage35001.StockNo)
                        .Append("  更新時間: ").Append(iPackage35001.Match_Time).Append(Environment.NewLine);
                    stringBuilder35001.Append(" 成交價: ").Append(iPackage35001.Match_Price).Append("  單量: ")
                        .Append(iPackage35001.Match_Qty);
                    stringBuilder35001.Append(" 總量: ").Append(iPackage35001.Total_Qty)
                        .Append(Environment.NewLine);
                    stringBuilder35001.Append("=========================================");
                    Console.WriteLine(stringBuilder35001.ToString());
                    break;
                case 35002:
                case 35102:
                    PI31002 iPackage35002 = (PI31002)package;
                    StringBuilder stringBuilder35002 = new StringBuilder(Environment.NewLine);
                    // DT 35002 picks the first label and 35102 the second, and five depth levels
                    // follow.
                    stringBuilder35002.Append(package.DT == 35002 ? "上市零股 " : "上櫃零股 ");
                    if (iPackage35002.Status == 0)
                    {
                        stringBuilder35002.Append("<試撮> ");
                    }
                    stringBuilder35002.Append("商品代號: ").Append(iPackage35002.StockNo).Append(" 更新時間: ")
                        .Append(iPackage35002.Match_Time).Append(Environment.NewLine);
                    for (int i = 0; i < 5; i++)
                    {
                        stringBuilder35002.Append(
                                $"五檔[{i + 1}] 買[價:{iPackage35002.BUY_DEPTH[i].PRICE:N} 量:{iPackage35002.BUY_DEPTH[i].QUANTITY:N}]" +
                                $"    賣[價:{iPackage35002.SELL_DEPTH[i].PRICE:N} 量:{iPackage35002.SELL_DEPTH[i].QUANTITY:N}]")
                            .Append(Environment.NewLine);
                    }
                    stringBuilder35002.Append("=========================================");
                    Console.WriteLine(stringBuilder35002.ToString());
                    break;
                case 35026:
                    PI30026 iPackage35026 = (PI30026)package;
                    StringBuilder stringBuilder35026 = new StringBuilder(Environment.NewLine);
                    stringBuilder35026.Append("商品代號:").Append(iPackage35026.StockNo)
                        .Append("<零股>").Append("最後價格:").Append(iPackage35026.LastMatchPrice)
                        .Append(Environment.NewLine);
                    stringBuilder35026.Append("當日最高成交價格:").Append(iPackage35026.DayHighPrice)
                        .Append(" 當日最低成交價格:")
                        .Append(iPackage35026.DayLowPrice).Append("開盤價:")
                        .Append(iPackage35026.FirstMatchPrice).Append(" 開盤量:")
                        .Append(iPackage35026.FirstMatchQty).Append(Environment.NewLine);
                    stringBuilder35026.Append("參考價:").Append(iPackage35026.ReferencePrice)
                        .Append(Environment.NewLine);
                    stringBuilder35026.Append("成交單量:").Append(iPackage35026.LastMatchQty)
                        .Append(Environment.NewLine);
                    stringBuilder35026.Append("成交總量:").Append(iPackage35026.TotalMatchQty)
                        .Append(Environment.NewLine);
                    // Five buy and sell levels are printed after the totals.
                    for (int i = 0; i < 5; i++)
                    {
                        stringBuilder35026.Append(
                                $"五檔[{i + 1}] 買[價:{iPackage35026.BUY_DEPTH[i].PRICE:N} 量:{iPackage35026.BUY_DEPTH[i].QUANTITY:N}]" +
                                $"    賣[價:{iPackage35026.SELL_DEPTH[i].PRICE:N} 量:{iPackage35026.SELL_DEPTH[i].QUANTITY:N}]")
                            .Append(Environment.NewLine);
                    }
                    stringBuilder35026.Append("==============================================");
                    Console.WriteLine(stringBuilder35026.ToString());
                    break;
                case 31011:
                    PI31011 iPackage31011 = (PI31011)package;
                    StringBuilder stringBuilder31011 = new StringBuilder(Environment.NewLine);
                    stringBuilder31011.Append("[上市指數]更新時間：").Append(iPackage31011.Match_Time)
                        .Append("   筆數: ").Append(iPackage31011.COUNT).Append(Environment.NewLine);
                    // Prints COUNT index values, numbered from 1, on a single line.
                    for (int i = 0; i < iPackage31011.COUNT; i++)
                    {
                        stringBuilder31011.Append(" [").Append(i + 1).Append("] ")
                                    .Append(iPackage31011.IDX[i].VALUE);
                    }
                    stringBuilder31011.Append("==============================================");
                    Console.WriteLine(stringBuilder31011.ToString());
                    break;
                case 32011:
                    PI31011 iPackage32011 = (PI31011)package;
                    StringBuilder stringBuilder32011 = new StringBuilder(Environment.NewLine);
                    stringBuilder32011.Append("[上櫃指數]更新時間：").Append(iPackage32011.Match_Time)
                        .Append("   筆數: ").Append(iPackage32011.COUNT).Append(Environment.NewLine);
                    for (int i = 0; i < iPackage32011.COUNT; i++)
                    {
                        stringBuilder32011.Append(" [").Append(i + 1).Append("]")
                                .Append(iPackage32011.IDX[i].VALUE);
                    }
                    stringBuilder32011.Append("==============================================");
                    Console.WriteLine(stringBuilder32011.ToString());
                    break;
                case 31021:
                    PI31021 iPackage31021 = (PI31021)package;
                    StringBuilder stringBuilder31021 = new StringBuilder(Environment.NewLine);
                    stringBuilder31021.Append("上市新編指數[").Append(iPackage31021.IndexNo).Append("] 時間:")
                            .Append(iPackage31021.IndexTime);
                    stringBuilder31021.Append("指數:  ")
                        .Append(iPackage31021.LatestIndex).Append(Environment.NewLine);
                    Console.WriteLine(stringBuilder31021.ToString());
                    break;
                case 32021:
                    PI31021 iPackage32021 = (PI31021)package;
                    StringBuilder stringBuilder32021 = new StringBuilder(Environment.NewLine);
                    stringBuilder32021.Append("上櫃新編指數[").Append(iPackage32021.IndexNo)
                        .Append("] 時間:").Append(iPackage32021.IndexTime);
                    stringBuilder32021.Append("最新指數: ")
                        .Append(iPackage32021.LatestIndex).Append(Environment.NewLine);
                    Console.WriteLine(stringBuilder32021.ToString());
                    break;
                case 31026:
                    PI31026 iPackage31026 = (PI31026)package;
                    StringBuilder stringBuilder31026 = new StringBuilder(Environment.NewLine);
                    stringBuilder31026.Append("  最新上市指數  筆數: ").Append(iPackage31026.COUNT)
                        .Append(Environment.NewLine);
                    // Each of the COUNT entries prints five index values and ends with its own
                    // separator line.
                    for (int i = 0; i < iPackage31026.COUNT; i++)
                    {
                        stringBuilder31026.Append(" [").Append(i + 1).Append("] ")
                                  .Append(" 昨日收盤指數:")
                                  .Append(iPackage31026.IDX[i].RefIndex);
                        stringBuilder31026.Append(" 開盤指數:").Append(iPackage31026.IDX[i].FirstIndex)
                                  .Append(" 最新指數:").Append(iPackage31026.IDX[i].LastIndex);
                        stringBuilder31026.Append(" 最高指數:")
                                  .Append(iPackage31026.IDX[i].DayHighIndex).Append(" 最低指數:")
                                  .Append(iPackage31026.IDX[i].DayLowIndex).Append(Environment.NewLine);
                        stringBuilder31026.Append("==============================================");
                    }
                    Console.WriteLine(stringBuilder31026.ToString());
                    break;
                case 32026:
                    PI31026 iPackage32026 = (PI31026)package;
                    StringBuilder stringBuilder32026 = new StringBuilder(Environment.NewLine);
                    stringBuilder32026.Append("  最新上櫃指數  筆數: ").Append(iPackage32026.COUNT)
                        .Append(Environment.NewLine);
                    for (int i = 0; i < iPackage32026.COUNT; i++)
                    {
                        stringBuilder32026.Append(" [").Append(i + 1).Append("] ")
                                  .Append(" 昨日收盤指數:")
                                  .Append(iPackage32026.IDX[i].RefIndex);
                        stringBuilder32026.Append(" 開盤指數:").Append(iPackage32026.IDX[i].FirstIndex)
                                  .Append(" 最新指數:").Append(iPackage32026.IDX[i].LastIndex);
                        stringBuilder32026.Append(" 最高指數:")
                                  .Append(iPackage32026.IDX[i].DayHighIndex).Append(" 最低指數:")
                                  .Append(iPackage32026.IDX[i].DayLowIndex).Append(Environment.NewLine);
                        stringBuilder32026.Append("==============================================");
                    }
                    Console.WriteLine(stringBuilder32026.ToString());
                    break;
                case 31022:
                    PI31022 iPackage31022 = (PI31022)package;
                    StringBuilder stringBuilder31022 = new StringBuilder(Environment.NewLine);
                    stringBuilder31022.Append("加權平均指數[").Append(iPackage31022.IndexNo).Append("] 時間:")
                            .Append(iPackage31022.IndexTime);
                    stringBuilder31022.Append("最新指數: ")
                        .Append(iPackage31022.LatestIndex).Append(Environment.NewLine);
                    Console.WriteLine(stringBuilder31022.ToString());
                    break;
                case 30001:
                    PI30001 iPackage30001 = (PI30001)package;
                    break;
                case 31001:
                case 32001:
                    // These two stock types are sent to TickReceiving rather than printed, as are
                    // the futures types above.
                    OnTickReceiving(package);
                    break;
                case 30026:
                    OnTickReceiving(package);
                    break;
            }
        }

        /// <summary>
        /// Public so other code can raise DayTradingTypeNotify, since C# lets only the declaring
        /// class invoke an event.
        /// </summary>
        public static void OnDayTradingTypeNotify(DayTradingTypeNotify aDayTradingTypeNotify)
        {
            DayTradingTypeNotify?.Invoke(aDayTradingTypeNotify);
        }

        /// <summary>
        /// Used by LoseConnectHandler to report the outage and the recovery. It does nothing when
        /// no handler is attached.
        /// </summary>
        private static void OnMessage(string aContent, string aTitle)
        {
            Message?.Invoke(aContent, aTitle);
        }
    }
}
