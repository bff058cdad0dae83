/*
 * Runs OrderServiceKGI and QueryServiceKGI end to end after a certificate-based login.
 * KGICertificate makes a self-signed RSA certificate with subject CN = user id, OU = KGI, adds it
 * to the current user's My and Root stores, and removes it from both on Dispose. KGILogin is an
 * xUnit class fixture, so one login is shared by every test here: it installs a certificate valid
 * from yesterday for a year, initialises LibraryKGIQuote and then LibraryKGI, and records the
 * login in an AuthInformation. Each test builds a fresh OrderServiceKGI on that AuthInformation,
 * activates every non-option account, and collects responses in a queue that WaitFor polls without
 * removing anything. Most waits spin for up to ten seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Core.Interfaces;
using Package;
using Xunit;

namespace Core.Tests
{
    /// <summary>
    /// The test user's own KGI certificate (CN = user id, OU = KGI), self-signed, put where CertUtility looks for it
    /// (CurrentUser\My) and trusted by the user (CurrentUser\Root) so that it verifies; removed again on Dispose.
    /// </summary>
    internal sealed class KGICertificate : IDisposable
    {
        /// <summary>
        /// Kept so that Dispose removes this exact certificate from both stores.
        /// </summary>
        private readonly X509Certificate2 iCertificate;

        public KGICertificate(string aUserId, DateTimeOffset aNotBefore, DateTimeOffset aNotAfter)
        {
            using (RSA tKey = RSA.Create(2048))
            {
                var tRequest = new CertificateRequest($"CN={aUserId}, OU=KGI", tKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // Marks the certificate as a certificate authority with no path-length limit, and
                // marks the extension critical.
                tRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                // The validity window comes straight from the arguments, so a window that is
                // already over (as in the refusal test) gives an expired certificate.
                iCertificate = tRequest.CreateSelfSigned(aNotBefore, aNotAfter);
            }
            Change(StoreName.My, aStore => aStore.Add(iCertificate));
            Change(StoreName.Root, aStore => aStore.Add(iCertificate));
        }

        public void Dispose()
        {
            Change(StoreName.My, aStore => aStore.Remove(iCertificate));
            Change(StoreName.Root, aStore => aStore.Remove(iCertificate));
        }

        /// <summary>
        /// Opens the current user's store read-write for a single change; the using block closes it
        /// again.
        /// </summary>
        private static void Change(StoreName aStoreName, Action<X509Store> aChange)
        {
            using (var tStore = new X509Store(aStoreName, StoreLocation.CurrentUser))
            {
                tStore.Open(OpenFlags.ReadWrite);
                aChange(tStore);
            }
        }
    }

    /// <summary>Logs the test user in to KGI the way the login window does: quotes first, then trading.</summary>
    public sealed class KGILogin : IDisposable
    {
        public const string UserId = "K123456789";
        public const string AccountNo = "3456789";
        private readonly KGICertificate iCertificate;
        public readonly AuthInformation iAuth = new AuthInformation("Best5");

        public KGILogin()
        {
            // Valid from a day ago to a year ahead, so the certificate is current when Initialize
            // checks it.
            iCertificate = new KGICertificate(UserId, DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            // Quotes are initialised before trading, and both use the same user id and password.
            LibraryKGIQuote.Initialize(UserId, "0000");
            LibraryKGI.Initialize(UserId, "0000");
            iAuth.iLoginInfoList.Add(new LoginInfo(Broker.KGI, UserId, "0000"));
        }

        public void Dispose()
        {
            // Teardown runs in the reverse order of setup: trading, then quotes, then the
            // certificate comes out of the stores.
            LibraryKGI.Dispose();
            LibraryKGIQuote.Dispose();
            iCertificate.Dispose();
        }
    }

    /// <summary>
    /// xUnit builds KGILogin once for this class and disposes it after the last test; the
    /// constructor below runs again for every test.
    /// </summary>
    public class KGIBrokerTests : IClassFixture<KGILogin>
    {
        private static readonly TimeSpan iTimeout = TimeSpan.FromSeconds(10);
        private readonly KGILogin iLogin;
        private readonly OrderServiceKGI iService;
        private readonly ConcurrentQueue<OrderResponseArgs> iResponses = new ConcurrentQueue<OrderResponseArgs>();

        public KGIBrokerTests(KGILogin aLogin)
        {
            iLogin = aLogin;
            // iTradingProducts is static, so it is cleared for each test and product lookups start
            // from an empty cache.
            QueryService.iTradingProducts.Clear(); // products found through other brokers' stand-ins
            iService = new OrderServiceKGI(aLogin.iAuth);
            // Only stock and futures accounts become active; every order and cancel below is sent
            // with this list.
            iService.ActiveAccounts.AddRange(iService.AccountInfoList.Where(x => x.ProductType != ProductType.選擇權));
            // Responses are only ever added to this queue, so WaitFor and the ordering checks see
            // everything since the test began.
            iService.OrderResponse += iResponses.Enqueue;
        }

        private static string FutureId(string aContract)
        {
            // Contract plus next month as two digits: run in November, "TX" becomes "TX12"; run in
            // December, AddMonths wraps to January and gives "TX01".
            return aContract + DateTime.Now.AddMonths(1).Month.ToString("D2");
        }

        private static TradingOrder Order(string aStockId, ProductType aProductType, TradingWay aWay, decimal aPrice, int aQuantity,
            TradingRestriction aRestriction = TradingRestriction.LimitPrice, Margin aMargin = Margin.None)
        {
            // The product comes from the quote library by id and type, so the test depends on the
            // quotes login done in KGILogin.
            TradingProduct tProduct = LibraryKGIQuote.GetTradingProductById(aStockId, aProductType);
            return new TradingOrder(tProduct)
            {
                TradingWay = aWay, Price = aPrice, Quantity = aQuantity, Restriction = aRestriction, Margin = aMargin,
                Command = aWay == TradingWay.Buy ? TradingCommand.Long : TradingCommand.Short,
            };
        }

        private OrderResponseArgs WaitFor(OrderRespondType aType, string aStockId)
        {
            OrderResponseArgs tFound = null;
            // FirstOrDefault returns the earliest matching response in arrival order; on timeout,
            // the message lists every response received so far.
            Assert.True(SpinWait.SpinUntil(() => (tFound = iResponses.FirstOrDefault(x => x.OrderRespondType == aType && x.OrderResultModel.StockId == aStockId)) != null, iTimeout),
                $"no {aType} for {aStockId}; got {string.Join(" | ", iResponses)}");
            return tFound;
        }

        private OrderResultModel WaitForPosition(string aRecordId)
        {
            OrderResultModel tPosition = null;
            // Record ids are the stock id, or the stock id with a suffix such as
            // "_MarginDayTrade".
            Assert.True(SpinWait.SpinUntil(() => iService.iOrderResults.TryGetValue(aRecordId, out tPosition), iTimeout), "no position " + aRecordId);
            return tPosition;
        }

        [Fact]
        public void LoginWithCertificateListsStockFutureAndOptionAccounts()
        {
            // Accounts come back in the order stock, future, option, and all share one account
            // number; the stock account's branch equals StockBranchID and differs from the future
            // account's branch.
            Assert.Equal(new[] { ProductType.股票, ProductType.期貨, ProductType.選擇權 }, iService.AccountInfoList.Select(x => x.ProductType));
            Assert.All(iService.AccountInfoList, x => Assert.Equal((Broker.KGI, KGILogin.AccountNo), (x.Broker, x.AccountNo)));
            Assert.Equal(iService.AccountInfoList[0].BranchID, LibraryKGI.StockBranchID);
            Assert.NotEqual(iService.AccountInfoList[0].BranchID, iService.AccountInfoList[1].BranchID);

            // 報價登入狀態在登入完成後才到(如重新連線)：報價元件的回呼照常處理
            object tQuoteCom = typeof(LibraryKGIQuote).GetField("iQuoteCom", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Uses reflection to call the private status callback on the private quote object with
            // LOGIN_READY and the user id as UTF-8 bytes after login; the test passes if the call
            // returns without throwing.
            typeof(LibraryKGIQuote).GetMethod("OnQuoteGetStatus", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new[] { tQuoteCom, Intelligence.COM_STATUS.LOGIN_READY, Encoding.UTF8.GetBytes(KGILogin.UserId) });
        }

        [Fact]
        public void LoginIsRefusedWithoutTheUsersValidCertificate()
        {
            // No certificate is installed for this user id, so Initialize throws before any login.
            var tMissing = Assert.ThrowsAny<Exception>(() => LibraryKGI.Initialize("K200000001", "0000"));
            Assert.StartsWith("無KGI憑證", tMissing.Message);

            using (new KGICertificate("K200000002", DateTimeOffset.Now.AddDays(-30), DateTimeOffset.Now.AddDays(-1)))
            {
                // The certificate's window ended yesterday, so it is found but rejected as
                // expired.
                var tExpired = Assert.ThrowsAny<Exception>(() => LibraryKGI.Initialize("K200000002", "0000"));
                Assert.StartsWith("KGI憑證已過期", tExpired.Message);
            }
            // The failed Initialize calls leave the fixture's login in place: GetAccounts still
            // returns its account.
            Assert.Equal(KGILogin.AccountNo, LibraryKGI.GetAccounts()[0].AccountNo);
        }

        [Fact]
        public void StockOrderIsAcceptedThenSoldAndMergedIntoPositions()
        {
            // 委託回報的處理較慢時，成交回報仍在其後
            iService.OrderResponse -= iResponses.Enqueue;
            // Handlers run in the order they were added, so this sleep runs before Enqueue and
            // holds each Accept back 300 ms; the test then checks that Sold still lands after
            // Accept.
            iService.OrderResponse += aArgs => { if (aArgs.OrderRespondType == OrderRespondType.Accept) Thread.Sleep(300); };
            iService.OrderResponse += iResponses.Enqueue;
            TradingResponse tResponse = iService.SendOrder(Order("2330", ProductType.股票, TradingWay.Buy, 1055m, 2), iService.ActiveAccounts);
            Assert.Equal(0, tResponse.StatusCode);

            OrderResponseArgs tAccept = WaitFor(OrderRespondType.Accept, "2330");
            OrderResponseArgs tSold = WaitFor(OrderRespondType.Sold, "2330");
            Assert.Equal(tAccept.OrderResultModel.OrderKey, tSold.OrderResultModel.OrderKey);
            // The queue only grows, so the index in each snapshot is stable for responses already
            // present.
            Assert.True(Array.IndexOf(iResponses.ToArray(), tAccept) < Array.IndexOf(iResponses.ToArray(), tSold));
            // FindKeyNo maps the order key from the reports back to the SeqNumber that SendOrder
            // returned.
            Assert.True(SpinWait.SpinUntil(() => iService.iOrderResponseQueue.FindKeyNo(tSold.OrderResultModel.OrderKey) == tResponse.SeqNumber, iTimeout));
            Assert.Equal((TradingWay.Buy, 2, 1055m, KGILogin.AccountNo), (tSold.OrderResultModel.TradingWay, tSold.OrderResultModel.Quantity, tSold.OrderResultModel.Price, tSold.OrderResultModel.AccountNo));

            OrderResultModel tPosition = WaitForPosition("2330");
            Assert.Equal((TradingWay.Buy, 2), (tPosition.TradingWay, tPosition.Quantity));
        }

        [Fact]
        public void FutureOrderIsAcceptedThenSoldAndMergedIntoPositions()
        {
            string tStockId = FutureId("TX");
            // A market order with price 0 still fills at 22000 (asserted below), so the fill price
            // does not come from the order.
            TradingResponse tResponse = iService.SendOrder(Order(tStockId, ProductType.期貨, TradingWay.Sell, 0m, 3, TradingRestriction.MarketPrice), iService.ActiveAccounts);
            Assert.Equal(0, tResponse.StatusCode);

            OrderResponseArgs tAccept = WaitFor(OrderRespondType.Accept, tStockId);
            OrderResponseArgs tSold = WaitFor(OrderRespondType.Sold, tStockId);
            Assert.Equal(tAccept.OrderResultModel.OrderKey, tSold.OrderResultModel.OrderKey);
            Assert.Equal((TradingWay.Sell, 3, 22000m, ProductType.期貨), (tSold.OrderResultModel.TradingWay, tSold.OrderResultModel.Quantity, tSold.OrderResultModel.Price, tSold.OrderResultModel.ProductType));

            OrderResultModel tPosition = WaitForPosition(tStockId);
            Assert.Equal((TradingWay.Sell, 3), (tPosition.TradingWay, tPosition.Quantity));
        }

        [Fact]
        public void CancelOfRestingStockAndFutureOrdersBringsCancel()
        {
            // The same accept, refused-cancel and cancel steps run for one stock and one MTX
            // future.
            foreach (string tStockId in new[] { "2317", FutureId("MTX") })
            {
                TradingOrder tOrder = tStockId == "2317" ? Order(tStockId, ProductType.股票, TradingWay.Buy, 170m, 1) : Order(tStockId, ProductType.期貨, TradingWay.Buy, 21000m, 2);
                string tSeqNo = iService.SendOrder(tOrder, iService.ActiveAccounts).SeqNumber;
                OrderResponseArgs tAccept = WaitFor(OrderRespondType.Accept, tStockId);
                // Waits until the queue links the sequence number to a request, and only then
                // cancels.
                Assert.True(SpinWait.SpinUntil(() => iService.iOrderResponseQueue.FindRequestNo(tSeqNo) != null, iTimeout));

                // 券商拒絕的刪單(帳號不符)帶回券商的代碼與訊息
                List<AccountDetail> tOtherAccounts = iService.ActiveAccounts.Select(x => (AccountDetail)x.Clone()).ToList();
                // The accounts were cloned, so changing AccountNo here leaves ActiveAccounts
                // untouched.
                tOtherAccounts.ForEach(x => x.AccountNo = "0000000");
                TradingResponse tRefused = iService.CancelOrderByKeyNo(tOrder, tSeqNo, tOtherAccounts);
                Assert.Equal((12, "刪單失敗無此帳號"), (tRefused.StatusCode, tRefused.StatusMessage));

                // Cancelling with the real accounts brings back a Cancel report with the Accept's
                // key, and no Sold report for that order.
                Assert.Equal(0, iService.CancelOrderByKeyNo(tOrder, tSeqNo, iService.ActiveAccounts).StatusCode);
                OrderResponseArgs tCancel = WaitFor(OrderRespondType.Cancel, tStockId);
                Assert.Equal(tAccept.OrderResultModel.OrderKey, tCancel.OrderResultModel.OrderKey);
                Assert.Equal(0, tCancel.TradingResponse.StatusCode);
                Assert.DoesNotContain(iResponses, x => x.OrderRespondType == OrderRespondType.Sold && x.OrderResultModel.StockId == tStockId);
            }
            // With an unknown key and a null order, CancelOrderByKeyNo throws instead of returning
            // a status code.
            Assert.Throws<TradingResponse>(() => iService.CancelOrderByKeyNo(null, "no-such-order", iService.ActiveAccounts));
        }

        [Fact]
        public void GetOpenInterestRaisesPositionsReadyWithStockAndFuturePositions()
        {
            var tQueryService = new QueryServiceKGI(iLogin.iAuth);
            // Hooks the query service's lookup into the order service so that positions are built
            // with resolved products, including the display name asserted below.
            iService.FindTradingProductByKeyWord += tQueryService.OnFindTradingProductByKeyWord;
            string tFuture = FutureId("MTX");
            iService.SendOrder(Order("2603", ProductType.股票, TradingWay.Buy, 200m, 3, aMargin: Margin.MarginTrading), iService.ActiveAccounts);
            iService.SendOrder(Order(tFuture, ProductType.期貨, TradingWay.Buy, 22000m, 2), iService.ActiveAccounts);
            WaitFor(OrderRespondType.Sold, "2603");
            WaitFor(OrderRespondType.Sold, tFuture);

            var tReady = new ManualResetEventSlim();
            // Only a Normal-priority ready event releases the wait; events with other priorities
            // are ignored.
            iService.OpenPositionsReadyEvent += aPriority => { if (aPriority == PositionPriority.Normal) tReady.Set(); };
            // Clearing the results means every entry asserted afterwards comes from
            // GetOpenInterest, not from the fills.
            iService.iOrderResults.Clear();
            iService.GetOpenInterest(iService.ActiveAccounts);

            Assert.True(tReady.Wait(iTimeout));
            // 今日的融資部位視為資券沖
            OrderResultModel tStock = iService.iOrderResults["2603_MarginDayTrade"];
            Assert.Equal(("長榮", TradingWay.Buy, 3, 200m), (tStock.DisplayName, tStock.TradingWay, tStock.Quantity, tStock.Price));
            OrderResultModel tFutures = iService.iOrderResults[tFuture];
            Assert.Equal((TradingWay.Buy, 2, 22000m, ProductType.期貨), (tFutures.TradingWay, tFutures.Quantity, tFutures.Price, tFutures.ProductType));
        }

        [Fact]
        public void MarginQtyInfoRaisesMarginInfoAndDayTradingType()
        {
            var tQueryService = new QueryServiceKGI(iLogin.iAuth);
            var tMargins = new BlockingCollection<StockMarginInfo>();
            var tDayTrading = new BlockingCollection<DayTradingTypeNotify>();
            iService.OnMarginQtyInfoEvent += tMargins.Add;
            tQueryService.DayTradingTypeNotify += tDayTrading.Add;

            // The call on the order service also makes the separate query service raise
            // DayTradingTypeNotify; margin and short quantities arrive as strings, with "∞" as one
            // possible value.
            Assert.True(iService.MarginQtyInfo(new ThinProduct { StockId = "2330", ProductType = ProductType.股票 }, iService.ActiveAccounts));
            Assert.True(tMargins.TryTake(out StockMarginInfo tInfo, iTimeout));
            Assert.Equal(("2330", "台積電", "∞", "320"), (tInfo.StockId, tInfo.DisplayName, tInfo.MarginQty, tInfo.ShortQty));
            Assert.True(tDayTrading.TryTake(out DayTradingTypeNotify tNotify, iTimeout));
            Assert.Equal(("2330", DayTradingType.Available), (tNotify.StockId, tNotify.DayTradingType));

            // An id the quote library cannot resolve makes MarginQtyInfo return false.
            Assert.False(iService.MarginQtyInfo(new ThinProduct { StockId = "9999", ProductType = ProductType.股票 }, iService.ActiveAccounts));
        }

        [Fact]
        public void QueryServiceFindsProductsAndRaisesQuoteUpdatesFromMatchPackets()
        {
            ApiServerHost.EnsureStarted();
            var tQueryService = new QueryServiceKGI(iLogin.iAuth);
            // Every product in the static thin-product list must resolve through the quote
            // library.
            Assert.All(QueryService.iThinProducts, x => Assert.NotNull(LibraryKGIQuote.GetTradingProductById(x.StockId, x.ProductType)));
            var tNotifies = new BlockingCollection<TradingPriceNotify>();
            tQueryService.QueryStockUpdateEvent += (aNotify, aTickMode) => { if (aTickMode) tNotifies.Add(aNotify); };

            TradingProduct tFuture = tQueryService.OnFindTradingProductByKeyWord(FutureId("TX"), ProductType.期貨);
            // The price limits are 22000 and 400 plus and minus 10%: 24200/19800 and 440/360.
            Assert.Equal(("臺股期貨" + FutureId("TX").Substring(2), 24200m, 19800m), (tFuture.DisplayName, tFuture.UpLimit, tFuture.DownLimit));

            TradingProduct tStock = tQueryService.OnFindTradingProductByKeyWord("6488", ProductType.股票);
            Assert.Equal(("環球晶", 440m, 360m), (tStock.DisplayName, tStock.UpLimit, tStock.DownLimit));
            // Subscribing sends an initial tick-mode notification at 400 that is not marked
            // simulative.
            tQueryService.SubscribingStocks(tStock, 1, null);
            Assert.True(tNotifies.TryTake(out TradingPriceNotify tFirst, iTimeout));
            Assert.Equal(("6488", 400m, false), (tFirst.Product.StockId, tFirst.Close, tFirst.Simulative));

            // A fill of this account's own sell order shows up in the subscribed quotes as a match
            // of 4 at 398.
            iService.SendOrder(Order("6488", ProductType.股票, TradingWay.Sell, 398m, 4), iService.ActiveAccounts);
            Assert.True(tNotifies.TryTake(out TradingPriceNotify tMatch, iTimeout));
            Assert.Equal((398m, 4), (tMatch.Close, tMatch.Quantity));

            // Passing null ends the subscription: the next fill of 6488 brings no notification
            // within 300 ms.
            tQueryService.SubscribingStocks(null, 1, null);
            iService.SendOrder(Order("6488", ProductType.股票, TradingWay.Buy, 398m, 4), iService.ActiveAccounts);
            WaitFor(OrderRespondType.Sold, "6488");
            Assert.False(tNotifies.TryTake(out _, TimeSpan.FromMilliseconds(300)));

            // 查無商品的股票成交與最新價不通知
            int tUnknown = 0;
            tQueryService.QueryStockUpdateEvent += (aNotify, aTickMode) => { if (aNotify.Product == null) tUnknown++; };
            // Match_Time is the current time as HHmmssfff, e.g. 13:45:07.123 gives 134507123,
            // which fits in a uint.
            tQueryService.OnTickReceiving(new PI31001(31001) { StockNo = "9999", Match_Time = uint.Parse(DateTime.Now.ToString("HHmmssfff")), Status = 1 });
            tQueryService.OnTickReceiving(new PI30026 { StockNo = "9999" });
            Assert.Equal(0, tUnknown);
        }

        [Fact]
        public void TicksReachTheQuoteHandlersInTheOrderTheyCame()
        {
            var tSeen = new ConcurrentQueue<uint>();
            Action<PackageBase> tOnTick = aPackage =>
            {
                // Only PI20020 ticks with InfoSeq above 900000 are recorded, so other ticks
                // arriving at the same time are ignored.
                if (aPackage is PI20020 tTick && tTick.InfoSeq > 900000)
                {
                    // The first tick is held 300 ms; if handlers ran in parallel, 900002 would be
                    // recorded first.
                    if (tTick.InfoSeq == 900001) Thread.Sleep(300);
                    tSeen.Enqueue(tTick.InfoSeq);
                }
            };
            LibraryKGIQuote.TickReceiving += tOnTick;
            string tSymbol = KGIIdToCapitalIdConverter.StockIdConvert(FutureId("TX"));
            // HHmmssff has eight digits, e.g. 13:45:07.12 gives 13450712; both ticks carry the
            // same match time.
            uint tTime = uint.Parse(DateTime.Now.ToString("HHmmssff"));
            LibraryKGIQuote.OnTickReceiving(new PI20020 { Market = 'F', Symbol = tSymbol, MatchTime = tTime, InfoSeq = 900001, Price = 22000m, MatchQuantity = 1 });
            LibraryKGIQuote.OnTickReceiving(new PI20020 { Market = 'F', Symbol = tSymbol, MatchTime = tTime, InfoSeq = 900002, Price = 22001m, MatchQuantity = 1 });

            Assert.True(SpinWait.SpinUntil(() => tSeen.Count == 2, iTimeout));
            // TickReceiving is static, so the handler is removed before the order is checked.
            LibraryKGIQuote.TickReceiving -= tOnTick;
            Assert.Equal(new uint[] { 900001, 900002 }, tSeen);
        }
    }
}
