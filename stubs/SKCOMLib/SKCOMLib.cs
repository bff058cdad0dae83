// Stand-in of Capital's (群益) SKCOM COM API (SKCOMLib): the classes SKCenterLib, SKOrderLib, SKReplyLib,
// SKQuoteLib and SKOSQuoteLib with the members and events that the project calls, written from its call
// sites. They act as a small in-process broker (SKBroker.cs): login, accounts, orders with their reply
// rows, cancels, positions, margin limits and quotes, each built from the request; nothing connects to a
// host. The interop's own structs and delegates come from 001_Core/src/SKCOMLib/SKCOMAPI.cs,
// compiled into this assembly where it lies.
#pragma warning disable CS0067 // events of the API that this stand-in never raises
using System;
using System.Collections.Generic;
using System.Linq;

namespace SKCOMLib
{
    /// <summary>
    /// SKCOMAPI.cs marks its types as embedded interop types. Here they are the real types of the API, so
    /// this attribute, found first in the namespace, only records the type library's identity.
    /// </summary>
    [AttributeUsage(AttributeTargets.Struct | AttributeTargets.Delegate | AttributeTargets.Interface | AttributeTargets.Enum)]
    internal sealed class TypeIdentifierAttribute : Attribute
    {
        public TypeIdentifierAttribute(string scope, string identifier)
        {
            Scope = scope;
            Identifier = identifier;
        }

        public string Scope { get; }

        public string Identifier { get; }
    }

    public delegate void _ISKCenterLibEvents_OnShowAgreementEventHandler(string bstrData);

    public delegate void _ISKReplyLibEvents_OnConnectEventHandler(string bstrUserID, int nErrorCode);

    public delegate void _ISKReplyLibEvents_OnDisconnectEventHandler(string bstrUserID, int nErrorCode);

    public delegate void _ISKReplyLibEvents_OnCompleteEventHandler(string bstrUserID);

    public delegate void _ISKReplyLibEvents_OnReplyMessageEventHandler(string bstrUserID, string bstrMessages, out short sConfirmCode);

    public delegate void _ISKReplyLibEvents_OnReplyClearEventHandler(string bstrMarket);

    public delegate void _ISKReplyLibEvents_OnSolaceReplyConnectionEventHandler(string bstrUserID, int nErrorCode);

    public delegate void _ISKReplyLibEvents_OnDataEventHandler(string bstrUserID, string bstrData);

    public delegate void _ISKReplyLibEvents_OnNewDataEventHandler(string bstrUserID, string bstrData);

    public delegate void _ISKOrderLibEvents_OnAccountEventHandler(string bstrLogInID, string bstrAccountData);

    public delegate void _ISKOrderLibEvents_OnDataEventHandler(string bstrData);

    public delegate void _ISKQuoteLibEvents_OnNotifyTicksEventHandler(short sMarketNo, short sStockIdx, int nPtr, int nDate, int nTimehms, int nTimemillismicros, int nBid, int nAsk, int nClose, int nQty, int nSimulate);

    public delegate void _ISKQuoteLibEvents_OnNotifyKLineDataEventHandler(string bstrStockNo, string bstrData);

    public delegate void _ISKQuoteLibEvents_OnNotifyStockListEventHandler(short sMarketNo, string bstrStockData);

    public delegate void _ISKOSQuoteLibEvents_OnNotifyHistoryTicksEventHandler(short sStockIdx, int nPtr, int nDate, int nTime, int nClose, int nQty);

    /// <summary>
    /// 登入
    /// </summary>
    public class SKCenterLib
    {
        public event _ISKCenterLibEvents_OnTimerEventHandler OnTimer;

        public event _ISKCenterLibEvents_OnShowAgreementEventHandler OnShowAgreement;

        // 權限旗標只決定海外報價是否進來，此處不分
        public int SKCenterLib_SetAuthority(int nAuthorityFlag) => SKBroker.SK_SUCCESS;

        public int SKCenterLib_LoginSetQuote(string bstrUserID, string bstrPassword, string bstrSetQuote) => SKBroker.Login(bstrUserID, bstrPassword, bstrSetQuote);

        /// <summary>
        /// Built from this stub assembly's version and the process bitness, not from the installed
        /// SKCOM library that the real call reports on.
        /// </summary>
        public string SKCenterLib_GetSKAPIVersionAndBit(string bstrUserID) => $"{typeof(SKCenterLib).Assembly.GetName().Version}-{(Environment.Is64BitProcess ? 64 : 32)}";

        public string SKCenterLib_GetReturnCodeMessage(int nCode) => SKBroker.Message(nCode);
    }

    /// <summary>
    /// 回報連線：委託、成交、刪單回報以 OnNewData 送達已連線的使用者
    /// </summary>
    public class SKReplyLib
    {
        public event _ISKReplyLibEvents_OnConnectEventHandler OnConnect;

        public event _ISKReplyLibEvents_OnDisconnectEventHandler OnDisconnect;

        public event _ISKReplyLibEvents_OnCompleteEventHandler OnComplete;

        public event _ISKReplyLibEvents_OnReplyMessageEventHandler OnReplyMessage;

        public event _ISKReplyLibEvents_OnReplyClearEventHandler OnReplyClear;

        public event _ISKReplyLibEvents_OnSolaceReplyConnectionEventHandler OnSolaceReplyConnection;

        public event _ISKReplyLibEvents_OnDataEventHandler OnData;

        public event _ISKReplyLibEvents_OnNewDataEventHandler OnNewData;

        public SKReplyLib()
        {
            lock (SKBroker.iLock)
            {
                SKBroker.iReplyLibs.Add(this);
            }
        }

        public int SKReplyLib_ConnectByID(string bstrUserID)
        {
            lock (SKBroker.iLock)
            {
                SKUser tUser = SKBroker.FindUser(bstrUserID);
                if (tUser == null)
                {
                    return SKBroker.SK_ERROR_LOGIN_FIRST;
                }
                tUser.ReplyStatus = 2;
                // Both events are raised straight away, so OnComplete follows OnConnect with no
                // earlier reports replayed through OnNewData in between, as the real reply
                // connection does before it signals completion.
                SKBroker.Raise(() =>
                {
                    OnConnect?.Invoke(bstrUserID, SKBroker.SK_SUCCESS);
                    OnComplete?.Invoke(bstrUserID);
                });
                return SKBroker.SK_SUCCESS;
            }
        }

        public int SKReplyLib_CloseByID(string bstrUserID)
        {
            lock (SKBroker.iLock)
            {
                SKUser tUser = SKBroker.FindUser(bstrUserID);
                if (tUser != null && tUser.ReplyStatus == 2)
                {
                    tUser.ReplyStatus = 0;
                    SKBroker.Raise(() => OnDisconnect?.Invoke(bstrUserID, SKBroker.SK_SUCCESS));
                }
                return SKBroker.SK_SUCCESS;
            }
        }

        // 第二條(Solace)回報線路此處不開，關閉即成功
        public int SKReplyLib_SolaceCloseByID(string bstrUserID) => SKBroker.SK_SUCCESS;

        public int SKReplyLib_IsConnectedByID(string bstrUserID)
        {
            lock (SKBroker.iLock)
            {
                return SKBroker.FindUser(bstrUserID)?.ReplyStatus ?? 0;
            }
        }

        internal void RaiseNewData(string aUserId, string aRow) => OnNewData?.Invoke(aUserId, aRow);
    }

    /// <summary>
    /// 下單、帳號與帳務查詢
    /// </summary>
    public class SKOrderLib
    {
        private static bool iInitialized;

        public event _ISKOrderLibEvents_OnAccountEventHandler OnAccount;

        public event _ISKOrderLibEvents_OnAsyncOrderEventHandler OnAsyncOrder;

        public event _ISKOrderLibEvents_OnDataEventHandler OnOpenInterest;

        public event _ISKOrderLibEvents_OnDataEventHandler OnOverseaFutureOpenInterest;

        public event _ISKOrderLibEvents_OnDataEventHandler OnRealBalanceReport;

        public event _ISKOrderLibEvents_OnDataEventHandler OnProfitLossGWReport;

        public event _ISKOrderLibEvents_OnDataEventHandler OnRequestProfitReport;

        public event _ISKOrderLibEvents_OnDataEventHandler OnOverSeaFutureRight;

        public event _ISKOrderLibEvents_OnDataEventHandler OnStopLossReport;

        public event _ISKOrderLibEvents_OnDataEventHandler OnOverseaFuture;

        public event _ISKOrderLibEvents_OnDataEventHandler OnOverseaOption;

        public event _ISKOrderLibEvents_OnDataEventHandler OnMarginPurchaseAmountLimit;

        internal void RaiseAsyncOrder(int aThread, int aCode, string aMessage) => OnAsyncOrder?.Invoke(aThread, aCode, aMessage);

        public int SKOrderLib_Initialize()
        {
            lock (SKBroker.iLock)
            {
                iInitialized = SKBroker.AnyLogin;
                return iInitialized ? SKBroker.SK_SUCCESS : SKBroker.SK_ERROR_LOGIN_FIRST;
            }
        }

        public int ReadCertByID(string bstrLogInID) => iInitialized ? SKBroker.ReadCert(bstrLogInID) : SKBroker.SK_ERROR_LOGIN_FIRST;

        public int GetUserAccount()
        {
            lock (SKBroker.iLock)
            {
                List<SKUser> tUsers = SKBroker.VerifiedUsers();
                if (tUsers.Count == 0)
                {
                    return SKBroker.SK_ERROR_CERT_NOT_VERIFIED;
                }
                foreach (SKUser tUser in tUsers)
                {
                    foreach (SKAccount tAccount in tUser.Accounts)
                    {
                        // 市場,分公司,分公司名稱,帳號,身份證字號,戶名
                        string tRow = string.Join(",", tAccount.Market, tAccount.Branch, "群益" + tAccount.Branch, tAccount.No, tUser.Id, tUser.Id);
                        SKBroker.Raise(() => OnAccount?.Invoke(tUser.Id, tRow));
                    }
                }
                return SKBroker.SK_SUCCESS;
            }
        }

        public int SendStockOrder(string bstrLogInID, bool bAsyncOrder, ref STOCKORDER pOrder, out string bstrMessage)
        {
            STOCKORDER tOrder = pOrder;
            // 市價：nSpecialTradeType 1；sFlag 0 現股 1 融資 2 融券 3 無券賣出(現股)
            return SKBroker.PlaceOrder(this, bstrLogInID, bAsyncOrder, tOrder.bstrFullAccount, "TS", tOrder.sBuySell, tOrder.nQty,
                () => SKBroker.FindProduct(tOrder.bstrStockNo, x => x.IsStock), tOrder.bstrPrice, tOrder.nSpecialTradeType == 1,
                x =>
                {
                    x.TradeType = tOrder.sFlag == 1 ? 3 : tOrder.sFlag == 2 ? 4 : 0;
                    x.TimeFlag = TimeFlag(tOrder.nTradeType);
                }, out bstrMessage);
        }

        public int SendFutureOrder(string bstrLogInID, bool bAsyncOrder, ref FUTUREORDER pOrder, out string bstrMessage) =>
            SendDerivativeOrder(bstrLogInID, bAsyncOrder, pOrder, 2, out bstrMessage);

        public int SendOptionOrder(string bstrLogInID, bool bAsyncOrder, ref FUTUREORDER pOrder, out string bstrMessage) =>
            SendDerivativeOrder(bstrLogInID, bAsyncOrder, pOrder, 3, out bstrMessage);

        private int SendDerivativeOrder(string aId, bool aAsync, FUTUREORDER aOrder, short aMarket, out string aMessage)
        {
            // 市價：bstrPrice "P"；sTradeType 0 ROD 1 IOC 2 FOK；sNewClose 0 新倉 1 平倉 2 自動
            return SKBroker.PlaceOrder(this, aId, aAsync, aOrder.bstrFullAccount, "TF", aOrder.sBuySell, aOrder.nQty,
                () => SKBroker.FindProduct(aOrder.bstrStockNo, x => x.Market == aMarket), aOrder.bstrPrice, aOrder.bstrPrice == "P",
                x =>
                {
                    x.Flag = aOrder.sNewClose * 10 + aOrder.sDayTrade;
                    x.TimeFlag = TimeFlag(aOrder.sTradeType);
                }, out aMessage);
        }

        private static string TimeFlag(int aTradeType) => aTradeType == 1 ? "IOC" : aTradeType == 2 ? "FOK" : "ROD";

        // 此處的使用者只有證券與期貨帳號
        public int SendOverseaFutureOrder(string bstrLogInID, bool bAsyncOrder, ref OVERSEAFUTUREORDER pOrder, out string bstrMessage) =>
            Refuse(bstrLogInID, pOrder.bstrFullAccount, "OF", out bstrMessage);

        // 刪單一律同步回覆，回報另以 OnNewData 的 C 列送達
        public int CancelOrderBySeqNo(string bstrLogInID, bool bAsyncOrder, string bstrAccount, string bstrSeqNo, out string bstrMessage) =>
            SKBroker.Cancel(bstrLogInID, bstrAccount, bstrSeqNo, false, out bstrMessage);

        public int OverSeaCancelOrderBySeqNo(string bstrLogInID, bool bAsyncOrder, string bstrAccount, string bstrSeqNo, out string bstrMessage) =>
            SKBroker.Cancel(bstrLogInID, bstrAccount, bstrSeqNo, true, out bstrMessage);

        public int GetOpenInterest(string bstrLogInID, string bstrAccount) =>
            Report(bstrLogInID, bstrAccount, "TF", OnOpenInterest, x => x.Qty != 0, SKBroker.OpenInterestRow);

        public int GetOverseaFutureOpenInterest(string bstrLogInID, string bstrAccount) => Refuse(bstrLogInID, bstrAccount, "OF", out _);

        public int GetProfitLossGWReport(string bstrLogInID, ref TSPROFITLOSSGWQUERY pQuery)
        {
            string tStockNo = pQuery.bstrStockNo;
            return Report(bstrLogInID, pQuery.bstrFullAccount, "TS", OnProfitLossGWReport,
                x => x.Qty != 0 && (string.IsNullOrEmpty(tStockNo) || x.Product.No == tStockNo), SKBroker.ProfitLossRow);
        }

        public int GetRealBalanceReport(string bstrLogInID, string bstrAccount) =>
            Report(bstrLogInID, bstrAccount, "TS", OnRealBalanceReport, x => x.Qty != 0 || x.TodayBuy + x.TodaySell > 0, SKBroker.RealBalanceRow);

        public int GetMarginPurchaseAmountLimit(string bstrLogInID, string bstrAccount, string bstrStockNo)
        {
            lock (SKBroker.iLock)
            {
                int tCode = SKBroker.CheckAccount(bstrLogInID, bstrAccount, "TS", out _, out SKAccount tAccount);
                SKProduct tProduct = SKBroker.FindProduct(bstrStockNo, x => x.IsStock);
                if (tCode == SKBroker.SK_SUCCESS && tProduct == null)
                {
                    tCode = SKBroker.SK_ERROR_PRODUCT_INVALID;
                }
                if (tCode == SKBroker.SK_SUCCESS)
                {
                    string tRow = SKBroker.MarginRow(tAccount, tProduct);
                    SKBroker.Raise(() => OnMarginPurchaseAmountLimit?.Invoke(tRow));
                }
                return tCode;
            }
        }

        /// <summary>
        /// 帳務查詢：逐筆送出，最後以 "##" 結束
        /// </summary>
        private int Report(string aId, string aAccount, string aMarket, _ISKOrderLibEvents_OnDataEventHandler aEvent, Func<SKPosition, bool> aFilter, Func<SKPosition, string> aRow)
        {
            lock (SKBroker.iLock)
            {
                int tCode = SKBroker.CheckAccount(aId, aAccount, aMarket, out _, out SKAccount tAccount);
                if (tCode != SKBroker.SK_SUCCESS)
                {
                    return tCode;
                }
                List<string> tRows = SKBroker.Positions(tAccount).Where(aFilter).Select(aRow).ToList();
                tRows.Add("##");
                foreach (string tRow in tRows)
                {
                    SKBroker.Raise(() => aEvent?.Invoke(tRow));
                }
                return SKBroker.SK_SUCCESS;
            }
        }

        private static int Refuse(string aId, string aAccount, string aMarket, out string aMessage)
        {
            lock (SKBroker.iLock)
            {
                int tCode = SKBroker.CheckAccount(aId, aAccount, aMarket, out _, out _);
                aMessage = SKBroker.Message(tCode);
                return tCode;
            }
        }
    }
}
