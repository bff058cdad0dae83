/*
 * Wraps a native trading library declared through P/Invoke and offers login, account-certificate
 * setup, stock, futures and options orders and cancels, balance queries, and a stream of order
 * reports. Initialize logs in, starts a background thread that waits on a native event handle and
 * drains buffered host messages, and loads the account list. If fetching accounts fails, it can
 * fall back to a file-based list in test mode. SendOrder records each reply by order sequence
 * number in one of two concurrent dictionaries, which CancelOrderByKeyNo and MessageEventHandler
 * read. Host messages pass from the thread through MessageEvent to MessageEventHandler, which
 * raises OrderResponse. Initialize must run before the order and query methods, because it creates
 * the bookkeeping dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Core.SinoModels;

namespace Core
{
    /// <summary>
    /// All state is static, so there is a single login session and a single set of order records
    /// per process, shared by every caller and by the event thread.
    /// </summary>
    public static class LibrarySino
    {
        /// <summary>
        /// Becomes true only after a successful login with accounts, or after the test-mode
        /// fallback finds a non-empty account file. Dispose does nothing while this is false.
        /// </summary>
        public static bool Initialized { get; set; } = false;

        /// <summary>
        /// Filled either from the newline-separated text returned by show_list2, with empty lines
        /// dropped, or from the account file when test mode is used.
        /// </summary>
        public static List<string> Accounts;

        /// <summary>
        /// Its token's WaitHandle is the second handle the event thread waits on. Cancelling it
        /// wakes the thread so the thread can re-check IsDisposed.
        /// </summary>
        public static CancellationTokenSource iCancellationTokenSource;

        /// <summary>
        /// Holds stock order replies keyed by ord_seq. TryAdd keeps the first reply when a sequence
        /// number repeats, and stock cancels read ord_bs and ord_no from here.
        /// </summary>
        private static ConcurrentDictionary<String, SinoResponseStock> iStockBookKeeper;

        /// <summary>
        /// Holds futures and options replies together, keyed by ord_seq. MessageEventHandler fills
        /// in a missing ord_no later, and futures and options cancels depend on that number.
        /// </summary>
        private static ConcurrentDictionary<String, SinoResponseFuture> iFutureBookKeeper;

        //Dll 路徑
        private const string DLL_PATH = @"C:\Program Files\GalleVio\melvanor\SinoApi\t4x64.dll";

        /// <summary>
        /// Passed to init_t4 as its dll_path argument. DLL_PATH above is the file that DllImport
        /// loads.
        /// </summary>
        private const string DLL_DIR = @"C:\Program Files\GalleVio\melvanor\SinoApi";

        /// <summary>
        /// Starts true, is cleared at the start of Initialize, and is set again by Dispose or by a
        /// failed account fetch. The event thread keeps looping only while it is false.
        /// </summary>
        public static bool IsDisposed { get; set; } = true;

        /// <summary>
        /// 顯示此動態函式連結庫(DLL)的版本號
        /// </summary>
        /// <returns></returns>
        [DllImport(DLL_PATH, CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.AnsiBStr)]
        public static extern string show_version();

        /// <summary>
        /// 登入
        /// </summary>
        /// <param name="login_id"></param>
        /// <param name="login_pass"></param>
        /// <param name="dll_path"></param>
        /// <returns></returns>
        [DllImport(DLL_PATH, CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.AnsiBStr)]
        public static extern string init_t4(
          string login_id,
          string login_pass,
          string dll_path);

        /// <summary>
        /// 登出
        /// </summary>
        /// <returns></returns>
        [DllImport(DLL_PATH, CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern int log_out();

        /// <summary>
        /// 查詢用戶可下單的帳號
        /// </summary>
        /// <returns></returns>
        [DllImport(DLL_PATH, CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.AnsiBStr)]
        public static extern string show_list2();

        /// <summary>
        /// 新增帳號憑證
        /// </summary>
        /// <param name="branch"></param>
        /// <param name="account"></param>
        /// <param name="acc_id"></param>
        /// <param name="acc_ca_path"></param>
        /// <param name="acc_ca_pass"></param>
        /// <returns></returns>
        [DllImport(DLL_PATH, CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.AnsiBStr)]
        public static extern string add_acc_ca(
          string branch,
          string account,
          string acc_id,
          string acc_ca_path,
          string acc_ca_pass);

        /// <summary>
        /// 註冊主機/通知主機狀態
        /// </summary>
        /// <param name="YesNo"></param>
        /// <returns></returns>
        [DllImport(DLL_PATH, CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern int do_register(int YesNo);

        /// <summary>
        /// 驗證憑證密碼
        /// </summary>
        /// <param name="branch"></param>
        /// <param name="account"></param>
        /// <returns></returns>
        [DllImport(DLL_PATH, CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.AnsiBStr)]
        public static extern string verify_ca_pass(string branch, string account);

        /// <summary>
        /// 確認是否有永豐金回傳主機的資訊
        /// </summary>
        /// <returns></returns>
        [DllImport(DLL_PATH, CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern int check_response_buffer();

        /// <summary>
        /// 檢查留存在暫存區的永豐主機事件
        /// </summary>
        /// <returns></returns>
        [DllImport(DLL_PATH, CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.AnsiBStr)]
        public static extern string timer_response_log();

        /// <summary>
        /// 下單-股票
        /// </summary>
        /// <param name="buy_sell"></param>
        /// <param name="branch"></param>
        /// <param name="account"></param>
        /// <param name="code"></param>
        /// <param name="ord_type"></param>
        /// <param name="price"></param>
        /// <param name="amount"></param>
        /// <param name="price_type"></param>
        /// <returns></returns>
        [DllImport(DLL_PATH, CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.AnsiBStr)]
        public static extern string stock_order(
          string buy_sell,
          string branch,
          string account,
          string code,
          string ord_type,
          string price,
          string amount,
          string price_type);

        /// <summary>
        /// 下單-股票-新增參數
        /// </summary>
        /// <param name="buy_sell"></param>
        /// <param name="branch"></param>
        /// <param name="account"></param>
        /// <param name="code"></param>
        /// <param name="ord_type"></param>
        /// <param name="price"></param>
        /// <param name="amount"></param>
        /// <param name="price_type"></param>
        /// <param name="ordknd"></param>
        /// <returns></returns>
        [DllImport(DLL_PATH, CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.AnsiBStr)]
        public static extern string stock_order2(
          string buy_sell,
          string branch,
          string account,
          string code,
          string ord_type,
          string price,
          string amount,
          string price_type,
          string ordknd);

        /// <summary>
        /// 取消委託單-股票
        /// </summary>
        /// <param name="buy_sell"></param>
        /// <param name="branch"></param>
        /// <param name="account"></param>
        /// <param name="code"></param>
        /// <param name="ord_type"></param>
        /// <param name="ord_seq"></param>
        /// <param name="ord_no"></param>
        /// <param name="pre_order"></param>
        /// <returns></returns>
        [DllImport(DLL_PATH, CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.AnsiBStr)]
        public static extern string stock_cancel(
          string buy_sell,
          string branch,
          string account,
          string code,
          string ord_type,
          string ord_seq,
          string ord_no,
          string pre_order);

        /// <summary>
        /// 下單-期貨
        /// </summary>
        /// <param name="buy_sell"></param>
        /// <param name="branch"></param>
        /// <param name="account"></param>
        /// <param name="code"></param>
        /// <param name="price"></param>
        /// <param name="amount"></param>
        /// <param name="price_type"></param>
        /// <param name="ord_type"></param>
        /// <param name="oct_type"></param>
        /// <returns></returns>
        [DllImport(DLL_PATH, CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.AnsiBStr)]
        public static extern string future_order(
          string buy_sell,
          string branch,
          string account,
          string code,
          string price,
          string amount,
          string price_type,
          string ord_type,
          string oct_type);

        /// <summary>
        /// 刪單-期貨
        /// </summary>
        /// <param name="branch"></param>
        /// <param name="account"></param>
        /// <param name="future_id"></param>
        /// <param name="ord_seq"></param>
        /// <param name="ord_no"></param>
        /// <param name="octtype"></param>
        /// <param name="pre_order"></param>
        /// <returns></returns>
        [DllImport(DLL_PATH, CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.AnsiBStr)]
        public static extern string future_cancel(
          string branch,
          string account,
          string future_id,
          string ord_seq,
          string ord_no,
          string octtype,
          string pre_order);

        /// <summary>
        /// 查詢未沖銷期貨
        /// </summary>
        /// <param name="flag"></param>
        /// <param name="leng"></param>
        /// <param name="next"></param>
        /// <param name="prev"></param>
        /// <param name="gubn"></param>
        /// <param name="group_name"></param>
        /// <param name="branch"></param>
        /// <param name="account"></param>
        /// <param name="type_1"></param>
        /// <param name="type_2"></param>
        /// <param name="time_out"></param>
        /// <returns></returns>
        [DllImport(DLL_PATH, CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.AnsiBStr)]
        public static extern string fo_unsettled_qry(
          string flag,
          string leng,
          string next,
          string prev,
          string gubn,
          string group_name,
          string branch,
          string account,
          string type_1,
          string type_2,
          string time_out);

        /// <summary>
        /// 下單-選擇權
        /// </summary>
        /// <param name="buy_or_sell"></param>
        /// <param name="branch"></param>
        /// <param name="account"></param>
        /// <param name="option_id"></param>
        /// <param name="price"></param>
        /// <param name="amount"></param>
        /// <param name="price_type"></param>
        /// <param name="ordtype"></param>
        /// <param name="octtype"></param>
        /// <param name="isComp"></param>
        /// <param name="bs3"></param>
        /// <param name="commodity2"></param>
        /// <returns></returns>
        [DllImport(DLL_PATH, CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.AnsiBStr)]
        public static extern string option_order(
          string buy_or_sell,
          string branch,
          string account,
          string option_id,
          string price,
          string amount,
          string price_type,
          string ordtype,
          string octtype,
          string isComp,
          string bs3,
          string commodity2);

        /// <summary>
        /// 刪單-選擇權
        /// </summary>
        /// <param name="branch"></param>
        /// <param name="account"></param>
        /// <param name="option_id"></param>
        /// <param name="ord_seq"></param>
        /// <param name="ord_no"></param>
        /// <param name="octtype"></param>
        /// <param name="pre_order"></param>
        /// <returns></returns>
        [DllImport(DLL_PATH, CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.AnsiBStr)]
        public static extern string option_cancel(
          string branch,
          string account,
          string option_id,
          string ord_seq,
          string ord_no,
          string octtype,
          string pre_order);

        /// <summary>
        /// 查詢官網簡訊確認結果-期權
        /// </summary>
        /// <param name="branch"></param>
        /// <param name="acct"></param>
        /// <param name="code"></param>
        /// <param name="ord_match_flag"></param>
        /// <param name="ord_type"></param>
        /// <param name="oct_type"></param>
        /// <param name="is_daily"></param>
        /// <param name="start_date"></param>
        /// <param name="end_date"></param>
        /// <param name="preorder"></param>
        /// <param name="source"></param>
        /// <returns></returns>
        [DllImport(DLL_PATH, CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.AnsiBStr)]
        public static extern string fo_order_qry2(
          string branch,
          string acct,
          string code,
          string ord_match_flag,
          string ord_type,
          string oct_type,
          string is_daily,
          string start_date,
          string end_date,
          string preorder,
          string source);

        /// <summary>
        /// 期權交易確認書-期權
        /// </summary>
        /// <param name="branch"></param>
        /// <param name="account"></param>
        /// <returns></returns>
        [DllImport(DLL_PATH, CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.AnsiBStr)]
        public static extern string ff_get_info(string branch, string account);

        /// <summary>
        /// 訂閱下單即時通知回報
        /// </summary>
        /// <returns></returns>
        [DllImport(DLL_PATH, CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern uint get_response_evt();

        /// <summary>
        /// 查詢股票庫存
        /// </summary>
        /// <param name="flag"></param>
        /// <param name="leng"></param>
        /// <param name="next"></param>
        /// <param name="prev"></param>
        /// <param name="gubn"></param>
        /// <param name="group_name"></param>
        /// <param name="branch"></param>
        /// <param name="account"></param>
        /// <param name="time_out"></param>
        /// <returns></returns>
        [DllImport(DLL_PATH, CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.AnsiBStr)]
        public static extern string stock_balance_qry(
          string flag,
          string leng,
          string next,
          string prev,
          string gubn,
          string group_name,
          string branch,
          string account,
          string time_out);

        /// <summary>
        /// 查詢交割款-股票
        /// </summary>
        /// <param name="branch"></param>
        /// <param name="account"></param>
        /// <param name="type"></param>
        /// <param name="action"></param>
        /// <returns></returns>
        [DllImport(DLL_PATH, CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.AnsiBStr)]
        public static extern string stock_balance_sum(
          string branch,
          string account,
          string type,
          string action);

        /// <summary>
        /// 查詢股票庫存明細
        /// </summary>
        /// <param name="branch"></param>
        /// <param name="account"></param>
        /// <param name="stock"></param>
        /// <param name="ttype"></param>
        /// <returns></returns>
        [DllImport(DLL_PATH, CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.AnsiBStr)]
        public static extern string stock_balance_detail(
          string branch,
          string account,
          string stock,
          string ttype);

        /// <summary>
        /// 接收主機事件
        /// </summary>
        /// <returns></returns>
        [DllImport(DLL_PATH, CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.AnsiBStr)]
        public static extern string get_response_log();

        /// <summary>
        /// 解析主機事件 Table10 股票
        /// </summary>
        /// <param name="input_response"></param>
        /// <param name="seqn"></param>
        /// <param name="branch"></param>
        /// <param name="account"></param>
        /// <param name="ord_no"></param>
        /// <param name="ord_seq"></param>
        /// <param name="code"></param>
        /// <param name="ord_type"></param>
        /// <param name="ord_class"></param>
        /// <param name="place_price"></param>
        /// <param name="matched_price"></param>
        /// <param name="volume"></param>
        /// <param name="time"></param>
        /// <param name="status"></param>
        /// <param name="ecode"></param>
        /// <param name="err"></param>
        /// <param name="web_id"></param>
        /// <param name="account_s"></param>
        /// <param name="oct"></param>
        /// <param name="ord_time"></param>
        /// <param name="agent_id"></param>
        /// <param name="price_type"></param>
        /// <param name="tr_fld"></param>
        /// <param name="matched_seqn"></param>
        /// <param name="func_seqn"></param>
        /// <param name="mprice_flag"></param>
        /// <returns></returns>
        [DllImport(DLL_PATH, CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern uint parse_response(
          string input_response,
          [MarshalAs(UnmanagedType.AnsiBStr)] ref string seqn,
          [MarshalAs(UnmanagedType.AnsiBStr)] ref string branch,
          [MarshalAs(UnmanagedType.AnsiBStr)] ref string account,
          [MarshalAs(UnmanagedType.AnsiBStr)] ref string ord_no,
          [MarshalAs(UnmanagedType.AnsiBStr)] ref string ord_seq,
          [MarshalAs(UnmanagedType.AnsiBStr)] ref string code,
          [MarshalAs(UnmanagedType.AnsiBStr)] ref string ord_type,
          [MarshalAs(UnmanagedType.AnsiBStr)] ref string ord_class,
          [MarshalAs(UnmanagedType.AnsiBStr)] ref string place_price,
          [MarshalAs(UnmanagedType.AnsiBStr)] ref string matched_price,
          [MarshalAs(UnmanagedType.AnsiBStr)] ref string ordknd,
          [MarshalAs(UnmanagedType.AnsiBStr)] ref string volume,
          [MarshalAs(UnmanagedType.AnsiBStr)] ref string time,
          [MarshalAs(UnmanagedType.AnsiBStr)] ref string status,
          [MarshalAs(UnmanagedType.AnsiBStr)] ref string ecode,
          [MarshalAs(UnmanagedType.AnsiBStr)] ref string err,
          [MarshalAs(UnmanagedType.AnsiBStr)] ref string web_id,
          [MarshalAs(UnmanagedType.AnsiBStr)] ref string account_s,
          [MarshalAs(UnmanagedType.AnsiBStr)] ref string oct,
          [MarshalAs(UnmanagedType.AnsiBStr)] ref string ord_time,
          [MarshalAs(UnmanagedType.AnsiBStr)] ref string agent_id,
          [MarshalAs(UnmanagedType.AnsiBStr)] ref string price_type,
          [MarshalAs(UnmanagedType.AnsiBStr)] ref string tr_fld,
          [MarshalAs(UnmanagedType.AnsiBStr)] ref string matched_seqn,
          [MarshalAs(UnmanagedType.AnsiBStr)] ref string func_seqn,
          [MarshalAs(UnmanagedType.AnsiBStr)] ref string mprice_flag);

        /// <summary>
        /// 解析主機事件 Table0 期貨選擇權
        /// </summary>
        /// <param name="input_reply"></param>
        /// <param name="branch"></param>
        /// <param name="account"></param>
        /// <param name="ord_no"></param>
        /// <param name="ord_seq"></param>
        /// <param name="code"></param>
        /// <param name="place_price"></param>
        /// <param name="matched_price"></param>
        /// <param name="volume"></param>
        /// <param name="time"></param>
        /// <param name="status"></param>
        /// <param name="err"></param>
        /// <param name="ord_type"></param>
        /// <param name="place_type"></param>
        /// <param name="ordknd"></param>
        /// <returns></returns>
        [DllImport(DLL_PATH, CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.U4)]
        public static extern uint parse_reply(
          string input_reply,
          [MarshalAs(UnmanagedType.AnsiBStr)] ref string branch,
          [MarshalAs(UnmanagedType.AnsiBStr)] ref string account,
          [MarshalAs(UnmanagedType.AnsiBStr)] ref string ord_no,
          [MarshalAs(UnmanagedType.AnsiBStr)] ref string ord_seq,
          [MarshalAs(UnmanagedType.AnsiBStr)] ref string code,
          [MarshalAs(UnmanagedType.AnsiBStr)] ref string place_price,
          [MarshalAs(UnmanagedType.AnsiBStr)] ref string matched_price,
          [MarshalAs(UnmanagedType.AnsiBStr)] ref string volume,
          [MarshalAs(UnmanagedType.AnsiBStr)] ref string time,
          [MarshalAs(UnmanagedType.AnsiBStr)] ref string status,
          [MarshalAs(UnmanagedType.AnsiBStr)] ref string err,
          [MarshalAs(UnmanagedType.AnsiBStr)] ref string ord_type,
          [MarshalAs(UnmanagedType.AnsiBStr)] ref string place_type,
          [MarshalAs(UnmanagedType.AnsiBStr)] ref string ordknd);

        /// <summary>
        /// 1st3模擬模式
        /// </summary>
        /// <param name="user_id"></param>
        /// <param name="branch"></param>
        /// <param name="account"></param>
        /// <param name="content"></param>
        /// <returns></returns>
        [DllImport(DLL_PATH, CharSet = CharSet.Ansi, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.AnsiBStr)]
        public static extern string exam1st(
          string user_id,
          string branch,
          string account,
          string content);

        /// <summary>
        /// Set on login success or on the test-mode fallback. AddCertToAccount uses it both to
        /// build the certificate folder and as the certificate password, and test-mode orders pass
        /// it to exam1st.
        /// </summary>
        public static string UserId { get; set; }

        /// <summary>
        /// True only when login reported an account-fetch failure and the account file had entries.
        /// In that case stock and futures orders go through exam1st and AddCertToAccount returns at
        /// once, while options orders still call option_order.
        /// </summary>
        public static bool InTestMode = false;

        /// <summary>
        /// The event starts with MessageEventHandler already subscribed, so parsing and
        /// OrderResponse happen by default. Any extra subscriber receives the same raw host string.
        /// Removing this handler stops OrderResponse from firing.
        /// </summary>
        public static event Action<String> MessageEvent = MessageEventHandler;

        /// <summary>
        /// 即時回報
        /// </summary>
        public static event Action<OrderResultModel, OrderRespondType, TradingResponse> OrderResponse = (ele1, ele2, ele3) => { };

        /// <summary>
        /// Login has three outcomes, chosen from the init_t4 result text. A success prefix starts
        /// the event thread, registers and loads accounts. Text reporting an account-fetch failure
        /// tries the account file and test mode. Any other text is thrown as an ArgumentException.
        /// </summary>
        public static void Initialize(string bstrUserID, string bstrPassword)
        {
            // Cleared before the thread is created, so the thread's while loop runs when it
            // starts.
            IsDisposed = false;

            // init_t4 returns a status message rather than a code. The checks below match its
            // prefix or its contents.
            var tStrResult = init_t4(bstrUserID, bstrPassword, DLL_DIR);
            iLogger.Info("Initialize " + bstrUserID + ": " + tStrResult);

            // Both dictionaries are recreated on every call, so orders recorded before a repeated
            // Initialize can no longer be cancelled through CancelOrderByKeyNo.
            iStockBookKeeper = new ConcurrentDictionary<string, SinoResponseStock>();
            iFutureBookKeeper = new ConcurrentDictionary<string, SinoResponseFuture>();

            if (tStrResult.StartsWith("初始化成功"))
            {
                UserId = bstrUserID;

                // get_response_evt returns a native event handle as a number. When it returns 0,
                // the thread body below skips the wait loop and the thread ends at once.
                uint nEvt_handle = get_response_evt();

                iCancellationTokenSource = new CancellationTokenSource();
                CancellationToken token = iCancellationTokenSource.Token;

                Thread tThread = new Thread(() =>
                {
                    if (nEvt_handle != 0)
                    {
                        // The AutoResetEvent's own handle is replaced by one wrapping the native
                        // handle, with ownsHandle true. Waiting on hEvent therefore waits on the
                        // library's event, and releasing the SafeWaitHandle closes that native
                        // handle.
                        AutoResetEvent hEvent = new AutoResetEvent(false);

                        // 創建一個等待句柄
                        hEvent.SafeWaitHandle = new Microsoft.Win32.SafeHandles.SafeWaitHandle((IntPtr)nEvt_handle, true);

                        // Order matters here: WaitAny returns 0 for the library event and 1 for
                        // cancellation, and only 0 triggers draining.
                        WaitHandle[] nWaitHandles = new WaitHandle[] { hEvent, token.WaitHandle };
                        // The start of a continuation chain. Each message appends one link, so
                        // handlers run one at a time in arrival order, off this waiting thread.
                        Task tEventTask = Task.CompletedTask;

                        while (!IsDisposed)
                        {
                            // The one-day timeout only bounds the wait. It returns WaitTimeout,
                            // which is neither 0 nor processed, so the loop simply re-checks
                            // IsDisposed and waits again.
                            int nLogType = WaitHandle.WaitAny(nWaitHandles, TimeSpan.FromDays(1), false);

                            if (nLogType == 0)
                            {
                                // One signal may stand for several buffered messages, so the
                                // buffer is drained until check_response_buffer reports none left.
                                while (check_response_buffer() > 0)
                                {
                                    string sCond = timer_response_log();

                                    // 依收到的順序通知
                                    tEventTask = tEventTask.ContinueWith(t =>
                                    {
                                        // ContinueWith without options runs even if the previous
                                        // link faulted. MessageEventHandler also catches its own
                                        // exceptions, so one bad message does not stop later ones.
                                        MessageEvent?.Invoke(sCond);
                                    });
                                }
                            }
                        }
                    }
                });

                // Highest priority keeps the message pump responsive. Being a background thread,
                // it does not keep the process alive after the foreground threads end.
                tThread.Name = "SinoThread";
                tThread.Priority = ThreadPriority.Highest;
                tThread.IsBackground = true;
                tThread.Start();

                // show_list2 returns the tradable accounts as newline-separated text. A blank
                // result is treated as a login without API permission.
                var tAccounts = show_list2();
                // On failure the session is deregistered and logged out. IsDisposed is set before
                // Cancel so that the woken thread leaves its loop, and Initialized stays false.
                if (string.IsNullOrWhiteSpace(tAccounts))
                {
                    do_register(0);
                    log_out();
                    IsDisposed = true;
                    iCancellationTokenSource.Cancel();
                    throw new Exception("永豐登入錯誤，請確認已開通永豐API權限");
                }
                else
                {
                    iLogger.Info("Account:" + tAccounts);
                }

                // Registration happens only after accounts are confirmed. Dispose and the failure
                // path above send do_register(0).
                do_register(1);

                Accounts = new List<string>();
                // For example, "A\nB\n" splits into "A", "B" and "", and the empty piece is
                // skipped, giving 2 accounts. A '\r' before each '\n' would stay on the entries.
                var tArrAccounts = tAccounts.Split('\n');
                for (int i = 0; i < tArrAccounts.Length; i++)
                {
                    if (tArrAccounts[i].Length > 0)
                    {
                        Accounts.Add(tArrAccounts[i]);
                    }
                }

                // Set last, so Dispose can act only after the full success path has finished.
                Initialized = true;
            }
            else if (tStrResult.Contains("下單帳號取得失敗"))
            {
                // The account file name is Broker.Sino formatted as text followed by "T4Accounts".
                // The same name is used for reading and for writing the sample.
                var tFileName = string.Format("{0}{1}", Broker.Sino, "T4Accounts");

                Accounts = Encrypt.GetStringListFromFile(tFileName);

                // In this branch no event thread is started and do_register is not called.
                if (Accounts.Count == 0)
                {
                    // With no accounts on file, the SampleAccounts text is written to that file,
                    // and then the library's message is thrown.
                    Encrypt.SaveStringToFile(tFileName, SampleAccounts);
                    throw new ArgumentException(tStrResult);
                }
                else
                {
                    // Test mode enables order simulation through exam1st. IsDisposed stays false
                    // here, but no thread reads it.
                    InTestMode = true;
                    UserId = bstrUserID;
                    Initialized = true;
                }
            }
            else
            {
                throw new ArgumentException(tStrResult);
            }
        }

        /// <summary>
        /// 集團彙計-股票
        /// </summary>
        /// <returns></returns>
        public static StockBalanceSum QueryStockBalance(List<AccountDetail> aTradeAccounts)
        {
            // The stock account comes from GetAccountByType for ProductType.股票. A missing account
            // raises NullReferenceException instead of returning null.
            AccountDetail tUserAccount = AccountDetail.GetAccountByType(aTradeAccounts, ProductType.股票);
            if (tUserAccount == null)
                throw new NullReferenceException();

            // Fixed arguments are passed as shown: type "A" and a single-space action.
            string sAction = " ";
            string strQueryStockResult = stock_balance_sum(
                    tUserAccount.BranchID,
                    tUserAccount.AccountNo,
                    "A",
                    sAction);
            iLogger.Info(strQueryStockResult);

            // Any text before the first '[' is cut off. For example, "xx[{...}]" becomes
            // "[{...}]". Without a '[' the string is unchanged, and IsErrorMessageStockSum then
            // treats non-blank text as an error.
            int nIdx = strQueryStockResult.IndexOf('[');

            if (nIdx > -1)
                strQueryStockResult = strQueryStockResult.Substring(nIdx, strQueryStockResult.Length - nIdx);

            string tErrMsg = null;
            StockBalanceSum tResult = null;
            // An error reply is logged and null is returned, so callers must handle null.
            // QueryStockBalanceDetail throws in the same case instead.
            if (IsErrorMessageStockSum(strQueryStockResult, out tErrMsg))
            {
                iLogger.Info(tErrMsg);
            }
            else
            {
                tResult = new StockBalanceSum(strQueryStockResult);
            }

            return tResult;
        }

        /// <summary>
        /// 未沖銷期貨
        /// </summary>
        /// <returns></returns>
        public static FutureBalanceSum QueryFutureBalance(List<AccountDetail> aTradeAccounts)
        {
            // The futures account is chosen through ProductType.期貨. A missing account raises
            // NullReferenceException.
            AccountDetail tUserAccount = AccountDetail.GetAccountByType(aTradeAccounts, ProductType.期貨);
            if (tUserAccount == null)
                throw new NullReferenceException();
            // Fixed query arguments are passed to fo_unsettled_qry as strings, exactly as listed,
            // with an empty group name.
            string flag = "0000";
            string leng = "0004";
            string next = "0000";
            string prev = "0000";
            string gubn = "0";
            string group_name = "";
            string type_1 = "0";
            string type_2 = "0";
            string time_out = "1";
            string strQueryFuresResult = fo_unsettled_qry(
                flag,
                leng,
                next,
                prev,
                gubn,
                group_name,
                tUserAccount.BranchID,
                tUserAccount.AccountNo,
                type_1,
                type_2,
                time_out);
            iLogger.Info(strQueryFuresResult);
            // The raw reply goes straight to FutureBalanceSum, with no '[' trimming and no
            // error-text check as in the stock queries.
            return new FutureBalanceSum(strQueryFuresResult);
        }

        /// <summary>
        /// 股票庫存部位
        /// </summary>
        /// <param name="sStockId"></param>
        /// <returns></returns>
        public static StockBalanceDetail QueryStockBalanceDetail(List<AccountDetail> aTradeAccounts, string aStockId, string aTType)
        {
            // Same account lookup as QueryStockBalance. aTType is passed through unchanged as
            // ttype.
            AccountDetail tUserAccount = AccountDetail.GetAccountByType(aTradeAccounts, ProductType.股票);
            if (tUserAccount == null)
                throw new NullReferenceException();

            // A null, empty or whitespace stock id throws before the native call is made.
            if (string.IsNullOrWhiteSpace(aStockId))
                throw new ArgumentNullException();
            
            string strQueryStockResult = stock_balance_detail(
                    tUserAccount.BranchID,
                    tUserAccount.AccountNo,
                    aStockId,
                    aTType);
            iLogger.Info(strQueryStockResult);

            // Leading text before the first '[' is trimmed, as in QueryStockBalance.
            int nIdx = strQueryStockResult.IndexOf('[');

            if (nIdx > -1)
                strQueryStockResult = strQueryStockResult.Substring(nIdx, strQueryStockResult.Length - nIdx);

            string tErrMsg = null;
            // Here an error reply is raised as an Exception carrying the reply text, rather than
            // returning null.
            if (IsErrorMessageStockSum(strQueryStockResult, out tErrMsg))
            {
                throw new Exception(tErrMsg);
            }

            return new StockBalanceDetail(strQueryStockResult);
        }

        /// <summary>
        /// 將CA憑證加到絕對帳號
        /// </summary>
        /// <param name="aBranch"></param>
        /// <param name="aAccount"></param>
        /// <returns></returns>
        public static void AddCertToAccount(string aBranch, string aAccount)
        {
            // Test mode has no real session, so certificate binding is skipped entirely.
            if (InTestMode)
            {
                return;
            }

            iLogger.Info("AddCertToAccount");
            // UserId is needed for both the folder and the password, so a missing login fails
            // early.
            if (string.IsNullOrWhiteSpace(UserId))
                throw new NullReferenceException("Sino AddCertToAccount");

            // The certificate folder is a fixed root plus UserId plus "\S\". The file checked next
            // must sit directly inside it.
            string strPath = @"C:\ekey\551\" + UserId + @"\S\";
            if(File.Exists(strPath + "Sinopac.pfx"))
            {
                iLogger.Info("Sinopac.pfx Exists");
                // The folder, not the file, is passed as acc_ca_path. UserId is passed both as
                // acc_id and as acc_ca_pass, so the certificate password must equal the user id,
                // as the error below says.
                string strResult = add_acc_ca(aBranch, aAccount, UserId, strPath, UserId);

                string dErrMsg = null;
                // A reply counts as an error only when it starts with "Error". Other text,
                // including blank, is treated as success.
                if (IsErrorMessage(strResult, out dErrMsg))
                {
                    throw new Exception(dErrMsg);
                }
                else
                {
                    // Verification runs only after the certificate was added without error. Its
                    // reply is logged with branch and account.
                    strResult = verify_ca_pass(aBranch, aAccount);
                    iLogger.Info(strResult + "-" + aBranch + "-" + aAccount);

                    if (IsErrorMessage(strResult, out dErrMsg))
                    {
                        throw new Exception("憑證驗證失敗，請確認憑證密碼設定為 " + UserId + " \n" + dErrMsg);
                    }
                }
            }
            else
            {
                // When the certificate file is missing, the message names the full expected file
                // path. The folder is created if absent so that location exists, and then an
                // ArgumentException is thrown.
                string strNotify = @"查無永豐憑證，請確認安裝永豐下單軟體【1.好神通PLUS 2.eLeader】並將憑證安裝於電腦中（" + strPath + "Sinopac.pfx）";
                iLogger.Info(strNotify);

                if (!Directory.Exists(strPath))
                {
                    Directory.CreateDirectory(strPath);
                }

                throw new ArgumentException(strNotify);
            }
        }

        /// <summary>
        /// 交易
        /// </summary>
        /// <param name="aTradingOrder"></param>
        /// <returns></returns>
        public static TradingResponse SendOrder(TradingOrder aTradingOrder, List<AccountDetail> aTradeAccounts)
        {
            // The order is first converted by SinoIdToCapitalIdConverter, and the converted copy
            // drives everything below except Margin, which is read from the original order. The
            // nine-slot para array follows the parameter order of stock_order2 and future_order,
            // and options reuse the same nine slots.
            TradingOrder tl_TradingOrder = SinoIdToCapitalIdConverter.OrderConverter(aTradingOrder);
            string strCloseResult = string.Empty;
            string[] para = new string[9];
            var tTradingResponse = new TradingResponse();

            // With no account for the product type, an empty TradingResponse is returned and
            // nothing is sent.
            AccountDetail tUserAccount = AccountDetail.GetAccountByType(aTradeAccounts, tl_TradingOrder.ProductType);
            if (tUserAccount == null)
                return tTradingResponse;

            switch (tl_TradingOrder.ProductType)
            {
                // Stock slots are: 0 side, 1 branch, 2 account, 3 code, 4 margin code, 5 price, 6
                // quantity, 7 price type, 8 "ROD".
                case ProductType.股票:
                    para[1] = tUserAccount.BranchID;
                    para[2] = tUserAccount.AccountNo;
                    para[3] = tl_TradingOrder.StockId;

                    switch (tl_TradingOrder.Restriction)
                    {
                        // Market orders send price "0.0" and price type "0". Limit orders send a
                        // single space as price type and the price as Price.ToString(), so a price
                        // of 25.5 is sent as "25.5" under a culture that uses '.'.
                        case TradingRestriction.MarketPrice:
                        case TradingRestriction.MarketPriceDayTrade:
                            para[8] = "ROD";
                            para[7] = "0";
                            para[5] = "0.0";
                            break;
                        default:
                            para[8] = "ROD";
                            para[7] = " ";
                            para[5] = tl_TradingOrder.Price.ToString();
                            break;
                    }

                    // Margin trading maps to "03", short selling to "04", and anything else to
                    // "00" (cash).
                    switch (aTradingOrder.Margin)
                    {
                        case Margin.MarginTrading:
                            para[4] = "03";
                            break;
                        case Margin.ShortSelling:
                            para[4] = "04";
                            break;
                        default:
                            para[4] = "00";
                            break;
                    }

                    // Every non-Buy way becomes "F" for stocks. The futures and options branches
                    // use "S" instead.
                    if (tl_TradingOrder.TradingWay == TradingWay.Buy)
                        para[0] = "B";
                    else
                        para[0] = "F";

                    para[6] = tl_TradingOrder.Quantity.ToString();
                    if (InTestMode)
                    {
                        // Simulation content is a comma-separated line: side, code, price,
                        // quantity, "LMT", time-in-force, then six "-" fields. The branch is
                        // prefixed with "S" here but not in the futures simulation.
                        strCloseResult = 
                        exam1st(
                            UserId, 
                            "S" + tUserAccount.BranchID, 
                            tUserAccount.AccountNo, 
                            para[0] + "," + para[3] + "," + para[5] + "," + para[6] + "," + 
                            "LMT" + "," + para[8] + "," + "-" + "," + "-" + "," + "-" + "," + "-" + "," + "-" + "," + "-");
                    }
                    else
                    {
                        strCloseResult = stock_order2(
                            para[0],
                            para[1],
                            para[2],
                            para[3],
                            para[4],
                            para[5],
                            para[6],
                            para[7],
                            para[8]);
                    }
                    // The stock reply is parsed and its ord_status is converted with int.Parse, so
                    // a non-numeric status throws from SendOrder. The futures path falls back to
                    // 999 instead.
                    var mResp = SinoResponseStock.Parse(strCloseResult);

                    tTradingResponse.StatusCode = int.Parse(mResp.ord_status);
                    tTradingResponse.StatusMessage = Encrypt.RemoveAnySpace(mResp.msg);
                    tTradingResponse.SeqNumber = mResp.ord_seq;
                    // The reply is stored under its ord_seq, which is also returned as SeqNumber.
                    // CancelOrderByKeyNo later needs exactly that key.
                    iStockBookKeeper.TryAdd(mResp.ord_seq, mResp);
                    break;
                // Futures slots match future_order: 0 side, 1 branch, 2 account, 3 code, 4 price,
                // 5 quantity, 6 price type, 7 time-in-force, 8 position type.
                case ProductType.期貨:
                    para[1] = tUserAccount.BranchID;
                    para[2] = tUserAccount.AccountNo;
                    para[3] = tl_TradingOrder.StockId;
                    para[5] = tl_TradingOrder.Quantity.ToString();
                    switch (tl_TradingOrder.Restriction)
                    {
                        // Market orders become IOC with MKT and price "0.0". All other
                        // restrictions become ROD with LMT and the order price.
                        case TradingRestriction.MarketPrice:
                        case TradingRestriction.MarketPriceDayTrade:
                            para[7] = "IOC";
                            para[6] = "MKT";
                            para[4] = "0.0";
                            para[8] = " ";
                            break;
                        default:
                            para[7] = "ROD";
                            para[6] = "LMT";
                            para[4] = tl_TradingOrder.Price.ToString();
                            para[8] = " ";
                            break;
                    }
                    if (tl_TradingOrder.TradingWay == TradingWay.Buy)
                        para[0] = "B";
                    else
                        para[0] = "S";

                    switch (tl_TradingOrder.Command)
                    {
                        case TradingCommand.Long:
                        case TradingCommand.Short:
                            para[8] = " ";
                            break;
                        case TradingCommand.CoverLong:
                        case TradingCommand.CoverShort:
                            para[8] = " ";
                            break;
                    }

                    // The lock covers sending, parsing and storing, and MessageEventHandler takes
                    // the same lock. A report for this sequence therefore sees either no entry or
                    // the fully stored one.
                    lock (iFutureLocker)
                    {
                        if (InTestMode)
                        {
                            // Futures simulation content puts six "-" fields first and the futures
                            // fields after them. The branch is passed without a prefix.
                            strCloseResult =
                            exam1st(
                                UserId,
                                tUserAccount.BranchID,
                                tUserAccount.AccountNo,
                                "-" + "," + "-" + "," + "-" + "," + "-" + "," + "-" + "," + "-" + "," +
                                para[0] + "," + para[3] + "," + para[4] + "," + para[5] + "," + para[6] + "," + para[7]);
                        }
                        else
                        {
                            strCloseResult = future_order(
                                para[0],
                                para[1],
                                para[2],
                                para[3],
                                para[4],
                                para[5],
                                para[6],
                                para[7],
                                para[8]);
                        }
                        var resp = SinoResponseFuture.Parse(strCloseResult);
                        // An err_code that does not parse, such as a blank one, becomes 999. A
                        // code like "0" becomes 0.
                        tTradingResponse.StatusCode = int.TryParse(resp.err_code, out int tErrCode) ? tErrCode : 999;
                        tTradingResponse.StatusMessage = Encrypt.RemoveAnySpace(resp.msg);
                        tTradingResponse.SeqNumber = resp.ord_seq;
                        // Stored for futures cancels and for the ord_no fill-in done by
                        // MessageEventHandler.
                        iFutureBookKeeper.TryAdd(resp.ord_seq, resp);
                    }
                    break;
                // Options build the same slots and mapping as futures. There is no test-mode
                // branch, so option_order is called even when InTestMode is true.
                case ProductType.選擇權:
                    para[1] = tUserAccount.BranchID;
                    para[2] = tUserAccount.AccountNo;
                    para[3] = tl_TradingOrder.StockId;
                    para[5] = tl_TradingOrder.Quantity.ToString();
                    switch (tl_TradingOrder.Restriction)
                    {
                        case TradingRestriction.MarketPrice:
                        case TradingRestriction.MarketPriceDayTrade:
                            para[7] = "IOC";
                            para[6] = "MKT";
                            para[4] = "0.0";
                            para[8] = " ";
                            break;
                        default:
                            para[7] = "ROD";
                            para[6] = "LMT";
                            para[4] = tl_TradingOrder.Price.ToString();
                            para[8] = " ";
                            break;
                    }
                    if (tl_TradingOrder.TradingWay == TradingWay.Buy)
                        para[0] = "B";
                    else
                        para[0] = "S";

                    switch (tl_TradingOrder.Command)
                    {
                        case TradingCommand.Long:
                        case TradingCommand.Short:
                            para[8] = " ";
                            break;
                        case TradingCommand.CoverLong:
                        case TradingCommand.CoverShort:
                            para[8] = " ";
                            break;
                    }

                    lock (iFutureLocker)
                    {
                        // The three trailing arguments are passed as "S", " " and " " for isComp,
                        // bs3 and commodity2.
                        strCloseResult = option_order(
                           para[0],
                           para[1],
                           para[2],
                           para[3],
                           para[4],
                           para[5],
                           para[6],
                           para[7],
                           para[8],
                           "S",
                           " ",
                           " ");
                        // Option replies share the futures dictionary and its 999 fallback for a
                        // non-numeric err_code.
                        var resp = SinoResponseFuture.Parse(strCloseResult);
                        tTradingResponse.StatusCode = int.TryParse(resp.err_code, out int tErrCode) ? tErrCode : 999;
                        tTradingResponse.StatusMessage = Encrypt.RemoveAnySpace(resp.msg);
                        tTradingResponse.SeqNumber = resp.ord_seq;
                        iFutureBookKeeper.TryAdd(resp.ord_seq, resp);
                    }
                    break;
            }

            return tTradingResponse;
        }

        /// <summary>
        /// 取消委託
        /// </summary>
        /// <param name="strConID"></param>
        /// <param name="strOrderNo"></param>
        /// <param name="strMessage"></param>
        /// <returns></returns>
        public static TradingResponse CancelOrderByKeyNo(
            iTradingProduct aTradingProduct, 
            string strSeqNo,
            List<AccountDetail> aTradeAccounts)
        {
            // A cancel works only for sequence numbers that SendOrder recorded since the last
            // Initialize. An unknown sequence throws ArgumentException. A missing account returns
            // an empty response without calling the library.
            string[] para = null;
            var tTradingResponse = new TradingResponse();

            AccountDetail tUserAccount = AccountDetail.GetAccountByType(aTradeAccounts, aTradingProduct.ProductType);
            if (tUserAccount == null)
                return tTradingResponse;

            switch (aTradingProduct.ProductType)
            {
                case ProductType.股票:
                    if (iStockBookKeeper.TryGetValue(strSeqNo, out SinoResponseStock resp))
                    {
                        para = new string[8];
                        // The side comes from the stored reply's ord_bs, while the stock code
                        // comes from aTradingProduct. The remaining fields are fixed: ord_type
                        // "00" and pre_order "N".
                        para[0] = resp.ord_bs;
                        para[1] = tUserAccount.BranchID;
                        para[2] = tUserAccount.AccountNo;
                        para[3] = aTradingProduct.StockId;
                        para[4] = "00";
                        para[5] = strSeqNo;
                        para[6] = resp.ord_no;
                        para[7] = "N";
                        var ret = SinoResponseStock.Parse(
                           stock_cancel(
                           para[0],
                           para[1],
                           para[2],
                           para[3],
                           para[4],
                           para[5],
                           para[6],
                           para[7]));
                        tTradingResponse.StatusCode = 0;
                        // The message is taken from the cancel reply with all spaces removed.
                        tTradingResponse.StatusMessage = Encrypt.RemoveAnySpace(ret.msg);
                        tTradingResponse.SeqNumber = ret.ord_seq;
                    }
                    else
                    {
                        throw new ArgumentException("查無委託記錄，請使用手機確認（刪單）");
                    }
                    break;
                case ProductType.期貨:
                    if (iFutureBookKeeper.TryGetValue(strSeqNo, out SinoResponseFuture sinoResponseFuture))
                    {
                        para = new string[7];
                        para[0] = tUserAccount.BranchID;
                        para[1] = tUserAccount.AccountNo;
                        // The code comes from the stored reply with spaces removed. ord_no may
                        // have been filled in later by MessageEventHandler, after the order was
                        // sent.
                        para[2] = Encrypt.RemoveAnySpace(sinoResponseFuture.stock_id);
                        para[3] = sinoResponseFuture.ord_seq;
                        para[4] = sinoResponseFuture.ord_no;
                        para[5] = " ";
                        para[6] = " ";
                        SinoResponseFuture ret = SinoResponseFuture.Parse(future_cancel(
                           para[0],
                           para[1],
                           para[2],
                           para[3],
                           para[4],
                           para[5],
                           para[6]));
                        tTradingResponse.StatusCode = 0;
                        tTradingResponse.SeqNumber = ret.ord_seq;
                    }
                    else
                    {
                        throw new ArgumentException("查無委託記錄，請使用手機確認（刪單）");
                    }
                    break;
                case ProductType.選擇權:
                    // Options are looked up in the same futures dictionary and sent through
                    // option_cancel with the same seven-slot layout.
                    if (iFutureBookKeeper.TryGetValue(strSeqNo, out SinoResponseFuture sinoOptionResponseFuture))
                    {
                        para = new string[7];
                        para[0] = tUserAccount.BranchID;
                        para[1] = tUserAccount.AccountNo;
                        para[2] = Encrypt.RemoveAnySpace(sinoOptionResponseFuture.stock_id);
                        para[3] = sinoOptionResponseFuture.ord_seq;
                        para[4] = sinoOptionResponseFuture.ord_no;
                        para[5] = " ";
                        para[6] = " ";
                        SinoResponseFuture ret = SinoResponseFuture.Parse(option_cancel(
                           para[0],
                           para[1],
                           para[2],
                           para[3],
                           para[4],
                           para[5],
                           para[6]));
                        tTradingResponse.StatusCode = 0;
                        tTradingResponse.SeqNumber = ret.ord_seq;
                    }
                    else
                    {
                        throw new ArgumentException("查無委託記錄，請使用手機確認（刪單）");
                    }
                    break;
            }

            return tTradingResponse;
        }

        /// <summary>
        /// Returns true only for non-blank text starting with "Error". For example, "Error: bad
        /// pass" yields true with that text. Null or blank input yields false with an empty
        /// message.
        /// </summary>
        public static bool IsErrorMessage(string aMessage, out string aErrorMessage)
        {
            bool reValue = false;
            aErrorMessage = string.Empty;
            if (!string.IsNullOrWhiteSpace(aMessage) && aMessage.StartsWith("Error"))
            {
                reValue = true;
                aErrorMessage = aMessage;
            }
            return reValue;
        }

        /// <summary>
        /// Any non-blank text not starting with '[' is treated as an error. Blank input yields
        /// false, so an empty reply reaches the balance constructors.
        /// </summary>
        public static bool IsErrorMessageStockSum(string aMessage, out string aErrorMessage)
        {
            bool reValue = false;
            aErrorMessage = string.Empty;
            if (!string.IsNullOrWhiteSpace(aMessage) && !aMessage.StartsWith("["))
            {
                reValue = true;
                aErrorMessage = aMessage;
            }
            return reValue;
        }

        private static NLog.Logger iLogger = LogManager.GetLogger("SinoLib");

        /// <summary>
        /// Runs once per host message on the continuation chain. It fills a missing futures order
        /// number, classifies the product, status, report type, side and margin, scales the price,
        /// and raises OrderResponse. Any exception, including parse failures, is logged with the
        /// raw text and swallowed.
        /// </summary>
        public static void MessageEventHandler(String aString)
        {
            try
            {
                var iEvent = SinoResponseEvent.Parse(aString);

                SinoResponseFuture tSinoResponse;
                lock (iFutureLocker)
                {
                    // Only a blank ord_no is filled, so the first number seen is kept. The stored
                    // object is changed in place, under the same lock that SendOrder uses when it
                    // stores the entry.
                    if (iFutureBookKeeper.TryGetValue(iEvent.OrderSenq, out tSinoResponse))
                    {
                        if (string.IsNullOrWhiteSpace(tSinoResponse.ord_no))
                        {
                            tSinoResponse.ord_no = iEvent.OrderNo;
                            iFutureBookKeeper.TryUpdate(iEvent.OrderSenq, tSinoResponse, tSinoResponse);
                        }
                    }
                }

                TradingResponse tResult;

                // The defaults describe a stock report with 4 implied decimal places. A branch
                // starting with "F" switches to futures, uses 3 places and converts the code back
                // through SinoIdToCapitalIdConverter.
                ProductType tProductType = ProductType.股票;
                int tDataRoundDigit = 4;
                decimal tPlacePrice = 0.0M;

                if (iEvent.Branch.StartsWith("F"))
                {
                    tProductType = ProductType.期貨;
                    tDataRoundDigit = 3;
                    iEvent.Code = SinoIdToCapitalIdConverter.StockIdConvertBack(iEvent.Code);
                }

                OrderRespondType tRespondType = OrderRespondType.Accept;

                // Error codes "00", "0000" and "32" count as success, with status 0 and an empty
                // message. Any other code gives status 999 with the error text, spaces removed.
                switch (iEvent.ErrorCode)
                {
                    case "00":
                    case "0000":
                    case "32":
                        tResult = new TradingResponse(String.Empty, 999);
                        tResult.SeqNumber = iEvent.OrderSenq;
                        tResult.StatusCode = 0;
                        break;
                    default:
                        tResult = new TradingResponse(Encrypt.RemoveAnySpace(iEvent.ErrorMSG), 999);
                        tResult.SeqNumber = iEvent.OrderSenq;
                        tResult.StatusCode = 999;
                        break;
                }

                TradingWay tTradeWay = TradingWay.Buy;
                Margin tMargin = Margin.None;

                // "01", "02", "1" and "2" are acceptances, while "04" and "CXL" are cancels. Every
                // other value, including blank, is reported as Sold.
                switch (iEvent.Trade_type)
                {
                    case "01":
                    case "02":
                    case "1":
                    case "2":
                        tRespondType = OrderRespondType.Accept;
                        break;
                    case "04":
                    case "CXL":
                        tRespondType = OrderRespondType.Cancel;
                        break;
                    default:
                        tRespondType = OrderRespondType.Sold;
                        break;
                }

                // Stock classes combine side and margin: even codes buy and odd codes sell. "B"
                // and "S" set only the side, and unknown classes keep the Buy/None defaults.
                switch (iEvent.Trade_class)
                {
                    case "02":
                        tTradeWay = TradingWay.Buy;
                        tMargin = Margin.None;
                        break;
                    case "04":
                        tTradeWay = TradingWay.Buy;
                        tMargin = Margin.MarginTrading;
                        break;
                    case "06":
                        tTradeWay = TradingWay.Buy;
                        tMargin = Margin.ShortSelling;
                        break;
                    case "B":
                        tTradeWay = TradingWay.Buy;
                        break;
                    case "01":
                        tTradeWay = TradingWay.Sell;
                        tMargin = Margin.None;
                        break;
                    case "03":
                        tTradeWay = TradingWay.Sell;
                        tMargin = Margin.MarginTrading;
                        break;
                    case "05":
                        tTradeWay = TradingWay.Sell;
                        tMargin = Margin.ShortSelling;
                        break;
                    case "S":
                        tTradeWay = TradingWay.Sell;
                        break;
                }

                // A zero matched price means no fill yet, so the placing price is used. For
                // example, a stock PlacingPrice of "255000" with 4 digits gives 255000 / 10000 =
                // 25.5. A blank MatchedPrice makes int.Parse throw, which the catch below logs.
                if (int.Parse(iEvent.MatchedPrice) == 0)
                {
                    tPlacePrice = decimal.Parse(iEvent.PlacingPrice) / (int)Math.Pow(10, tDataRoundDigit);
                }
                else
                {
                    tPlacePrice = decimal.Parse(iEvent.MatchedPrice) / (int)Math.Pow(10, tDataRoundDigit);
                }

                // Times are taken from the local clock when the message is handled. OrderKey and
                // ExecutionNo both carry the order sequence number, which matches the key
                // SendOrder returned.
                OrderResultModel tOrderResult = new OrderResultModel
                {
                    StockId = iEvent.Code,
                    OrderKey = iEvent.OrderSenq,
                    OrderNo = iEvent.OrderNo,
                    Quantity = int.Parse(iEvent.Qty),
                    Price = tPlacePrice,
                    TradingWay = tTradeWay,
                    Margin = tMargin,
                    AccountNo = iEvent.Account,
                    CreateTime = DateTime.Now,
                    TradeDate = DateTime.Now,
                    MsgNo = iEvent.Seqnence,
                    ExecutionNo = iEvent.OrderSenq,
                    RespondType = tRespondType,
                    Agent = iEvent.Web_id,
                    ProductType = tProductType,
                };

                // Subscribers run on the continuation thread. Their exceptions reach the catch
                // below and are logged with the message.
                OrderResponse?.Invoke(tOrderResult, tRespondType, tResult);
            }
            catch (Exception ex)
            {
                // The exception is swallowed so the continuation chain keeps delivering later
                // messages.
                iLogger.Error("MessageEventHandler " + ex.Message + " " + aString);
            }
        }

        /// <summary>
        /// 永豐期貨下單記錄檔
        /// </summary>
        private static object iFutureLocker = new object();

        /// <summary>
        /// IsDisposed is set before Cancel, so the event thread wakes on the token and leaves its
        /// loop. Deregistration and logout follow only when a login had fully succeeded.
        /// </summary>
        public static void Dispose()
        {
            if (Initialized)
            {
                IsDisposed = true;
                iCancellationTokenSource?.Cancel();

                do_register(0);
                log_out();
            }
        }

        /// <summary>
        /// Two CRLF-terminated lines in a dash-separated branch-account-name form. This is the text
        /// written to the account file when that file has no entries.
        /// </summary>
        private static readonly string SampleAccounts =
                "FF002000-1234567-財神爺\r\n" +
                "S9A9R-7654321-財神爺　　\r\n";
    }
}
