/*
 * Drives OrderServiceJSun through its window-message path. Each test instance takes its own window
 * handle from a shared counter, builds two accounts named after that handle, and answers the
 * service's product lookups with a fixed table keyed on the "MTX" prefix. OpenWindow gives the
 * service's WndProc to the native HTSStandInSetWindow, and AccountInitial only succeeds after
 * that. Order responses pile up in a blocking collection that Next drains in arrival order,
 * throwing away every response that is not of the wanted type. Dispose clears the native hook for
 * the handle before it disposes the service.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace Core.Tests
{
    /// <summary>
    /// JSun (日盛): OrderServiceJSun against the stand-in of HTSAPITradeClient.dll. The test is the window
    /// that hosts the service: it gives the service its WindowHandle and hooks the service's WndProc to that
    /// handle, as a WPF window does with HwndSource.AddHook; it also answers the service's product lookups.
    /// </summary>
    public class JSunBrokerTests : IDisposable
    {
        /// <summary>
        /// Has the shape of a window-procedure hook: the native side calls it with the window
        /// handle, the message and its two parameters, and the ref bool reports whether the message
        /// was handled.
        /// </summary>
        private delegate IntPtr WndProcHook(IntPtr aHwnd, int aMsg, IntPtr aWParam, IntPtr aLParam, ref bool aHandled);

        [DllImport("HTSAPITradeClient")]
        private static extern void HTSStandInSetWindow(int aWindowHandle, WndProcHook aHook);

        /// <summary>
        /// Holds every delegate handed to native code, keyed by window handle, so the garbage
        /// collector cannot reclaim a delegate whose function pointer native code still holds.
        /// </summary>
        private static readonly ConcurrentDictionary<int, WndProcHook> iHooks = new ConcurrentDictionary<int, WndProcHook>();
        /// <summary>
        /// Only ever advanced with Interlocked.Increment, so tests built in parallel still get
        /// distinct handles; the first one is 0x4A01 (18945).
        /// </summary>
        private static int iLastWindow = 0x4A00;
        private readonly OrderServiceJSun iService;
        private readonly List<AccountDetail> iAccounts;
        private readonly BlockingCollection<OrderResponseArgs> iResponses = new BlockingCollection<OrderResponseArgs>();

        public JSunBrokerTests()
        {
            int tWindow = Interlocked.Increment(ref iLastWindow);
            // The account numbers carry the handle, so the first instance gets "S18945" and
            // "F18945".
            iAccounts = new List<AccountDetail>
            {
                new AccountDetail { Broker = Broker.JSun, ProductType = ProductType.股票, AccountNo = "S" + tWindow },
                new AccountDetail { Broker = Broker.JSun, ProductType = ProductType.期貨, AccountNo = "F" + tWindow },
            };
            // JSunAccounts is static and must be set before the service is built; AccountInitial
            // later gives back this same list (asserted in the order test).
            JSunAccount.JSunAccounts = iAccounts;
            iService = new OrderServiceJSun(new AuthInformation(string.Empty)) { WindowHandle = tWindow };
            // The product type passed in is ignored; Product decides stock or future from the id
            // alone.
            iService.FindTradingProductByKeyWord += (aStockId, aProductType) => Product(aStockId);
            iService.OrderResponse += iResponses.Add;
        }

        public void Dispose()
        {
            // Passes null for this test's handle first, so the native side no longer holds a hook
            // for it when the service is disposed.
            HTSStandInSetWindow(iService.WindowHandle, null);
            iService.Dispose();
        }

        [Fact]
        public void AccountInitialIsRefusedWhileTheApiHasNoWindowToReportTo()
        {
            // No OpenWindow call here, so no hook is registered for the handle and AccountInitial
            // throws a TradingResponse instead of returning.
            TradingResponse tRefusal = Assert.Throws<TradingResponse>(() => iService.AccountInitial());
            Assert.StartsWith("日盛下單模組啟動失敗", tRefusal.StatusMessage);
        }

        [Fact]
        public void OrdersAreAcceptedAndFilledAndOpenInterestBuildsThePositionsFromTheReportLines()
        {
            // Must come before AccountInitial; the test above shows AccountInitial throws without
            // it.
            OpenWindow();
            iService.AccountInitial();
            Assert.Equal(iAccounts, iService.AccountInfoList);

            // June: its month letter is F, the letter that also ends the contract name MXF
            TradingResponse tResponse = iService.SendOrder(Order("MTX06", 18000m, 2, TradingCommand.Short), iService.AccountInfoList);
            Assert.Equal(0, tResponse.StatusCode);
            // Next discards anything that is not an Accept, so this future's Sold report (if any)
            // is lost and is never asserted.
            OrderResultModel tFuture = Next(OrderRespondType.Accept).OrderResultModel;
            Assert.Equal((TradingWay.Sell, 2, 18000m), (tFuture.TradingWay, tFuture.Quantity, tFuture.Price));

            tResponse = iService.SendOrder(Order("2330", 600m, 1, TradingCommand.Long), iService.AccountInfoList);
            Assert.Equal(0, tResponse.StatusCode);
            // SendOrder's SeqNumber is the same key that the Accept and Sold reports carry as
            // OrderKey.
            string tKey = tResponse.SeqNumber;
            Assert.Equal(tKey, Next(OrderRespondType.Accept).OrderResultModel.OrderKey);
            OrderResultModel tSold = Next(OrderRespondType.Sold).OrderResultModel;
            Assert.Equal((tKey, TradingWay.Buy, 1, 600m), (tSold.OrderKey, tSold.TradingWay, tSold.Quantity, tSold.Price));

            using (var tReady = new ManualResetEventSlim())
            {
                // Starts at High so that a Normal value can only have come from the event.
                PositionPriority tPriority = PositionPriority.High;
                iService.OpenPositionsReadyEvent += (aPriority) => { tPriority = aPriority; tReady.Set(); };
                iService.GetOpenInterest(iService.AccountInfoList);
                Assert.True(tReady.Wait(TimeSpan.FromSeconds(10)));
                Assert.Equal(PositionPriority.Normal, tPriority);
            }
            // Positions rebuilt by GetOpenInterest are keyed by stock id for both the stock and
            // the future.
            OrderResultModel tStock = iService.iOrderResults["2330"];
            Assert.Equal((TradingWay.Buy, 1, 600m), (tStock.TradingWay, tStock.Quantity, tStock.Price));
            tFuture = iService.iOrderResults["MTX06"];
            Assert.Equal((TradingWay.Sell, 2, 18000m, ProductType.期貨), (tFuture.TradingWay, tFuture.Quantity, tFuture.Price, tFuture.ProductType));
        }

        [Fact]
        public void CancelByKeyIsAcknowledgedAndTakesTheOrderOffTheWorkingOrders()
        {
            OpenWindow();
            iService.AccountInitial();
            TradingOrder tOrder = Order("2330", 590m, 3, TradingCommand.Long);
            string tKey = iService.SendOrder(tOrder, iService.AccountInfoList).SeqNumber;

            TradingResponse tCancel = iService.CancelOrderByKeyNo(tOrder, tKey, iService.AccountInfoList);
            Assert.Equal(0, tCancel.StatusCode);
            Assert.Equal("刪單成功", tCancel.StatusMessage);
            // A second cancel with the same key fails with a no-record message, which shows the
            // first cancel removed the order.
            Assert.Equal("刪單失敗查無委託紀錄！", iService.CancelOrderByKeyNo(tOrder, tKey, iService.AccountInfoList).StatusMessage);
        }

        private void OpenWindow()
        {
            // The delegate goes into iHooks before native code gets it, so the object native code
            // calls stays referenced.
            WndProcHook tHook = iService.WndProc;
            iHooks[iService.WindowHandle] = tHook;
            HTSStandInSetWindow(iService.WindowHandle, tHook);
        }

        /// <summary>
        /// Each TryTake waits up to 5 s, so the timeout restarts after every skipped response; it
        /// only throws after 5 s with nothing arriving at all.
        /// </summary>
        private OrderResponseArgs Next(OrderRespondType aRespondType)
        {
            while (iResponses.TryTake(out OrderResponseArgs tArgs, TimeSpan.FromSeconds(5)))
            {
                if (tArgs.OrderRespondType == aRespondType)
                {
                    return tArgs;
                }
            }
            throw new TimeoutException("無" + aRespondType + "回報");
        }

        /// <summary>
        /// "MTX06" gives a future whose display name is the fixed prefix plus "06"; any other id
        /// gives a stock with one fixed name.
        /// </summary>
        private static TradingProduct Product(string aStockId)
        {
            bool tFuture = aStockId.StartsWith("MTX");
            return new TradingProduct
            {
                StockId = aStockId,
                DisplayName = tFuture ? "小台" + aStockId.Substring(3) : "台積電",
                ProductType = tFuture ? ProductType.期貨 : ProductType.股票,
                StockExchange = "TW",
            };
        }

        private static TradingOrder Order(string aStockId, decimal aPrice, int aQuantity, TradingCommand aCommand)
        {
            // Long maps to Buy and every other command maps to Sell; every order is a limit order.
            return new TradingOrder(Product(aStockId))
            {
                Price = aPrice,
                Quantity = aQuantity,
                Command = aCommand,
                TradingWay = aCommand == TradingCommand.Long ? TradingWay.Buy : TradingWay.Sell,
                Restriction = TradingRestriction.LimitPrice,
            };
        }
    }
}
