/*
 * Binds the abstract query service to the shared LibraryKGIQuote. Subscriptions, reference prices
 * and lookups are forwarded to the library, and the readiness, best-five and connection-lost
 * events are attached directly to the library's own events. Incoming library packets reach
 * OnTickReceiving, which finds each packet's product through the base lookup chain. It builds a
 * TradingPriceNotify from the packet and raises it through OnQueryStockUpdateEvent, in tick mode
 * for match packets and in non-tick mode for the others.
 */
using Newtonsoft.Json;
using NLog;
using Package;
using Quote;
using System;
using System.Collections.Concurrent;

namespace Core
{
    public class QueryServiceKGI : QueryService
    {
        #region Field
        private static Logger iLogger = LogManager.GetCurrentClassLogger();

        protected int m_nCode;

        private static readonly short overseaMarketNo = 999;
        private static bool iTick2FileEnable = false;

        /// <summary>
        /// These accessors store nothing here; handlers are added to and removed from
        /// LibraryKGIQuote's events directly.
        /// </summary>
        public override event Action<TradingBest5> Best5UpdateEvent
        {
            add { LibraryKGIQuote.Best5UpdateEvent += value; }
            remove { LibraryKGIQuote.Best5UpdateEvent -= value; }
        }
        public override event Action<string, KLineValumn> MasterKLineUpdateEvent;

        public override event Action ServiceReady
        {
            add { LibraryKGIQuote.QueryServiceReady += value;}
            remove { LibraryKGIQuote.QueryServiceReady -= value; }
        }
        
        public override event Action LoseConnection
        {
            add { LibraryKGIQuote.LoseConnection += value; }
            remove { LibraryKGIQuote.LoseConnection -= value; }
        }

        protected bool m_bfirst = true;
        protected bool iInitThinTable = true;
        #endregion

        #region Method

        private ConcurrentStack<short> iPegeNumberStackTW;
        private ConcurrentStack<short> iPegeNumberStackOS;

        /// <summary>
        /// Broker is set after the base constructor has stored AuthInformation, which the Broker
        /// setter reads. If the library already reports status 1, counted stocks are resubscribed
        /// at once; otherwise the ServiceReady handler does the same later. Packets and messages
        /// from the library are then routed to this instance.
        /// </summary>
        public QueryServiceKGI(AuthInformation aAuthInformation) : base(aAuthInformation)
        {
            Broker = Broker.KGI;

            MasterKLineUpdateEvent += (ele1, ele2) => { };
            if (LibraryKGIQuote.QueryStatusCode == 1)
            {
                SubscribingStocks(null, 0, null);
                QueryStatusCode = 1;
            }
            ServiceReady += () => { SubscribingStocks(null, 0, null); QueryStatusCode = 1;  };

            LibraryKGIQuote.TickReceiving += OnTickReceiving;
            LibraryKGIQuote.Message += OnMessage;

            iPegeNumberStackTW = new ConcurrentStack<short>();
            iPegeNumberStackOS = new ConcurrentStack<short>();

            for (short i = 49; i >= 0; i--)
            {
                iPegeNumberStackTW.Push(i);
                iPegeNumberStackOS.Push(i);
            }

            if (AuthInformation.Features.Find(x => x == AppFeature.Tick2File) != AppFeature.None)
            {
                iTick2FileEnable = true;
            }

            LibraryKGIQuote.DayTradingTypeNotify += OnDayTradingTypeNotify;
        }

        /// <summary>
        /// Forwards to LibraryKGIQuote; the base's window counting decides when this is called.
        /// </summary>
        public override void SubscribingStock(TradingProduct aStockQuery)
        {
            LibraryKGIQuote.SubscribingStock(aStockQuery, false);
        }

        public override void GetReferencePrice(TradingProduct aTradingProduct)
        {
            LibraryKGIQuote.GetReferencePrice(aTradingProduct);
        }

        /// <summary>
        /// Forwards the release to LibraryKGIQuote once the base's window count for the stock
        /// reaches zero.
        /// </summary>
        public override void UnsubscribingStock(TradingProduct aStockQuery)
        {
            LibraryKGIQuote.UnsubscribingStock(aStockQuery, false);
        }

        /// <summary>
        /// Plugs LibraryKGIQuote.GetTradingProductById into the base resolution chain as the query
        /// function.
        /// </summary>
        public override TradingProduct OnFindTradingProductByKeyWord(string aQueryStr, ProductType aProductType)
        {
            return OnFindTradingProductByKeyWord(aQueryStr, aProductType, LibraryKGIQuote.GetTradingProductById);
        }

        /// <summary>
        /// Turns a library packet into a TradingPriceNotify and raises it through the base. A null
        /// packet matches no case and is ignored. A packet whose symbol resolves to no product is
        /// logged and dropped.
        /// </summary>
        public void OnTickReceiving(PackageBase aPackage)
        {
            TradingProduct tSubStock = null;
            TradingPriceNotify tTradingPriceNotify = null;
            var tProductType = ProductType.Unknow;
            switch (aPackage?.DT)
            {
                case 20020:
                case 20022:
                    PI20020 tPI20020 = aPackage as PI20020;

                    // Market 'F' or 'O' narrows the lookup to futures or options; any other market
                    // searches every type.
                    switch (tPI20020.Market)
                    {
                        case 'F':
                            tProductType = ProductType.期貨;
                            break;
                        case 'O':
                            tProductType = ProductType.選擇權;
                            break;
                        default:
                            break;
                    }

                    // The library's symbol is turned back into the catalogue's form first, for
                    // example "TXFC5" into "TX" followed by the two-digit month for 'C'.
                    tSubStock = OnFindTradingProductByKeyWord(KGIIdToCapitalIdConverter.StockIdConvertBack(tPI20020.Symbol), tProductType);
                    if (tSubStock == null)
                    {
                        iLogger.Info("OnNotifyTicks No Match");
                        break;
                    }
                    // MatchTime is padded to eight digits and parsed as HHmmssff on today's date,
                    // so 9301512 becomes 09:30:15.12. A value that does not fit throws
                    // FormatException out of this handler. Type 20022 is marked Simulative and
                    // 20020 is not, and tick mode turns on the delay check.
                    tTradingPriceNotify = new TradingPriceNotify
                    {
                        Index = (int)tPI20020.InfoSeq,
                        Time = DateTime.ParseExact(tPI20020.MatchTime.ToString("D8"), "HHmmssff", null),
                        Product = tSubStock,
                        Close = tPI20020.Price,
                        Quantity = tPI20020.MatchQuantity,
                        Simulative = (aPackage.DT == 20020) ? false : true
                    };
                    OnQueryStockUpdateEvent(tTradingPriceNotify, true);
                    break;
                case 31001:
                case 32001:
                    // Stock matches use a nine-digit HHmmssfff time, are Simulative unless Status
                    // is 1, and always carry Index 0.
                    PI31001 tPI31001 = aPackage as PI31001;

                    tProductType = ProductType.股票;

                    tSubStock = OnFindTradingProductByKeyWord(tPI31001.StockNo, tProductType);
                    if (tSubStock == null)
                    {
                        iLogger.Info("OnNotifyTicks No Match");
                        break;
                    }

                    tTradingPriceNotify = new TradingPriceNotify
                    {
                        Index = 0,
                        Time = DateTime.ParseExact(tPI31001.Match_Time.ToString("D9"), "HHmmssfff", null),
                        Product = tSubStock,
                        Close = tPI31001.Match_Price,
                        Quantity = (int)tPI31001.Match_Qty,
                        Simulative = (tPI31001.Status == 1) ? false : true
                    };

                    OnQueryStockUpdateEvent(tTradingPriceNotify, true);
                    break;
                case 20026:
                    PI20026 tPI20026 = aPackage as PI20026;

                    // Type 20026 leaves the product type Unknow, so the lookup is not narrowed.
                    // The notification uses the local clock and the total matched quantity, and it
                    // is raised in non-tick mode, which skips the delay check.
                    tSubStock = OnFindTradingProductByKeyWord(KGIIdToCapitalIdConverter.StockIdConvertBack(tPI20026.Symbol), tProductType);
                    if (tSubStock == null)
                    {
                        iLogger.Info("OnNotifyTicks No Match");
                        break;
                    }

                    tTradingPriceNotify = new TradingPriceNotify
                    {
                        Index = 0,
                        Time = DateTime.Now,
                        Product = tSubStock,
                        Close = (decimal)tPI20026.MatchPrice,
                        Quantity = tPI20026.MatchTotalQty,
                        Simulative = true
                    };

                    OnQueryStockUpdateEvent(tTradingPriceNotify, false);
                    break;
                case 30026:
                    // Stock snapshot: the last match price and quantity, stamped with the local
                    // time and raised in non-tick mode.
                    PI30026 tPI30026 = aPackage as PI30026;

                    tProductType = ProductType.股票;

                    tSubStock = OnFindTradingProductByKeyWord(tPI30026.StockNo, tProductType);
                    if (tSubStock == null)
                    {
                        iLogger.Info("OnNotifyTicks No Match");
                        break;
                    }

                    tTradingPriceNotify = new TradingPriceNotify
                    {
                        Index = 0,
                        Time = DateTime.Now,
                        Product = tSubStock,
                        Close = tPI30026.LastMatchPrice,
                        Quantity = (int)tPI30026.LastMatchQty,
                        Simulative = true
                    };

                    OnQueryStockUpdateEvent(tTradingPriceNotify, false);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Disposes the LibraryKGIQuote instance that every QueryServiceKGI shares.
        /// </summary>
        public override void Dispose()
        {
            LibraryKGIQuote.Dispose();
        }
        #endregion
    }

}
