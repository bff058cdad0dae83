/*
 * Keeps a product catalogue shared across the process and a subscription ledger for each instance,
 * which broker-specific subclasses build on for live quotes. The constructor appends stocks,
 * futures and options to the static thin-product list, taking stocks from a local encrypted store
 * or from the service. Keyword lookups try the static cache of full products first, then a broker
 * query function supplied by the subclass, then the thin list. SubscribingStocks maps window
 * numbers to products and counts windows per stock id, so it calls the virtual SubscribingStock on
 * the first window for a stock and UnsubscribingStock when the count falls to zero. Incoming
 * prices pass through OnQueryStockUpdateEvent, which marks late ticks before raising
 * QueryStockUpdateEvent.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Core
{
    public abstract class QueryService : iTradingAgent, IDisposable
    {
        #region Field
        private static Logger iLogger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Catalogue shared by every instance and subclass; each constructor appends entries to it,
        /// and the keyword searches below read it.
        /// </summary>
        public static List<ThinProduct> iThinProducts = new List<ThinProduct>();
        /// <summary>
        /// Cache of full products keyed by StockId and shared across instances;
        /// OnFindTradingProductByKeyWord fills it with TryAdd, so the first product stored for an
        /// id stays, and FindTradingProductByStockId reads it.
        /// </summary>
        public static ConcurrentDictionary<string, TradingProduct> iTradingProducts = new ConcurrentDictionary<string, TradingProduct>();

        public List<KLineValumn> myKLineValumns;

        /// <summary>
        /// Day-trade eligibility list shared across instances; UpdateDayTradeList replaces its
        /// contents and QueryDayTradingType searches it.
        /// </summary>
        public static List<DayTradeListService.DayTradeInfo> iDayTradeInfos = new List<DayTradeListService.DayTradeInfo>();

        private Broker _broker = Broker.Unknow;
        public Broker Broker
        {
            get { return _broker; }
            // Setting the broker also resolves PersonalID from AuthInformation.iLoginInfoList and
            // falls back to an empty string when no login matches. AuthInformation must already be
            // set, which is why subclasses assign Broker only after the base constructor has
            // stored it.
            set
            {
                _broker = value;
                LoginInfo tLoginInfo = AuthInformation.iLoginInfoList.Find(x => x.Broker == Broker);
                if (tLoginInfo == null)
                {
                    PersonalID = string.Empty;
                }
                else
                {
                    PersonalID = tLoginInfo.PersonalID;
                }
            }
        }

        public AuthInformation AuthInformation { get; set; }

        public string PersonalID { get; set; }

        public List<AccountDetail> AccountInfoList { get; set; }

        public List<AccountDetail> ActiveAccounts { get; set; }

        public abstract event Action<TradingBest5> Best5UpdateEvent;
        public abstract event Action<string, KLineValumn> MasterKLineUpdateEvent;
        /// <summary>
        /// This is a plain field-like event, so subclasses and library handlers can reach its
        /// subscribers only by calling OnQueryStockUpdateEvent.
        /// </summary>
        public event Action<TradingPriceNotify, bool> QueryStockUpdateEvent;
        public virtual event Action<DayTradingTypeNotify> DayTradingTypeNotify;

        public virtual int QueryStatusCode { get; set; }
        public virtual event Action<string, string> Message;
        public abstract event Action ServiceReady;
        public virtual event Action LoseConnection;

        /// <summary>
        /// Maps a window number to the product that window currently shows; a window holds at most
        /// one product.
        /// </summary>
        private ConcurrentDictionary<int, TradingProduct> iWindowsDictionary = new ConcurrentDictionary<int, TradingProduct>();
        /// <summary>
        /// Maps a stock id to the number of windows showing it. An id is present only while its
        /// count is above zero, and that count decides when the broker subscription starts and
        /// stops.
        /// </summary>
        private ConcurrentDictionary<string, int> iSubscribDictionary = new ConcurrentDictionary<string, int>();

        /// <summary>
        /// 個項目最後15分鐘的KLine
        /// </summary>
        private readonly List<KLine15maSet> myKLine15minsSetList = new List<KLine15maSet>();

        #endregion

        #region Method

        /// <summary>
        /// Loads the catalogue in two independent try blocks. A failed stock list is logged and the
        /// futures and options list is still attempted, and neither failure escapes the
        /// constructor.
        /// </summary>
        public QueryService(AuthInformation aAuthInformation)
        {
            AuthInformation = aAuthInformation;
            AccountInfoList = new List<AccountDetail>();
            ActiveAccounts = new List<AccountDetail>();
            myKLineValumns = new List<KLineValumn>();

            try
            {
                StockListService.ResponseJson tResponseJson = null;
                // The stock list comes from the local encrypted store when it holds text. Only
                // when that text is empty is the list fetched from the service, and the reply is
                // written back only if its statusCode is 0.
                var tStockInfosString = Encrypt.GetDataFromFile("StockInfos");

                if (string.IsNullOrEmpty(tStockInfosString))
                {
                    StockListService tStockListService = new StockListService(
                        new StockListService.RequestJSON()
                        {
                            userId = "A123456789",
                            version = "1.0"
                        }, true);

                    tResponseJson = tStockListService.Send<StockListService.ResponseJson>();
                    if (tResponseJson.statusCode == 0)
                    {
                        JObject item = (JObject)JToken.FromObject(tResponseJson, ApiService.iJsonSerializer);
                        Encrypt.SaveDataForControlItem("StockInfos", item.ToString());
                    }
                }
                else
                {
                    // Cached text is deserialized without any freshness check, so the stored list
                    // is reused as it is.
                    tResponseJson = JsonConvert.DeserializeObject<StockListService.ResponseJson>(tStockInfosString);
                }

                // Both paths meet here. A null reply or null stockInfos throws and lands in the
                // catch below, and any entries already appended stay in place.
                if (tResponseJson.statusCode == 0)
                {
                    foreach (var itemStockInfo in tResponseJson.stockInfos)
                    {
                        ThinProduct item = new ThinProduct
                        {
                            DisplayName = itemStockInfo.name,
                            StockId = itemStockInfo.id,
                            StockExchange = "TW",
                            ProductType = ProductType.股票
                        };
                        iThinProducts.Add(item);
                    }
                }
            }
            catch (Exception ex)
            {
                iLogger.Error("StockList " + ex.Message);
            }

            try
            {
                FutureListService.ResponseJson tResponseJson = null;
                // Futures and options are fetched on every construction; they are not kept in the
                // local store like the stock list.
                FutureListService tFutureListService = new FutureListService(
                    new FutureListService.RequestJSON()
                    {
                        userId = "A123456789",
                        version = "1.0"
                    }, true);

                tResponseJson = tFutureListService.Send<FutureListService.ResponseJson>();

                if (tResponseJson.statusCode == 0)
                {
                    foreach (var itemFutureInfo in tResponseJson.futureInfos)
                    {
                        ThinProduct item = new ThinProduct
                        {
                            DisplayName = itemFutureInfo.name,
                            StockId = itemFutureInfo.id,
                            StockExchange = "TW",
                            ProductType = ProductType.期貨
                        };
                        iThinProducts.Add(item);
                    }

                    // Options may be absent from the reply and are skipped when they are. A null
                    // futureInfos throws in the loop above instead, so the catch also skips the
                    // options.
                    if (tResponseJson.optionInfos != null)
                    {
                        foreach (var itemOptionInfo in tResponseJson.optionInfos)
                        {
                            ThinProduct item = new ThinProduct
                            {
                                DisplayName = itemOptionInfo.name,
                                StockId = itemOptionInfo.id,
                                StockExchange = "TW",
                                ProductType = ProductType.選擇權
                            };
                            iThinProducts.Add(item);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                iLogger.Error("FutureList " + ex.Message);
            }
        }

        /// <summary>
        /// The base lookup finds nothing; the subclasses override it to call the three-argument
        /// overload with their own library's query function.
        /// </summary>
        public virtual TradingProduct OnFindTradingProductByKeyWord(string aQueryStr, ProductType aProductType)
        {
            return null;
        }

        /// <summary>
        /// Resolution runs in order: the shared cache by exact id, then the query function with the
        /// raw string, then a keyword match in the thin list whose exact id and type go to the
        /// query function again. Only a result from the first query call is stored in the cache,
        /// and any exception from the query function yields null. Example: a display name misses
        /// the cache; if the function returns null for names, the thin list maps the name to an id
        /// for the second call.
        /// </summary>
        public TradingProduct OnFindTradingProductByKeyWord(string aQueryStr, ProductType aProductType, Func<string, ProductType, TradingProduct> aQueryFunc)
        {
            TradingProduct result = FindTradingProductByStockId(aQueryStr, aProductType);

            if (result == null)
            {
                try
                {
                    result = aQueryFunc.Invoke(aQueryStr, aProductType);

                    if (result == null)
                    {
                        ThinProduct item = FindThinProductByKeyword(aQueryStr, aProductType);

                        if (item != null)
                        {
                            result = aQueryFunc.Invoke(item.StockId, item.ProductType);
                        }
                    }
                    else
                    {
                        iTradingProducts.TryAdd(result.StockId, result);
                    }
                }
                catch (Exception)
                {
                    result = null;
                }
            }

            return result;
        }

        /// <summary>
        /// Refreshes the shared day-trade list. The old contents are kept when the reply has no
        /// dayTradeInfo and when the request fails, because every exception is swallowed.
        /// </summary>
        public static void UpdateDayTradeList()
        {
            try
            {
                DayTradeListService.ResponseJson tResponseJson = null;

                DayTradeListService iDayTradeListService = new DayTradeListService(
                    new DayTradeListService.RequestJSON()
                    {
                        userId = "A123456789",
                        version = "1.0"
                    }, true);

                tResponseJson = iDayTradeListService.Send<DayTradeListService.ResponseJson>();

                if (tResponseJson.dayTradeInfo != null)
                {
                    iDayTradeInfos.Clear();
                    iDayTradeInfos.AddRange(tResponseJson.dayTradeInfo);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Matches the id exactly and case-sensitively. No entry gives Unavailable, an entry with a
        /// blank tradeType gives Available, and any other tradeType gives BuyThanSell.
        /// </summary>
        public static DayTradingType QueryDayTradingType(string keyword)
        {
            var item = iDayTradeInfos.Find(x => x.id.Equals(keyword));

            if (item != null)
            {
                if (string.IsNullOrWhiteSpace(item.tradeType))
                {
                    return DayTradingType.Available;
                }
                else
                {
                    return DayTradingType.BuyThanSell;
                }
            }
            else
            {
                return DayTradingType.Unavailable;
            }
        }

        /// <summary>
        /// Looks up by id only, so aProductType does not narrow the result. A null id makes
        /// TryGetValue throw, which is logged and returns null.
        /// </summary>
        public static TradingProduct FindTradingProductByStockId(string aStockId, ProductType aProductType)
        {
            try
            {
                TradingProduct item = null;
                if (iTradingProducts.TryGetValue(aStockId, out item))
                {
                    return item;
                }

                return null;
            }
            catch (Exception e)
            {
                iLogger.Error("Exception in FindTradingProductByKeyword[" + aStockId + "], Message: " + e.Message);
            }

            return null;
        }

        /// <summary>
        /// Candidates are products whose id starts with the keyword or whose name contains it,
        /// narrowed to aProductType unless it is Unknow. Within them the first match in list order
        /// wins, with exact id ranked first, then exact name, then name prefix, then name
        /// containing. Example: keyword "23" with a single candidate, id "2330", whose name lacks
        /// "23" passes the filter but fails every rank, so the result is null.
        /// </summary>
        public static ThinProduct FindThinProductByKeyword(string keyword, ProductType aProductType)
        {
            if (string.IsNullOrWhiteSpace(keyword))
            {
                return null;
            }

            var tFindResult = iThinProducts.FindAll(x => x.StockId.StartsWith(keyword) || x.DisplayName.Contains(keyword));

            if (aProductType != ProductType.Unknow)
            {
                tFindResult = tFindResult.FindAll(x => x.ProductType == aProductType);
            }

            if (tFindResult.Count > 0)
            {
                ThinProduct item = tFindResult.Find(x => x.StockId.Equals(keyword));
                if (item != null)
                {
                    return item;
                }

                item = tFindResult.Find(x => x.DisplayName.Equals(keyword));
                if (item != null)
                {
                    return item;
                }

                item = tFindResult.Find(x => x.DisplayName.StartsWith(keyword));
                if (item != null)
                {
                    return item;
                }

                item = tFindResult.Find(x => x.DisplayName.Contains(keyword));
                if (item != null)
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Uses the same candidate filter as FindThinProductByKeyword without the ranking. It
        /// returns null for a blank keyword and an empty list when nothing matches, so callers must
        /// handle both.
        /// </summary>
        public static List<ThinProduct> FindThinProductsByKeyword(string keyword, ProductType aProductType)
        {
            if (string.IsNullOrWhiteSpace(keyword))
            {
                return null;
            }

            var tFindResult = iThinProducts.FindAll(x => x.StockId.StartsWith(keyword) || x.DisplayName.Contains(keyword));

            if (aProductType != ProductType.Unknow)
            {
                tFindResult = tFindResult.FindAll(x => x.ProductType == aProductType);
            }

            return tFindResult;
        }

        /// <summary>
        /// Base default reports that initialisation succeeded.
        /// </summary>
        public virtual bool ConnectingInit()
        {
            return true;
        }

        /// <summary>
        /// Base default reports that connecting to the market failed.
        /// </summary>
        public virtual bool ConnectMarket()
        {
            return false;
        }

        public virtual void Dispose()
        {

        }

        /// <summary>
        /// Moves a window to a new product while keeping the per-stock window counts. The broker
        /// subscribes on the first window for a stock and unsubscribes when the last window leaves
        /// it. A null aSubStock only releases the window. Any exception goes to aMessageFunc when
        /// one is given and is otherwise dropped.
        /// </summary>
        public void SubscribingStocks(TradingProduct aSubStock, int aWindowNo, Action<string, string> aMessageFunc)
        {
            try
            {
                TradingProduct item;
                string tStockId = string.Empty;
                int tCount = 0;

                // Window 0 is the resubscribe signal that subclasses send when their quote library
                // becomes ready. Every id still counted is subscribed again, each failure is
                // reported through OnMessage and the loop goes on. Processing then continues below
                // for window 0 itself.
                if (aWindowNo == 0)
                {
                    iLogger.Info("SubscribingStocks aIndex 為 0，重新訂閱所有報價 Start");

                    foreach (var itemSubscribe in iSubscribDictionary)
                    {
                        // Products for resubscription come from the shared cache, so an id missing
                        // from it is passed on as null.
                        var itemStock = FindTradingProductByStockId(itemSubscribe.Key, ProductType.Unknow);

                        try
                        {
                            SubscribingStock(itemStock);
                        }
                        catch (Exception)
                        {
                            OnMessage("重新訂閱" + itemSubscribe.Key + "失敗，請關阿光隊長關閉後重新開啟", "訂閱錯誤");
                        }

                        iLogger.Info(string.Format("SubscribingStocks 重新訂閱 {0}:{1}", itemSubscribe.Key, itemSubscribe.Value));
                    }

                    iLogger.Info("SubscribingStocks aIndex 為 0，重新訂閱所有報價 End");
                }

                // A window already in use first releases its old product. Example: windows 1 and 2
                // show X, so X counts 2; moving window 1 to Y drops X to 1 with no unsubscribe,
                // then Y starts at 1 and is subscribed. Sending a window the product it already
                // shows drops that product to 0, unsubscribes it and subscribes it again.
                if (iWindowsDictionary.ContainsKey(aWindowNo))
                {
                    iWindowsDictionary.TryRemove(aWindowNo, out item);

                    tStockId = item.StockId;

                    if (iSubscribDictionary.ContainsKey(tStockId))
                    {
                        iSubscribDictionary[tStockId]--;
                        tCount = iSubscribDictionary[tStockId];
                        if (tCount <= 0)
                        {
                            iSubscribDictionary.TryRemove(tStockId, out tCount);
                            UnsubscribingStock(item);
                        }
                    }

                    if (aSubStock != null)
                    {
                        iWindowsDictionary.TryAdd(aWindowNo, aSubStock);

                        tStockId = aSubStock.StockId;

                        if (iSubscribDictionary.ContainsKey(tStockId))
                        {
                            iSubscribDictionary[tStockId]++;
                        }
                        else
                        {
                            iSubscribDictionary.TryAdd(aSubStock.StockId, 1);
                            SubscribingStock(aSubStock);
                        }
                    }
                }
                else if (aSubStock != null)
                {
                    iWindowsDictionary.TryAdd(aWindowNo, aSubStock);

                    if (iSubscribDictionary.ContainsKey(aSubStock.StockId))
                    {
                        iSubscribDictionary[aSubStock.StockId]++;
                    }
                    else
                    {
                        iSubscribDictionary.TryAdd(aSubStock.StockId, 1);
                        SubscribingStock(aSubStock);
                    }
                }
            }
            catch (Exception ex)
            {
                if (aMessageFunc != null)
                {
                    aMessageFunc(ex.Message, "訂閱錯誤");
                }
            }
        }

        /// <summary>
        /// Does nothing in the base; the subclasses forward it to their quote library.
        /// </summary>
        public virtual void GetReferencePrice(TradingProduct aSubStock)
        {
        }

        /// <summary>
        /// 提交報價單需求，並註冊為觀察者
        /// </summary>
        /// <param name="aSubStock"></param>
        public virtual void SubscribingStock(TradingProduct aSubStock)
        {
        }

        /// <summary>
        /// 退訂報價單需求，解除觀察者
        /// </summary>
        /// <param name="aSubStock"></param>
        public virtual void UnsubscribingStock(TradingProduct aSubStock)
        {
        }

        /// <summary>
        /// The base returns 0; the Capital subclass returns its library's result code instead.
        /// </summary>
        public virtual int Request1minKLine(string stockName)
        {
            return 0;
        }

        /// <summary>
        /// 記錄個股每15分鐘K線
        /// </summary>
        /// <param name="myKLineData">最新的1min K線</param>
        private void RecordAverageOf15mins(Candlestick myKLineData)
        {
            KLine15maSet kLine15maSet = myKLine15minsSetList.Find(ele => ele.stockName.Equals(myKLineData.StockId));
            if (kLine15maSet == null)
            {
                kLine15maSet = new KLine15maSet(myKLineData.StockId);
                myKLine15minsSetList.Add(kLine15maSet);
            }

            kLine15maSet.theLast15mins.dataTime = myKLineData.Time;

            if (kLine15maSet.isNewKLine15ma)
            {
                kLine15maSet.theLast15mins.open = myKLineData.Open;
                kLine15maSet.theLast15mins.high = myKLineData.High;
                kLine15maSet.theLast15mins.low = myKLineData.Low;
                kLine15maSet.theLast15mins.close = myKLineData.Close;
                kLine15maSet.theLast15mins.valum = myKLineData.Quantity;
                kLine15maSet.isNewKLine15ma = false;
            }
            else
            {
                kLine15maSet.theLast15mins.high = Math.Max(kLine15maSet.theLast15mins.high, myKLineData.High); ;
                kLine15maSet.theLast15mins.low = Math.Min(kLine15maSet.theLast15mins.low, myKLineData.Low);
                kLine15maSet.theLast15mins.close = myKLineData.Close;
                kLine15maSet.theLast15mins.valum += myKLineData.Quantity;
            }

            if (kLine15maSet.theLast15mins.dataTime.Minute % 15 == 14)
            {
                kLine15maSet.theLast15mins.dataTime = kLine15maSet.theLast15mins.dataTime.AddMinutes(1);
                kLine15maSet.KLine15ma.Enqueue((tx_15mins)kLine15maSet.theLast15mins.Clone());

                if (kLine15maSet.KLine15ma.Count == 66)
                {
                    kLine15maSet.KLine15ma.Dequeue();
                    var tKLineArray = kLine15maSet.KLine15ma.ToArray();
                    decimal am5 = 0, am10 = 0, am20 = 0;

                    for (int index = 0; index < tKLineArray.Length; index++)
                    {
                        am5 += tKLineArray[index].close;
                        if (index >= tKLineArray.Length - 22) am10 += tKLineArray[index].close;
                        if (index >= tKLineArray.Length - 8) am20 += tKLineArray[index].close;
                    }
                }
                kLine15maSet.isNewKLine15ma = true;
            }
        }

        /// <summary>
        /// In tick mode the notification's Time is compared with the local clock. A lag over 3
        /// seconds sets a delay Message, with 4.256 s shown as 4.26, and logs it, and the
        /// notification is still raised. Calls with aTickMode false skip the check.
        /// </summary>
        public void OnQueryStockUpdateEvent(TradingPriceNotify aTradingPriceNotify, bool aTickMode)
        {
            if (aTickMode)
            {
                DateTime tCurrenTime = DateTime.Now;
                TimeSpan tSpan = tCurrenTime.Subtract(aTradingPriceNotify.Time);
                if (tSpan.TotalSeconds > 3)
                {
                    aTradingPriceNotify.Message = string.Format("報價延遲{0}秒", Math.Round(tSpan.TotalSeconds, 2));
                    iLogger.Info(string.Format("OnNotifyTicks {0} 報價延遲{1}秒", aTradingPriceNotify.Product.DisplayName, tSpan.TotalSeconds));
                }
            }

            QueryStockUpdateEvent?.Invoke(aTradingPriceNotify, aTickMode);
        }

        /// <summary>
        /// Relays day-trading notifications from the quote libraries to this instance's
        /// subscribers.
        /// </summary>
        public void OnDayTradingTypeNotify(DayTradingTypeNotify aDayTradingTypeNotify)
        {
            DayTradingTypeNotify?.Invoke(aDayTradingTypeNotify);
        }

        /// <summary>
        /// The subclasses attach this as the handler for their quote library's Message event, so
        /// overriding it changes how library messages reach subscribers.
        /// </summary>
        public virtual void OnMessage(string aContent, string aTitle)
        {
            Message?.Invoke(aContent, aTitle);
        }
        #endregion
    }
}
