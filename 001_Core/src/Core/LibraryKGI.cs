/*
 * Connects to the broker through two TaiFexCom sessions, one for securities and one for futures
 * and options, and turns their report packets into order-result events for the rest of the
 * program. Initialize builds both sessions, and ConnectServer blocks until each has produced one
 * login outcome, so it must run before any query or order call. Incoming packets are chained into
 * one continuation sequence and dispatched by type, filling dictionaries that the order-sending
 * and cancel methods read back later. Balance queries wait on one shared AutoResetEvent that the
 * position replies set. A client-offline status starts a background reconnect until Dispose runs.
 */
using Core.Interfaces;
using Intelligence;
using Library;
using Library.MarketPrice;
using MDK;
using Package;
using Smart;
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Core
{
    /// <summary>
    /// Every member is static, so the sessions, the bookkeeping dictionaries and the events are
    /// shared by every caller in the process. A second Initialize call replaces the sessions and
    /// collections built by the first.
    /// </summary>
    public static class LibraryKGI
    {
        public static List<string> Accounts;
        /// <summary>
        /// Recreated by each ConnectServer call. Cancelling it only stops the polling task that
        /// waits for login outcomes; it does not stop the logins themselves.
        /// </summary>
        public static CancellationTokenSource iCancellationTokenSource;
        /// <summary>
        /// Session for securities orders, inventory queries and credit queries. It is created in
        /// Initialize and logged in by ConnectServer.
        /// </summary>
        private static TaiFexCom iTaiFexComStock;
        /// <summary>
        /// Session for futures and options orders and position queries. It is created and logged in
        /// alongside the securities session.
        /// </summary>
        private static TaiFexCom iTaiFexComFuture;
        /// <summary>
        /// Guards the read-and-replace of iEventTask in OnRcvMessage, so two callbacks that arrive
        /// at once still extend one chain instead of forking it.
        /// </summary>
        private static object iFutureLocker = new object();
        /// <summary>
        /// Counts login outcomes across both sessions. ConnectServer resets it to 0; it goes up
        /// once per login response or connection failure, and ConnectServer's wait ends when it
        /// reaches 2.
        /// </summary>
        public static int iStatusCounter;

        private static NLog.Logger iLogger = NLog.LogManager.GetCurrentClassLogger();
        public static List<PT04310_1> list4310 = new List<PT04310_1>();
        /// <summary>
        /// Replaced on every inventory-detail reply. It is cleared first and filled only when the
        /// reply code is 0, so a failed reply leaves it empty.
        /// </summary>
        public static List<PT04308_1> list4308 = new List<PT04308_1>();
        /// <summary>
        /// Holds the futures position rows from the last futures position reply, under the same
        /// clear-then-fill rule as list4308.
        /// </summary>
        public static List<P001616_2> list1616 = new List<P001616_2>();


        /// <summary>
        /// Login failure texts queued by the status handler and the login-response handler.
        /// ConnectServer throws the first one and discards the rest.
        /// </summary>
        private static ConcurrentQueue<string> iAPIMessages;
        /// <summary>
        /// Maps the client order key from an accept report to what a later cancel needs. For stock
        /// it holds the order number; for futures it holds WebID, CNT and OrderNo joined by
        /// semicolons, which SendOrderFuture splits back into three parts.
        /// </summary>
        private static ConcurrentDictionary<string, string> iOrderNoBookKeeper;
        /// <summary>
        /// Maps the request id returned when an order was sent to the order itself, so
        /// CancelOrderByKeyNo can resend that order as a cancel.
        /// </summary>
        private static ConcurrentDictionary<string, TradingOrder> iTradingOrderBookKeeper;
        /// <summary>
        /// Raised with the packet type after a position list has been refreshed. It is invoked
        /// directly, which is why Initialize subscribes a no-op handler.
        /// </summary>
        public static event Action<DT> OpenPositionsReadyEvent;
        public static event Action<StockMarginInfo> OnMarginQtyInfoEvent;
        /// <summary>
        /// Raised with the client order key and the server request id when the server acknowledges
        /// a securities, futures or foreign-futures order.
        /// </summary>
        public static event Action<string, string> RequestKeyKeeper;

        /// <summary>
        /// Decodes the byte payloads of status callbacks as UTF-8 text.
        /// </summary>
        private static UTF8Encoding iEncoding = new UTF8Encoding();
        /// <summary>
        /// Starts unsignalled. The balance queries Reset it and wait up to one second. Both the
        /// inventory-detail reply and the futures-position reply Set it, so either reply releases
        /// whichever query is waiting.
        /// </summary>
        private static AutoResetEvent iAutoResetEvent = new AutoResetEvent(false);

        #region 1.屬性欄位
        public static string UserId { get; set; }
        public static string Password { get; set; }
        public static string StockBranchID { get; set; }

        /// <summary>
        /// Source id given to the securities session; the futures session passes its own literal
        /// instead.
        /// </summary>
        private const string SOURCE_ID = "FS_";
        /// <summary>
        /// Returns null while Password is blank, which is why Initialize assigns Password before
        /// building the sessions from this host. A fixed test password selects the test host, and
        /// any other password selects the production securities host.
        /// </summary>
        private static string HOST_ADDR_STOCK
        {
            get
            {
                if(string.IsNullOrWhiteSpace(Password))
                    return null;

                return Password.Equals("0000") ? "itradetest.kgi.com.tw" : "tradeapi.kgi.com.tw";
            }
        }
        /// <summary>
        /// Same rule as HOST_ADDR_STOCK: null for a blank password, the test host for the test
        /// password, and otherwise the production futures host.
        /// </summary>
        private static string HOST_ADDR_FUTRUE
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Password))
                    return null;

                return Password.Equals("0000") ? "itradetest.kgi.com.tw" : "itrade.kgi.com.tw";
            }
        }

        #endregion
        #region 2.初始化方法
        /// <summary>
        /// Checks certificates, resets the shared state, builds both sessions with the same four
        /// callbacks and then connects. It returns only after both logins have answered. It throws
        /// if any login error was queued, or with a TimeoutException if the answers take longer
        /// than three minutes.
        /// </summary>
        public static void Initialize(string aUserID, string aPassword)
        {
            // 檢查憑證是否存在
            CertUtility.CheckCertificates(aUserID, "KGI");

            #region 初始化
            iLogger.Info("Initialize " + aUserID); 
            UserId = aUserID;
            Password = aPassword;
            // Cleared so that LoseConnectHandler will reconnect after a drop; Dispose sets it back
            // to true.
            IsDisposed = false;
            // New collections drop any message, order key or stored order left from an earlier
            // session, so cancels can only target orders sent after this call.
            iAPIMessages = new ConcurrentQueue<string>();
            iOrderNoBookKeeper = new ConcurrentDictionary<string, string>();
            iTradingOrderBookKeeper = new ConcurrentDictionary<string, TradingOrder>();

            // Each call adds another no-op handler. Their only job is to keep the events non-null
            // for the direct invocations in the message handler.
            OpenPositionsReadyEvent += ele => { };
            OnMarginQtyInfoEvent += ele => { };

            // Both sessions use port 8000 and Traditional language text. The host comes from the
            // password-dependent properties, so Password must already be set here.
            iTaiFexComStock = new TaiFexCom(HOST_ADDR_STOCK, 8000, SOURCE_ID, Language.Traditional);
            iTaiFexComStock.OnRcvMessage += OnRcvMessage;
            iTaiFexComStock.OnGetStatus += OnGetStatus;
            iTaiFexComStock.OnRcvServerTime += OnRcvServerTime;
            iTaiFexComStock.OnRecoverStatus += OnRecoverStatus;
            iLogger.Info("證券[ Version : " + iTaiFexComStock.version + " ]");
            iTaiFexComStock.AutoRetriveProductInfo = false; // 自動回補 TaiFexCom_PT82001_UPGRADE
            iTaiFexComStock.AutoSubReport = false; // 自動訂閱 回報, 成交.
            iTaiFexComStock.AutoSubReportForeign = false; // 自動訂閱 海期回報, 成交.
            iTaiFexComStock.AutoSubReportSecurity = true; // 自動訂閱 不經FCOM回報, 成交回覆.
            iTaiFexComStock.AutoRecoverReportSecurity = false; // 回補不經FCOM回報, 成交回覆

            // The futures session subscribes to domestic and foreign reports below, while the
            // securities session subscribes only to its own security reports.
            iTaiFexComFuture = new TaiFexCom(HOST_ADDR_FUTRUE, 8000, "API", Language.Traditional);
            iTaiFexComFuture.OnRcvMessage += OnRcvMessage;
            iTaiFexComFuture.OnGetStatus += OnGetStatus;
            iTaiFexComFuture.OnRcvServerTime += OnRcvServerTime;
            iTaiFexComFuture.OnRecoverStatus += OnRecoverStatus;
            iLogger.Info("期貨[ Version : " + iTaiFexComFuture.version + " ]");
            iTaiFexComFuture.AutoRetriveProductInfo = false; // 自動回補 TaiFexCom_PT82001_UPGRADE
            iTaiFexComFuture.AutoSubReport = true; // 自動訂閱 回報, 成交.
            iTaiFexComFuture.AutoSubReportForeign = true; // 自動訂閱 海期回報, 成交.            
            // With these recover flags off, reports issued before this login are not asked for
            // again; only live reports reach OnRcvMessage.
            iTaiFexComFuture.AutoRecoverReport = false;
            iTaiFexComFuture.AutoRecoverReportForeign = false; // 回補海期回報, 成交

            // Blocks the caller until both sessions report a login outcome or three minutes pass.
            ConnectServer(true, true);
            #endregion
        }
        /// <summary>
        /// Starts both logins on their own long-running tasks, each after a one-second delay. The
        /// caller is then blocked while a third task polls iStatusCounter every 250 ms until it
        /// reaches 2. If the poller finishes in time and any login error was queued, the first
        /// error is thrown. If it does not finish within three minutes, the poller is cancelled and
        /// a TimeoutException is thrown.
        /// </summary>
        private static void ConnectServer(bool aConnectStock, bool aConnectFuture)
        {
            // 建立連線
            Interlocked.Exchange(ref iStatusCounter, 0);
            Task.Factory.StartNew(() =>
            {
                //資策會規定，登入相關的 API 呼叫頻率不能過密。
                TaskDelayModel.DelayAndWait(1000);

                // The outcome of this login is counted later: either OnGetStatus reports a
                // connection failure, or OnRcvMessageCore receives the login response packet.
                iTaiFexComStock.LoginDirect(HOST_ADDR_STOCK, 8000, UserId, Password, ' ');
            }, TaskCreationOptions.LongRunning);
            Task.Factory.StartNew(() =>
            {
                //資策會規定，登入相關的 API 呼叫頻率不能過密。
                TaskDelayModel.DelayAndWait(1000);

                iTaiFexComFuture.LoginDirect(HOST_ADDR_FUTRUE, 8000, UserId, Password, ' ');
            }, TaskCreationOptions.LongRunning);

            // A new source per attempt, so cancelling after a timeout only affects this attempt's
            // poller.
            iCancellationTokenSource = new CancellationTokenSource();
            var token = iCancellationTokenSource.Token;
            var waitLoginTask = Task.Factory.StartNew(() =>
            {
                // Exits when two outcomes have been counted. For example, one failure status plus
                // one login response also gives 2.
                while (iStatusCounter < 2)
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    TaskDelayModel.DelayAndWait(250);
                }
            }, TaskCreationOptions.LongRunning);

            var timeOut = TimeSpan.FromMinutes(3);
            // Wait returns false if the poller is still looping after three minutes.
            if (waitLoginTask.Wait(timeOut))
            {
                // A count of 2 only means both sessions answered. Whether login succeeded is
                // decided by whether any error text was queued.
                if (iAPIMessages.Count > 0)
                {
                    string errMsg = string.Empty;
                    if (iAPIMessages.TryDequeue(out errMsg))
                    {
                        string another = string.Empty;
                        // Drains the remaining messages so the next ConnectServer does not report
                        // stale errors from this attempt.
                        while(iAPIMessages.TryDequeue(out another))
                        {
                        }

                        throw new Exception(errMsg);
                    }
                    // Reached only if the queue emptied between the count check and the dequeue.
                    throw new Exception("凱基登入錯誤");
                }
            }
            else
            {
                // Ends the poller so it does not keep polling after the exception leaves this
                // method.
                iCancellationTokenSource.Cancel();
                throw new TimeoutException("凱基登入逾時，請確認\n1.憑證已安裝且未逾期\n2.已安裝憑證64位元IE瀏覽器元件");
            }
        }

        // 取的凱基提供的帳號資料
        public static List<AccountDetail> GetAccounts()
        {
            // Throws before Initialize has built the securities session. Both stock and futures
            // accounts are read from this session's Accounts text.
            if (iTaiFexComStock == null)
                throw new ArgumentNullException();

            List<AccountDetail> retVal = new List<AccountDetail>();
            // The Accounts text is read as newline-separated records of comma-separated fields:
            // branch, then account number, then a type letter.
            StringReader aStringReader = new System.IO.StringReader(iTaiFexComStock.Accounts);
            while (true)
            {
                string strLine = aStringReader.ReadLine();
                if (strLine == null)
                {
                    break;
                }

                AccountDetail acctDetail = new AccountDetail();

                string[] acct_arr = strLine.Split(',');
                // Records with fewer than ten fields are still added below, as an AccountDetail
                // left at its default values.
                if (acct_arr.Length >= 10)
                {
                    acctDetail.BranchID = acct_arr[0];
                    acctDetail.AccountNo = acct_arr[1];
                    acctDetail.Broker = Broker.KGI;

                    switch (acct_arr[2])
                    {
                        case "S":
                            // Remembered for QueryDayTradingType, which returns early without a
                            // stock branch. If there are several stock records, the last one wins.
                            StockBranchID = acctDetail.BranchID;
                            acctDetail.ProductType = ProductType.股票;
                            break;

                        case "F":
                            acctDetail.ProductType = ProductType.期貨;
                            break;

                        // Any other type letter leaves ProductType at its default, and the record
                        // is still added.
                        default:
                            break;
                    }
                }

                retVal.Add(acctDetail);

                // A futures account also serves options, so a clone tagged as options is added.
                // For example, a ten-field record with type F yields two entries, futures then
                // options, sharing the same branch and account number.
                if (acctDetail.ProductType == ProductType.期貨)
                {
                    acctDetail = acctDetail.Clone() as AccountDetail;
                    acctDetail.ProductType = ProductType.選擇權;
                    retVal.Add(acctDetail);
                }
            }

            return retVal;
        }

        /// <summary>
        /// Starts with MessageEventHandler, which only logs the text it receives.
        /// </summary>
        public static event Action<string> MessageEvent = MessageEventHandler;

        /// <summary>
        /// Classifies a session by whether its host name contains the text api. Such a session is
        /// treated as securities, any other TaiFexCom as futures, and a sender of another type as
        /// Unknow.
        /// </summary>
        private static ProductType GetProductType(object sender)
        {
            ProductType retVal = ProductType.Unknow;

            if (sender is TaiFexCom)
            {
                TaiFexCom tTaiFexCom = sender as TaiFexCom;
                if (tTaiFexCom.ServerHost.Contains("api"))
                {
                    retVal = ProductType.股票;
                }
                else
                {
                    retVal = ProductType.期貨;
                }
            }

            return retVal;
        }
        /// <summary>
        /// Status callback shared by both sessions. Connection errors, connection timeouts and
        /// refused IPs each queue a readable message and count as one login outcome for
        /// ConnectServer. A client-offline status starts a reconnect. Every other status is ignored
        /// here.
        /// </summary>
        private static void OnGetStatus(object sender, COM_STATUS staus, byte[] msg)
        {
            ProductType aProductType = GetProductType(sender);
            string strMsg = iEncoding.GetString(msg);

            switch (staus)
            {
                case COM_STATUS.CS_CONNECT_SUCCESS: // TCP 連接成功，等登入回應 (1503).
                    {
                        break;
                    }
                case COM_STATUS.CS_CONNECT_ERROR: // 與Server斷線.
                case COM_STATUS.CS_CONNECT_TIMEOUT: // 與Server連線逾時.
                    {
                        // IniLookup appends a description when the status text carries a known
                        // numeric code after a colon.
                        iAPIMessages.Enqueue(IniLookup(strMsg));
                        Interlocked.Increment(ref iStatusCounter);
                        break;
                    }
                case COM_STATUS.CS_GETMYIP:
                    {
                        strMsg = "伺服器" + iTaiFexComStock.ServerHost + ":" + iTaiFexComStock.ServerPort +
                               Environment.NewLine + "伺服器回應: [" + iEncoding.GetString(msg) + "]" +
                               Environment.NewLine + "本身為" + (iTaiFexComStock.isInternal ? "內" : "外") + "部 IP:" + iTaiFexComStock.MyIP;
                        break;
                    }
                case COM_STATUS.CS_IP_PERMISSION_DENY: // IP來源被拒絕.
                    {
                        iAPIMessages.Enqueue(IniLookup(strMsg));
                        // Counted as a login outcome so ConnectServer stops waiting and reports
                        // the queued text instead of timing out.
                        Interlocked.Increment(ref iStatusCounter);
                        break;
                    }
                case COM_STATUS.CS_IP_NOT_FOUND: // 依規定你無權從此地登入
                case COM_STATUS.CS_HEARTBEAT: // 心跳通知
                    break;
                case COM_STATUS.CS_CLIENT_OFFLINE: // 用戶在別的地方連線
                    iLogger.Info(strMsg);
                    // Schedules the reconnect on a background task, so this callback returns
                    // without waiting for the new login.
                    LoseConnectHandler();
                    break;
                case COM_STATUS.CS_LOGIN_FAIL: // 登入失敗
                case COM_STATUS.CS_SERVER_BUSY: // 伺服器忙碌中
                case COM_STATUS.CS_REPEATED_LOGIN: // 重複登入
                case COM_STATUS.CS_CLIENT_OFFLINE_BUSY: // 用戶在別的地方連線_$1伺服器忙碌中
                case COM_STATUS.CS_AUTHENTICATE_FAIL: // 登入認證失敗
                    break;
                case COM_STATUS.CS_RECOVER_SUCCESS: // 成功回補
                    {
                        Int64 pkt = System.BitConverter.ToInt64(msg, 0);
                        byte stat = msg[8];
                        break;
                    }
                default:
                    break;
            }
        }

        /// <summary>
        /// Each packet is appended as a continuation of the previous one. Packets from both
        /// sessions are therefore processed one at a time, in arrival order, off the callback
        /// thread. ContinueWith runs even when the previous step threw, so one failing packet does
        /// not block later ones.
        /// </summary>
        private static void OnRcvMessage(object sender, PackageBase package)
        {
            //收到各類回報訊息，依收到的順序處理
            lock (iFutureLocker)
            {
                iEventTask = (iEventTask ?? Task.CompletedTask).ContinueWith(t => { OnRcvMessageCore(sender, package); });
            }
        }
        /// <summary>
        /// Tail of the processing chain. It is null until the first packet arrives, and then a
        /// completed task starts the chain.
        /// </summary>
        public static Task iEventTask = null;

        /// <summary>
        /// Dispatches one packet on its DT type. Order and fill reports become an OrderResultModel
        /// and a TradingResponse passed to OnOrderResponse. Acknowledgements feed RequestKeyKeeper.
        /// Position replies refresh the shared lists and release a waiting balance query. Credit
        /// replies raise day-trading and margin notifications. The remaining types are only logged
        /// or ignored.
        /// </summary>
        private static void OnRcvMessageCore(object sender, PackageBase package)
        {
            DT aRspType = (DT)package.DT;
            string orderKey = string.Empty;
            System.DateTime aMsgTime;

            Margin margin = Margin.None;
            TradingResponse aTradingResponse = null;
            OrderResultModel orderResult = null;
            // Defaults for branches that do not set their own values; for example, margin stays
            // None for futures reports.
            OrderRespondType aRespondType = OrderRespondType.Cancel;

            switch (aRspType)
            {
                case DT.p001503: // 登入回應
                    P001503 p1503 = (P001503)(package);
                    // Any non-zero code is a failure. Its mapped text is queued so that
                    // ConnectServer throws it.
                    if (p1503.Code != 0)
                    {
                        iLogger.Info("登入失敗 CODE = " + p1503.Code + " " + iTaiFexComStock.GetMessageMap(p1503.Code));
                        iAPIMessages.Enqueue("凱基登入失敗 " + iTaiFexComStock.GetMessageMap(p1503.Code));
                    }
                    else
                    {
                        iLogger.Info("登入成功 ");
                    }
                    // Counted whether login succeeded or failed, so ConnectServer's wait can end
                    // either way.
                    Interlocked.Increment(ref iStatusCounter);
                    break;
                case DT.p002002: // 期貨委託(251) 回應
                    PT02002 p2002 = (PT02002)(package);
                    // Lets the caller match the server-assigned request id to the client order key
                    // CNT.
                    RequestKeyKeeper?.Invoke(p2002.CNT, p2002.RequestId.ToString());
                    break;

                case DT.p002010: // 期貨委託回報
                    PT02010 p2010 = (PT02010)(package);
                    StringBuilder sb2010 = new StringBuilder();
                    sb2010.AppendFormat("OrderFunc={0},", p2010.OrderFunc);
                    sb2010.AppendFormat("FrontOffice={0},", p2010.FrontOffice);
                    sb2010.AppendFormat("BrokerID={0},", p2010.BrokerId);
                    sb2010.AppendFormat("Account={0},", p2010.Account);
                    sb2010.AppendFormat("OrderNo={0},", p2010.OrderNo);
                    sb2010.AppendFormat("TradeDate={0},", p2010.TradeDate);
                    sb2010.AppendFormat("ReportTime={0},", p2010.ReportTime);
                    sb2010.AppendFormat("ClientOrderTime={0},", p2010.ClientOrderTime);
                    sb2010.AppendFormat("WebID={0},", p2010.WebID);
                    sb2010.AppendFormat("CNT={0},", p2010.CNT);
                    sb2010.AppendFormat("TimeInForce={0},", p2010.TimeInForce);
                    sb2010.AppendFormat("Symbol={0},", p2010.Symbol);
                    sb2010.AppendFormat("Side={0},", p2010.Side);
                    sb2010.AppendFormat("PriceMark={0},", p2010.PriceMark);
                    sb2010.AppendFormat("Price={0},", p2010.Price);
                    sb2010.AppendFormat("PositionEffect={0},", p2010.PositionEffect);
                    sb2010.AppendFormat("BeforeQty={0},", p2010.BeforeQty);
                    sb2010.AppendFormat("AfterQty={0},", p2010.AfterQty);
                    sb2010.AppendFormat("Code={0},", p2010.Code);
                    sb2010.AppendFormat("ErrMsg={0},", p2010.ErrMsg);
                    sb2010.AppendFormat("Trader={0}", p2010.Trader);
                    // The futures order report is logged as one comma-separated line before it is
                    // interpreted.
                    iLogger.Info(sb2010.ToString());
                    orderKey = string.Empty;
                    if (p2010.OrderFunc == 'I')
                    {
                        aRespondType = OrderRespondType.Accept;
                        orderKey = p2010.CNT;
                        iOrderNoBookKeeper.TryAdd(orderKey, p2010.WebID + ";" + p2010.CNT + ";" + p2010.OrderNo);
                    }
                    else if (p2010.OrderFunc == 'D')
                    {
                        // D marks a deletion. The key is reported, but the bookkeeping entry is
                        // left in place.
                        aRespondType = OrderRespondType.Cancel;
                        orderKey = p2010.CNT;
                    }
                    else
                        aRespondType = OrderRespondType.Error;

                    // A blank ErrMsg gives status 0 and any text gives 999. For example, an accept
                    // with an empty ErrMsg yields StatusCode 0.
                    aTradingResponse = new TradingResponse(p2010.ErrMsg, 999)
                    {
                        SeqNumber = orderKey,
                        StatusCode = string.IsNullOrWhiteSpace(p2010.ErrMsg) ? 0 : 999
                    };
                    // The trade date and report time strings are combined into one timestamp, used
                    // as both the creation time and the trade time.
                    aMsgTime = TCommonUtility.ParseDateTime(p2010.TradeDate, p2010.ReportTime);
                    // Quantity is the quantity after the change and Price is the order price.
                    // int.Parse and decimal.Parse throw on non-numeric text, which only faults
                    // this step of the chain. MsgNo is the local clock to the millisecond, not a
                    // server value.
                    orderResult = new OrderResultModel()
                    {
                        StockId = KGIIdToCapitalIdConverter.StockIdConvertBack(p2010.Symbol),
                        OrderKey = orderKey,
                        OrderNo = p2010.OrderNo,
                        Quantity = int.Parse(p2010.AfterQty),
                        Price = decimal.Parse(p2010.Price),
                        TradingWay = (p2010.Side == 'B') ? TradingWay.Buy : TradingWay.Sell,
                        AccountNo = p2010.Account,
                        CreateTime = aMsgTime,
                        TradeDate = aMsgTime,
                        MsgNo = DateTime.Now.ToString("yyyyMMddHHmmssfff"),
                        ExecutionNo = p2010.OrderNo,
                        RespondType = aRespondType,
                        Agent = p2010.WebID,
                        ProductType = ProductType.期貨,
                    };
                    // Accepts, cancels and errors all go through the same event and are told apart
                    // by the respond type.
                    OnOrderResponse(orderResult, aRespondType, aTradingResponse);
                    break;

                case DT.p002011: // 期貨成交回報
                    PT02011 p2011 = (PT02011)(package);
                    StringBuilder sb2011 = new StringBuilder();
                    sb2011.AppendFormat("OrderFunc={0},", p2011.OrderFunc);
                    sb2011.AppendFormat("FrontOffice={0},", p2011.FrontOffice);
                    sb2011.AppendFormat("BrokerID={0},", p2011.BrokerId);
                    sb2011.AppendFormat("Account={0},", p2011.Account);
                    sb2011.AppendFormat("OrderNo={0},", p2011.OrderNo);
                    sb2011.AppendFormat("TradeDate={0},", p2011.TradeDate);
                    sb2011.AppendFormat("ReportTime={0},", p2011.ReportTime);
                    sb2011.AppendFormat("WebID={0},", p2011.WebID);
                    sb2011.AppendFormat("CNT={0},", p2011.CNT);
                    sb2011.AppendFormat("Symbol={0},", p2011.Symbol);
                    sb2011.AppendFormat("Side={0},", p2011.Side);
                    sb2011.AppendFormat("Market={0},", p2011.Market);
                    sb2011.AppendFormat("DealPrice={0},", p2011.DealPrice);
                    sb2011.AppendFormat("DealQty={0},", p2011.DealQty);
                    sb2011.AppendFormat("CumQty={0},", p2011.CumQty);
                    sb2011.AppendFormat("LeaveQty={0},", p2011.LeaveQty);
                    sb2011.AppendFormat("MarketNo={0},", p2011.MarketNo);
                    sb2011.AppendFormat("Symbol1={0},", p2011.Symbol1);
                    sb2011.AppendFormat("DealPrice1={0},", p2011.DealPrice1);
                    sb2011.AppendFormat("Qty1={0},", p2011.Qty1);
                    sb2011.AppendFormat("BS1={0},", p2011.BS1);
                    sb2011.AppendFormat("Symbol2={0},", p2011.Symbol2);
                    sb2011.AppendFormat("DealPrice2={0},", p2011.DealPrice2);
                    sb2011.AppendFormat("Qty2={0},", p2011.Qty2);
                    sb2011.AppendFormat("BS2={0},", p2011.BS2);
                    sb2011.AppendFormat("Trader={0}", p2011.Trader);

                    iLogger.Info(sb2011.ToString());

                    // Futures fills are always reported as Sold with status 0, keyed by CNT like
                    // the order report, so subscribers can relate fills to the order.
                    aRespondType = OrderRespondType.Sold;
                    orderKey = p2011.CNT;
                    aTradingResponse = new TradingResponse("0", 999)
                    {
                        SeqNumber = orderKey,
                        StatusCode = 0
                    };
                    aMsgTime = TCommonUtility.ParseDateTime(p2011.TradeDate, p2011.ReportTime);
                    // Quantity and price come from this fill's DealQty and DealPrice, not from the
                    // cumulative or leg fields that are only logged.
                    orderResult = new OrderResultModel()
                    {
                        StockId = KGIIdToCapitalIdConverter.StockIdConvertBack(p2011.Symbol),
                        OrderKey = orderKey,
                        OrderNo = p2011.OrderNo,
                        Quantity = int.Parse(p2011.DealQty),
                        Price = decimal.Parse(p2011.DealPrice),
                        TradingWay = (p2011.Side == 'B') ? TradingWay.Buy : TradingWay.Sell,
                        AccountNo = p2011.Account,
                        CreateTime = aMsgTime,
                        TradeDate = aMsgTime,
                        MsgNo = DateTime.Now.ToString("yyyyMMddHHmmssfff"),
                        ExecutionNo = p2011.OrderNo,
                        RespondType = aRespondType,
                        Agent = p2011.WebID,
                        ProductType = ProductType.期貨
                    };
                    OnOrderResponse(orderResult, aRespondType, aTradingResponse);
                    break;

                case DT.p004002: //證券新單委託回應
                    PT04002 p4002 = (PT04002)(package);
                    // Same acknowledgement pairing as for futures orders, here for a new
                    // securities order.
                    RequestKeyKeeper?.Invoke(p4002.CNT, p4002.RequestId.ToString());
                    break;

                case DT.p004010: // 新單委託回報
                    PT04010 p4010 = (PT04010)(package);
                    p4010.ToLog();

                    StringBuilder sb4010 = new StringBuilder();
                    sb4010.AppendLine(string.Format("------{0}------", p4010.DT.ToString()));
                    sb4010.AppendLine(string.Format("OrderFunc={0},", p4010.OrderFunc.ToString()));
                    sb4010.AppendLine(string.Format("BrokerID={0},", p4010.BrokerId));
                    sb4010.AppendLine(string.Format("Account={0},", p4010.Account));
                    sb4010.AppendLine(string.Format("SubAccount={0},", p4010.SubAccount));
                    sb4010.AppendLine(string.Format("OmniAccount={0},", p4010.OmniAccount));
                    sb4010.AppendLine(string.Format("AgentId={0},", p4010.AgentId));
                    sb4010.AppendLine(string.Format("OrderNo={0},", p4010.OrderNo));
                    sb4010.AppendLine(string.Format("TradeDate={0},", p4010.TradeDate));
                    sb4010.AppendLine(string.Format("ReportTime={0},", p4010.ReportTime));
                    sb4010.AppendLine(string.Format("ClientOrderTime={0},", p4010.ClientOrderTime));
                    sb4010.AppendLine(string.Format("StockID={0},", p4010.StockID));
                    sb4010.AppendLine(string.Format("CNT={0},", p4010.CNT));
                    sb4010.AppendLine(string.Format("Channel={0},", p4010.Channel.ToString()));
                    sb4010.AppendLine(string.Format("Market={0},", p4010.Market.ToString()));
                    sb4010.AppendLine(string.Format("Side={0},", p4010.Side.ToString()));
                    sb4010.AppendLine(string.Format("OrdLot={0},", p4010.OrdLot.ToString()));
                    sb4010.AppendLine(string.Format("OrdClass={0},", p4010.OrdClass.ToString()));
                    sb4010.AppendLine(string.Format("Price={0},", p4010.Price));
                    sb4010.AppendLine(string.Format("BeforeQty={0},", p4010.BeforeQty));
                    sb4010.AppendLine(string.Format("AfterQty={0},", p4010.AfterQty));
                    sb4010.AppendLine(string.Format("ErrCode={0},", p4010.ErrCode));
                    sb4010.AppendLine(string.Format("ErrMsg={0},", p4010.ErrMsg));
                    sb4010.AppendLine(string.Format("ReportTimeN={0},", p4010.ReportTimeN));
                    sb4010.AppendLine(string.Format("ClientOrderTimeN={0},", p4010.ClientOrderTimeN));
                    sb4010.AppendLine(string.Format("CNTN={0},", p4010.CNTN));
                    sb4010.AppendLine(string.Format("ChannelN={0},", p4010.ChannelN.ToString()));
                    sb4010.AppendLine(string.Format("PriceFlagN={0},", p4010.PriceFlagN.ToString()));
                    sb4010.AppendLine(string.Format("TimeInForceN={0},", p4010.TimeInForceN.ToString()));
                    sb4010.AppendLine(string.Format("PriceN={0},", p4010.PriceN));
                    sb4010.AppendLine(string.Format("Qty={0},", p4010.Qty));
                    sb4010.AppendLine(string.Format("BeforeQtyN={0},", p4010.BeforeQtyN));
                    sb4010.AppendLine(string.Format("AfterQtyN={0},", p4010.AfterQtyN));
                    // OrdClass 3 maps to margin trading and 4 to short selling. Any other class
                    // leaves Margin at None, which is read as cash.
                    switch (p4010.OrdClass)
                    {
                        case '3':
                            margin = Margin.MarginTrading;
                            break;
                        case '4':
                            margin = Margin.ShortSelling;
                            break;
                    }

                    orderKey = string.Empty;
                    switch (p4010.OrderFunc)
                    {
                        case 'I':
                            aRespondType = OrderRespondType.Accept;
                            orderKey = p4010.CNTN;
                            // Stock entries store only the order number, unlike the three-part
                            // futures entries. SendOrderStock passes this number back as the order
                            // property of a cancel.
                            iOrderNoBookKeeper.TryAdd(orderKey, p4010.OrderNo);
                            break;

                        case 'D':
                            aRespondType = OrderRespondType.Cancel;
                            orderKey = p4010.CNTN;
                            try
                            {
                                // The cancel report's key is found by searching the stored values
                                // for its order number. First throws when there is no match, and
                                // the catch logs this and keeps CNTN as the key.
                                orderKey = iOrderNoBookKeeper.First(x => x.Value == p4010.OrderNo).Key;
                            }
                            catch (Exception e1)
                            {
                                iLogger.Error("刪單回報查無委託書號 " + p4010.OrderNo + " " + e1.Message);
                            }

                            break;

                        default:
                            aRespondType = OrderRespondType.Error;
                            break;
                    }

                    aTradingResponse = new TradingResponse(p4010.ErrMsg, 999)
                    {
                        SeqNumber = orderKey,
                        StatusCode = string.IsNullOrWhiteSpace(p4010.ErrMsg) ? 0 : 999
                    };
                    aMsgTime = TCommonUtility.ParseDateTime(p4010.TradeDate, p4010.ReportTime);
                    // StockID is used exactly as received, whereas the futures reports convert
                    // their symbol. Quantity comes from Qty rather than BeforeQty or AfterQty.
                    orderResult = new OrderResultModel()
                    {
                        StockId = p4010.StockID,
                        OrderKey = orderKey,
                        OrderNo = p4010.OrderNo,
                        Quantity = int.Parse(p4010.Qty),
                        Price = decimal.Parse(p4010.Price),
                        TradingWay = (p4010.Side == 'B') ? TradingWay.Buy : TradingWay.Sell,
                        Margin = margin,
                        AccountNo = p4010.Account,
                        CreateTime = aMsgTime,
                        TradeDate = aMsgTime,
                        MsgNo = DateTime.Now.ToString("yyyyMMddHHmmssfff"),
                        ExecutionNo = p4010.OrderNo,
                        RespondType = aRespondType,
                        Agent = p4010.AgentId,
                        ProductType = ProductType.股票,
                    };
                    OnOrderResponse(orderResult, aRespondType, aTradingResponse);
                    break;

                case DT.p004011: // 新單成交回報
                    PT04011 p4011 = (PT04011)(package);
                    p4011.ToLog();
                    StringBuilder sb4011 = new StringBuilder();
                    sb4011.AppendLine(string.Format("------{0}------", p4011.DT.ToString()));
                    sb4011.AppendLine(string.Format("OrderFunc={0},", p4011.OrderFunc.ToString()));
                    sb4011.AppendLine(string.Format("BrokerID={0},", p4011.BrokerId));
                    sb4011.AppendLine(string.Format("Account={0},", p4011.Account));
                    sb4011.AppendLine(string.Format("SubAccount={0},", p4011.SubAccount));
                    sb4011.AppendLine(string.Format("OmniAccount={0},", p4011.OmniAccount));
                    sb4011.AppendLine(string.Format("AgentId={0},", p4011.AgentId));
                    sb4011.AppendLine(string.Format("OrderNo={0},", p4011.OrderNo));
                    sb4011.AppendLine(string.Format("TradeDate={0},", p4011.TradeDate));
                    sb4011.AppendLine(string.Format("ReportTime={0},", p4011.ReportTime));
                    sb4011.AppendLine(string.Format("CNT={0},", p4011.CNT));
                    sb4011.AppendLine(string.Format("Channel={0},", p4011.Channel.ToString()));
                    sb4011.AppendLine(string.Format("Market={0},", p4011.Market.ToString()));
                    sb4011.AppendLine(string.Format("StockID={0},", p4011.StockID));
                    sb4011.AppendLine(string.Format("Side={0},", p4011.Side.ToString()));
                    sb4011.AppendLine(string.Format("OrdLot={0},", p4011.OrdLot.ToString()));
                    sb4011.AppendLine(string.Format("OrdClass={0},", p4011.OrdClass.ToString()));
                    sb4011.AppendLine(string.Format("Price={0},", p4011.Price));
                    sb4011.AppendLine(string.Format("DealQty={0},", p4011.DealQty));
                    sb4011.AppendLine(string.Format("MarketNo={0},", p4011.MarketNo));
                    sb4011.AppendLine(string.Format("ReportTimeN={0},", p4011.ReportTimeN));
                    sb4011.AppendLine(string.Format("CNTN={0},", p4011.CNTN));
                    sb4011.AppendLine(string.Format("ChannelN={0},", p4011.ChannelN.ToString()));
                    sb4011.AppendLine(string.Format("PriceFlagN={0},", p4011.PriceFlagN.ToString()));
                    sb4011.AppendLine(string.Format("TimeInForceN={0},", p4011.TimeInForceN.ToString()));
                    sb4011.AppendLine(string.Format("PriceN={0},", p4011.PriceN));
                    sb4011.AppendLine(string.Format("DealQtyN={0},", p4011.DealQtyN));
                    sb4011.AppendLine(string.Format("AvgPriceN={0},", p4011.AvgPriceN));
                    sb4011.AppendLine(string.Format("SumQtyN={0},", p4011.SumQtyN));
                    sb4011.AppendLine(string.Format("MarketNoN={0},", p4011.MarketNoN));

                    // A stock fill is keyed by CNTN, the same key the accept report stored. It is
                    // priced from Price, with DealQty as the quantity of this fill.
                    aRespondType = OrderRespondType.Sold;
                    switch (p4011.OrdClass)
                    {
                        case '3':
                            margin = Margin.MarginTrading;
                            break;
                        case '4':
                            margin = Margin.ShortSelling;
                            break;
                    }
                    aTradingResponse = new TradingResponse(string.Empty, 999)
                    {
                        SeqNumber = p4011.CNTN,
                        StatusCode = 0
                    };
                    aMsgTime = TCommonUtility.ParseDateTime(p4011.TradeDate, p4011.ReportTime);
                    orderResult = new OrderResultModel()
                    {
                        StockId = p4011.StockID,
                        OrderKey = p4011.CNTN,
                        OrderNo = p4011.OrderNo,
                        Quantity = int.Parse(p4011.DealQty),
                        Price = decimal.Parse(p4011.Price),
                        TradingWay = (p4011.Side == 'B') ? TradingWay.Buy : TradingWay.Sell,
                        Margin = margin,
                        AccountNo = p4011.Account,
                        CreateTime = aMsgTime,
                        TradeDate = aMsgTime,
                        MsgNo = DateTime.Now.ToString("yyyyMMddHHmmssfff"),
                        ExecutionNo = p4011.OrderNo,
                        RespondType = aRespondType,
                        Agent = p4011.AgentId,
                        ProductType = ProductType.股票,
                    };
                    OnOrderResponse(orderResult, aRespondType, aTradingResponse);
                    break;

                case DT.p004302: //總計查詢證券帳號庫存總表回應
                    PT04302 p4302 = (PT04302)(package);
                    // Summary replies are only logged with their code and row counts; they change
                    // no state.
                    iLogger.Info("RCV 4302 [" + p4302.Code + "][" + p4302.CodeDesc + "][ 筆數:" + p4302.Rows1 + " , " + p4302.Rows2 + "]");
                    break;

                case DT.p004304: //回應查詢證券帳號未實現總表(FIFO) 
                    PT04304 p4304 = (PT04304)(package);
                    iLogger.Info("RCV 4304 " + p4304.BrokerID + " - " + p4304.Account + "[" + p4304.Code + "][" + p4304.CodeDesc + "][ 筆數:" + p4304.Rows + "]");
                    break;

                case DT.p004306: //回應查詢證券帳號淨額庫存總表 
                    PT04306 p4306 = (PT04306)(package);
                    iLogger.Info("RCV 4306 " + p4306.BrokerID + " - " + p4306.Account + "[" + p4306.Code + "][" + p4306.CodeDesc + "][ 筆數:" + p4306.Rows + "]");
                    break;

                case DT.p004308: //回應證券帳號庫存明細 
                    PT04308 p4308 = (PT04308)(package);
                    iLogger.Info("RCV 4308 " + p4308.BrokerID + " - " + p4308.Account + "[" + p4308.Code + "][" + p4308.CodeDesc + "][ 筆數:" + p4308.Rows + "]");

                    // Cleared before the code check. A failed reply therefore empties the list and
                    // releases no waiting query, and that query then times out.
                    list4308.Clear();
                    if (p4308.Code == 0)
                    {
                        list4308.AddRange(p4308.Detail);
                        // Subscribers learn which list changed from the packet type passed in.
                        OpenPositionsReadyEvent(DT.p004308);
                        // Releases QueryStockBalance, or QueryFutureBalance if that is the one
                        // currently waiting on the same event.
                        iAutoResetEvent.Set();
                    }
                    break;

                case DT.p004310: //回應當日證券帳號已實現明細
                    PT04310 p4310 = (PT04310)(package);
                    break;

                case DT.p004312: //回應證券帳號已成交明細
                    PT04312 p4312 = (PT04312)(package);
                    // Paged replies: errors are logged for every page, but successes only when
                    // NowCount reaches TotalCount, that is, on the last page.
                    if (p4312.Code != 0)
                        iLogger.Info("RCV 4312 " + p4312.BrokerID + " - " + p4312.Account + "[" + p4312.Code + "][" + p4312.CodeDesc + "]");
                    else if (p4312.NowCount == p4312.TotalCount)
                        iLogger.Info("RCV 4312 [" + p4312.Code + "][" + p4312.CodeDesc + "][ 筆數:" + p4312.NowCount + "/" + p4312.TotalCount + "]");
                    break;

                case DT.p004314: //回應證券帳號委託回報
                    PT04314 p4314 = (PT04314)(package);
                    if (p4314.Code != 0)
                        iLogger.Info("RCV 4314 " + p4314.BrokerID + " - " + p4314.Account + "[" + p4314.Code + "][" + p4314.CodeDesc + "]");
                    else if (p4314.NowCount == p4314.TotalCount)
                        iLogger.Info("RCV 4314 [" + p4314.Code + "][" + p4314.CodeDesc + "][ 筆數:" + p4314.NowCount + "/" + p4314.TotalCount + "]");
                    break;

                case DT.p005002: // PUB 13
                    PT05002 p5002 = (PT05002)(package);
                    // Both publication packets are logged through their own ToLog text without
                    // further handling.
                    iLogger.Info(p5002.ToLog());
                    break;

                case DT.p005003: // PUB 14
                    PT05003 p5003 = (PT05003)(package);
                    iLogger.Info(p5003.ToLog());
                    break;

                case DT.p006002: // 海期委託回應
                    PT06002 pT06002 = (PT06002)package;
                    RequestKeyKeeper?.Invoke(pT06002.CNT, pT06002.RequestId.ToString());
                    break;

                case DT.p004031:
                    P004031 p004031 = (P004031)(package);
                    StringBuilder sb = new StringBuilder();
                    sb.Append(p004031.RequestId + " ");
                    sb.Append(p004031.Webid + " ");
                    sb.Append(p004031.TCode + " ");
                    sb.Append(p004031.BrokerId + " ");
                    sb.Append(p004031.Account + " ");
                    sb.Append(p004031.StockNO + " ");
                    sb.Append(p004031.ApplyQTY + " ");
                    sb.Append(p004031.ReplyQTY + " ");
                    sb.Append(p004031.ApplyDate + " ");
                    sb.Append(p004031.ApplyTime + " ");
                    sb.Append(p004031.ReplyTime + " ");
                    sb.Append(p004031.Seqno + " ");
                    sb.Append(p004031.ErrCode + " ");
                    sb.Append(p004031.ErrMsg);
                    break;

                case DT.p004033:
                    P004033 p004033 = (P004033)package;
                    string[] fields = new string[] {
                                                p004033.ErrCode ,p004033.ErrMsg ,p004033.StockNO,p004033.StockName ,
                                                p004033.Source ,p004033.DealStatus ,p004033.MarginStatus ,p004033.ShortStatus ,
                                                p004033.Market ,p004033.StockType ,p004033.TransType ,p004033.MarginDateB ,
                                                p004033.MarginDateE ,p004033.ShortDateB ,p004033.ShortDateE ,p004033.StopMark ,
                                                p004033.MarignQty ,p004033.ShortQty ,p004033.HPercent ,p004033.LPercent ,
                                                p004033.DepositRate ,p004033.MarkM ,p004033.MarkT ,p004033.ShortLastDate ,
                                                p004033.MarginRate ,p004033.ShortRate ,p004033.BrokerWarn ,p004033.DTCode ,
                                                p004033.MarketControl ,p004033.PGCL ,p004033.TradeUnit ,p004033.TradeUT2 ,
                                                p004033.Currency ,p004033.CurrName
                                                };
                    DayTradingType aDayTradingType = DayTradingType.Unavailable;
                    // N, X and Y map to the three day-trading kinds. Any other code keeps
                    // Unavailable.
                    switch (p004033.DTCode)
                    {
                        case "N":
                            aDayTradingType = DayTradingType.Unavailable;
                            break;
                        case "X":
                            aDayTradingType = DayTradingType.Available;
                            break;
                        case "Y":
                            aDayTradingType = DayTradingType.BuyThanSell;
                            break;
                    }
                    // The quote side is told about day-trading availability before margin
                    // subscribers are notified.
                    LibraryKGIQuote.OnDayTradingTypeNotify(new DayTradingTypeNotify(p004033.StockNO, aDayTradingType));
                    // An unlimited margin quantity is shown as an infinity sign; every other
                    // quantity is passed through as text, as is ShortQty.
                    OnMarginQtyInfoEvent(new Core.Interfaces.StockMarginInfo()
                    {
                        StockId = p004033.StockNO,
                        DisplayName = p004033.StockName,
                        MarginQty = (p004033.MarignQty.Equals("不限")) ? "∞" : p004033.MarignQty,
                        ShortQty = p004033.ShortQty,
                        ProductType = ProductType.股票,
                        Margin = Margin.MarginDayTrade
                    });
                    break;

                case DT.p001614:
                    P001614 p001614 = (P001614)package;
                    break;

                case DT.p001616:
                    P001616 m1616 = (P001616)package;
                    // Same refresh rule as the inventory list: the list is cleared first, then
                    // filled and signalled only when the code is 0.
                    list1616.Clear();
                    if (m1616.Code == 0)
                    {
                        list1616.AddRange(m1616.p001616_2);
                        // Setting the shared event also releases a stock balance query if one is
                        // waiting instead.
                        OpenPositionsReadyEvent(DT.p001616);
                        iAutoResetEvent.Set();
                    }
                    break;

                case DT.p001618:
                    P001618 p001618 = (P001618)package;
                    break;

                case DT.p001624:     //下單後確認
                    P001624 p001624 = (P001624)package;
                    break;

                case DT.p001626:     //成交回報
                    P001626 p001626 = (P001626)package;
                    break;

                case DT.p001628: //IOC,FOK取消
                    P001628 p001628 = (P001628)package;
                    break;

                case DT.p001631: // 期交所連線狀態
                    P001631 p001631 = (P001631)package;
                    break;

                case DT.p001635: // 回補(PT82002)查詢API已啟用的商品
                    P001635 p001635 = (P001635)package;
                    break;

                case DT.p001643: // 回補(PT82006)查詢下單帳號設定
                    P001643 p001643 = (P001643)package;
                    break;

                case DT.p001645: // 當日外期帳號未平倉明細
                    P001645 p001645 = (P001645)package;
                    break;

                case DT.p001647: // 當日外期帳號未平倉總表
                    P001647 p001647 = (P001647)package;
                    break;

                default:
                    break;
            }
        }

        private static void OnRcvServerTime(object sender, DateTime serverTime, int ConnQuality)
        {
        }

        /// <summary>
        /// Only logs the start and end of report recovery per topic, and adds the count when the
        /// end status carries a non-zero count.
        /// </summary>
        private static void OnRecoverStatus(object sender, string Topic, RECOVER_STATUS status, uint RecoverCount)
        {
            TaiFexCom aSender = (TaiFexCom)(sender);
            switch (status)
            {
                case RECOVER_STATUS.RecoverBegin: // 開始回補
                    iLogger.Info(string.Format("開始回補 Topic:[{0}]", Topic));
                    break;

                case RECOVER_STATUS.RecoverEnd: // 結束回補
                    if (RecoverCount == 0)
                        iLogger.Info(string.Format("結束回補 Topic:[{0}]", Topic));
                    else
                        iLogger.Info(string.Format("結束回補 Topic:[{0} 筆數:{1}]", Topic, RecoverCount));
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Requests the stock inventory summary and detail, then blocks up to one second for a
        /// position reply to set iAutoResetEvent, and throws TimeoutException otherwise. Without a
        /// stock account it logs and returns without querying or waiting.
        /// </summary>
        public static void QueryStockBalance(List<AccountDetail> aTradeAccounts)
        {
            // Reset first so that a signal left from an earlier reply cannot satisfy this wait.
            iAutoResetEvent.Reset();

            var accountDetail = AccountDetail.GetAccountByType(aTradeAccounts, ProductType.股票);
            if (accountDetail == null)
            {
                iLogger.Error(string.Format("{0} 無{1}帳號", nameof(QueryStockBalance), ProductType.股票));
                return;
            }
            iTaiFexComStock.RetrieveWsInventorySum("A", accountDetail.BranchID, accountDetail.AccountNo, string.Empty);
            // Only the detail reply sets the event; the summary reply is only logged.
            iTaiFexComStock.RetrieveWsInventory("D", accountDetail.BranchID, accountDetail.AccountNo, string.Empty, "A");

            // The futures position reply sets the same event, so either reply ends this wait.
            if (!iAutoResetEvent.WaitOne(1000))
            {
                throw new TimeoutException(string.Format("{0}查詢逾時", ProductType.股票));
            }
        }

        /// <summary>
        /// Asks the futures session for the position list and blocks up to one second for the reply
        /// that refreshes list1616. It returns without waiting when no futures account exists.
        /// </summary>
        public static void QueryFutureBalance(List<AccountDetail> aTradeAccounts)
        {
            iAutoResetEvent.Reset();

            var accountDetail = AccountDetail.GetAccountByType(aTradeAccounts, ProductType.期貨);
            if (accountDetail == null)
            {
                iLogger.Error(string.Format("{0} 無{1}帳號", nameof(QueryFutureBalance), ProductType.期貨));
                return;
            }
            // An empty foreign-futures account is passed to the request, and that empty value is
            // what gets logged.
            string strAccount = string.Empty;
            iLogger.Info(strAccount);
            iTaiFexComFuture.RetrivePositionSum("I", accountDetail.BranchID, accountDetail.AccountNo, "", strAccount);

            if (!iAutoResetEvent.WaitOne(1000))
            {
                throw new TimeoutException(string.Format("{0}查詢逾時", ProductType.期貨));
            }
        }

        /// <summary>
        /// Builds and sends one securities order. An empty aCancelKey means a new order, whose
        /// price type, time in force and class come from the order. A non-empty key must be found
        /// in iOrderNoBookKeeper, and its stored order number is sent as the order property of a
        /// cancel. The response's SeqNumber is the request id and its StatusCode the send result,
        /// where 0 means accepted for sending.
        /// </summary>
        public static TradingResponse SendOrderStock(TradingOrder aTradingOrder, List<AccountDetail> aTradeAccounts, string aCancelKey = "")
        {
            TradingResponse aTradingResponse = new TradingResponse("SendOrderStock", 999);

            AccountDetail tradeAccount = AccountDetail.GetAccountByType(aTradeAccounts, aTradingOrder.ProductType);
            if (tradeAccount == null)
            {
                // With no matching account it returns status 999 and this message instead of
                // throwing.
                aTradingResponse.StatusMessage = string.Format("無{0}商品下單帳號，帳號共{1}組。", aTradingOrder.ProductType, aTradeAccounts.Count);
                return aTradingResponse;
            }

            #region dev20201020
            Int64 iRequestId;

            Security_OrdType aOrdType = Security_OrdType.METHOD_NEW_ORDER;
            Security_Lot aLot = Security_Lot.LOT_TYPE_COMMON_LOT;	                //*  整張、零股
            Security_Class aClass = Security_Class.CLASS_CASH;						//*  現股、融資、融券、先賣後買、無券借賣
            Security_PriceFlag aPriceFlag = Security_PriceFlag.Limit_Price;			//*  一般、當盤成交價格、平盤下限價格、平盤下限價格(漲跌停)、平盤下限價格(開盤前競價用)、跌停價格(開盤前競價用)

            SIDE_FLAG aSide = aTradingOrder.TradingWay == TradingWay.Buy ? SIDE_FLAG.SIDE_BUY : SIDE_FLAG.SIDE_SELL;	                            //*  買賣別 (1.買 2.賣)
            TIME_IN_FORCE aTimeInForce = TIME_IN_FORCE.TIME_IN_FORCE_COMMON;		//*  ROD IOC FOK
            string aOrdProp = string.Empty;

            decimal aPrice;
            aPrice = 0;
            if (string.IsNullOrWhiteSpace(aCancelKey))
            {
                aOrdType = Security_OrdType.METHOD_NEW_ORDER;
                aLot = Security_Lot.LOT_TYPE_COMMON_LOT;	                //*  整張、零股
                aPriceFlag = Security_PriceFlag.Limit_Price;			//*  一般、當盤成交價格、平盤下限價格、平盤下限價格(漲跌停)、平盤下限價格(開盤前競價用)、跌停價格(開盤前競價用)
                aTimeInForce = TIME_IN_FORCE.TIME_IN_FORCE_COMMON;		//*  ROD IOC FOK

                // Market restrictions are sent fill-or-kill at the last price with price 0. Every
                // other restriction, including limit day trade, sends the order's price as a limit
                // with the common time in force.
                switch (aTradingOrder.Restriction)
                {
                    case TradingRestriction.MarketPrice:
                    case TradingRestriction.MarketPriceDayTrade:
                        aTimeInForce = TIME_IN_FORCE.TIME_IN_FORCE_FOK;
                        aPriceFlag = Security_PriceFlag.Last_Price;
                        aPrice = 0;
                        break;
                    case TradingRestriction.LimitPriceDayTrade:
                    default:
                        aTimeInForce = TIME_IN_FORCE.TIME_IN_FORCE_COMMON;
                        aPriceFlag = Security_PriceFlag.Limit_Price;
                        aPrice = aTradingOrder.Price;
                        break;
                }

                // Margin takes precedence over Command. Margin and short-selling classes come from
                // Margin, and only otherwise does a Short command choose covered short. Everything
                // else is cash.
                switch (aTradingOrder.Margin)/* 下單類別( -> OrdClass =min(aTradingOrder.Margin,aTradingOrder.Command))*/
                {
                    case Margin.MarginTrading:
                        aClass = Security_Class.CLASS_MARGIN;
                        break;
                    case Margin.ShortSelling:
                        aClass = Security_Class.CLASS_SHORT;
                        break;
                    default:
                        switch (aTradingOrder.Command)
                        {
                            case TradingCommand.Short:
                                aClass = Security_Class.COVERED_SHORT;
                                break;
                            case TradingCommand.Long:
                            case TradingCommand.CoverShort:
                            default:
                                aClass = Security_Class.CLASS_CASH;
                                break;
                        }
                        break;
                }
            }
            else if (iOrderNoBookKeeper.TryGetValue(aCancelKey, out aOrdProp))
            {
                // A cancel keeps the lot, class and price flag declared above, sends price 0, and
                // changes only the order type and the order property.
                aOrdType = Security_OrdType.METHOD_CANCEL; // 刪單
            }
            else
            {
                // TradingResponse is thrown as an exception when the cancel key is unknown.
                throw new TradingResponse("查無刪單資訊", 999);
            }

            string strMarket = string.Empty;
            String strPriceType = "";// market order type
            // The request id is fetched per send and returned to the caller, even when the send
            // fails below.
            iRequestId =   iTaiFexComStock.GetRequestId();
            aTradingResponse.SeqNumber = iRequestId.ToString();
            // The stock id is sent only for stock products; otherwise an empty symbol goes out.
            long result =  iTaiFexComStock.SecurityOrder(iRequestId, aOrdType, aLot, aClass, tradeAccount.BranchID, tradeAccount.AccountNo,
                                    aTradingOrder.ProductType == ProductType.股票 ? aTradingOrder.StockId : string.Empty, 
                                    aSide,(ushort)aTradingOrder.Quantity, aPrice, aPriceFlag, strMarket, strPriceType, aOrdProp,
                                    aTimeInForce );
            
            aTradingResponse.StatusCode = (int)result;
            if (result != 0)                                                 // 送單結果(申請成功或失敗)
            {
                String errMessage = iTaiFexComStock.GetOrderErrMsg(result);  // 送單結果的文字敘述

                aTradingResponse.StatusMessage = errMessage;
            }
            else if (string.IsNullOrWhiteSpace(aCancelKey))
            {
                // Only new orders that the session accepted are recorded, keyed by request id, for
                // CancelOrderByKeyNo to resend later.
                iTradingOrderBookKeeper.TryAdd(iRequestId.ToString(), aTradingOrder);
            }
            #endregion
            return aTradingResponse;
        }

        /// <summary>
        /// Sends a futures or options order after converting it with the order converter. Options
        /// use the AIT market flag and futures use PIT. New orders use limit ROD or market FOK
        /// pricing. A cancel key is looked up in iOrderNoBookKeeper, and its WebID;CNT;OrderNo
        /// value is split and sent with ORDER_TYPE_CHANGE.
        /// </summary>
        public static TradingResponse SendOrderFuture(TradingOrder aTradingOrder, List<AccountDetail> aTradeAccounts, string aCancelKey = "")
        {
            TradingOrder aConvertedTradingOrder = KGIIdToCapitalIdConverter.OrderConverter(aTradingOrder);
            TradingResponse aTradingResponse = new TradingResponse("SendOrderFuture", 999);

            // The account is chosen by the converted order's product type, so options orders use
            // the options clone created in GetAccounts.
            AccountDetail tradeAccount = AccountDetail.GetAccountByType(aTradeAccounts, aConvertedTradingOrder.ProductType);
            if (tradeAccount == null)
            {
                aTradingResponse.StatusMessage = string.Format("無{0}商品下單帳號，帳號共{1}組。", aConvertedTradingOrder.ProductType, aTradeAccounts.Count);
                return aTradingResponse;
            }

            Int64 iRequestId;
            MARKET_FLAG aMarketFlag = MARKET_FLAG.PIT; //*只看交易所傳回來的契約資訊
            if (aConvertedTradingOrder.ProductType == ProductType.選擇權)
                aMarketFlag = MARKET_FLAG.AIT;         //*只看交易所傳回來的契約資訊
            SIDE_FLAG aSide = aConvertedTradingOrder.TradingWay == TradingWay.Buy ? SIDE_FLAG.SIDE_BUY : SIDE_FLAG.SIDE_SELL;	               //*  買賣別 (1.買 2.賣)
            PRICE_FLAG aPriceFlag = PRICE_FLAG.NORMAL_PRICE;       //價格欄位 (1一般、2平盤下限價格、3平盤下限價格(漲跌停)、4當盤成交價格、5平盤下限價格(開盤前競價用)、6跌停價格(開盤前競價用)  
            decimal aPrice = aConvertedTradingOrder.Price;                    //價格
            TIME_IN_FORCE aTimeInForce = TIME_IN_FORCE.INFORCE_TYPE_ROD;   //有效天期
            ushort aQty = (ushort)aConvertedTradingOrder.Quantity;          
            OFFICE_FLAG aOffice = OFFICE_FLAG.KGI_OFFICE;                   //營業處報單註記
            POSITION_EFFECT aPositionEffect = POSITION_EFFECT.POSITION_EFFECT_AUTO;  //新平倉碼
            ORDER_TYPE aOrderType = ORDER_TYPE.ORDER_TYPE_NEW;  //委託類型
            string strAccount = string.Empty;  //外期帳號注意事項， 是否可以為空字串? 依公司而定， 此處不需使用。 
            string OrderNo = string.Empty;               //原始委託書號, 改刪才需要填值
            // The request id is drawn before the product type is checked, and it is placed in the
            // response before any send.
            iRequestId = iTaiFexComFuture.GetRequestId();
            aTradingResponse.SeqNumber = iRequestId.ToString();
            
            long result = 0;
            switch (aConvertedTradingOrder.ProductType)
            {
                case ProductType.期貨: //填寫是否當沖
                case ProductType.選擇權:
                    switch (aConvertedTradingOrder.Restriction)
                    {
                        // Market orders go fill-or-kill at the market price with price 0; every
                        // other restriction sends the order's price as a limit ROD.
                        case TradingRestriction.MarketPrice:
                        case TradingRestriction.MarketPriceDayTrade:
                            aTimeInForce = TIME_IN_FORCE.INFORCE_TYPE_FOK;
                            aPriceFlag = PRICE_FLAG.MARKET_PRICE;
                            aPrice = 0;
                            break;
                        case TradingRestriction.LimitPriceDayTrade:
                        default:
                            aTimeInForce = TIME_IN_FORCE.INFORCE_TYPE_ROD;
                            aPriceFlag = PRICE_FLAG.NORMAL_PRICE;
                            aPrice = aConvertedTradingOrder.Price;
                            break;
                    }

                    // Long and Short open a position, and CoverLong and CoverShort close one. Any
                    // other command keeps the automatic position effect.
                    switch (aConvertedTradingOrder.Command)
                    {
                        case TradingCommand.Long:
                        case TradingCommand.Short:
                            aPositionEffect = POSITION_EFFECT.POSITION_EFFECT_NEW;
                            break;
                        case TradingCommand.CoverLong:
                        case TradingCommand.CoverShort:
                            aPositionEffect = POSITION_EFFECT.POSITION_EFFECT_OFFSET;
                            break;
                        default:
                            break;
                    }

                    if (string.IsNullOrWhiteSpace(aCancelKey))
                    {
                        result = iTaiFexComFuture.Order(aOrderType, aMarketFlag, iRequestId, tradeAccount.BranchID, tradeAccount.AccountNo, strAccount,
                                   aConvertedTradingOrder.StockId, aSide, aPriceFlag, aPrice, aTimeInForce, aQty, aPositionEffect, aOffice);
                    }
                    else if (iOrderNoBookKeeper.TryGetValue(aCancelKey, out OrderNo))
                    {
                        // Expects exactly three parts, as stored by the futures order report. Any
                        // other shape sends nothing and leaves result at 0.
                        string[] OrderNoArray = OrderNo.Split(';');
                        if (OrderNoArray.Length == 3)
                        {
                            aOrderType = ORDER_TYPE.ORDER_TYPE_CHANGE;
                            result = iTaiFexComFuture.Order(aOrderType, aMarketFlag, iRequestId, tradeAccount.BranchID, tradeAccount.AccountNo, strAccount,
                            aConvertedTradingOrder.StockId, aSide, aPriceFlag, aPrice, aTimeInForce, aQty, aPositionEffect, aOffice, OrderNoArray[0], OrderNoArray[1], OrderNoArray[2]);
                        }
                    }
                    else
                    {
                        throw new TradingResponse("查無刪單資訊", 999);
                    }

                    // A non-zero result is turned into text by the session; a zero result keeps
                    // the initial message.
                    aTradingResponse.StatusCode = (int)result;
                    if (result != 0)                                                 // 送單結果(申請成功或失敗)
                    {
                        String errMessage = iTaiFexComFuture.GetOrderErrMsg(result);  // 送單結果的文字敘述
                 
                        aTradingResponse.StatusMessage = errMessage;
                    }
                    else
                    {
                        // Recorded whenever result is 0, for a cancel as well as for a new order.
                        iTradingOrderBookKeeper.TryAdd(iRequestId.ToString(), aConvertedTradingOrder);
                    }
                    break;

                default:
                    // SendOrder routes only futures and options here; a direct call with another
                    // type throws.
                    throw new ArgumentException();
            }
            return aTradingResponse;
        }

        /// <summary>
        /// Returns true for non-stock products without sending any query. For stock it needs an
        /// account of that type and sends a credit tradability query. It returns true only when the
        /// return code, offset by the OK constant, matches the OK case. Any other code, or a
        /// missing account, gives false.
        /// </summary>
        public static bool MarginQtyInfo(iTradingProduct aTradingProduct, List<AccountDetail> aTradeAccounts)
        {
            bool result = false;
            AccountDetail accountDetail = null;
            switch (aTradingProduct.ProductType)
            {
                case ProductType.股票:
                    accountDetail = AccountDetail.GetAccountByType(aTradeAccounts, aTradingProduct.ProductType);
                    if (accountDetail == null)  break; // 查無此股票帳號
                    long tCreditResult = iTaiFexComStock.RetrieveTSECreditInfo(accountDetail.BranchID, CreditQType.CreditTradable, aTradingProduct.StockId);
                    // The switch compares the code minus the OK constant against the listed
                    // constants; codes that match no case keep result false.
                    switch (tCreditResult - (long)TrdBuyRq.TRDORDER_DEALORDER_OK)
                    {
                        case (long)TrdBuyRq.TRDORDER_RESTICTED_STOCK:
                        case (long)TrdBuyRq.TRDORDER_DEALORDER_REJECT:
                        case (long)TrdBuyRq.TRDORDER_TIMEOUT:
                            break;

                        case (long)TrdBuyRq.TRDORDER_DEALORDER_OK:
                            result = true;
                            break;
                    }
                    break;

                default:
                    result = true; // 期、權商品不需查詢
                    break;
            }

            return result;
        }




        /// <summary>
        /// Does nothing until GetAccounts has recorded a stock branch. For stock products it then
        /// sends a credit tradability query for the product with that branch.
        /// </summary>
        public static void QueryDayTradingType(iTradingProduct aTradingProduct)
        {
            if (string.IsNullOrWhiteSpace(StockBranchID))
            {
                return;
            }
            
            long tCreditResult;
            switch (aTradingProduct.ProductType)
            {
                case ProductType.股票:
                    tCreditResult = iTaiFexComStock.RetrieveTSECreditInfo(StockBranchID, CreditQType.CreditTradable, aTradingProduct.StockId);
                    switch (tCreditResult - (long)TrdBuyRq.TRDORDER_DEALORDER_OK)
                    {
                        case (long)TrdBuyRq.TRDORDER_RESTICTED_STOCK:
                        case (long)TrdBuyRq.TRDORDER_DEALORDER_REJECT:
                        case (long)TrdBuyRq.TRDORDER_TIMEOUT:
                            break;

                        case (long)TrdBuyRq.TRDORDER_DEALORDER_OK:
                            break;
                    }
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Routes by product type. Foreign futures, foreign options and unknown products return
        /// null rather than a response, so callers must handle null.
        /// </summary>
        public static TradingResponse SendOrder(TradingOrder aTradingOrder, List<AccountDetail> aTradeAccounts, string aCancelKey = "")
        {
            switch (aTradingOrder.ProductType)
            {
                case ProductType.股票: return SendOrderStock(aTradingOrder, aTradeAccounts, aCancelKey);
                case ProductType.期貨:
                case ProductType.選擇權: return SendOrderFuture(aTradingOrder, aTradeAccounts, aCancelKey);
                case ProductType.海期:
                case ProductType.海選:
                case ProductType.Unknow:
                default:
                    break;
            }


            return null;
        }

        /// <summary>
        /// Cancels by resending the stored original order with strSeqNo as the cancel key.
        /// aRequestNo must be a request id recorded by an earlier successful send, and strSeqNo the
        /// key from the accept report. An unknown request id throws ArgumentException; an unknown
        /// cancel key throws from the send methods.
        /// </summary>
        public static TradingResponse CancelOrderByKeyNo(iTradingProduct aTradingProduct, string aRequestNo, string strSeqNo, List<AccountDetail> aTradeAccounts)
        {
            //aRequestNo = SendOrder 回來的 OrderKey (RetCode很長的那一串，不是99~0)
            //strSeqNo = 下單回報的 SeqNo
            TradingResponse aTradingResponse = new TradingResponse();
            TradingOrder aTradingOrder;
            if (iTradingOrderBookKeeper.TryGetValue(aRequestNo, out aTradingOrder))
            {
                // The stored order's product type picks the stock or futures path, so the cancel
                // goes out on the session that sent the order.
                aTradingResponse = SendOrder(aTradingOrder, aTradeAccounts, strSeqNo);
            }
            else
            {
                throw new ArgumentException("查無委託記錄，請使用手機確認（刪單）");
            }
            return aTradingResponse;
        }





        /// <summary>
        /// True only for non-blank text starting with Error, compared case-sensitively. In that
        /// case the text is returned as the error; otherwise the out value is an empty string.
        /// </summary>
        public static bool IsErrorMessage(string aMessage, out string aErrorMessage)
        {
            bool result = false;
            aErrorMessage = string.Empty;
            if (!string.IsNullOrWhiteSpace(aMessage))
            {
                if (aMessage.StartsWith("Error"))
                {
                    result = true;
                    aErrorMessage = aMessage;
                }
            }
            return result;
        }

        /// <summary>
        /// Opposite test for stock summary text: non-blank text that does not start with [ counts
        /// as an error, and blank text is never an error.
        /// </summary>
        public static bool IsErrorMessageStockSum(string aMessage, out string aErrorMessage)
        {
            bool result = false;
            aErrorMessage = string.Empty;
            if (!string.IsNullOrWhiteSpace(aMessage))
            {
                if (!aMessage.StartsWith("["))
                {
                    result = true;
                    aErrorMessage = aMessage;
                }
            }
            return result;
        }

        #endregion

        #region 3.共用方法

        /// <summary>
        /// Starts with a no-op handler so the direct invocations in the message handler always have
        /// a target.
        /// </summary>
        public static event Action<OrderResultModel, OrderRespondType, TradingResponse> OnOrderResponse = (ele1, ele2, ele3) => { };


        /// <summary>
        /// True until Initialize runs, and again after Dispose. LoseConnectHandler checks it before
        /// reconnecting.
        /// </summary>
        public static bool IsDisposed { get; set; } = true;
        /// <summary>
        /// Any exception from logging is swallowed, so raising the message event never throws back
        /// to the raiser.
        /// </summary>
        public static void MessageEventHandler(string aString)
        {
            try
            {
                iLogger.Info("MessageEventHandler：" + aString);
            }
            catch (Exception e)
            {
            }
        }

        public static void Dispose()
        {
            // Set first, so a reconnect task that has not yet checked the flag will skip
            // reconnecting. Both sessions are then logged out and disposed, and the null checks
            // allow a call before Initialize.
            IsDisposed = true;
            iTaiFexComStock?.Logout();
            iTaiFexComFuture?.Logout();

            iTaiFexComStock?.Dispose();
            iTaiFexComFuture?.Dispose();
        }

        /// <summary>
        /// Lets only one reconnect attempt run at a time.
        /// </summary>
        private static object iLoseConnectLocker = new object();

        /// <summary>
        /// Runs the reconnect on a background task. A task that cannot take the lock within 200 ms
        /// only logs and gives up, so overlapping disconnect notices collapse into one attempt. On
        /// failure it logs and schedules another attempt, which competes for the lock once finally
        /// releases it.
        /// </summary>
        public static void LoseConnectHandler()
        {
            Task.Factory.StartNew(() =>
            {
                if (Monitor.TryEnter(iLoseConnectLocker, 200))
                {
                    try
                    {
                        if (IsDisposed)
                            return;

                        // 當網路有問題時也會觸發斷線，這邊先檢查網路連線，再重新登入
                        InternetConnectionChecker.WaitUntilInternetConnected(5 * 1000);

                        // Blocks this background task for up to three minutes, just as
                        // ConnectServer blocks any caller.
                        ConnectServer(true, true);
                    }
                    catch (Exception ex)
                    {
                        iLogger.Error("KGI Error " + ex.Message);
                        // Starts a fresh task rather than retrying in place. The lock is still
                        // held here, and the new task's 200 ms TryEnter usually succeeds after the
                        // finally block releases it.
                        LoseConnectHandler();
                    }
                    finally
                    {
                        Monitor.Exit(iLoseConnectLocker);
                    }
                }
                else
                {
                    iLogger.Info("KGI LoseConnectHandler Timeout");
                }
            });

        }

        /// <summary>
        /// Appends a description for a numeric code found in the second colon-separated segment.
        /// For example, a message ending in :801 splits into two parts, 801 parses, and the
        /// matching no-account text is appended after a space. A non-integer second segment or an
        /// unknown code returns the message unchanged, and null stays null.
        /// </summary>
        public static string IniLookup(string aMessage)
        {
            var retVal = aMessage;

            if (retVal != null)
            {
                var string_arr = aMessage.Split(':');

                if(string_arr.Length >= 2)
                {
                    int number = 0;
                    // Only the segment after the first colon is parsed. In a:b:801 that segment is
                    // b, which fails to parse, so nothing is appended.
                    if (int.TryParse(string_arr[1], out number))
                    {
                        var result = NumberLookup(number);
                        if (result != null)
                        {
                            retVal += " " + result;
                        }
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Maps login and order error codes to display text. Codes 2 and 3 share the same text. The
        /// table is rebuilt on every call, and an unknown code returns null.
        /// </summary>
        public static string NumberLookup(int aNumber)
        {
            Dictionary<int, string> tMessages = new Dictionary<int, string>()
            {
                { -7, "HTS Result TX Timeout" },
                { 2, "輸入錯誤，請重新輸入！" },
                { 3, "輸入錯誤，請重新輸入！" },
                { 4, "已被鎖住，請至密碼中心解鎖或洽全省營業據點辦理。" },
                { 5, "已被鎖住，請至密碼中心申請補發或洽全省營業據點辦理。" },
                { 6, "輸入錯誤，請確認您的密碼函。" },
                { 7, "非委任客戶,不進行網路出金認證！" },
                { 8, "密碼逾期未變更，請重新辦理。" },
                { 9, "帳號不存在，請洽營業員！" },
                { 14, "開戶 14 天未登入" },
                { 20, "前端來源代碼錯誤" },
                { 21, "非員工本人，禁止透過公司內部網路登入下單！" },
                { 22, "本系統未開放您的使用權限，請使用其他電子系統或洽詢所屬營業員。" },
                { 34, "已修改過初始密碼下被凍結" },
                { 40, "您的版本非最新版,請更新版本" },
                { 64, "銷戶" },
                { 65, "您下單主機ID與申請使用認證API程式名稱不符,請洽營業員" },
                { 70, "生日或密碼輸入錯誤，請重新輸入！" },
                { 71, "此帳號暫時停止交易，請洽營業員" },
                { 72, "找不到此股票市場別" },
                { 73, "目前不支援此交易種類" },
                { 74, "Speedy連線異常" },
                { 75, "非Speedy的委託單無法刪改單" },
                { 76, "非Speedy客戶不能委託證券Speedy" },
                { 77, "SSO系統異常" },
                { 78, "您尚未申請使用元件,請洽營業員" },
                { 79, "您尚未申請使用API,請洽營業員" },
                { 80, "您尚未申請使用DMA或主機IP與申請使用IP不符,請洽營業員" },
                { 81, "此登入來源別未申請密碼" },
                { 82, "此登入來源別密碼驗證失敗" },
                { 83, "您尚未申請使用行情元件,請洽營業員" },
                { 84, "您尚未申請使用交易元件,請洽營業員" },
                { 90, "你下單主機IP與申請使用IP不符,請洽營業員" },
                { 91, "超過委託收單時間" },
                { 92, "證券下單委託別錯誤！" },
                { 93, "此時間不可下市價IOC或市價FOK" },
                { 94, "超過市價委託口數上限！" },
                { 95, "數量,價格需為數字且非負數" },
                { 96, "委託數量不得>499" },
                { 97, "現先賣不得為買單" },
                { 98, "下單資料有誤,請確認此筆委託內容！" },
                { 99, "後台系統回覆異常" },
                { 128, "掛失" },
                { 129, "超過一年未登入凍結" },
                { 150, "Product ID error" },
                { 151, "Exceeding price limit" },
                { 200, "FOMS 委託主機尚未連線" },
                { 201, "外期委託口數超過限制" },
                { 202, "您的帳號暫停交易，可能為重覆錯誤單量超過限制，請檢查委託狀況，或連絡營業員，謝謝！" },
                { 601, "盤中零股買賣不能以市價委託！" },
                { 602, "盤中零股買賣僅能以現股委託！" },
                { 603, "盤中零股買賣僅能以ROD委託！" },
                { 604, "零股買賣不得改價！" },
                { 801, "無此帳號" },
                { 802, "帳號跟 ID 不符" },
                { 900, "異常, 無法取得資料" },
                { 901, "未定義此屬性" },
                { 902, "無此屬性" },
                { 903, "DN 格式錯誤" },
                { 904, "讀不到指定的憑證或憑證錯誤" },
                { 910, "服務繁忙" },
                { 911, "不能存取 LDAP 主機" },
                { 912, "LDAP 主機關閉" },
                { 913, "LDAP 主機連線異常" },
                { 999, "處理異常"  },
            };

            if(tMessages.TryGetValue(aNumber, out var result))
            {
                return result;
            }

            return null;
        }

        #endregion


    }
}
