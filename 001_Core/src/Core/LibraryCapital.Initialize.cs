/*
 * Builds the Capital COM objects for login, order reports, ordering, and domestic and overseas
 * quotes. Each object's events are wired to this class's static handlers or to SKCenterHandler and
 * SKReplyHandler, and the object is then stored in a static field. Every method subscribes before
 * it assigns the field, so any code that reads a field gets an object whose events are already
 * wired. In SKQuoteInit both quote objects are created and wired before either field is assigned.
 */
namespace Core
{
    public static partial class LibraryCapital
    {
        #region 群益元件初始化

        /// <summary>
        /// 建立登入物件，註冊刷新與公告事件
        /// </summary>
        private static void SKCenterInit()
        {
            SKCOMLib.SKCenterLib tSKCenterLib = new SKCOMLib.SKCenterLib();
            tSKCenterLib.OnTimer += SKCenterHandler.TimerHandler;
            tSKCenterLib.OnShowAgreement += SKCenterHandler.OnShowAgreement;
            _SKCenterLib = tSKCenterLib;
        }

        /// <summary>
        /// 建立即時回報物件，註冊回報事件
        /// </summary>
        private static void SKReplyInit()
        {
            SKCOMLib.SKReplyLib tSKReplyLib = new SKCOMLib.SKReplyLib();
            tSKReplyLib.OnConnect += SKReplyHandler.OnConnect;
            tSKReplyLib.OnDisconnect += SKReplyHandler.OnDisconnect;
            tSKReplyLib.OnComplete += SKReplyHandler.OnComplete;
            tSKReplyLib.OnReplyMessage += SKReplyHandler.OnMessage;
            tSKReplyLib.OnReplyClear += SKReplyHandler.OnClear;
            tSKReplyLib.OnSolaceReplyConnection += SKReplyHandler.OnSolaceReplyConnection;
            tSKReplyLib.OnData += SKReplyHandler.OnData;
            tSKReplyLib.OnNewData += SKReplyHandler.OnNewData;
            _SKReplyLib = tSKReplyLib;
        }

        /// <summary>
        /// 建立下單物件，註冊帳號回報；其餘下單事件由 OrderServiceCapital 註冊
        /// </summary>
        private static void SKOrderInit()
        {
            SKCOMLib.SKOrderLib tSKOrderLib = new SKCOMLib.SKOrderLib();
            tSKOrderLib.OnAccount += OnAccount;
            _SKOrderLib = tSKOrderLib;
        }

        /// <summary>
        /// 建立國內與海外報價物件，註冊報價事件
        /// </summary>
        private static void SKQuoteInit()
        {
            SKCOMLib.SKQuoteLib tSKQuoteLib = new SKCOMLib.SKQuoteLib();
            tSKQuoteLib.OnConnection += OnQueryConnect;
            tSKQuoteLib.OnNotifyQuote += OnQuoteUpdateTW;
            tSKQuoteLib.OnNotifyTicks += OnNotifyTicks;
            tSKQuoteLib.OnNotifyHistoryTicks += OnNotifyHistoryTicks;
            tSKQuoteLib.OnNotifyBest5 += OnNotifyBest5;
            tSKQuoteLib.OnNotifyServerTime += OnQuoteServerTime;
            tSKQuoteLib.OnNotifyKLineData += OnNotifyKLineData;
            tSKQuoteLib.OnNotifyStockList += OnNotifyStockList;

            // The overseas object has its own connect, quote and tick handlers, so domestic and
            // overseas data reach different callbacks.
            SKCOMLib.SKOSQuoteLib tSKOSQuoteLib = new SKCOMLib.SKOSQuoteLib();
            tSKOSQuoteLib.OnConnect += OnConnectOS;
            tSKOSQuoteLib.OnNotifyQuote += OnQuoteUpdateOS;
            tSKOSQuoteLib.OnNotifyTicks += OnNotifyTicksOS;
            tSKOSQuoteLib.OnNotifyHistoryTicks += OnNotifyHistoryTicksOS;

            _SKOSQuoteLib = tSKOSQuoteLib;
            _SKQuoteLib = tSKQuoteLib;
        }

        #endregion 群益元件初始化
    }
}
