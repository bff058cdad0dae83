// Stand-in of KGI's (凱基) API: Smart.TaiFexCom, the trading connection, as a small in-process broker.
// No connection is made to the hosts given. Login accepts the id and lists a stock and a futures account; an order
// is accepted (request-id packet, then the order report) and filled at once when it can trade against the last
// match of the in-process market; a cancel reports what it took off; inventory, positions and credit info are
// answered from the fills and the product table. Every packet is built from the request.
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using Intelligence;
using Library;
using Library.MarketPrice;
using MDK;
using Package;

namespace Smart
{
    #region 委託參數
    public enum Security_OrdType { METHOD_NEW_ORDER, METHOD_CANCEL }
    public enum Security_Lot { LOT_TYPE_COMMON_LOT = '0' }
    public enum Security_Class { CLASS_CASH = '0', CLASS_MARGIN = '3', CLASS_SHORT = '4', COVERED_SHORT = 'S' }
    public enum Security_PriceFlag { Limit_Price = '2', Last_Price = '1' }
    public enum SIDE_FLAG { SIDE_BUY = 1, SIDE_SELL = 2 }
    public enum TIME_IN_FORCE { INFORCE_TYPE_ROD = 'R', INFORCE_TYPE_FOK = 'F', TIME_IN_FORCE_COMMON = INFORCE_TYPE_ROD, TIME_IN_FORCE_FOK = INFORCE_TYPE_FOK }
    public enum MARKET_FLAG { PIT = 'F', AIT = 'O' }
    public enum PRICE_FLAG { NORMAL_PRICE = 'L', MARKET_PRICE = 'M' }
    public enum OFFICE_FLAG { KGI_OFFICE }
    public enum POSITION_EFFECT { POSITION_EFFECT_AUTO = ' ', POSITION_EFFECT_NEW = 'O', POSITION_EFFECT_OFFSET = 'C' }
    public enum ORDER_TYPE { ORDER_TYPE_NEW, ORDER_TYPE_CHANGE }
    public enum CreditQType { CreditTradable }
    public enum TrdBuyRq { TRDORDER_DEALORDER_OK, TRDORDER_RESTICTED_STOCK, TRDORDER_DEALORDER_REJECT, TRDORDER_TIMEOUT }
    #endregion

    /// <summary>交易連線</summary>
    public class TaiFexCom : ComBase
    {
        private const long NOT_LOGIN = 11, NO_ACCOUNT = 12, NO_PRODUCT = 13, NO_ORDER = 14;
        private static long iRequestSeq;

        private readonly string iSourceId;
        private string iUserId;

        /// <summary>
        /// A fixed text in this stub, the same whatever is installed, where the real property
        /// reports the version of the KGI library that is loaded.
        /// </summary>
        public string version { get; } = "KGI stand-in 1.0";
        public bool AutoRetriveProductInfo { get; set; }
        public bool AutoSubReport { get; set; }
        public bool AutoSubReportForeign { get; set; }
        public bool AutoSubReportSecurity { get; set; }
        public bool AutoRecoverReport { get; set; }
        public bool AutoRecoverReportForeign { get; set; }
        public bool AutoRecoverReportSecurity { get; set; }
        public bool isInternal { get; } = false;

        /// <summary>可用帳號，一行一個</summary>
        public string Accounts { get; private set; } = string.Empty;

#pragma warning disable CS0067 // 替身不送伺服器時間
        public event Action<object, DateTime, int> OnRcvServerTime;
#pragma warning restore CS0067

        public TaiFexCom(string aHost, int aPort, string aSourceId, Language aLanguage) : base(aHost, aPort)
        {
            iSourceId = aSourceId;
        }

        public void LoginDirect(string aHost, int aPort, string aUserId, string aPassword, char aFlag)
        {
            ServerHost = aHost;
            ServerPort = aPort;
            iUserId = aUserId;
            Accounts = OrderBook.AccountLines(aUserId);
            Post(COM_STATUS.CS_CONNECT_SUCCESS, aHost);
            Post(new P001503 { Code = 0 });
        }

        /// <summary>
        /// Only forgets the user and the accounts, so later calls fail with the not-logged-in code;
        /// no status is posted here, where the real API also ends its session with the server.
        /// </summary>
        public override void Logout()
        {
            iUserId = null;
            Accounts = string.Empty;
        }

        public string GetMessageMap(int aCode)
        {
            return aCode == 0 ? "成功" : "錯誤代碼" + aCode;
        }

        public long GetRequestId()
        {
            return Interlocked.Increment(ref iRequestSeq);
        }

        public string GetOrderErrMsg(long aCode)
        {
            switch (aCode)
            {
                case NOT_LOGIN: return "尚未登入";
                case NO_ACCOUNT: return "無此帳號";
                case NO_PRODUCT: return "查無此商品";
                case NO_ORDER: return "查無此委託";
                default: return aCode == 0 ? "成功" : "錯誤代碼" + aCode;
            }
        }

        #region 證券委託
        /// <summary>證券新單或刪單(刪單以 aOrderNo 指定委託書號)</summary>
        public long SecurityOrder(long aRequestId, Security_OrdType aOrdType, Security_Lot aLot, Security_Class aClass, string aBranchId,
            string aAccount, string aStockId, SIDE_FLAG aSide, ushort aQty, decimal aPrice, Security_PriceFlag aPriceFlag, string aMarket,
            string aPriceType, string aOrderNo, TIME_IN_FORCE aTimeInForce)
        {
            long tCode = CheckAccount(aBranchId, aAccount, OrderBook.StockBranch);
            if (tCode != 0) return tCode;

            OrderBook.Order tOrder;
            if (aOrdType == Security_OrdType.METHOD_CANCEL)
            {
                tOrder = OrderBook.Find(aBranchId, aAccount, aOrderNo);
                if (tOrder == null) return NO_ORDER;
                Post(new PT04002 { CNT = tOrder.CNT, RequestId = aRequestId });
                int tBefore = tOrder.Leave;
                int tCancelled = OrderBook.Reduce(tOrder, tBefore);
                Post(StockReport(tOrder, 'D', tCancelled, tBefore, tCancelled == 0 ? "委託已全部成交，無可刪數量" : string.Empty));
                return 0;
            }

            if (Market.Find(aStockId) == null || Market.Find(aStockId).Kind == 'F') return NO_PRODUCT;
            tOrder = OrderBook.Add(new OrderBook.Order
            {
                Branch = aBranchId, Account = aAccount, Symbol = aStockId, WebID = iSourceId, Side = aSide == SIDE_FLAG.SIDE_BUY ? 'B' : 'S', Class = (char)aClass,
                Price = aPrice, MarketPrice = aPriceFlag == Security_PriceFlag.Last_Price, Qty = aQty,
            });
            Post(new PT04002 { CNT = tOrder.CNT, RequestId = aRequestId });
            Post(StockReport(tOrder, 'I', tOrder.Qty, 0, string.Empty));

            OrderBook.Fill tFill = OrderBook.TryFill(tOrder);
            if (tFill != null)
            {
                Post(new PT04011
                {
                    OrderFunc = 'I', BrokerId = tOrder.Branch, Account = tOrder.Account, AgentId = tOrder.WebID, OrderNo = tOrder.OrderNo,
                    TradeDate = Date(tFill.Time), ReportTime = Time(tFill.Time), CNT = tOrder.CNT, CNTN = tOrder.CNT,
                    Market = Market.Find(tOrder.Symbol).Kind, StockID = tOrder.Symbol, Side = tOrder.Side, OrdLot = (char)aLot,
                    OrdClass = tOrder.Class, Price = Number(tFill.Price), DealQty = Number(tFill.Qty),
                });
            }
            return 0;
        }

        private PT04010 StockReport(OrderBook.Order aOrder, char aOrderFunc, int aQty, int aBeforeQty, string aErrMsg)
        {
            DateTime tNow = DateTime.Now;
            return new PT04010
            {
                OrderFunc = aOrderFunc, BrokerId = aOrder.Branch, Account = aOrder.Account, AgentId = aOrder.WebID, OrderNo = aOrder.OrderNo,
                TradeDate = Date(tNow), ReportTime = Time(tNow), ClientOrderTime = Time(aOrder.Time), StockID = aOrder.Symbol,
                CNT = aOrder.CNT, CNTN = aOrder.CNT, Market = Market.Find(aOrder.Symbol).Kind, Side = aOrder.Side, OrdLot = '0',
                OrdClass = aOrder.Class, Price = Number(aOrder.Price), Qty = Number(aQty), BeforeQty = Number(aBeforeQty),
                AfterQty = Number(aOrder.Leave), ErrCode = aErrMsg.Length == 0 ? "0" : "1", ErrMsg = aErrMsg,
            };
        }
        #endregion

        #region 期貨委託
        /// <summary>期貨新單，或減量(aQty 不少於未成交數量即刪單；以 aOrderNo 指定委託書號)</summary>
        public long Order(ORDER_TYPE aOrderType, MARKET_FLAG aMarketFlag, long aRequestId, string aBranchId, string aAccount, string aSubAccount,
            string aSymbol, SIDE_FLAG aSide, PRICE_FLAG aPriceFlag, decimal aPrice, TIME_IN_FORCE aTimeInForce, ushort aQty,
            POSITION_EFFECT aPositionEffect, OFFICE_FLAG aOffice, string aWebID = "", string aCNT = "", string aOrderNo = "")
        {
            long tCode = CheckAccount(aBranchId, aAccount, OrderBook.FutureBranch);
            if (tCode != 0) return tCode;

            OrderBook.Order tOrder;
            if (aOrderType == ORDER_TYPE.ORDER_TYPE_CHANGE)
            {
                tOrder = OrderBook.Find(aBranchId, aAccount, aOrderNo);
                if (tOrder == null) return NO_ORDER;
                Post(new PT02002 { CNT = tOrder.CNT, RequestId = aRequestId });
                int tBefore = tOrder.Leave;
                int tReduced = OrderBook.Reduce(tOrder, aQty);
                Post(FutureReport(tOrder, tOrder.Leave == 0 ? 'D' : 'C', tBefore, tReduced == 0 ? "委託已全部成交，無可刪數量" : string.Empty));
                return 0;
            }

            if (Market.Find(aSymbol)?.Kind != 'F') return NO_PRODUCT;
            tOrder = OrderBook.Add(new OrderBook.Order
            {
                Branch = aBranchId, Account = aAccount, Symbol = aSymbol, WebID = iSourceId, Side = aSide == SIDE_FLAG.SIDE_BUY ? 'B' : 'S', Class = ' ',
                Price = aPrice, MarketPrice = aPriceFlag == PRICE_FLAG.MARKET_PRICE, Qty = aQty,
            });
            Post(new PT02002 { CNT = tOrder.CNT, RequestId = aRequestId });
            Post(FutureReport(tOrder, 'I', 0, string.Empty));

            OrderBook.Fill tFill = OrderBook.TryFill(tOrder);
            if (tFill != null)
            {
                Post(new PT02011
                {
                    OrderFunc = 'I', FrontOffice = aOffice.ToString(), BrokerId = tOrder.Branch, Account = tOrder.Account, OrderNo = tOrder.OrderNo,
                    TradeDate = Date(tFill.Time), ReportTime = Time(tFill.Time), WebID = tOrder.WebID, CNT = tOrder.CNT, Symbol = tOrder.Symbol,
                    Side = tOrder.Side, Market = (char)aMarketFlag, DealPrice = Number(tFill.Price), DealQty = Number(tFill.Qty),
                    CumQty = Number(tFill.Qty), LeaveQty = Number(tOrder.Leave),
                });
            }
            return 0;
        }

        private PT02010 FutureReport(OrderBook.Order aOrder, char aOrderFunc, int aBeforeQty, string aErrMsg)
        {
            DateTime tNow = DateTime.Now;
            return new PT02010
            {
                OrderFunc = aOrderFunc, BrokerId = aOrder.Branch, Account = aOrder.Account, OrderNo = aOrder.OrderNo, TradeDate = Date(tNow),
                ReportTime = Time(tNow), ClientOrderTime = Time(aOrder.Time), WebID = aOrder.WebID, CNT = aOrder.CNT, Symbol = aOrder.Symbol,
                Side = aOrder.Side, Price = Number(aOrder.Price), BeforeQty = Number(aBeforeQty), AfterQty = Number(aOrder.Leave),
                Code = aErrMsg.Length == 0 ? "0" : "1", ErrMsg = aErrMsg,
            };
        }
        #endregion

        #region 帳務查詢
        /// <summary>證券庫存總表</summary>
        public long RetrieveWsInventorySum(string aType, string aBranchId, string aAccount, string aStockId)
        {
            long tCode = CheckAccount(aBranchId, aAccount, OrderBook.StockBranch);
            int tRows = tCode == 0 ? OrderBook.Positions(aBranchId, aAccount).Count : 0;
            Post(new PT04302 { Code = (int)tCode, CodeDesc = GetOrderErrMsg(tCode), Rows1 = tRows });
            return tCode;
        }

        /// <summary>證券庫存明細 (4308)：股數與持有均價</summary>
        public long RetrieveWsInventory(string aType, string aBranchId, string aAccount, string aStockId, string aKind)
        {
            long tCode = CheckAccount(aBranchId, aAccount, OrderBook.StockBranch);
            PT04308_1[] tDetail = tCode != 0 ? new PT04308_1[0] : OrderBook.Positions(aBranchId, aAccount)
                .Where(x => string.IsNullOrEmpty(aStockId) || x.Symbol == aStockId)
                .Select(x => new PT04308_1
                {
                    Symbol = x.Symbol, ordClass = (x.Class == '0' && x.Qty < 0 ? 'S' : x.Class).ToString(), QTY = Number(Math.Abs(x.Qty) * 1000),
                    PRICE = Number(x.Price), TradeDate = Date(x.Time),
                }).ToArray();
            Post(new PT04308 { Code = (int)tCode, CodeDesc = GetOrderErrMsg(tCode), BrokerID = aBranchId, Account = aAccount, Rows = tDetail.Length, Detail = tDetail });
            return tCode;
        }

        /// <summary>期貨未平倉彙總 (1616)</summary>
        public long RetrivePositionSum(string aType, string aBranchId, string aAccount, string aGroup, string aSubAccount)
        {
            long tCode = CheckAccount(aBranchId, aAccount, OrderBook.FutureBranch);
            P001616_2[] tRows = tCode != 0 ? new P001616_2[0] : OrderBook.Positions(aBranchId, aAccount)
                .Select(x => new P001616_2
                {
                    BS = x.Qty > 0 ? "B" : "S", ComID = Market.IsOption(x.Symbol) ? x.Symbol : x.Symbol.Substring(0, x.Symbol.Length - 2), ComType = Market.IsOption(x.Symbol) ? "O" : "F",
                    ComYM = Market.ContractMonth(x.Symbol), DealPrice = Number(x.Price), OTQty = Number(Math.Abs(x.Qty)),
                }).ToArray();
            Post(new P001616 { Code = (int)tCode, p001616_2 = tRows });
            return tCode;
        }

        /// <summary>證券資券及當沖資訊 (4033)</summary>
        public long RetrieveTSECreditInfo(string aBranchId, CreditQType aType, string aStockId)
        {
            Market.Product tProduct = Market.Find(aStockId);
            if (iUserId == null || tProduct == null || tProduct.Kind == 'F') return (long)TrdBuyRq.TRDORDER_DEALORDER_REJECT;

            Post(new P004033
            {
                ErrCode = "0", ErrMsg = string.Empty, StockNO = tProduct.Id, StockName = tProduct.Name, Market = tProduct.Kind.ToString(),
                DTCode = tProduct.DTCode, MarignQty = tProduct.MarginQty, ShortQty = tProduct.ShortQty,
            });
            return (long)TrdBuyRq.TRDORDER_DEALORDER_OK;
        }
        #endregion

        private long CheckAccount(string aBranchId, string aAccount, string aBranchOfKind)
        {
            if (iUserId == null) return NOT_LOGIN;
            return aBranchId == aBranchOfKind && aAccount == OrderBook.AccountNo(iUserId) ? 0 : NO_ACCOUNT;
        }

        private static string Date(DateTime aTime) { return aTime.ToString("yyyyMMdd", CultureInfo.InvariantCulture); }
        private static string Time(DateTime aTime) { return aTime.ToString("HHmmss", CultureInfo.InvariantCulture); }
        private static string Number(decimal aValue) { return aValue.ToString(CultureInfo.InvariantCulture); }
    }
}
