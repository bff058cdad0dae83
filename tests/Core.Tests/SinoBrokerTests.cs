/*
 * Logs in through Login, which writes a self-signed certificate where the login looks for one,
 * then drives OrderServiceSino end to end. It covers the accounts listed after login, limit orders
 * that are accepted, filled and merged into iOrderResults, cancelling a resting order, and the
 * open-interest query. Reports attaches a queue to OrderResponse before any order goes out, and
 * WaitFor polls that queue for a given key and report type. The tests therefore depend on
 * asynchronous reports arriving within iTimeout.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Xunit;

namespace Core.Tests
{
    /// <summary>
    /// The Sino (永豐) broker through LibrarySino and OrderServiceSino, on the t4 stand-in (stubs/t4).
    /// </summary>
    public class SinoBrokerTests
    {
        /// <summary>
        /// Login writes a certificate for this id; the refused-login test uses a different id that
        /// has none.
        /// </summary>
        private const string UserId = "A123456789";

        /// <summary>
        /// Upper bound for every spin-wait and event wait below.
        /// </summary>
        private static readonly TimeSpan iTimeout = TimeSpan.FromSeconds(10);

        #region Tests

        [Fact]
        public void Login_ListsStockFutureAndOptionAccounts()
        {
            var tService = Login(UserId);

            Assert.Equal(Broker.Sino, tService.Broker);
            // Accounts are listed as futures, options, then stock.
            Assert.Equal(new[] { ProductType.期貨, ProductType.選擇權, ProductType.股票 }, tService.AccountInfoList.Select(x => x.ProductType));
            var tStock = AccountDetail.GetAccountByType(tService.AccountInfoList, ProductType.股票);
            Assert.Equal(("9A9R", "3456789"), (tStock.BranchID, tStock.AccountNo));
            // Futures and options share one branch and one account number.
            Assert.All(tService.AccountInfoList.Where(x => x.ProductType != ProductType.股票),
                x => Assert.Equal(("F002000", "1234567"), (x.BranchID, x.AccountNo)));
        }

        [Fact]
        public void Login_WithoutCertificateFile_IsRefused()
        {
            // A separate id, so that no certificate written for UserId can be found.
            const string tUserId = "B223456789";

            var tError = Assert.Throws<ArgumentException>(() => Login(tUserId, false));

            Assert.Contains("查無永豐憑證", tError.Message);
            // The folder exists after the refused login, since Directory.Delete would throw
            // otherwise. Removing it keeps later runs starting from the same state.
            Directory.Delete(CertificateFolder(tUserId));
        }

        [Fact]
        public void StockAndFutureOrders_AreAcceptedThenSold_AndMergedIntoPositions()
        {
            var tService = Login(UserId);
            string tFuture = "TX" + OrderService.CurrentMonth();
            // 委託回報的處理較慢時，成交回報仍在其後
            tService.OrderResponse += aArgs => { if (aArgs.OrderRespondType == OrderRespondType.Accept) Thread.Sleep(300); };
            var tReports = Reports(tService);

            // Because the handler above stalls each Accept by 300 ms, the checks below see whether
            // Sold still follows Accept.
            BuyStockSellFuture(tService, "2330", 600m, 2, tFuture, 17000m, 1);

            AssertPosition(tService.iOrderResults["2330"], ProductType.股票, TradingWay.Buy, 2, 600m);
            AssertPosition(tService.iOrderResults[tFuture], ProductType.期貨, TradingWay.Sell, 1, 17000m);
            var tOrder = tReports.Where(x => x.OrderResultModel.StockId.Trim() == "2330").Select(x => x.OrderRespondType).ToList();
            // IndexOf finds the first report of each type for 2330, and Accept must come first.
            Assert.True(tOrder.IndexOf(OrderRespondType.Accept) < tOrder.IndexOf(OrderRespondType.Sold));

            // A price of 0 is rejected straight away, with code 9999 and the message checked.
            var tRejected = tService.SendOrder(Order(tFuture, ProductType.期貨, TradingWay.Buy, 0m, 1), tService.AccountInfoList);
            Assert.Equal((9999, "委託價格錯誤"), (tRejected.StatusCode, tRejected.StatusMessage));
        }

        [Fact]
        public void Cancel_OfRestingOrder_BringsCancel_AndUnknownKeyIsRefused()
        {
            var tService = Login(UserId);
            var tReports = Reports(tService);

            // Runs once for a stock and once for a future: the first order at the given price, the
            // second one unit lower.
            foreach (var (tStockId, tProductType, tPrice) in new[] { ("2303", ProductType.股票, 50m), ("TF" + OrderService.CurrentMonth(), ProductType.期貨, 1500m) })
            {
                var tProduct = new TradingProduct { StockId = tStockId, ProductType = tProductType };
                tService.SendOrder(Order(tStockId, tProductType, TradingWay.Buy, tPrice, 1), tService.AccountInfoList);
                // The second, lower order is expected to stay resting, so there is something to
                // cancel.
                var tResting = tService.SendOrder(Order(tStockId, tProductType, TradingWay.Buy, tPrice - 1, 1), tService.AccountInfoList);
                WaitFor(tReports, tResting.SeqNumber, OrderRespondType.Accept);

                // Status 0 only acknowledges the cancel request; the Cancel report is awaited
                // separately.
                Assert.Equal(0, tService.CancelOrderByKeyNo(tProduct, tResting.SeqNumber, tService.AccountInfoList).StatusCode);

                WaitFor(tReports, tResting.SeqNumber, OrderRespondType.Cancel);
                // The cancelled order must never report Sold.
                Assert.DoesNotContain(tReports, x => x.OrderResultModel.OrderKey == tResting.SeqNumber && x.OrderRespondType == OrderRespondType.Sold);
                // An unknown order key is refused with code 999.
                var tUnknown = tService.CancelOrderByKeyNo(tProduct, "999999", tService.AccountInfoList);
                Assert.Equal(999, tUnknown.StatusCode);
                Assert.Contains("查無委託記錄", tUnknown.StatusMessage);
            }
        }

        [Fact]
        public void GetOpenInterest_RaisesNormal_WithStockAndFuturePositions()
        {
            var tService = Login(UserId);
            string tFuture = "MTX" + OrderService.CurrentMonth();
            // Opens a stock and a futures position first, so the query has something to report.
            BuyStockSellFuture(tService, "2317", 100m, 3, tFuture, 17000m, 2);
            // 商品表查不到的持股略過，其餘部位照列
            var tReports = Reports(tService);
            // Filling 2603 puts it among the broker's positions before the query runs.
            var tUnknown = tService.SendOrder(Order("2603", ProductType.股票, TradingWay.Buy, 200m, 1), tService.AccountInfoList);
            WaitFor(tReports, tUnknown.SeqNumber, OrderRespondType.Sold);
            // The product lookup returns null for 2603, which GetOpenInterest must skip; any other
            // id gets a product whose type follows IsStock.
            tService.FindTradingProductByKeyWord += (aStockId, aProductType) => aStockId == "2603" ? null : new TradingProduct
            {
                StockId = aStockId,
                DisplayName = aStockId,
                ProductType = OrderResultModel.IsStock(aStockId) ? ProductType.股票 : ProductType.期貨
            };
            var tReady = new ManualResetEventSlim();
            // Only the Normal-priority ready event releases the wait.
            tService.OpenPositionsReadyEvent += (aPriority) => { if (aPriority == PositionPriority.Normal) tReady.Set(); };

            // The result arrives through the event, so the test waits on tReady rather than on
            // this call.
            tService.GetOpenInterest(tService.AccountInfoList, true);

            Assert.True(tReady.Wait(iTimeout));
            AssertPosition(tService.iOrderResults["2317"], ProductType.股票, TradingWay.Buy, 3, 100m);
            AssertPosition(tService.iOrderResults[tFuture], ProductType.期貨, TradingWay.Sell, 2, 17000m);
            Assert.False(tService.iOrderResults.ContainsKey("2603"));
        }

        #endregion

        #region Helpers

        private static string CertificateFolder(string aUserId)
        {
            // The certificate path Login writes to, which the refused-login test also removes.
            return @"C:\ekey\551\" + aUserId + @"\S\";
        }

        /// <summary>
        /// 如 LoginViewModel 登入永豐：LibrarySino.Initialize，再由 AuthInformation 建立 OrderServiceSino；
        /// 憑證是使用者自己的，測試為其使用者建立（密碼為身分證字號），放在程式查找的路徑。
        /// </summary>
        private static OrderServiceSino Login(string aUserId, bool aWithCertificate = true)
        {
            // Skipped for the refused-login case, so that no certificate file exists.
            if (aWithCertificate)
            {
                // A new ECDSA key and a self-signed SHA-256 certificate, valid from a day back to
                // a year ahead; both are disposed when Login returns.
                using var tKey = ECDsa.Create();
                var tRequest = new CertificateRequest("CN=" + aUserId, tKey, HashAlgorithmName.SHA256);
                using var tCertificate = tRequest.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
                // Written as Sinopac.pfx into CertificateFolder. File.WriteAllBytes needs that
                // folder to exist already.
                File.WriteAllBytes(CertificateFolder(aUserId) + "Sinopac.pfx", tCertificate.Export(X509ContentType.Pfx, aUserId));
            }

            // Initialize comes first. The service is then built from a login entry for Broker.Sino
            // with the same id and password.
            LibrarySino.Initialize(aUserId, "password");
            var tAuthInformation = new AuthInformation(string.Empty);
            tAuthInformation.iLoginInfoList.Add(new LoginInfo(Broker.Sino, aUserId, "password"));
            return new OrderServiceSino(tAuthInformation);
        }

        /// <summary>
        /// 買進股票、賣出期貨，等兩筆委託各自的委託回報與成交回報，以及成交併入部位
        /// </summary>
        private static void BuyStockSellFuture(OrderServiceSino aService, string aStockId, decimal aStockPrice, int aStockQuantity,
            string aFutureId, decimal aFuturePrice, int aFutureQuantity)
        {
            // Subscribes before sending, so no report for either order can be missed.
            var tReports = Reports(aService);
            var tStockResponse = aService.SendOrder(Order(aStockId, ProductType.股票, TradingWay.Buy, aStockPrice, aStockQuantity), aService.AccountInfoList);
            var tFutureResponse = aService.SendOrder(Order(aFutureId, ProductType.期貨, TradingWay.Sell, aFuturePrice, aFutureQuantity), aService.AccountInfoList);

            // Only the stock order's status is asserted here; both orders are then followed by
            // their keys.
            Assert.Equal(0, tStockResponse.StatusCode);
            foreach (string tKey in new[] { tStockResponse.SeqNumber, tFutureResponse.SeqNumber })
            {
                WaitFor(tReports, tKey, OrderRespondType.Accept);
                WaitFor(tReports, tKey, OrderRespondType.Sold);
            }
            // Reports alone are not enough: the fills must also be merged into iOrderResults, so
            // the positions are awaited separately.
            Assert.True(SpinWait.SpinUntil(() => aService.iOrderResults.ContainsKey(aStockId) && aService.iOrderResults.ContainsKey(aFutureId), iTimeout));
        }

        private static TradingOrder Order(string aStockId, ProductType aProductType, TradingWay aTradingWay, decimal aPrice, int aQuantity)
        {
            // Every order built here is a limit order, with command Long for a buy and Short for a
            // sell.
            return new TradingOrder(new TradingProduct { StockId = aStockId, DisplayName = aStockId, ProductType = aProductType })
            {
                TradingWay = aTradingWay,
                Price = aPrice,
                Quantity = aQuantity,
                Restriction = TradingRestriction.LimitPrice,
                Command = aTradingWay == TradingWay.Buy ? TradingCommand.Long : TradingCommand.Short,
                CreateTime = DateTime.Now
            };
        }

        private static ConcurrentQueue<OrderResponseArgs> Reports(OrderService aService)
        {
            var tReports = new ConcurrentQueue<OrderResponseArgs>();
            // Each call adds a new handler that is never removed here, so one service can feed
            // several queues at once.
            aService.OrderResponse += tReports.Enqueue;
            return tReports;
        }

        private static void WaitFor(ConcurrentQueue<OrderResponseArgs> aReports, string aOrderKey, OrderRespondType aType)
        {
            // Polls until a report with this key and type has arrived or iTimeout passes; on
            // failure the message names both.
            Assert.True(SpinWait.SpinUntil(() => aReports.Any(x => x.OrderResultModel.OrderKey == aOrderKey && x.OrderRespondType == aType), iTimeout),
                $"{aType} of {aOrderKey}");
        }

        private static void AssertPosition(OrderResultModel aPosition, ProductType aProductType, TradingWay aTradingWay, int aQuantity, decimal aPrice)
        {
            Assert.Equal((aProductType, aTradingWay, aQuantity, aPrice), (aPosition.ProductType, aPosition.TradingWay, aPosition.Quantity, aPosition.Price));
        }

        #endregion
    }
}
