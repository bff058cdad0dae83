// Stand-in of KGI's (凱基) API: Intelligence.QuoteCom, the quote connection, and what it shares with
// Smart.TaiFexCom (COM_STATUS, RECOVER_STATUS, the event plumbing). No connection is made to the hosts given:
// login is accepted, products come from the in-process market (Library.MarketPrice.Market), and each subscribed
// product gets a match packet on subscribing and on every match the stand-in broker makes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using Library.MarketPrice;
using Package;

namespace Intelligence
{
    public enum COM_STATUS
    {
        // 交易連線 (TaiFexCom)
        CS_CONNECT_SUCCESS, CS_CONNECT_ERROR, CS_CONNECT_TIMEOUT, CS_GETMYIP, CS_IP_PERMISSION_DENY, CS_IP_NOT_FOUND, CS_HEARTBEAT,
        CS_CLIENT_OFFLINE, CS_LOGIN_FAIL, CS_SERVER_BUSY, CS_REPEATED_LOGIN, CS_CLIENT_OFFLINE_BUSY, CS_AUTHENTICATE_FAIL, CS_RECOVER_SUCCESS,
        // 報價連線 (QuoteCom)
        CONNECT_READY, CONNECT_FAIL, DISCONNECTED, LOGIN_READY, LOGIN_FAIL, LOGIN_UNKNOW, SUBSCRIBE, UNSUBSCRIBE, ACK_REQUESTID, RECOVER_DATA,
    }

    public enum RECOVER_STATUS { RECOVER_START, RECOVER_END, RecoverBegin = RECOVER_START, RecoverEnd = RECOVER_END }

    /// <summary>連線共用部分：事件依序在背景送出，如同收到伺服器封包</summary>
    public abstract class ComBase : IDisposable
    {
        public event Action<object, PackageBase> OnRcvMessage;
        public event Action<object, COM_STATUS, byte[]> OnGetStatus;
#pragma warning disable CS0067 // 替身不回補
        public event Action<object, string, RECOVER_STATUS, uint> OnRecoverStatus;
#pragma warning restore CS0067

        public string ServerHost { get; protected set; }
        public int ServerPort { get; protected set; }
        public string MyIP { get; } = "127.0.0.1";

        private Task iInbox = Task.CompletedTask;
        private readonly object iInboxLocker = new object();

        protected ComBase(string aHost, int aPort)
        {
            ServerHost = aHost;
            ServerPort = aPort;
        }

        protected void Post(PackageBase aPackage)
        {
            Post(() => OnRcvMessage?.Invoke(this, aPackage));
        }

        /// <summary>狀態訊息以 UTF8 位元組送出，尾端加 0</summary>
        protected void Post(COM_STATUS aStatus, string aMessage)
        {
            Post(() => OnGetStatus?.Invoke(this, aStatus, Encoding.UTF8.GetBytes(aMessage + "\0")));
        }

        private void Post(Action aAction)
        {
            lock (iInboxLocker)
            {
                iInbox = iInbox.ContinueWith(t => aAction(), TaskScheduler.Default);
            }
        }

        protected static uint TimeNumber(string aFormat)
        {
            return uint.Parse(DateTime.Now.ToString(aFormat, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        public virtual void Logout()
        {
        }

        public virtual void Dispose()
        {
        }
    }

    /// <summary>報價連線</summary>
    public class QuoteCom : ComBase
    {
        private const short NOT_LOGIN = -1, NO_PRODUCT = -2;

        private readonly HashSet<string> iTopics = new HashSet<string>();
        private bool iLoggedIn;

#pragma warning disable CS0067 // 替身不送伺服器時間
        public event Action<object, DateTime> OnRcvServerTime;
#pragma warning restore CS0067

        public bool QuoteFuture => iLoggedIn;
        public bool QuoteStock => iLoggedIn;
        public COM_STATUS ComStatus => iLoggedIn ? COM_STATUS.LOGIN_READY : COM_STATUS.DISCONNECTED;

        public QuoteCom(string aHost, int aPort, string aSourceId, string aToken) : base(aHost, aPort)
        {
            Market.Matched += OnMatched;
        }

        /// <summary>
        /// The user, password, aFlag and aRetMsg are ignored and both ready statuses are posted at
        /// once, so login never fails here; the real QuoteCom sends the login to the host, and
        /// LOGIN_FAIL exists for its refusals.
        /// </summary>
        public int Connect2Quote(string aHost, int aPort, string aUserId, string aPassword, char aFlag, string aRetMsg)
        {
            ServerHost = aHost;
            ServerPort = aPort;
            iLoggedIn = true;
            Post(COM_STATUS.CONNECT_READY, aHost);
            Post(COM_STATUS.LOGIN_READY, aUserId);
            Post(new P001503 { Code = 0, Qnum = 200 });
            return 0;
        }

        /// <summary>
        /// This only checks the login flag and posts no packet, so no product list ever arrives
        /// from the stub, where the real call requests the list from the server.
        /// </summary>
        public short RetriveQuoteList() { return iLoggedIn ? (short)0 : NOT_LOGIN; }
        public short RetriveProductTSE() { return RetriveQuoteList(); }
        public short RetriveProductOTC() { return RetriveQuoteList(); }

        public string GetSubQuoteMsg(short aCode)
        {
            return aCode == NOT_LOGIN ? "尚未登入報價" : aCode == NO_PRODUCT ? "查無商品" : "成功";
        }

        /// <summary>訂閱股票成交</summary>
        public short SubQuotesMatch(string aStockNo) { return Subscribe(aStockNo, false); }

        /// <summary>訂閱期貨成交</summary>
        public short SubQuote(string aSymbol) { return Subscribe(aSymbol, true); }

        /// <summary>替身沒有委託簿，五檔訂閱只確認商品</summary>
        public short SubQuotesDepth(string aStockNo) { return Check(aStockNo, false, out _); }

        public short UnSubQuotesMatch(string aStockNo) { return Unsubscribe(aStockNo); }
        public short UnsubQuote(string aSymbol) { return Unsubscribe(aSymbol); }
        public short UnSubQuotesDepth(string aStockNo) { return 0; }

        /// <summary>股票最新價 (30026)</summary>
        public short RetriveLastPriceStock(string aStockNo)
        {
            short tCode = Check(aStockNo, false, out Market.Product tProduct);
            if (tCode == 0)
            {
                lock (tProduct)
                    Post(new PI30026
                    {
                        StockNo = tProduct.Id, LastMatchPrice = tProduct.Last, LastMatchQty = tProduct.LastQty, TotalMatchQty = tProduct.Volume,
                        ReferencePrice = tProduct.Reference,
                    });
            }
            return tCode;
        }

        /// <summary>期貨最新價 (20026)</summary>
        public short RetriveLastPrice(string aSymbol)
        {
            short tCode = Check(aSymbol, true, out Market.Product tProduct);
            if (tCode == 0)
            {
                lock (tProduct)
                    Post(new PI20026 { Symbol = tProduct.Id, MatchPrice = tProduct.Last, MatchTotalQty = (int)tProduct.Volume });
            }
            return tCode;
        }

        public PI30001 GetProductSTOCK(string aStockNo)
        {
            Market.Product tProduct = Market.Find(aStockNo);
            if (tProduct == null || tProduct.Kind == 'F') return null;
            return new PI30001
            {
                StockNo = tProduct.Id, StockName = tProduct.Name,
                Bull_Price = (long)(tProduct.UpLimit * 10000), Bear_Price = (long)(tProduct.DownLimit * 10000),
            };
        }

        public PI20008 GetProdcutBase(string aSymbol)
        {
            Market.Product tProduct = Market.Find(aSymbol);
            if (tProduct == null || tProduct.Kind != 'F') return null;
            return new PI20008
            {
                Market = Market.IsOption(tProduct.Id) ? 'O' : 'F', Symbol = tProduct.Id, _PROD_NAME = tProduct.Name,
                _RISE_LIMIT_PRICE1 = tProduct.UpLimit, _FALL_LIMIT_PRICE1 = tProduct.DownLimit, PriceDecimal = 0,
            };
        }

        public void Processed()
        {
        }

        public override void Logout()
        {
            iLoggedIn = false;
            lock (iTopics) iTopics.Clear();
        }

        public override void Dispose()
        {
            Logout();
        }

        private short Check(string aSymbol, bool aFuture, out Market.Product aProduct)
        {
            aProduct = Market.Find(aSymbol);
            if (!iLoggedIn) return NOT_LOGIN;
            return aProduct == null || (aProduct.Kind == 'F') != aFuture ? NO_PRODUCT : (short)0;
        }

        private short Subscribe(string aSymbol, bool aFuture)
        {
            short tCode = Check(aSymbol, aFuture, out Market.Product tProduct);
            if (tCode == 0)
            {
                lock (iTopics) iTopics.Add(aSymbol);
                Post(COM_STATUS.SUBSCRIBE, aSymbol);
                OnMatched(tProduct);
            }
            return tCode;
        }

        private short Unsubscribe(string aSymbol)
        {
            lock (iTopics)
            {
                if (!iTopics.Remove(aSymbol)) return NO_PRODUCT;
            }
            Post(COM_STATUS.UNSUBSCRIBE, aSymbol);
            return 0;
        }

        /// <summary>成交封包：股票 31001(上市)/32001(上櫃)，期貨 20020</summary>
        private void OnMatched(Market.Product aProduct)
        {
            lock (iTopics)
            {
                if (!iTopics.Contains(aProduct.Id)) return;
            }

            lock (aProduct)
            {
                if (aProduct.Kind == 'F')
                    Post(new PI20020
                    {
                        Market = 'F', Symbol = aProduct.Id, MatchTime = TimeNumber("HHmmssff"), InfoSeq = aProduct.Seq, Price = aProduct.Last,
                        MatchQuantity = (int)aProduct.LastQty, MatchTotalQty = (int)aProduct.Volume,
                    });
                else
                    Post(new PI31001(aProduct.Kind == 'O' ? (ushort)32001 : (ushort)31001)
                    {
                        StockNo = aProduct.Id, Match_Time = TimeNumber("HHmmssfff"), Match_Price = aProduct.Last, Match_Qty = aProduct.LastQty,
                        Total_Qty = aProduct.Volume, Status = 1,
                    });
            }
        }
    }
}
