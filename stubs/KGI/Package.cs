// Stand-in of KGI's (凱基) API: the packets (Package.*) that TaiFexCom and QuoteCom hand to OnRcvMessage.
// Only the packets and fields that GalriNix reads, casts or logs; the in-process broker (Smart.TaiFexCom)
// and quote feed (Intelligence.QuoteCom) fill them from the requests they get.
using System.Linq;
using System.Reflection;
using Common;
using Quote;

namespace Package
{
    /// <summary>封包種類 (DT)：數值即封包編號</summary>
    public enum DT : ushort
    {
        p001503 = 1503, p001614 = 1614, p001616 = 1616, p001618 = 1618, p001624 = 1624, p001626 = 1626,
        p001628 = 1628, p001631 = 1631, p001635 = 1635, p001643 = 1643, p001645 = 1645, p001647 = 1647,
        p002002 = 2002, p002010 = 2010, p002011 = 2011,
        p004002 = 4002, p004010 = 4010, p004011 = 4011, p004031 = 4031, p004033 = 4033,
        p004302 = 4302, p004304 = 4304, p004306 = 4306, p004308 = 4308, p004310 = 4310, p004312 = 4312, p004314 = 4314,
        p005002 = 5002, p005003 = 5003, p006002 = 6002,
    }

    public class PackageBase
    {
        public ushort DT;
        public string TOPIC;

        /// <summary>
        /// Packets built through this constructor keep DT at 0, so classes that declare no
        /// constructor of their own, such as P001614 or PT04304, log as [0] in ToLog; packets from
        /// the real API carry their own packet number.
        /// </summary>
        public PackageBase() { }

        protected PackageBase(ushort aDT) { DT = aDT; }

        /// <summary>以「欄位=值」列出封包內容</summary>
        public virtual string ToLog()
        {
            return "[" + DT + "] " + string.Join(",", GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
                .Where(f => f.Name != "DT" && f.Name != "TOPIC").Select(f => f.Name + "=" + (f.GetValue(this) is char c && c == '\0' ? "" : f.GetValue(this))));
        }
    }

    #region 登入、帳務
    public class P001503 : PackageBase { public int Code; public int Qnum; public P001503() : base(1503) { } }
    public class P001614 : PackageBase { }
    public class P001618 : PackageBase { }
    public class P001624 : PackageBase { }
    public class P001626 : PackageBase { }
    public class P001628 : PackageBase { }
    public class P001631 : PackageBase { }
    public class P001635 : PackageBase { }
    public class P001643 : PackageBase { }
    public class P001645 : PackageBase { }
    public class P001647 : PackageBase { }
    public class P001701 : PackageBase { }
    public class P001702 : PackageBase { }

    /// <summary>期貨未平倉彙總</summary>
    public class P001616 : PackageBase { public int Code; public P001616_2[] p001616_2; public P001616() : base(1616) { } }
    public class P001616_2 { public string BS, ComID, ComType, ComYM, DealPrice, OTQty; }

    public class P004031 : PackageBase
    {
        public long RequestId;
        public string Webid, TCode, BrokerId, Account, StockNO, ApplyQTY, ReplyQTY, ApplyDate, ApplyTime, ReplyTime, Seqno, ErrCode, ErrMsg;
    }

    /// <summary>證券信用(資券、當沖)資訊</summary>
    public class P004033 : PackageBase
    {
        public string ErrCode, ErrMsg, StockNO, StockName, Source, DealStatus, MarginStatus, ShortStatus, Market, StockType, TransType,
            MarginDateB, MarginDateE, ShortDateB, ShortDateE, StopMark, MarignQty, ShortQty, HPercent, LPercent, DepositRate, MarkM,
            MarkT, ShortLastDate, MarginRate, ShortRate, BrokerWarn, DTCode, MarketControl, PGCL, TradeUnit, TradeUT2, Currency, CurrName;
        public P004033() : base(4033) { }
    }
    #endregion

    #region 委託回應、回報
    /// <summary>期貨委託回應：委託序號 CNT 與送單的 RequestId</summary>
    public class PT02002 : PackageBase { public string CNT; public long RequestId; public PT02002() : base(2002) { } }
    public class PT04002 : PackageBase { public string CNT; public long RequestId; public PT04002() : base(4002) { } }
    public class PT06002 : PackageBase { public string CNT; public long RequestId; }

    /// <summary>期貨委託回報 (OrderFunc I 新單、C 減量、D 刪單)</summary>
    public class PT02010 : PackageBase
    {
        public char OrderFunc, Side, TimeInForce, PriceMark, PositionEffect;
        public string FrontOffice, BrokerId, Account, OrderNo, TradeDate, ReportTime, ClientOrderTime, WebID, CNT, Symbol, Price,
            BeforeQty, AfterQty, Code, ErrMsg, Trader;
        public PT02010() : base(2010) { }
    }

    /// <summary>期貨成交回報</summary>
    public class PT02011 : PackageBase
    {
        public char OrderFunc, Side, Market, BS1, BS2;
        public string FrontOffice, BrokerId, Account, OrderNo, TradeDate, ReportTime, WebID, CNT, Symbol, DealPrice, DealQty, CumQty,
            LeaveQty, MarketNo, Symbol1, DealPrice1, Qty1, Symbol2, DealPrice2, Qty2, Trader;
        public PT02011() : base(2011) { }
    }

    /// <summary>證券委託回報 (OrderFunc I 新單、D 刪單)；N 結尾欄位為本次異動</summary>
    public class PT04010 : PackageBase
    {
        public char OrderFunc, Channel, Market, Side, OrdLot, OrdClass, ChannelN, PriceFlagN, TimeInForceN;
        public string BrokerId, Account, SubAccount, OmniAccount, AgentId, OrderNo, TradeDate, ReportTime, ClientOrderTime, StockID, CNT,
            Price, BeforeQty, AfterQty, ErrCode, ErrMsg, ReportTimeN, ClientOrderTimeN, CNTN, PriceN, Qty, BeforeQtyN, AfterQtyN;
        public PT04010() : base(4010) { }
    }

    /// <summary>證券成交回報</summary>
    public class PT04011 : PackageBase
    {
        public char OrderFunc, Channel, Market, Side, OrdLot, OrdClass, ChannelN, PriceFlagN, TimeInForceN;
        public string BrokerId, Account, SubAccount, OmniAccount, AgentId, OrderNo, TradeDate, ReportTime, CNT, StockID, Price, DealQty,
            MarketNo, ReportTimeN, CNTN, PriceN, DealQtyN, AvgPriceN, SumQtyN, MarketNoN;
        public PT04011() : base(4011) { }
    }
    #endregion

    #region 證券庫存查詢
    public class PT04302 : PackageBase { public int Code, Rows1, Rows2; public string CodeDesc; public PT04302() : base(4302) { } }
    public class PT04304 : PackageBase { public int Code, Rows; public string BrokerID, Account, CodeDesc; }
    public class PT04306 : PackageBase { public int Code, Rows; public string BrokerID, Account, CodeDesc; }
    public class PT04310 : PackageBase { }
    public class PT04310_1 { }
    public class PT04312 : PackageBase { public int Code, NowCount, TotalCount; public string BrokerID, Account, CodeDesc; }
    public class PT04314 : PackageBase { public int Code, NowCount, TotalCount; public string BrokerID, Account, CodeDesc; }

    /// <summary>證券庫存明細</summary>
    public class PT04308 : PackageBase { public int Code, Rows; public string BrokerID, Account, CodeDesc; public PT04308_1[] Detail; public PT04308() : base(4308) { } }
    /// <summary>一筆庫存：ordClass 0 現股、S 現股先賣、3 融資、4 融券；QTY 為股數</summary>
    public class PT04308_1 { public string Symbol, ordClass, QTY, PRICE, TradeDate; }

    public class PT05002 : PackageBase { }
    public class PT05003 : PackageBase { }
    #endregion

    #region 行情

    /// <summary>股票基本資料；漲跌停價為價格 × 10^4</summary>
    public class PI30001 : PackageBase { public string StockNo, StockName; public long Bull_Price, Bear_Price; public PI30001() : base(30001) { } }

    /// <summary>期貨、選擇權商品基本資料</summary>
    public class PI20008 : PackageBase
    {
        public char Market;
        public string Symbol, _PROD_NAME;
        public decimal _RISE_LIMIT_PRICE1, _FALL_LIMIT_PRICE1;
        public short PriceDecimal;
        public PI20008() : base(20008) { }
    }

    /// <summary>期貨成交 (20020 成交、20022 試撮)；MatchTime 為 HHmmssff</summary>
    public class PI20020 : PackageBase
    {
        public char Market;
        public string Symbol;
        public uint MatchTime, InfoSeq, MatchBuyCnt, MatchSellCnt;
        public decimal Price;
        public int MatchQuantity, MatchTotalQty;
        public bool LastItem;
        public PI20020() : base(20020) { }
    }

    /// <summary>期貨最新價</summary>
    public class PI20026 : PackageBase { public string Symbol; public decimal MatchPrice; public int MatchTotalQty; public PI20026() : base(20026) { } }

    /// <summary>股票成交 (31001 上市、32001 上櫃)；Match_Time 為 HHmmssfff，Status 1 成交、0 試撮</summary>
    public class PI31001 : PackageBase
    {
        public string StockNo;
        public uint Match_Time;
        public decimal Match_Price;
        public long Match_Qty, Total_Qty;
        public byte Status;
        public char Source;
        public PI31001(ushort aDT) : base(aDT) { }
    }

    /// <summary>股票最新價</summary>
    public class PI30026 : PackageBase
    {
        public string StockNo;
        public decimal LastMatchPrice, DayHighPrice, DayLowPrice, FirstMatchPrice, ReferencePrice;
        public long LastMatchQty, TotalMatchQty, FirstMatchQty;
        public DEPTH[] BUY_DEPTH = new DEPTH[5], SELL_DEPTH = new DEPTH[5];
        public PI30026() : base(30026) { }
    }

    public class PI05005 : PackageBase { public char Market; public string Symbol, Session, Status; public decimal FallLimitPrice, RiseLimitPrice, RefPrice; }
    public class PI20021 : PackageBase { public uint MatchTime; public decimal DayHighPrice, DayLowPrice; }
    public class PI20023 : PackageBase { }
    public class PI20030 : PackageBase { }
    public class PI20060 : PackageBase { public string Symbol; public uint MatchTime; public decimal MatchPrice, BidPrice, AskPrice, FixPrice, RefPrice; }
    public class PI20070 : PackageBase
    {
        public char MESSAGE_KIND;
        public string PROD_ID;
        public decimal TERM_HIGH_PRICE, TERM_LOW_PRICE, DAY_HIGH_PRICE, DAY_LOW_PRICE, OPEN_PRICE, BUY_PRICE, SELL_PRICE, CLOSE_PRICE;
        public long BO_COUNT_TAL, BO_QNTY_TAL, SO_COUNT_TAL, SO_QNTY_TAL, TOTAL_COUNT, TOTAL_QNTY, COMBINE_BO_COUNT_TAL,
            COMBINE_BO_QNTY_TAL, COMBINE_SO_COUNT_TAL, COMBINE_SO_QNTY_TAL, COMBINE_TOTAL_QNTY;
        public short DECIMAL_LOCATOR;
    }
    public class PI20080 : PackageBase
    {
        public string Symbol;
        public DEPTH[] BUY_DEPTH = new DEPTH[5], SELL_DEPTH = new DEPTH[5];
        public decimal FIRST_DERIVED_BUY_PRICE, FIRST_DERIVED_SELL_PRICE;
        public long FIRST_DERIVED_BUY_QTY, FIRST_DERIVED_SELL_QTY;
        public uint DATA_TIME;
    }
    public class PI20090 : PackageBase { public char Market; public string IndexID; public uint IndexTime; public decimal IndexPrice; }
    public class PI20101 : PackageBase { }
    public class PI20140 : PackageBase { public char Market, Kind, Reason, Status; public int Count; public string[] Symbols; }
    public class PI31002 : PackageBase { public string StockNo; public uint Match_Time; public byte Status; public char Source; public DEPTH[] BUY_DEPTH = new DEPTH[5], SELL_DEPTH = new DEPTH[5]; }
    public class PI31011 : PackageBase { public uint Match_Time; public int COUNT; public INDEX[] IDX; }
    public class PI31021 : PackageBase { public string IndexNo; public uint IndexTime; public decimal LatestIndex; }
    public class PI31022 : PackageBase { public string IndexNo; public uint IndexTime; public decimal LatestIndex; }
    public class PI31026 : PackageBase { public int COUNT; public INDEX[] IDX; }
    public class PI40020 : PackageBase { public string ExchangeNm, Symbol, ComType, Session, TradeTime; public decimal Price; public long Quantity, TotalQty; }
    public class PI40021 : PackageBase { public string ExchangeNm, Symbol, ComType, Session; public decimal ClosePrice; public long CloseQty; }
    public class PI40022 : PackageBase { public string ExchangeNm, Symbol, ComType, Session; public decimal SettlementPrice; }
    public class PI40023 : PackageBase { public string ExchangeNm, Symbol, ComType, Session; public long TotalQty; }
    public class PI40026 : PackageBase
    {
        public string ExchangeNm, ComType, Session, Status, Symbol;
        public decimal ReferencePrice, DayHighPrice, DayLowPrice, OpenPrice, LastPrice, ClosePrice;
        public long YesterdayQty, OpenQty, LastQty, DayTradeQty;
        public int BuyDepthCount, SellDepthCount;
        public DEPTH[] BUY_DEPTH = new DEPTH[5], SELL_DEPTH = new DEPTH[5];
    }
    public class PI40060 : PackageBase { public string ExchangeNm, Symbol, ComType, Session, TradeTime; public decimal LastPrice; }
    public class PI40080 : PackageBase { public string ExchangeNm, Source, Symbol, ComType, Session, TopMark; public char Side; public decimal Price; public long Quantity; public int Position; }
    #endregion
}

namespace Common
{
    /// <summary>一檔買賣價量</summary>
    public struct DEPTH { public decimal PRICE; public long QUANTITY; }
}

namespace Quote
{
    /// <summary>一筆指數</summary>
    public struct INDEX { public decimal VALUE, RefIndex, FirstIndex, LastIndex, DayHighIndex, DayLowIndex; }
}
