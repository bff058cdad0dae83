/*
 * Binds the abstract query service to the shared LibraryCapital. Subscription hooks and lookups
 * are forwarded to the library, and the readiness, best-five and connection-lost events are
 * attached directly to the library's own events. The library's message, price and day-trading
 * events are routed back through the base class's On methods. A separate static converter rewrites
 * product ids between two forms: a root with a two-digit month such as "TX03", and a mapped root
 * followed by a month letter and the last digit of the year.
 */
using NLog;
using SKCOMLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Core
{
    public class QueryServiceCapital : QueryService
    {
        #region Field
        private static readonly short overseaMarketNo = 999;
        private static SKQuoteLib iSKQuoteLib = LibraryCapital.SKQuoteLib;
        private static SKOSQuoteLib iSKOSQuoteLib = LibraryCapital.SKOSQuoteLib;
        private static int iSKCenterLibTime = 0;
        private static int iPastSKCenterLibTime = 1;
        private static bool iSKCenterLibDisconnect = true;
        private static Logger iLogger = LogManager.GetCurrentClassLogger();
        private static bool iTick2FileEnable = false;

        protected int m_nCode;

        /// <summary>
        /// These event accessors store nothing here. Adding or removing a handler goes straight to
        /// LibraryCapital's events, so the handlers live on the library rather than on this
        /// instance.
        /// </summary>
        public override event Action<TradingBest5> Best5UpdateEvent
        {
            add { LibraryCapital.Best5UpdateEvent += value; }
            remove { LibraryCapital.Best5UpdateEvent -= value; }
        }
        public override event Action<string, KLineValumn> MasterKLineUpdateEvent;

        public override event Action ServiceReady
        {
            add { LibraryCapital.QueryServiceReady += value;}
            remove { LibraryCapital.QueryServiceReady -= value; }
        }
        
        public override event Action LoseConnection
        {
            add { LibraryCapital.LoseConnection += value; }
            remove { LibraryCapital.LoseConnection -= value; }
        }

        protected bool m_bfirst = true;
        protected bool iInitThinTable = true;

        /// <summary>
        /// Order matters here: the base constructor stores AuthInformation before Broker is set,
        /// because the Broker setter reads it. If LibraryCapital already reports status 1, every
        /// counted stock is resubscribed at once; otherwise the ServiceReady handler does the same
        /// when the library becomes ready. The empty MasterKLineUpdateEvent handler keeps that
        /// event from being null.
        /// </summary>
        public QueryServiceCapital(AuthInformation aAuthInformation) : base(aAuthInformation)
        {
            Broker = Broker.Capital;
            MasterKLineUpdateEvent += (ele1, ele2) => { };
            if (LibraryCapital.QueryStatusCode == 1)
            {
                iLogger.Info("QueryServiceCapital QueryStatusCode");
                SubscribingStocks(null, 0, null);
                QueryStatusCode = 1;
            }
            ServiceReady += () => { iLogger.Info("QueryServiceCapital ServiceReady"); SubscribingStocks(null, 0, null); QueryStatusCode = 1; };

            LibraryCapital.Message += OnMessage;
            LibraryCapital.QueryStockUpdateEvent += OnQueryStockUpdateEvent;
            LibraryCapital.DayTradingTypeNotify += OnDayTradingTypeNotify;

            if (AuthInformation.Features.Find(x => x == AppFeature.Tick2File) != AppFeature.None)
            {
                iTick2FileEnable = true;
            }
        }

        /// <summary>
        /// Resolves the id through LibraryCapital before subscribing; if that returns null, the
        /// overload below ignores it.
        /// </summary>
        public void SubscribingStock(string aStockId)
        {
            SubscribingStock(LibraryCapital.GetTradingProduct(aStockId));
        }

        /// <summary>
        /// Null products are ignored. Otherwise the product is subscribed and then its ticks are
        /// requested. The second RequestTick argument is true when Find on AuthInformation.Features
        /// returns Best5.
        /// </summary>
        public override void SubscribingStock(TradingProduct aTradingProduct)
        {
            if (aTradingProduct != null)
            {
                LibraryCapital.SubscribingStock(aTradingProduct);

                var tFeature = AuthInformation.Features.Find(x => x == AppFeature.Best5);

                LibraryCapital.RequestTick(aTradingProduct, tFeature == AppFeature.Best5);
            }
        }

        /// <summary>
        /// Only subscribes the product with LibraryCapital, without the tick request that
        /// SubscribingStock adds.
        /// </summary>
        public override void GetReferencePrice(TradingProduct aTradingProduct)
        {
            if (aTradingProduct != null)
            {
                LibraryCapital.SubscribingStock(aTradingProduct);
            }
        }

        /// <summary>
        /// Releasing a product cancels its tick request with LibraryCapital; null is ignored.
        /// </summary>
        public override void UnsubscribingStock(TradingProduct aTradingProduct)
        {
            if (aTradingProduct != null)
            {
                LibraryCapital.CancelRequestTick(aTradingProduct);
            }
        }

        /// <summary>
        /// Plugs LibraryCapital.GetTradingProductById into the base resolution chain as the query
        /// function.
        /// </summary>
        public override TradingProduct OnFindTradingProductByKeyWord(string aQueryStr, ProductType aProductType)
        {
            return OnFindTradingProductByKeyWord(aQueryStr, aProductType, LibraryCapital.GetTradingProductById);
        }

        /// <summary>
        /// Returns the library's result code unchanged.
        /// </summary>
        public override int Request1minKLine(string stockName)
        {
            return iSKQuoteLib.SKQuoteLib_RequestKLineAM(stockName, 0, 1, 0);
        }

        /// <summary>
        /// Joins the ids of products whose StockExchange contains "TW", each followed by a comma.
        /// Ids A and B give "A,B,", and no match gives an empty string.
        /// </summary>
        public static string QueryStringForTw(IList<TradingProduct> aStockQueries)
        {
            string tQueryStr = string.Empty;

            foreach(var itemSQ in aStockQueries)
            {
                if (itemSQ.StockExchange.Contains("TW"))
                {
                    tQueryStr += itemSQ.StockId + ",";
                }
            }

            return tQueryStr;
        }

        /// <summary>
        /// Covers the products QueryStringForTw skips: each non-TW product adds its exchange, a
        /// comma, its id and '#'. Exchange E with id A gives "E,A#".
        /// </summary>
        public static string QueryStringForOversea(IList<TradingProduct> aStockQueries)
        {
            string tQueryStr = string.Empty;

            foreach (var itemSQ in aStockQueries)
            {
                if (!itemSQ.StockExchange.Contains("TW"))
                {
                    tQueryStr += itemSQ.StockExchange + "," + itemSQ.StockId + "#";
                }
            }

            return tQueryStr;
        }

        /// <summary>
        /// Disposes the LibraryCapital instance that every QueryServiceCapital shares.
        /// </summary>
        public override void Dispose()
        {
            LibraryCapital.Dispose();
        }
        #endregion
    }

    /// <summary>
    /// Converts product ids between the root-plus-two-digit-month form and the
    /// mapped-root-plus-month-letter-plus-year-digit form, in both directions.
    /// </summary>
    public class KGIIdToCapitalIdConverter
    {
        /// <summary>
        /// Only futures whose id ends in two digits are rewritten. The month is read from those
        /// digits, and the year is the current one, or the next year when the current month is
        /// already past it. Example: "MTX03" while the current month is 5 gives root MXF, letter C
        /// and the last digit of next year. A month outside 1 to 12 makes the DateTime constructor
        /// throw.
        /// </summary>
        public static TradingOrder OrderConverter(TradingOrder aTradingOrder)
        {
            TradingOrder tResult = aTradingOrder;
            int tMonth = 0;

            if (aTradingOrder.ProductType == ProductType.期貨)
            {
                if (int.TryParse(aTradingOrder.StockId.Substring(aTradingOrder.StockId.Length - 2, 2), out tMonth))
                {
                    DateTime tCurrentMonthDateTime = new DateTime(DateTime.Now.Month > tMonth ? DateTime.Now.Year + 1 : DateTime.Now.Year, tMonth, 1);

                    string tMonthStr = MonthNumberToLetter(tCurrentMonthDateTime.Month);
                    int tYear = tCurrentMonthDateTime.Year % 10;
                    string tStockId = FutureIdConverter(aTradingOrder.StockId.Substring(0, aTradingOrder.StockId.Length - 2));

                    tResult.StockId = string.Format("{0}{1}{2}", tStockId, tMonthStr, tYear);
                }
            }

            return tResult;
        }

        public static string FutureIdConverter(string aCapitalId)
        {
            switch (aCapitalId)
            {
                case "MTX":
                    return "MXF";
                case "TX":
                    return "TXF";
                default:
                    return aCapitalId;
            }
        }

        public static string FutureIdConverterBack(string aCapitalId)
        {
            switch (aCapitalId)
            {
                case "MXF":
                    return "MTX";
                case "TXF":
                    return "TX";
                default:
                    return aCapitalId;
            }
        }

        /// <summary>
        /// Adds 64 to the month number, mapping 1 to "A" through 12 to "L".
        /// </summary>
        public static string MonthNumberToLetter(int aMonthNumber)
        {
            return string.Empty + Convert.ToChar(aMonthNumber + 64);
        }

        /// <summary>
        /// Options pass through unchanged, and other ids get the same rewrite as OrderConverter. An
        /// id whose last two characters are not digits returns an empty string. An id shorter than
        /// two characters makes Substring throw.
        /// </summary>
        public static string StockIdConvert(string aStockId)
        {
            string tResult = string.Empty;

            if (OrderResultModel.IsOption(aStockId))
            {
                tResult = aStockId;
            }
            else
            {
                int tMonth = 0;
                if (int.TryParse(aStockId.Substring(aStockId.Length - 2, 2), out tMonth))
                {
                    DateTime tCurrentMonthDateTime = new DateTime(DateTime.Now.Month > tMonth ? DateTime.Now.Year + 1 : DateTime.Now.Year, tMonth, 1);

                    string tMonthStr = MonthNumberToLetter(tCurrentMonthDateTime.Month);
                    int tYear = tCurrentMonthDateTime.Year % 10;
                    string tStockId = FutureIdConverter(aStockId.Substring(0, aStockId.Length - 2));

                    tResult = string.Format("{0}{1}{2}", tStockId, tMonthStr, tYear);
                }
            }

            return tResult;
        }

        /// <summary>
        /// Reverses StockIdConvert. It keeps the part after the first '.', and for non-options it
        /// drops the last two characters and appends the two-digit month from LetterToMonth.
        /// Example: "TXFC5" gives root "TXF", mapped back to "TX", followed by the month for 'C'.
        /// The letter is read from the end of the full input, not from the split part.
        /// </summary>
        public static string StockIdConvertBack(string aStockId)
        {
            string tResult = aStockId;
            string[] tIdParts = aStockId.Split('.');

            if (tIdParts.Length >= 2)
            {
                tResult = tIdParts[1];
            }

            if (!OrderResultModel.IsOption(tResult))
            {
                tResult = tResult.Substring(0, tResult.Length - 2);

                int tMonthInt = OrderResultModel.LetterToMonth(aStockId.Substring(aStockId.Length - 2, 1));

                tResult = FutureIdConverterBack(tResult) + tMonthInt.ToString("D2");
            }

            return tResult;
        }

        /// <summary>
        /// Reads the letter second from the end and returns its month as two digits.
        /// </summary>
        public static string ParseFutureMonthStr(string aStockId)
        {
            return OrderResultModel.LetterToMonth(aStockId.Substring(aStockId.Length - 2, 1)).ToString("D2");
        }

        /// <summary>
        /// For type "F" the month is the last two digits of aYearMonth, so a value ending in 03
        /// gives "03", appended to the mapped-back root. Any other type returns the id unchanged. A
        /// non-numeric aYearMonth makes int.Parse throw.
        /// </summary>
        public static string StockIdConvertBack(string aStockId, string aYearMonth, string aType)
        {
            string tResult = string.Empty;

            if (aType == "F")
            {
                int tMonthInt = int.Parse(aYearMonth) % 100;
                tResult = FutureIdConverterBack(aStockId) + tMonthInt.ToString("D2");
            }
            else
            {
                tResult = aStockId;
            }

            return tResult;
        }
    }
}
