/*
 * Exercises the order and quote services through one xUnit class fixture shared by every test in
 * the class. The fixture adds a certificate, waits for the quote libraries, logs in, waits for the
 * query service to be ready, builds the order and query services from one AuthInformation and
 * picks three active accounts. Each test subscribes to order events through Listen, sends orders
 * and blocks on a BlockingCollection until a matching event arrives or TimeOut runs out. The
 * services, LibraryCapital and the QueryService collections are shared and static, so positions
 * built by one test stay visible to later tests. Dispose removes the certificate.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Xunit;

namespace Core.Tests
{
    /// <summary>
    /// The Capital (群益) broker as the program joins it: the login screen registers LibraryCapital.Message
    /// (which starts the SKCOM components), logs in with InitialSKCenterLib, the shell connects the quotes and
    /// creates OrderServiceCapital and QueryServiceCapital, and picks the active accounts as
    /// ShellViewModel.SetTradingAccount does. The user's broker certificate is made here for the test user.
    /// </summary>
    public sealed class CapitalBrokerFixture : IDisposable
    {
        /// <summary>
        /// Used for login, as the certificate's CN, and as the value that PersonalID and each
        /// fill's Agent are compared with.
        /// </summary>
        public const string UserId = "S123456780";
        public const string Password = "capital-test";
        /// <summary>
        /// Milliseconds. Every wait uses it, and each TryTake in a loop gets the full 15000 ms
        /// again.
        /// </summary>
        public const int TimeOut = 15000;

        /// <summary>
        /// Both services are built from this object, so the login entry must be added (382) before
        /// either constructor runs.
        /// </summary>
        public readonly AuthInformation Auth = new AuthInformation("Best5");
        public readonly OrderServiceCapital OrderService;
        public readonly QueryServiceCapital QueryService;
        private readonly X509Certificate2 iCertificate;

        public CapitalBrokerFixture()
        {
            // The certificate must be in the store before InitialSKCenterLib runs. It is valid
            // from yesterday to a year ahead, so it is current now, unlike the expired one the
            // refusal test makes.
            iCertificate = AddCertificate(UserId, DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));

            // An empty handler is enough: subscribing does the work and the messages are dropped.
            // The next line polls until both quote objects exist and fails the fixture after
            // TimeOut.
            LibraryCapital.Message += (aContent, aTitle) => { };
            Assert.True(SpinWait.SpinUntil(() => LibraryCapital.SKOSQuoteLib != null && LibraryCapital.SKQuoteLib != null, TimeOut));

            LibraryCapital.InitialSKCenterLib(UserId, Password, true);
            Auth.iLoginInfoList.Add(new LoginInfo(Broker.Capital, UserId, Password));

            using (ManualResetEventSlim tReady = new ManualResetEventSlim())
            {
                // The handler is attached before ConnectingQuoteLib so that a ready signal raised
                // during the connect is not lost. The assertion also passes on QueryStatusCode 1
                // without the event.
                Action tOnReady = () => tReady.Set();
                LibraryCapital.QueryServiceReady += tOnReady;
                LibraryCapital.ConnectingQuoteLib();
                Assert.True(tReady.Wait(TimeOut) || LibraryCapital.QueryStatusCode == 1);
                LibraryCapital.QueryServiceReady -= tOnReady;
            }

            OrderService = new OrderServiceCapital(Auth);
            // The web API server must run first: it sets the host environment variable that the
            // clients read, and QueryServiceCapital is built right after.
            ApiServerHost.EnsureStarted();
            QueryService = new QueryServiceCapital(Auth);
            // Lets the order service resolve products by keyword through the same lookup that Find
            // uses.
            OrderService.FindTradingProductByKeyWord += QueryService.OnFindTradingProductByKeyWord;

            // Needs a 期貨 account. Without one, tFuture is null and Clone throws. The 選擇權 account
            // is a copy of the futures account with only ProductType changed, so the active list
            // ends up as 股票, 期貨, 選擇權.
            AccountDetail tFuture = OrderService.AccountInfoList.Find(x => x.ProductType == ProductType.期貨);
            AccountDetail tOption = (AccountDetail)tFuture.Clone();
            tOption.ProductType = ProductType.選擇權;
            OrderService.ActiveAccounts.Add(OrderService.AccountInfoList.Find(x => x.ProductType == ProductType.股票));
            OrderService.ActiveAccounts.Add(tFuture);
            OrderService.ActiveAccounts.Add(tOption);
        }

        /// <summary>
        /// Makes a 2048-bit RSA self-signed certificate (SHA-256, PKCS#1) for aId and adds it to
        /// the current user's personal store. The caller owns the returned certificate and must
        /// give it to RemoveCertificate.
        /// </summary>
        public static X509Certificate2 AddCertificate(string aId, DateTimeOffset aNotBefore, DateTimeOffset aNotAfter)
        {
            using (RSA tKey = RSA.Create(2048))
            {
                CertificateRequest tRequest = new CertificateRequest($"CN={aId}, O=GalriNix Tests", tKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (X509Certificate2 tSelfSigned = tRequest.CreateSelfSigned(aNotBefore, aNotAfter))
                {
                    // The self-signed instance is tied to tKey, which the using block disposes.
                    // Exporting to PFX and loading again with PersistKeySet gives a certificate
                    // whose private key outlives both.
                    X509Certificate2 tCertificate = X509CertificateLoader.LoadPkcs12(tSelfSigned.Export(X509ContentType.Pfx), null,
                        X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
                    using (X509Store tStore = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                    {
                        tStore.Open(OpenFlags.ReadWrite);
                        tStore.Add(tCertificate);
                    }
                    return tCertificate;
                }
            }
        }

        /// <summary>
        /// Removes the matching certificate from the store and then disposes it, so the caller must
        /// not use aCertificate afterwards.
        /// </summary>
        public static void RemoveCertificate(X509Certificate2 aCertificate)
        {
            using (X509Store tStore = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                tStore.Open(OpenFlags.ReadWrite);
                tStore.Remove(aCertificate);
            }
            aCertificate.Dispose();
        }

        /// <summary>
        /// Uses the fixture's own lookup path and asserts a result, so a missing product fails the
        /// test at the lookup and not at a later null.
        /// </summary>
        public TradingProduct Find(string aStockId, ProductType aProductType)
        {
            TradingProduct tProduct = QueryService.OnFindTradingProductByKeyWord(aStockId, aProductType);
            Assert.NotNull(tProduct);
            return tProduct;
        }

        public void Dispose()
        {
            RemoveCertificate(iCertificate);
        }
    }

    public class CapitalBrokerTests : IClassFixture<CapitalBrokerFixture>
    {
        private readonly CapitalBrokerFixture iFixture;
        private readonly OrderServiceCapital iOrderService;
        /// <summary>
        /// xUnit makes a new test class instance for each test, so these queues start empty each
        /// time. Listen fills them.
        /// </summary>
        private readonly BlockingCollection<OrderResponseArgs> iResponses = new BlockingCollection<OrderResponseArgs>();
        private readonly BlockingCollection<PositionPriority> iPositionsReady = new BlockingCollection<PositionPriority>();

        public CapitalBrokerTests(CapitalBrokerFixture aFixture)
        {
            iFixture = aFixture;
            iOrderService = aFixture.OrderService;
        }

        /// <summary>
        /// Takes and drops events until one matches both the stock id and the type. Each TryTake
        /// waits up to TimeOut, so steady unrelated traffic can stretch the total wait. Because
        /// dropped events are gone, wait in arrival order: Accept, then Sold.
        /// </summary>
        private OrderResponseArgs WaitResponse(string aStockId, OrderRespondType aRespondType)
        {
            while (iResponses.TryTake(out OrderResponseArgs tArgs, CapitalBrokerFixture.TimeOut))
            {
                if (tArgs.OrderResultModel.StockId == aStockId && tArgs.OrderRespondType == aRespondType)
                {
                    return tArgs;
                }
            }
            throw new TimeoutException($"{aStockId} {aRespondType}");
        }

        /// <summary>
        /// Works the same way for OpenPositionsReadyEvent priorities. Events with another priority
        /// are dropped.
        /// </summary>
        private void WaitPositionsReady(PositionPriority aPriority)
        {
            while (iPositionsReady.TryTake(out PositionPriority tPriority, CapitalBrokerFixture.TimeOut))
            {
                if (tPriority == aPriority)
                {
                    return;
                }
            }
            throw new TimeoutException($"OpenPositionsReadyEvent {aPriority}");
        }

        /// <summary>
        /// Command follows the way: Buy gives Long, anything else gives Short. The order goes out
        /// with every active account.
        /// </summary>
        private TradingResponse Send(TradingProduct aProduct, TradingWay aWay, TradingRestriction aRestriction, decimal aPrice, int aQuantity)
        {
            TradingOrder tOrder = new TradingOrder(aProduct)
            {
                TradingWay = aWay,
                Command = aWay == TradingWay.Buy ? TradingCommand.Long : TradingCommand.Short,
                Restriction = aRestriction,
                Price = aPrice,
                Quantity = aQuantity,
                CreateTime = DateTime.Now
            };
            return iOrderService.SendOrder(tOrder, iOrderService.ActiveAccounts);
        }

        /// <summary>
        /// Handlers are attached before the action runs, so events raised while SendOrder is still
        /// running are queued. The finally block detaches them so the shared service no longer
        /// feeds this instance's queues.
        /// </summary>
        private void Listen(Action aAction)
        {
            Action<OrderResponseArgs> tOnResponse = x => iResponses.Add(x);
            Action<PositionPriority> tOnReady = x => iPositionsReady.Add(x);
            iOrderService.OrderResponse += tOnResponse;
            iOrderService.OpenPositionsReadyEvent += tOnReady;
            try
            {
                aAction();
            }
            finally
            {
                iOrderService.OrderResponse -= tOnResponse;
                iOrderService.OpenPositionsReadyEvent -= tOnReady;
            }
        }

        [Fact]
        public void Login_ListsTheStockAndFuturesAccounts()
        {
            List<AccountDetail> tAccounts = iOrderService.AccountInfoList;

            // Only two accounts are listed: the options account exists only in ActiveAccounts, as
            // a clone the fixture makes.
            Assert.Equal(2, tAccounts.Count);
            Assert.All(tAccounts, x => Assert.Equal(Broker.Capital, x.Broker));
            Assert.All(tAccounts, x => Assert.True(x.AccountNo.Length > x.BranchID.Length && x.AccountNo.StartsWith(x.BranchID)));
            Assert.Single(tAccounts, x => x.ProductType == ProductType.股票);
            Assert.Single(tAccounts, x => x.ProductType == ProductType.期貨);
            Assert.Equal(CapitalBrokerFixture.UserId, iOrderService.PersonalID);
        }

        [Fact]
        public void Login_WithAnExpiredCertificate_IsRefused()
        {
            const string tOtherId = "S223456781";
            X509Certificate2 tExpired = CapitalBrokerFixture.AddCertificate(tOtherId, DateTimeOffset.Now.AddYears(-2), DateTimeOffset.Now.AddDays(-1));
            try
            {
                // Only the expired certificate matches tOtherId, so login under that id must throw
                // TradingResponse with this message and a non-zero code.
                TradingResponse tRefusal = Assert.Throws<TradingResponse>(() => LibraryCapital.InitialSKCenterLib(tOtherId, CapitalBrokerFixture.Password, true));

                Assert.Equal("請確認此電腦已安裝下單憑證", tRefusal.StatusMessage);
                Assert.NotEqual(0, tRefusal.StatusCode);
            }
            finally
            {
                // Removes the expired certificate and logs in again as the fixture user, so later
                // tests still run on the fixture's login.
                CapitalBrokerFixture.RemoveCertificate(tExpired);
                LibraryCapital.InitialSKCenterLib(CapitalBrokerFixture.UserId, CapitalBrokerFixture.Password, true);
            }
        }

        [Fact]
        public void SendOrder_StockOrder_BringsAcceptThenSold_AndMergesThePosition()
        {
            TradingProduct tProduct = iFixture.Find("2330", ProductType.股票);

            Listen(() =>
            {
                // A limit buy at UpLimit, the highest allowed price, so the test expects it to
                // fill. The fill price must lie between DownLimit and UpLimit.
                TradingResponse tResult = Send(tProduct, TradingWay.Buy, TradingRestriction.LimitPrice, tProduct.UpLimit, 1);
                Assert.Equal(0, tResult.StatusCode);

                OrderResponseArgs tAccept = WaitResponse("2330", OrderRespondType.Accept);
                OrderResponseArgs tSold = WaitResponse("2330", OrderRespondType.Sold);
                WaitPositionsReady(PositionPriority.High);

                // 送單回傳的序號即畫面的 key，對回回報的 OrderKey
                Assert.Equal(tAccept.OrderResultModel.OrderKey, iOrderService.iOrderResponseQueue.FindRequestNo(tResult.SeqNumber));
                Assert.Equal(tAccept.OrderResultModel.OrderKey, tSold.OrderResultModel.OrderKey);
                Assert.Equal(0, tSold.TradingResponse.StatusCode);
                Assert.Equal(1, tSold.OrderResultModel.Quantity);
                Assert.InRange(tSold.OrderResultModel.Price, tProduct.DownLimit, tProduct.UpLimit);

                OrderResultModel tPosition = iOrderService.iOrderResults["2330"];
                Assert.Equal(TradingWay.Buy, tPosition.TradingWay);
                Assert.Equal(ProductType.股票, tPosition.ProductType);
                // The check is >= because the fill merges into whatever the shared service already
                // holds for 2330.
                Assert.True(tPosition.Quantity >= 1);
                Assert.Equal(CapitalBrokerFixture.UserId, tSold.OrderResultModel.Agent);
            });
        }

        [Fact]
        public void SendOrder_PriceBeyondTheLimit_ComesBackAsAnAcceptWithTheBrokersCode()
        {
            TradingProduct tProduct = iFixture.Find("2888", ProductType.股票);

            Listen(() =>
            {
                // UpLimit * 2 is outside the allowed range. The send call still returns 0, and the
                // refusal comes back as an Accept with a non-zero status and no position.
                TradingResponse tResult = Send(tProduct, TradingWay.Buy, TradingRestriction.LimitPrice, tProduct.UpLimit * 2, 1);
                Assert.Equal(0, tResult.StatusCode);

                OrderResponseArgs tRejected = null;
                // Takes the first response of any stock, so this test depends on no other order
                // sending events while it runs.
                Assert.True(SpinWait.SpinUntil(() => iResponses.TryTake(out tRejected), CapitalBrokerFixture.TimeOut));
                Assert.Equal(OrderRespondType.Accept, tRejected.OrderRespondType);
                Assert.Equal(tResult.SeqNumber, tRejected.OrderResultModel.OrderKey);
                Assert.NotEqual(0, tRejected.TradingResponse.StatusCode);
                Assert.False(iOrderService.iOrderResults.ContainsKey("2888"));
            });
        }

        [Fact]
        public void ReplyRow_OfAnOddLot_IsReportedInWholeLots()
        {
            // Builds a 48-field comma-separated reply row and gives it straight to the reply
            // handler, with no order sent. Only the listed fields are filled, and both date fields
            // get today's yyyyMMdd.
            string[] tFields = Enumerable.Repeat(string.Empty, 48).ToArray();
            tFields[0] = tFields[47] = "ODD0001";
            tFields[1] = "TS";
            tFields[2] = tFields[3] = "N";
            tFields[6] = "B";
            tFields[8] = "2330";
            tFields[11] = "600";
            tFields[20] = "500";
            tFields[23] = tFields[29] = DateTime.Today.ToString("yyyyMMdd");
            tFields[24] = "09:00:00";
            List<OrderResultModel> tReports = new List<OrderResultModel>();
            Action<OrderResultModel, OrderRespondType, TradingResponse> tOnReply = (x, y, z) => tReports.Add(x);
            LibraryCapital.SKReplyHandler.OrderResponse += tOnReply;
            LibraryCapital.SKReplyHandler.OnNewDataHandler(CapitalBrokerFixture.UserId, string.Join(",", tFields));
            LibraryCapital.SKReplyHandler.OrderResponse -= tOnReply;

            // One report is expected for 2330 with quantity 0: the odd-lot row, counted in whole
            // lots, comes to no lots.
            Assert.Equal(("2330", 0), (Assert.Single(tReports).StockId, tReports[0].Quantity));
        }

        [Fact]
        public void CancelOrderByKeyNo_BringsCancel_AndRefusesWhatItCannotCancel()
        {
            TradingProduct tProduct = iFixture.Find("2317", ProductType.股票);

            Listen(() =>
            {
                // A limit buy of 2 at DownLimit, the lowest allowed price. The test waits only for
                // the Accept and cancels the order by the SeqNumber that the send returned.
                TradingResponse tResult = Send(tProduct, TradingWay.Buy, TradingRestriction.LimitPrice, tProduct.DownLimit, 2);
                OrderResponseArgs tAccept = WaitResponse("2317", OrderRespondType.Accept);

                TradingResponse tCancel = iOrderService.CancelOrderByKeyNo(tProduct, tResult.SeqNumber, iOrderService.ActiveAccounts);
                Assert.Equal(0, tCancel.StatusCode);

                OrderResponseArgs tCancelled = WaitResponse("2317", OrderRespondType.Cancel);
                Assert.Equal(tAccept.OrderResultModel.OrderKey, tCancelled.OrderResultModel.OrderKey);
                Assert.Equal(2, tCancelled.OrderResultModel.Quantity);
                Assert.False(iOrderService.iOrderResults.ContainsKey("2317"));

                // 已刪的單再刪：券商拒絕；不認得的 key：查無刪單資訊
                TradingResponse tAgain = iOrderService.CancelOrderByKeyNo(tProduct, tResult.SeqNumber, iOrderService.ActiveAccounts);
                Assert.NotEqual(0, tAgain.StatusCode);
                Assert.StartsWith("刪單失敗", tAgain.StatusMessage);
                // There are two ways to fail: cancelling an order that is already cancelled
                // returns a TradingResponse, and a key that was never sent throws one.
                TradingResponse tUnknown = Assert.Throws<TradingResponse>(() => iOrderService.CancelOrderByKeyNo(tProduct, "no-such-key", iOrderService.ActiveAccounts));
                Assert.Equal("查無刪單資訊", tUnknown.StatusMessage);
            });
        }

        [Fact]
        public void GetOpenInterest_RaisesOpenPositionsReady_WithTheFuturesAndStockPositions()
        {
            // The futures symbol is "TX" plus the current month code. Both orders are market
            // orders at price 0.
            TradingProduct tFuture = iFixture.Find("TX" + OrderService.CurrentMonth(), ProductType.期貨);
            TradingProduct tStock = iFixture.Find("0050", ProductType.股票);

            Listen(() =>
            {
                Send(tFuture, TradingWay.Sell, TradingRestriction.MarketPrice, 0, 2);
                OrderResponseArgs tFutureSold = WaitResponse(tFuture.StockId, OrderRespondType.Sold);
                // Each fill's High positions-ready event is awaited before the next step, so both
                // fills are applied before GetOpenInterest raises its Normal event.
                WaitPositionsReady(PositionPriority.High);
                Send(tStock, TradingWay.Buy, TradingRestriction.MarketPrice, 0, 3);
                OrderResponseArgs tStockSold = WaitResponse("0050", OrderRespondType.Sold);
                WaitPositionsReady(PositionPriority.High);

                iOrderService.GetOpenInterest(iOrderService.ActiveAccounts, true, new UIMessage());
                WaitPositionsReady(PositionPriority.Normal);

                OrderResultModel tFuturePosition = iOrderService.iOrderResults[tFuture.StockId];
                Assert.Equal(ProductType.期貨, tFuturePosition.ProductType);
                Assert.Equal(TradingWay.Sell, tFuturePosition.TradingWay);
                // Exact quantities, 2 and 3, assume no earlier test left positions in these two
                // symbols.
                Assert.Equal(2, tFuturePosition.Quantity);
                Assert.Equal(tFutureSold.OrderResultModel.Price, tFuturePosition.Price);

                OrderResultModel tStockPosition = iOrderService.iOrderResults["0050"];
                Assert.Equal(TradingWay.Buy, tStockPosition.TradingWay);
                Assert.Equal(Margin.None, tStockPosition.Margin);
                Assert.Equal(3, tStockPosition.Quantity);
                Assert.Equal(tStockSold.OrderResultModel.Price, tStockPosition.Price);
            });
        }

        [Fact]
        public void MarginQtyInfo_RaisesOnMarginQtyInfoEvent()
        {
            TradingProduct tProduct = iFixture.Find("2330", ProductType.股票);
            BlockingCollection<Interfaces.StockMarginInfo> tInfos = new BlockingCollection<Interfaces.StockMarginInfo>();
            Action<Interfaces.StockMarginInfo> tOnInfo = x => tInfos.Add(x);
            iOrderService.OnMarginQtyInfoEvent += tOnInfo;
            try
            {
                // MarginQtyInfo returns true when the request goes out, and the result arrives
                // later through OnMarginQtyInfoEvent.
                Assert.True(iOrderService.MarginQtyInfo(tProduct, iOrderService.ActiveAccounts));

                Assert.True(tInfos.TryTake(out Interfaces.StockMarginInfo tInfo, CapitalBrokerFixture.TimeOut));
                Assert.Equal("2330", tInfo.StockId);
                // The margin quantity is expected as the literal "∞", while the short quantity
                // must parse as an int.
                Assert.Equal("∞", tInfo.MarginQty);
                Assert.True(int.TryParse(tInfo.ShortQty, out _));
                Assert.Equal(ProductType.股票, tInfo.ProductType);
            }
            finally
            {
                iOrderService.OnMarginQtyInfoEvent -= tOnInfo;
            }
        }

        [Fact]
        public void QueryServiceCapital_FindsAProduct_Subscribes_AndRaisesQuoteUpdatesFromTicks()
        {
            QueryServiceCapital tQueryService = iFixture.QueryService;
            Assert.Contains(QueryService.iThinProducts, x => x.StockId == "2330" && x.ProductType == ProductType.股票);
            Assert.Contains(QueryService.iThinProducts, x => x.StockId == "TX" + OrderService.CurrentMonth() && x.ProductType == ProductType.期貨);
            // Assert.All runs Find for every thin product, so each one must resolve through the
            // lookup.
            Assert.All(QueryService.iThinProducts, x => iFixture.Find(x.StockId, x.ProductType));
            // A search with ProductType.Unknow must still come back with the product's real type.
            TradingProduct tFuture = iFixture.Find("MTX" + OrderService.CurrentMonth(), ProductType.Unknow);
            Assert.Equal(ProductType.期貨, tFuture.ProductType);

            TradingProduct tProduct = iFixture.Find("6488", ProductType.Unknow);
            Assert.Equal(ProductType.股票, tProduct.ProductType);
            Assert.Equal("環球晶", tProduct.DisplayName);
            Assert.Equal(1, tProduct.MarketNo);
            Assert.True(tProduct.DownLimit < tProduct.UpLimit);
            Assert.Same(tProduct, QueryService.FindTradingProductByStockId("6488", ProductType.Unknow));

            // 別的市場有同序號的商品；此商品的序號已歸零(如 RequestTick)：以市場與序號找回此商品
            TradingProduct tOther = new TradingProduct { StockId = "ZZ6488", Index = tProduct.Index, MarketNo = 9 };
            // A decoy product from market 9 gets the same Index. With tProduct.Index set to 0,
            // GetTradingProduct must still return tProduct by market and the saved index. The
            // decoy is removed afterwards.
            QueryService.iTradingProducts[tOther.StockId] = tOther;
            short tIndex = tProduct.Index;
            tProduct.Index = 0;
            Assert.Same(tProduct, LibraryCapital.GetTradingProduct(tProduct.MarketNo, tIndex));
            QueryService.iTradingProducts.TryRemove(tOther.StockId, out _);

            BlockingCollection<Tuple<TradingPriceNotify, bool>> tUpdates = new BlockingCollection<Tuple<TradingPriceNotify, bool>>();
            BlockingCollection<TradingBest5> tBest5s = new BlockingCollection<TradingBest5>();
            Action<TradingPriceNotify, bool> tOnUpdate = (x, y) => tUpdates.Add(Tuple.Create(x, y));
            Action<TradingBest5> tOnBest5 = x => tBest5s.Add(x);
            tQueryService.QueryStockUpdateEvent += tOnUpdate;
            tQueryService.Best5UpdateEvent += tOnBest5;
            try
            {
                // The message callback throws, so any message shown during the subscription turns
                // into an exception that fails the test.
                tQueryService.SubscribingStocks(tProduct, 1, (aContent, aTitle) => throw new Exception(aContent));

                Tuple<TradingPriceNotify, bool> tSnapshot = tUpdates.Take(new CancellationTokenSource(CapitalBrokerFixture.TimeOut).Token);
                // The first update must be a snapshot (Item2 false), and the best-five quotes that
                // follow must have the first bid below the first ask.
                Assert.False(tSnapshot.Item2);
                Assert.Equal("6488", tSnapshot.Item1.Product.StockId);
                Assert.True(tBest5s.TryTake(out TradingBest5 tBest5, CapitalBrokerFixture.TimeOut));
                Assert.Equal("6488", tBest5.Product.StockId);
                Assert.True(tBest5.Bid[0] < tBest5.Ask[0]);

                Listen(() =>
                {
                    Send(tProduct, TradingWay.Buy, TradingRestriction.MarketPrice, 0, 1);
                    OrderResponseArgs tSold = WaitResponse("6488", OrderRespondType.Sold);

                    Tuple<TradingPriceNotify, bool> tTick = null;
                    // Skips updates until one with Item2 true arrives: the tick from this market
                    // buy. Its close and quantity must equal the fill.
                    Assert.True(SpinWait.SpinUntil(() => tUpdates.TryTake(out tTick) && tTick.Item2, CapitalBrokerFixture.TimeOut));
                    Assert.Equal("6488", tTick.Item1.Product.StockId);
                    Assert.Equal(tSold.OrderResultModel.Price, tTick.Item1.Close);
                    Assert.Equal(1, tTick.Item1.Quantity);
                });
            }
            finally
            {
                tQueryService.QueryStockUpdateEvent -= tOnUpdate;
                tQueryService.Best5UpdateEvent -= tOnBest5;
                // Cancels the subscription made above with a null product and no callback.
                tQueryService.SubscribingStocks(null, 1, null);
            }
        }
    }
}
