// Stand-in of KGI's (凱基) API: the small in-process market and broker book behind Smart.TaiFexCom and
// Intelligence.QuoteCom. Nothing here connects anywhere: a small product table, the last match of each product,
// the orders the stand-in broker was sent and the fills it made, from which inventory and positions are computed.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Library.MarketPrice;

namespace MDK
{
    public enum Language { Traditional }
}

namespace Library.MarketPrice
{
    /// <summary>替身市場：商品表與各商品最新成交，成交時通知訂閱者</summary>
    public static class Market
    {
        public class Product
        {
            public string Id, Name, DTCode, MarginQty, ShortQty;
            public char Kind;                   // T 上市、O 上櫃、F 期貨
            public decimal Reference, Last;
            public long LastQty, Volume;
            public uint Seq;
            public decimal UpLimit => Math.Round(Reference * 1.1m, 2);
            public decimal DownLimit => Math.Round(Reference * 0.9m, 2);
        }

        // 代號,名稱,市場,參考價,當沖(X 可、Y 僅先買後賣、N 不可),融資可用張數,融券可用張數；期貨為契約代號
        private static readonly string[] iTable =
        {
            "2330,台積電,T,1050,X,不限,320", "2317,鴻海,T,180,X,不限,1200", "2603,長榮,T,200,Y,5000,0",
            "6488,環球晶,O,400,N,800,150", "0050,元大台灣50,T,140,X,不限,不限", "0056,元大高股息,T,36,X,不限,不限", "2303,聯電,T,50,Y,不限,3000",
            "TXF,臺股期貨,F,22000", "MXF,小型臺指,F,22000", "TXO,臺指選擇權,F,22000",
        };

        private static readonly ConcurrentDictionary<string, Product> iProducts = new ConcurrentDictionary<string, Product>();

        public static event Action<Product> Matched;

        /// <summary>股票以代號，期貨以契約代號 + 月份字母(A-L) + 年尾數(如 TXFF6)，選擇權以 TXO + 履約價 + 月份字母(買權 A-L、賣權 M-X) + 年尾數</summary>
        public static Product Find(string aSymbol)
        {
            if (string.IsNullOrEmpty(aSymbol)) return null;
            if (iProducts.TryGetValue(aSymbol, out Product tProduct)) return tProduct;

            string tCode = aSymbol;
            bool tOption = IsOption(aSymbol);
            if (aSymbol.Length > 2 && aSymbol[aSymbol.Length - 2] >= 'A' && aSymbol[aSymbol.Length - 2] <= (tOption ? 'X' : 'L') && char.IsDigit(aSymbol[aSymbol.Length - 1]))
                tCode = tOption ? "TXO" : aSymbol.Substring(0, aSymbol.Length - 2);
            string[] tRow = iTable.Select(x => x.Split(',')).FirstOrDefault(x => x[0] == tCode && (x[2] == "F") == (tCode != aSymbol));
            if (tRow == null) return null;

            decimal tReference = decimal.Parse(tRow[3], CultureInfo.InvariantCulture);
            if (tOption)
            {
                // 權利金 = 內含價值(以台指參考價計) + 100 點
                if (!decimal.TryParse(aSymbol.Substring(3, aSymbol.Length - 5), NumberStyles.None, CultureInfo.InvariantCulture, out decimal tStrike)) return null;
                tReference = Math.Max(0, (aSymbol[aSymbol.Length - 2] <= 'L' ? 1 : -1) * (tReference - tStrike)) + 100;
            }
            return iProducts.GetOrAdd(aSymbol, new Product
            {
                Id = aSymbol, Name = tRow[1], Kind = tRow[2][0], Reference = tReference, Last = tReference,
                DTCode = tRow.ElementAtOrDefault(4), MarginQty = tRow.ElementAtOrDefault(5), ShortQty = tRow.ElementAtOrDefault(6),
            });
        }

        public static bool IsOption(string aSymbol)
        {
            return aSymbol.StartsWith("TXO");
        }

        /// <summary>期貨、選擇權商品的到期年月(yyyyMM)</summary>
        public static string ContractMonth(string aSymbol)
        {
            int tYear = DateTime.Now.Year - DateTime.Now.Year % 10 + (aSymbol[aSymbol.Length - 1] - '0');
            int tMonth = (aSymbol[aSymbol.Length - 2] - 'A') % 12 + 1;
            if (tYear * 100 + tMonth < DateTime.Now.Year * 100 + DateTime.Now.Month) tYear += 10;
            return (tYear * 100 + tMonth).ToString(CultureInfo.InvariantCulture);
        }

        public static void Match(Product aProduct, decimal aPrice, long aQty)
        {
            lock (aProduct)
            {
                aProduct.Last = aPrice;
                aProduct.LastQty = aQty;
                aProduct.Volume += aQty;
                aProduct.Seq++;
            }
            Matched?.Invoke(aProduct);
        }
    }
}

namespace Library
{
    /// <summary>替身券商的委託簿：帳號、委託、成交，及由成交算出的庫存與未平倉</summary>
    public static class OrderBook
    {
        public const string StockBranch = "9A00", FutureBranch = "F029000";

        public class Order
        {
            public string Branch, Account, Symbol, WebID, CNT, OrderNo;
            public char Side, Class;            // Side B/S；Class 為證券委託類別 (期貨為 ' ')
            public decimal Price;
            public bool MarketPrice;
            public int Qty, Leave;
            public DateTime Time;
        }

        public class Fill
        {
            public Order Order;
            public decimal Price;
            public int Qty;
            public DateTime Time;
        }

        /// <summary>一筆部位：Qty 為淨數量(買正賣負)，Price 為持有均價</summary>
        public class Position
        {
            public string Symbol;
            public char Class;
            public int Qty;
            public decimal Price;
            public DateTime Time;
        }

        private static readonly List<Order> iOrders = new List<Order>();
        private static readonly List<Fill> iFills = new List<Fill>();
        private static int iSeq;

        /// <summary>帳號取身分證字號的數字後七碼</summary>
        public static string AccountNo(string aUserId)
        {
            string tDigits = new string((aUserId ?? string.Empty).Where(char.IsDigit).ToArray()).PadLeft(7, '0');
            return tDigits.Substring(tDigits.Length - 7);
        }

        /// <summary>帳號列：分公司,帳號,種類(S 證券、F 期貨),身分證字號,其餘欄位留空</summary>
        public static string AccountLines(string aUserId)
        {
            return string.Join("\n", string.Join(",", StockBranch, AccountNo(aUserId), "S", aUserId, "", "", "", "", "", ""),
                                     string.Join(",", FutureBranch, AccountNo(aUserId), "F", aUserId, "", "", "", "", "", ""));
        }

        public static Order Add(Order aOrder)
        {
            lock (iOrders)
            {
                iSeq++;
                aOrder.CNT = iSeq.ToString("D6");
                aOrder.OrderNo = "K" + iSeq.ToString("D4");
                aOrder.Leave = aOrder.Qty;
                aOrder.Time = DateTime.Now;
                iOrders.Add(aOrder);
            }
            return aOrder;
        }

        public static Order Find(string aBranch, string aAccount, string aOrderNo)
        {
            lock (iOrders) return iOrders.Find(x => x.Branch == aBranch && x.Account == aAccount && x.OrderNo == aOrderNo);
        }

        /// <summary>可成交(市價，或買價不低於、賣價不高於最新成交價)時全數成交</summary>
        public static Fill TryFill(Order aOrder)
        {
            Market.Product tProduct = Market.Find(aOrder.Symbol);
            Fill tFill;
            lock (iOrders)
            {
                decimal tLast = tProduct.Last;
                bool tMatched = aOrder.MarketPrice || (aOrder.Side == 'B' ? aOrder.Price >= tLast : aOrder.Price <= tLast);
                if (!tMatched || aOrder.Leave == 0) return null;

                tFill = new Fill { Order = aOrder, Price = aOrder.MarketPrice ? tLast : aOrder.Price, Qty = aOrder.Leave, Time = DateTime.Now };
                aOrder.Leave = 0;
                iFills.Add(tFill);
            }
            Market.Match(tProduct, tFill.Price, tFill.Qty);
            return tFill;
        }

        /// <summary>減少委託的未成交數量，回傳實際減少的數量</summary>
        public static int Reduce(Order aOrder, int aQty)
        {
            lock (iOrders)
            {
                int tReduced = Math.Min(aQty, aOrder.Leave);
                aOrder.Leave -= tReduced;
                return tReduced;
            }
        }

        /// <summary>帳號各商品的部位，證券依類別(現股、融資、融券)分開，先賣現股併入現股</summary>
        public static List<Position> Positions(string aBranch, string aAccount)
        {
            var tPositions = new Dictionary<string, Position>();
            lock (iOrders)
            {
                foreach (Fill tFill in iFills.Where(x => x.Order.Branch == aBranch && x.Order.Account == aAccount))
                {
                    char tClass = tFill.Order.Class == 'S' ? '0' : tFill.Order.Class;
                    string tKey = tFill.Order.Symbol + tClass;
                    if (!tPositions.TryGetValue(tKey, out Position tPosition))
                        tPositions.Add(tKey, tPosition = new Position { Symbol = tFill.Order.Symbol, Class = tClass });

                    int tQty = tFill.Order.Side == 'B' ? tFill.Qty : -tFill.Qty;
                    decimal tCost = tPosition.Price * Math.Abs(tPosition.Qty);
                    if (tPosition.Qty == 0 || Math.Sign(tQty) == Math.Sign(tPosition.Qty))
                        tCost += tFill.Price * tFill.Qty;
                    else if (Math.Abs(tQty) > Math.Abs(tPosition.Qty))
                        tCost = tFill.Price * (Math.Abs(tQty) - Math.Abs(tPosition.Qty));
                    else
                        tCost -= tPosition.Price * tFill.Qty;

                    tPosition.Qty += tQty;
                    tPosition.Price = tPosition.Qty == 0 ? 0 : Math.Round(tCost / Math.Abs(tPosition.Qty), 2);
                    tPosition.Time = tFill.Time;
                }
            }
            return tPositions.Values.Where(x => x.Qty != 0).ToList();
        }
    }
}
