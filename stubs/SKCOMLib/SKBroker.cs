// Stand-in of Capital's (群益) SKCOM API — the small in-process broker behind SKCenterLib, SKOrderLib,
// SKReplyLib, SKQuoteLib and SKOSQuoteLib (see SKCOMLib.cs). It keeps the logins, the accounts, the
// orders and fills, and a small product table; every record it sends is built from the requests and
// from what it holds. Events are delivered one at a time on one thread, as the COM server delivers them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace SKCOMLib
{
    /// <summary>
    /// 商品：價格皆為整數，實際價格 = 整數 / 10^Decimal
    /// </summary>
    internal sealed class SKProduct
    {
        public short Market;      // 0 上市 1 上櫃 2 期貨 3 選擇權 -1 海外
        public short Index;
        public short TypeNo;
        public short Decimal;
        public string Exchange = string.Empty;
        public string No;
        public string Name;
        public string CallPut = string.Empty;
        public int Strike;
        public int FixedTick;
        public int Ref, Open, High, Low, Close, TickQty, TotalQty, BuyQty, SellQty, Ptr;
        public int DayTrade;      // 0 不可當沖 1 僅先買後賣 2 可雙向當沖
        public int MarginLimit;   // 融資可用張數上限，9999 為不限
        public int ShortLimit;    // 融券可用張數上限
        public readonly List<int[]> Trades = new List<int[]>(); // ptr, date, hms, millismicros, close, qty

        public decimal Scale => (decimal)Math.Pow(10, Decimal);

        public bool IsStock => Market == 0 || Market == 1;

        public int Last => Close != 0 ? Close : Ref;

        public int TickSize(int aPrice)
        {
            decimal tPrice = aPrice / Scale;
            switch (Market)
            {
                case 0:
                case 1:
                    return (int)((tPrice < 10 ? 0.01m : tPrice < 50 ? 0.05m : tPrice < 100 ? 0.1m : tPrice < 500 ? 0.5m : tPrice < 1000 ? 1m : 5m) * Scale);
                case 3:
                    return (int)((tPrice < 10 ? 0.1m : tPrice < 50 ? 0.5m : tPrice < 500 ? 1m : tPrice < 1000 ? 5m : 10m) * Scale);
                default:
                    return FixedTick;
            }
        }

        // 漲跌停：參考價上下一成，對齊跳動單位
        public int Up => Round(Ref * 11 / 10, false);

        public int Down => Round(Ref * 9 / 10, true);

        private int Round(int aPrice, bool aUp)
        {
            int tTick = TickSize(aPrice);
            int tFloor = aPrice / tTick * tTick;
            return aUp && tFloor < aPrice ? tFloor + tTick : tFloor;
        }

        public string Price(int aPrice) => (aPrice / Scale).ToString(CultureInfo.InvariantCulture);

        public string Kind => IsStock ? "TS" : Market == 2 ? "TF" : Market == 3 ? "TO" : "OF";
    }

    internal sealed class SKAccount
    {
        public string Market;
        public string Branch;
        public string No;

        public string Full => Branch + No;
    }

    internal sealed class SKUser
    {
        public string Id;
        public bool Quote;
        public bool CertVerified;
        public int ReplyStatus;   // 0 未連線 2 已連線
        public List<SKAccount> Accounts = new List<SKAccount>();
    }

    internal sealed class SKOrder
    {
        public string SeqNo, OrderNo, TimeFlag = "ROD";
        public SKUser User;
        public SKAccount Account;
        public SKProduct Product;
        public bool Buy, MarketPrice;
        public int Qty, Open, Price, TradeType, Flag;
    }

    /// <summary>
    /// 部位：股票依 (帳號, 商品, 現股0/融資3/融券4)，期權依 (帳號, 商品)
    /// </summary>
    internal sealed class SKPosition
    {
        public SKAccount Account;
        public SKProduct Product;
        public int TradeType;
        public int Qty;              // 帶正負號的口數或張數
        public decimal Average;      // 持有均價
        public int TodayBuy, TodaySell;
        public decimal TodayBuyCost, TodaySellCost, Realized;
    }

    internal static class SKBroker
    {
        #region 返回碼

        internal const int SK_SUCCESS = 0;
        internal const int SK_ERROR_LOGIN_WRONG_PASSWORD = 151;
        internal const int SK_ERROR_LOGIN_WRONG_ID = 153;
        internal const int SK_ERROR_LOGIN_FIRST = 1000;
        internal const int SK_ERROR_ACCOUNT_NOT_EXIST = 1002;
        internal const int SK_ERROR_ACCOUNT_MARKET_NOT_MATCH = 1003;
        internal const int SK_ERROR_BUYSELL_OUT_OF_RANGE = 1006;
        internal const int SK_ERROR_PRODUCT_INVALID = 1013;
        internal const int SK_ERROR_QTY_INVALID = 1014;
        internal const int SK_ERROR_PRICE_INVALID = 1017;
        internal const int SK_ERROR_CERT_VERIFY_SERVER_REJECT = 1037;
        internal const int SK_ERROR_CERT_NOT_VERIFIED = 1038;
        internal const int SK_ERROR_OVERSEA_ACCOUNT_NOT_EXIST = 1039;
        internal const int SK_ERROR_SERVER_NOT_CONNECTED = 1041;
        internal const int SK_ERROR_CERT_NOT_FOUND = 1045;
        internal const int SK_WARNING_LOGIN_ALREADY = 2003;
        internal const int SK_WARNING_CERT_VERIFIED_ALREADY = 2005;
        internal const int SK_SUBJECT_CONNECTION_CONNECTED = 3001;
        internal const int SK_SUBJECT_CONNECTION_DISCONNECT = 3002;
        internal const int SK_SUBJECT_CONNECTION_STOCKS_READY = 3003;
        internal const int SK_SUBJECT_STOCKNO_IS_INVALID = 3023;
        internal const int SK_FAIL = 9999;

        private static readonly Dictionary<int, string> iMessages = new Dictionary<int, string>
        {
            { SK_ERROR_LOGIN_WRONG_PASSWORD, "密碼錯誤" },
            { SK_ERROR_LOGIN_WRONG_ID, "身份證字號錯誤" },
            { SK_ERROR_LOGIN_FIRST, "請先登入" },
            { SK_ERROR_ACCOUNT_NOT_EXIST, "交易帳號不存在" },
            { SK_ERROR_ACCOUNT_MARKET_NOT_MATCH, "下單帳號類型不正確" },
            { SK_ERROR_BUYSELL_OUT_OF_RANGE, "買賣別錯誤" },
            { SK_ERROR_PRODUCT_INVALID, "下單商品不存在" },
            { SK_ERROR_QTY_INVALID, "單量錯誤" },
            { SK_ERROR_PRICE_INVALID, "下單價格錯誤" },
            { SK_ERROR_CERT_VERIFY_SERVER_REJECT, "憑證已過期或尚未生效" },
            { SK_ERROR_CERT_NOT_VERIFIED, "憑證尚未驗章" },
            { SK_ERROR_OVERSEA_ACCOUNT_NOT_EXIST, "海期帳號不存在" },
            { SK_ERROR_SERVER_NOT_CONNECTED, "與報價主機尚未連線" },
            { SK_ERROR_CERT_NOT_FOUND, "找不到此身份證字號的憑證" },
            { SK_SUBJECT_STOCKNO_IS_INVALID, "商品代碼無效" },
            { SK_FAIL, "查無可刪除的委託" },
        };

        internal static string Message(int aCode) => iMessages.TryGetValue(aCode, out string tMessage) ? tMessage : $"未定義的代碼 {aCode}";

        #endregion 返回碼

        #region 狀態

        internal static readonly object iLock = new object();
        private static readonly Dictionary<string, SKUser> iUsers = new Dictionary<string, SKUser>();
        private static readonly List<SKOrder> iOrders = new List<SKOrder>();
        private static readonly List<SKPosition> iPositions = new List<SKPosition>();
        internal static readonly List<SKProduct> iProducts = CreateProducts();
        internal static readonly List<SKReplyLib> iReplyLibs = new List<SKReplyLib>();
        internal static readonly List<SKQuoteLib> iQuoteLibs = new List<SKQuoteLib>();
        private static int iSeq, iOrderNo, iThread, iExecution, iMsgNo;

        private static readonly BlockingCollection<Action> iEvents = new BlockingCollection<Action>();

        static SKBroker()
        {
            new Thread(() =>
            {
                foreach (Action tEvent in iEvents.GetConsumingEnumerable())
                {
                    try
                    {
                        tEvent();
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.WriteLine("SKCOMLib event handler: " + ex);
                    }
                }
            })
            { Name = "SKCOM events", IsBackground = true }.Start();
        }

        /// <summary>
        /// 事件依序在同一條執行緒送出
        /// </summary>
        internal static void Raise(Action aEvent) => iEvents.Add(aEvent);

        internal static bool AnyLogin => iUsers.Count > 0;

        internal static bool QuoteLoggedIn => iUsers.Values.Any(x => x.Quote);

        internal static List<SKUser> VerifiedUsers() => iUsers.Values.Where(x => x.CertVerified).ToList();

        internal static int NextThread() => Interlocked.Increment(ref iThread);

        internal static SKUser FindUser(string aId)
        {
            return aId != null && iUsers.TryGetValue(aId, out SKUser tUser) ? tUser : null;
        }

        #endregion 狀態

        #region 商品表

        /// <summary>
        /// The product table is fixed: eight stocks, two months of two index futures, six options
        /// and one overseas future, each with a preset reference price and no trades yet, unlike
        /// the real SKCOM, whose product lists and quotes come from the quote server.
        /// </summary>
        private static List<SKProduct> CreateProducts()
        {
            List<SKProduct> tProducts = new List<SKProduct>();
            void Add(SKProduct aProduct)
            {
                aProduct.Index = (short)(tProducts.Count + 1); // 序號全表唯一
                tProducts.Add(aProduct);
            }
            SKProduct Stock(short aMarket, string aNo, string aName, int aRef, int aDayTrade, int aMarginLimit, int aShortLimit) =>
                new SKProduct { Market = aMarket, TypeNo = (short)(aMarket + 1), Decimal = 2, No = aNo, Name = aName, Ref = aRef, DayTrade = aDayTrade, MarginLimit = aMarginLimit, ShortLimit = aShortLimit };

            Add(Stock(0, "2330", "台積電", 60000, 2, 9999, 3000));
            Add(Stock(0, "2317", "鴻海", 10500, 2, 5000, 2000));
            Add(Stock(0, "2888", "新光金", 850, 1, 8000, 0));
            Add(Stock(0, "0050", "元大台灣50", 14000, 2, 9999, 9999));
            Add(Stock(0, "0056", "元大高股息", 3600, 2, 9999, 9999));
            Add(Stock(0, "2303", "聯電", 5000, 1, 9999, 3000));
            Add(Stock(0, "2603", "長榮", 20000, 1, 5000, 0));
            Add(Stock(1, "6488", "環球晶", 45000, 1, 300, 100));

            // 期貨近月：當月第三個星期三結算後換下個月；另有次月
            DateTime tToday = DateTime.Today;
            DateTime tSettle = new DateTime(tToday.Year, tToday.Month, 15);
            while (tSettle.DayOfWeek != DayOfWeek.Wednesday)
            {
                tSettle = tSettle.AddDays(1);
            }
            DateTime tNear = tToday <= tSettle ? tToday : tToday.AddMonths(1);
            const int tIndexRef = 18000;
            for (int i = 0; i < 2; i++)
            {
                string tMonth = tNear.AddMonths(i).ToString("MM");
                Add(new SKProduct { Market = 2, TypeNo = 201, No = "TX" + tMonth, Name = "台指期" + tMonth, Ref = tIndexRef, FixedTick = 1, DayTrade = 2 });
                Add(new SKProduct { Market = 2, TypeNo = 201, No = "MTX" + tMonth, Name = "小型台指" + tMonth, Ref = tIndexRef, FixedTick = 1, DayTrade = 2 });
            }

            // 近月台指選擇權：買權月份碼 A-L，賣權 M-X，加年份末碼；權利金 = 內含價值 + 100 點
            foreach (int tStrike in new[] { tIndexRef - 100, tIndexRef, tIndexRef + 100 })
            {
                foreach (string tCallPut in new[] { "C", "P" })
                {
                    char tLetter = (char)((tCallPut == "C" ? 'A' : 'M') + tNear.Month - 1);
                    int tPremium = Math.Max(0, tCallPut == "C" ? tIndexRef - tStrike : tStrike - tIndexRef) + 100;
                    Add(new SKProduct { Market = 3, TypeNo = 203, Decimal = 1, No = $"TXO{tStrike}{tLetter}{tNear.Year % 10}", Name = $"台選{tNear:MM}{tCallPut}", CallPut = tCallPut, Strike = tStrike, Ref = tPremium * 10, DayTrade = 2 });
                }
            }

            Add(new SKProduct { Market = -1, Exchange = "CME", Decimal = 2, No = "ES" + tNear.ToString("yyMM"), Name = "小型S&P" + tNear.ToString("yyMM"), Ref = 500000, FixedTick = 25 });
            return tProducts;
        }

        internal static SKProduct FindProduct(string aNo, Func<SKProduct, bool> aMarket)
        {
            return iProducts.FirstOrDefault(x => x.No == aNo?.Trim() && aMarket(x));
        }

        internal static SKProduct FindForeign(string aExchangeAndNo)
        {
            string[] tParts = (aExchangeAndNo ?? string.Empty).Split(',');
            return tParts.Length == 2 ? iProducts.FirstOrDefault(x => x.Market == -1 && x.Exchange == tParts[0].Trim() && x.No == tParts[1].Trim()) : null;
        }

        /// <summary>
        /// 造市者在最近成交價上下各掛五檔，每檔 5 口(張) 乘以檔次，另加客戶掛在該價位的未成交委託
        /// </summary>
        internal static int[] Best5(SKProduct aProduct)
        {
            // The book here is invented: five levels one tick apart on each side of the last
            // price, 5, 10, 15, 20 and 25 lots deep, plus open client orders at exactly that
            // price, unlike the real feed, which carries the exchange's best five. Example: a
            // stock with last 60000 at two decimals (600.00) ticks by 1.00, giving bids 599.00,
            // 598.00… and asks 601.00, 602.00…
            int[] tBest5 = new int[20]; // bid1..5, bidQty1..5, ask1..5, askQty1..5
            int tBid = aProduct.Last, tAsk = aProduct.Last;
            for (int i = 0; i < 5; i++)
            {
                tBid -= aProduct.TickSize(tBid);
                tAsk += aProduct.TickSize(tAsk);
                tBest5[i] = tBid;
                tBest5[5 + i] = 5 * (i + 1) + iOrders.Where(x => x.Product == aProduct && x.Open > 0 && x.Buy && x.Price == tBid).Sum(x => x.Open);
                tBest5[10 + i] = tAsk;
                tBest5[15 + i] = 5 * (i + 1) + iOrders.Where(x => x.Product == aProduct && x.Open > 0 && !x.Buy && x.Price == tAsk).Sum(x => x.Open);
            }
            return tBest5;
        }

        internal static SKSTOCK ToSKSTOCK(SKProduct aProduct)
        {
            // nFutureOI below is the sum of long positions held in this process, not the
            // exchange's open interest that the real quote feed reports.
            int[] tBest5 = Best5(aProduct);
            return new SKSTOCK
            {
                sStockIdx = aProduct.Index,
                sDecimal = aProduct.Decimal,
                sTypeNo = aProduct.TypeNo,
                bstrMarketNo = aProduct.Market.ToString(),
                bstrStockNo = aProduct.No,
                bstrStockName = aProduct.Name,
                nOpen = aProduct.Open,
                nHigh = aProduct.High,
                nLow = aProduct.Low,
                nClose = aProduct.Close,
                nTickQty = aProduct.TickQty,
                nRef = aProduct.Ref,
                nBid = tBest5[0],
                nBc = tBest5[5],
                nAsk = tBest5[10],
                nAc = tBest5[15],
                nTBc = aProduct.SellQty,
                nTAc = aProduct.BuyQty,
                nFutureOI = iPositions.Where(x => x.Product == aProduct && x.Qty > 0).Sum(x => x.Qty),
                nTQty = aProduct.TotalQty,
                nUp = aProduct.Up,
                nDown = aProduct.Down,
                nDayTrade = aProduct.DayTrade,
                nTradingDay = int.Parse(DateTime.Today.ToString("yyyyMMdd")),
            };
        }

        internal static SKFOREIGN ToSKFOREIGN(SKProduct aProduct)
        {
            int[] tBest5 = Best5(aProduct);
            return new SKFOREIGN
            {
                sStockIdx = aProduct.Index,
                sDecimal = aProduct.Decimal,
                nDenominator = 1,
                bstrMarketNo = aProduct.Market.ToString(),
                bstrExchangeNo = aProduct.Exchange,
                bstrExchangeName = aProduct.Exchange,
                bstrStockNo = aProduct.No,
                bstrStockName = aProduct.Name,
                nOpen = aProduct.Open,
                nHigh = aProduct.High,
                nLow = aProduct.Low,
                nClose = aProduct.Close,
                nTickQty = aProduct.TickQty,
                nRef = aProduct.Ref,
                nBid = tBest5[0],
                nBc = tBest5[5],
                nAsk = tBest5[10],
                nAc = tBest5[15],
                nTQty = aProduct.TotalQty,
                nTradingDay = int.Parse(DateTime.Today.ToString("yyyyMMdd")),
            };
        }

        #endregion 商品表

        #region 登入與憑證

        /// <summary>
        /// Any non-blank ID with any non-empty password logs in here, and both accounts take the
        /// last seven digits of the ID, padded on the left with zeros (AB12345678 gives 2345678),
        /// whereas the real login checks the credentials with the broker's server and returns the
        /// user's actual accounts.
        /// </summary>
        internal static int Login(string aId, string aPassword, string aSetQuote)
        {
            if (string.IsNullOrWhiteSpace(aId))
            {
                return SK_ERROR_LOGIN_WRONG_ID;
            }
            if (string.IsNullOrEmpty(aPassword))
            {
                return SK_ERROR_LOGIN_WRONG_PASSWORD;
            }

            lock (iLock)
            {
                if (iUsers.TryGetValue(aId, out SKUser tUser))
                {
                    tUser.Quote |= aSetQuote == "Y";
                    return SK_WARNING_LOGIN_ALREADY;
                }

                // 帳號由身份證字號的數字組成：證券 TS 與期貨 TF 各一
                string tDigits = new string(aId.Where(char.IsDigit).ToArray()).PadLeft(7, '0');
                string tNo = tDigits.Substring(tDigits.Length - 7);
                tUser = new SKUser { Id = aId, Quote = aSetQuote == "Y" };
                tUser.Accounts.Add(new SKAccount { Market = "TS", Branch = "9A95", No = tNo });
                tUser.Accounts.Add(new SKAccount { Market = "TF", Branch = "F020000", No = tNo });
                iUsers.Add(aId, tUser);
                return SK_SUCCESS;
            }
        }

        /// <summary>
        /// 使用者的下單憑證：目前使用者憑證庫中 CN 為身份證字號、含私鑰、且在有效期間內
        /// </summary>
        internal static int ReadCert(string aId)
        {
            lock (iLock)
            {
                SKUser tUser = FindUser(aId);
                if (tUser == null)
                {
                    return SK_ERROR_LOGIN_FIRST;
                }
                if (tUser.CertVerified)
                {
                    return SK_WARNING_CERT_VERIFIED_ALREADY;
                }

                using (X509Store tStore = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    tStore.Open(OpenFlags.ReadOnly);
                    List<X509Certificate2> tCerts = tStore.Certificates.Cast<X509Certificate2>()
                        .Where(x => x.GetNameInfo(X509NameType.SimpleName, false) == aId && x.HasPrivateKey).ToList();
                    if (tCerts.Count == 0)
                    {
                        return SK_ERROR_CERT_NOT_FOUND;
                    }
                    if (!tCerts.Any(x => x.NotBefore <= DateTime.Now && DateTime.Now <= x.NotAfter))
                    {
                        return SK_ERROR_CERT_VERIFY_SERVER_REJECT;
                    }
                }

                tUser.CertVerified = true;
                return SK_SUCCESS;
            }
        }

        /// <summary>
        /// 下單前的檢查：登入、驗章、帳號屬於此人且市場相符
        /// </summary>
        internal static int CheckAccount(string aId, string aFullAccount, string aMarket, out SKUser aUser, out SKAccount aAccount)
        {
            aUser = FindUser(aId);
            aAccount = null;
            if (aUser == null)
            {
                return SK_ERROR_LOGIN_FIRST;
            }
            if (!aUser.CertVerified)
            {
                return SK_ERROR_CERT_NOT_VERIFIED;
            }
            // No user gets an overseas account here, so every overseas order or cancel fails with
            // this code, whereas the real API serves overseas futures accounts.
            if (aMarket == "OF")
            {
                return SK_ERROR_OVERSEA_ACCOUNT_NOT_EXIST;
            }
            aAccount = aUser.Accounts.FirstOrDefault(x => x.Full == aFullAccount);
            if (aAccount == null)
            {
                return SK_ERROR_ACCOUNT_NOT_EXIST;
            }
            return aAccount.Market == aMarket ? SK_SUCCESS : SK_ERROR_ACCOUNT_MARKET_NOT_MATCH;
        }

        #endregion 登入與憑證

        #region 委託

        /// <summary>
        /// 收單：同步的檢查失敗即回傳代碼；非同步單先以 OnAsyncOrder 回覆，主機端的檢查(商品、價格)於此回覆
        /// </summary>
        internal static int PlaceOrder(SKOrderLib aOrderLib, string aId, bool aAsync, string aFullAccount, string aMarket, short aBuySell, int aQty,
            Func<SKProduct> aFindProduct, string aPrice, bool aMarketPrice, Action<SKOrder> aDetail, out string aMessage)
        {
            lock (iLock)
            {
                int tCode = CheckAccount(aId, aFullAccount, aMarket, out SKUser tUser, out SKAccount tAccount);
                if (tCode == SK_SUCCESS && (aBuySell < 0 || aBuySell > 1))
                {
                    tCode = SK_ERROR_BUYSELL_OUT_OF_RANGE;
                }
                if (tCode == SK_SUCCESS && aQty <= 0)
                {
                    tCode = SK_ERROR_QTY_INVALID;
                }
                if (tCode != SK_SUCCESS)
                {
                    aMessage = Message(tCode);
                    return tCode;
                }

                SKProduct tProduct = aFindProduct();
                int tPrice = 0;
                if (tProduct == null)
                {
                    tCode = SK_ERROR_PRODUCT_INVALID;
                }
                else if (!aMarketPrice)
                {
                    // Only the limit-down to limit-up range is checked and the scaled price is
                    // truncated to an integer; a price off the tick grid, such as 600.50 for a
                    // stock that ticks by 1.00, is accepted here, while the exchange rejects it.
                    tCode = decimal.TryParse(aPrice, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal tValue)
                        && (tPrice = (int)(tValue * tProduct.Scale)) >= tProduct.Down && tPrice <= tProduct.Up ? SK_SUCCESS : SK_ERROR_PRICE_INVALID;
                }

                int tThread = NextThread();
                if (tCode != SK_SUCCESS)
                {
                    aMessage = aAsync ? tThread.ToString() : Message(tCode);
                    if (aAsync)
                    {
                        string tError = Message(tCode);
                        Raise(() => aOrderLib.RaiseAsyncOrder(tThread, tCode, tError));
                        return SK_SUCCESS;
                    }
                    return tCode;
                }

                SKOrder tOrder = new SKOrder
                {
                    SeqNo = $"{DateTime.Today:yyMMdd}{++iSeq:D7}",
                    OrderNo = $"{tProduct.Kind[1]}{++iOrderNo:D4}",
                    User = tUser,
                    Account = tAccount,
                    Product = tProduct,
                    Buy = aBuySell == 0,
                    Qty = aQty,
                    Open = aQty,
                    Price = tPrice,
                    MarketPrice = aMarketPrice,
                };
                aDetail(tOrder);
                iOrders.Add(tOrder);
                aMessage = aAsync ? tThread.ToString() : tOrder.SeqNo;
                if (aAsync)
                {
                    Raise(() => aOrderLib.RaiseAsyncOrder(tThread, SK_SUCCESS, tOrder.SeqNo));
                }
                Reply(tOrder, "N", tOrder.Qty, tOrder.Price, string.Empty, 0, tOrder.Qty);
                Match(tOrder);
                return SK_SUCCESS;
            }
        }

        /// <summary>
        /// 撮合：市價單與可成交的限價單，以對手第一檔全數成交；其餘 ROD 留單，IOC/FOK 由交易所取消
        /// </summary>
        private static void Match(SKOrder aOrder)
        {
            // Matching is local and all-or-nothing: a market order, or a limit order that reaches
            // the first opposite level, fills its whole open quantity at that level whatever its
            // size, so there are no partial fills or fills at several prices as on the exchange;
            // unmatched IOC or FOK orders are cancelled at once.
            int[] tBest5 = Best5(aOrder.Product);
            int tOpposite = aOrder.Buy ? tBest5[10] : tBest5[0];
            bool tMatched = aOrder.MarketPrice || (aOrder.Buy ? aOrder.Price >= tOpposite : aOrder.Price <= tOpposite);
            if (!tMatched)
            {
                if (aOrder.TimeFlag != "ROD")
                {
                    Reply(aOrder, "C", aOrder.Open, aOrder.Price, string.Empty, aOrder.Open, 0);
                    aOrder.Open = 0;
                }
                return;
            }

            int tQty = aOrder.Open;
            aOrder.Open = 0;
            Fill(aOrder, tQty, tOpposite);
            Reply(aOrder, "D", tQty, tOpposite, (++iExecution).ToString("D8"), tQty, 0);
            Trade(aOrder.Product, aOrder.Buy, tOpposite, tQty);
        }

        private static void Fill(SKOrder aOrder, int aQty, int aPrice)
        {
            SKProduct tProduct = aOrder.Product;
            int tTradeType = tProduct.IsStock ? aOrder.TradeType : 0;
            SKPosition tPosition = iPositions.FirstOrDefault(x => x.Account == aOrder.Account && x.Product == tProduct && x.TradeType == tTradeType);
            if (tPosition == null)
            {
                tPosition = new SKPosition { Account = aOrder.Account, Product = tProduct, TradeType = tTradeType };
                iPositions.Add(tPosition);
            }

            decimal tPrice = aPrice / tProduct.Scale;
            decimal tUnit = tProduct.IsStock ? 1000 : 1;
            int tDelta = aOrder.Buy ? aQty : -aQty;
            if (aOrder.Buy)
            {
                tPosition.TodayBuy += aQty;
                tPosition.TodayBuyCost += tPrice * aQty * tUnit;
            }
            else
            {
                tPosition.TodaySell += aQty;
                tPosition.TodaySellCost += tPrice * aQty * tUnit;
            }

            if (tPosition.Qty == 0 || Math.Sign(tPosition.Qty) == Math.Sign(tDelta))
            {
                tPosition.Average = (tPosition.Average * Math.Abs(tPosition.Qty) + tPrice * aQty) / (Math.Abs(tPosition.Qty) + aQty);
                tPosition.Qty += tDelta;
                return;
            }

            int tClosed = Math.Min(Math.Abs(tPosition.Qty), aQty);
            tPosition.Realized += (tPrice - tPosition.Average) * tClosed * Math.Sign(tPosition.Qty) * tUnit;
            tPosition.Qty += tDelta;
            if (tPosition.Qty == 0)
            {
                tPosition.Average = 0;
            }
            else if (Math.Sign(tPosition.Qty) == Math.Sign(tDelta))
            {
                tPosition.Average = tPrice;
            }
        }

        /// <summary>
        /// 成交更新行情，並推給訂閱此商品的報價物件
        /// </summary>
        private static void Trade(SKProduct aProduct, bool aBuy, int aPrice, int aQty)
        {
            // Quotes move only when an order placed in this process trades, unlike the real feed,
            // where every exchange trade updates them.
            aProduct.Open = aProduct.Open == 0 ? aPrice : aProduct.Open;
            aProduct.High = Math.Max(aProduct.High, aPrice);
            aProduct.Low = aProduct.Low == 0 ? aPrice : Math.Min(aProduct.Low, aPrice);
            aProduct.Close = aPrice;
            aProduct.TickQty = aQty;
            aProduct.TotalQty += aQty;
            if (aBuy)
            {
                aProduct.BuyQty += aQty;
            }
            else
            {
                aProduct.SellQty += aQty;
            }

            DateTime tNow = DateTime.Now;
            int[] tTrade = { aProduct.Ptr++, int.Parse(tNow.ToString("yyyyMMdd")), int.Parse(tNow.ToString("HHmmss")), tNow.Millisecond * 1000, aPrice, aQty };
            aProduct.Trades.Add(tTrade);
            foreach (SKQuoteLib tQuoteLib in iQuoteLibs)
            {
                tQuoteLib.Notify(aProduct, tTrade);
            }
        }

        internal static int Cancel(string aId, string aFullAccount, string aSeqNo, bool aForeign, out string aMessage)
        {
            lock (iLock)
            {
                SKOrder tOrder = iOrders.FirstOrDefault(x => x.SeqNo == aSeqNo && x.Account.Full == aFullAccount);
                int tCode = CheckAccount(aId, aFullAccount, aForeign ? "OF" : tOrder?.Account.Market ?? "TS", out _, out _);
                if (tCode == SK_SUCCESS && (tOrder == null || tOrder.Open == 0))
                {
                    tCode = SK_FAIL;
                }
                if (tCode != SK_SUCCESS)
                {
                    aMessage = Message(tCode);
                    return tCode;
                }

                Reply(tOrder, "C", tOrder.Open, tOrder.Price, string.Empty, tOrder.Open, 0);
                tOrder.Open = 0;
                aMessage = tOrder.SeqNo;
                return SK_SUCCESS;
            }
        }

        /// <summary>
        /// 委託回報：48 欄，欄位依序見 Core.ModelsCapital.NewData；股票數量以股計
        /// </summary>
        private static void Reply(SKOrder aOrder, string aType, int aQty, int aPrice, string aExecutionNo, int aBeforeQty, int aAfterQty)
        {
            SKProduct tProduct = aOrder.Product;
            int tShares = tProduct.IsStock ? 1000 : 1;
            DateTime tNow = DateTime.Now;
            string[] tFields = Enumerable.Repeat(string.Empty, 48).ToArray();
            tFields[0] = aOrder.SeqNo;
            tFields[1] = tProduct.Kind;
            tFields[2] = aType;
            tFields[3] = "N";
            tFields[4] = aOrder.Account.Branch;
            tFields[5] = aOrder.Account.No;
            // 買賣別：B/S，股票第二碼 0、第三碼為 0 現股 3 融資 4 融券；期權為 新平倉碼 與 當沖碼
            tFields[6] = (aOrder.Buy ? "B" : "S") + (tProduct.IsStock ? "0" + aOrder.TradeType : aOrder.Flag.ToString("D2"));
            tFields[7] = tProduct.Market == 0 ? "TSE" : tProduct.Market == 1 ? "OTC" : "TAIFEX";
            tFields[8] = tProduct.No;
            tFields[9] = tProduct.Strike == 0 ? string.Empty : tProduct.Strike.ToString();
            tFields[10] = aOrder.OrderNo;
            tFields[11] = tProduct.Price(aPrice);
            tFields[20] = (aQty * tShares).ToString();
            tFields[21] = (aBeforeQty * tShares).ToString();
            tFields[22] = (aAfterQty * tShares).ToString();
            tFields[23] = tNow.ToString("yyyyMMdd");
            tFields[24] = tNow.ToString("HH:mm:ss");
            tFields[28] = aOrder.User.Id;
            tFields[29] = tNow.ToString("yyyyMMdd");
            tFields[30] = (++iMsgNo).ToString();
            tFields[38] = aExecutionNo;
            tFields[41] = aOrder.TimeFlag;
            tFields[42] = tProduct.CallPut;
            tFields[47] = aOrder.SeqNo;
            string tRow = string.Join(",", tFields);

            SKUser tUser = aOrder.User;
            foreach (SKReplyLib tReplyLib in iReplyLibs)
            {
                Raise(() =>
                {
                    if (tUser.ReplyStatus == 2)
                    {
                        tReplyLib.RaiseNewData(tUser.Id, tRow);
                    }
                });
            }
        }

        #endregion 委託

        #region 查詢

        internal static IEnumerable<SKPosition> Positions(SKAccount aAccount) => iPositions.Where(x => x.Account == aAccount);

        /// <summary>
        /// 期權未平倉：市場,帳號,商品,買賣,口數,今日口數,均價x1000,…
        /// </summary>
        internal static string OpenInterestRow(SKPosition aPosition)
        {
            bool tLong = aPosition.Qty > 0;
            return string.Join(",", aPosition.Product.Kind, aPosition.Account.Full, aPosition.Product.No, tLong ? "B" : "S", Math.Abs(aPosition.Qty),
                tLong ? aPosition.TodayBuy : aPosition.TodaySell, Math.Round(aPosition.Average * 1000).ToString(CultureInfo.InvariantCulture),
                (aPosition.Realized).ToString("0", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// 證券未實現損益：28 欄，[1]商品 [4]帶號股數 [12]成本 [26]交易類別(0現股 3融資 4融券)
        /// </summary>
        internal static string ProfitLossRow(SKPosition aPosition)
        {
            SKProduct tProduct = aPosition.Product;
            int tShares = aPosition.Qty * 1000;
            decimal tLast = tProduct.Last / tProduct.Scale;
            string[] tFields = Enumerable.Repeat("0", 28).ToArray();
            tFields[0] = aPosition.Account.Full;
            tFields[1] = tProduct.No;
            tFields[2] = tProduct.Name;
            tFields[3] = tLast.ToString(CultureInfo.InvariantCulture);
            tFields[4] = tShares.ToString();
            tFields[5] = (tLast * Math.Abs(tShares)).ToString("0", CultureInfo.InvariantCulture);
            tFields[6] = ((tLast - aPosition.Average) * tShares).ToString("0", CultureInfo.InvariantCulture);
            tFields[12] = (aPosition.Average * Math.Abs(tShares)).ToString("0", CultureInfo.InvariantCulture);
            tFields[26] = aPosition.TradeType.ToString();
            tFields[27] = string.Empty;
            return string.Join(",", tFields);
        }

        /// <summary>
        /// 證券即時庫存：[0]商品 [1]T現股/C融資/L融券 [6]今買成本 [9]今賣成本 [10]已實現 [12]今淨賣股數 [13]今淨買股數
        /// </summary>
        internal static string RealBalanceRow(SKPosition aPosition)
        {
            int tNet = (aPosition.TodayBuy - aPosition.TodaySell) * 1000;
            string[] tFields = Enumerable.Repeat("0", 14).ToArray();
            tFields[0] = aPosition.Product.No;
            tFields[1] = aPosition.TradeType == 3 ? "C" : aPosition.TradeType == 4 ? "L" : "T";
            tFields[2] = (aPosition.Qty * 1000).ToString();
            tFields[6] = aPosition.TodayBuyCost.ToString("0", CultureInfo.InvariantCulture);
            tFields[9] = aPosition.TodaySellCost.ToString("0", CultureInfo.InvariantCulture);
            tFields[10] = aPosition.Realized.ToString("0", CultureInfo.InvariantCulture);
            tFields[12] = Math.Max(0, -tNet).ToString();
            tFields[13] = Math.Max(0, tNet).ToString();
            return string.Join(",", tFields);
        }

        /// <summary>
        /// 資券配額：20 欄，[0]商品 [1]名稱 [2]融資可用張數(9999 不限) [5]融券可用張數；已用的是此帳號的融資/融券部位
        /// </summary>
        internal static string MarginRow(SKAccount aAccount, SKProduct aProduct)
        {
            int Available(int aLimit, int aTradeType) => aLimit == 9999 ? 9999 :
                Math.Max(0, aLimit - iPositions.Where(x => x.Account == aAccount && x.Product == aProduct && x.TradeType == aTradeType).Sum(x => Math.Abs(x.Qty)));
            string[] tFields = Enumerable.Repeat("0", 20).ToArray();
            tFields[0] = aProduct.No;
            tFields[1] = aProduct.Name;
            tFields[2] = Available(aProduct.MarginLimit, 3).ToString();
            tFields[3] = aProduct.MarginLimit.ToString();
            tFields[5] = Available(aProduct.ShortLimit, 4).ToString();
            tFields[6] = aProduct.ShortLimit.ToString();
            return string.Join(",", tFields);
        }

        #endregion 查詢
    }
}
