using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Xunit;

namespace Core.Tests
{
    /// <summary>
    /// OrderServiceSimulation (OrderServiceYuanta is it), the broker that the shell always creates.
    /// Market orders: limit orders fill only after 20–25 s.
    /// </summary>
    public class SimulationBrokerTests
    {
        private static readonly TimeSpan iTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// xUnit builds a new instance per test, so each test starts with no positions and no
        /// reports.
        /// </summary>
        private readonly OrderServiceSimulation iService = new OrderServiceYuanta(new AuthInformation(null));

        private readonly ConcurrentQueue<OrderResponseArgs> iReports = new ConcurrentQueue<OrderResponseArgs>();

        private readonly AutoResetEvent iReported = new AutoResetEvent(false);

        private readonly ConcurrentQueue<PositionPriority> iPositionsReady = new ConcurrentQueue<PositionPriority>();

        private readonly AutoResetEvent iPositionsReadySignal = new AutoResetEvent(false);

        public SimulationBrokerTests()
        {
            iService.OrderResponse += x => { iReports.Enqueue(x); iReported.Set(); };
            iService.OpenPositionsReadyEvent += x => { iPositionsReady.Enqueue(x); iPositionsReadySignal.Set(); };
        }

        private static TradingOrder StockOrder(TradingCommand aCommand, TradingWay aTradingWay, int aQuantity)
        {
            return new TradingOrder(new TradingProduct { StockId = "2330", DisplayName = "台積電", ProductType = ProductType.股票 })
            {
                Command = aCommand,
                TradingWay = aTradingWay,
                Quantity = aQuantity,
                Restriction = TradingRestriction.MarketPrice,
                CreateTime = DateTime.Now
            };
        }

        /// <summary>
        /// The condition is checked before every wait, so a signal raised earlier is not missed.
        /// Each signal restarts the 10 s wait, so the total can run longer.
        /// </summary>
        private static bool WaitUntil(AutoResetEvent aSignal, Func<bool> aCondition)
        {
            while (!aCondition())
            {
                if (!aSignal.WaitOne(iTimeout))
                {
                    return false;
                }
            }

            return true;
        }

        private int SoldQuantity(string aOrderKey)
        {
            // Sold quantities are summed, so an order filled in parts still adds up to its full
            // quantity.
            return iReports.Where(x => x.OrderRespondType == OrderRespondType.Sold && x.OrderResultModel.OrderKey == aOrderKey).Sum(x => x.OrderResultModel.Quantity);
        }

        [Fact]
        public void MarketOrderIsAcceptedSoldInFullAndMergedThenCoverClosesThePosition()
        {
            Assert.Equal(new[] { ProductType.股票, ProductType.期貨, ProductType.選擇權, ProductType.海期, ProductType.海選 }.OrderBy(x => x),
                iService.AccountInfoList.Select(x => x.ProductType).OrderBy(x => x));

            TradingResponse tResponse = iService.SendOrder(StockOrder(TradingCommand.Long, TradingWay.Buy, 3), iService.AccountInfoList);
            Assert.Equal(0, tResponse.StatusCode);

            Assert.True(WaitUntil(iPositionsReadySignal, () => iService.iOrderResults.TryGetValue("2330", out OrderResultModel tPosition) && tPosition.Quantity == 3));
            Assert.Equal(TradingWay.Buy, iService.iOrderResults["2330"].TradingWay);
            OrderResponseArgs tFirst = iReports.First();
            Assert.Equal(OrderRespondType.Accept, tFirst.OrderRespondType);
            // The SeqNumber returned by SendOrder is the OrderKey the reports carry.
            Assert.Equal(tResponse.SeqNumber, tFirst.OrderResultModel.OrderKey);
            Assert.Equal(3, SoldQuantity(tResponse.SeqNumber));
            // A fill announces its position with High priority. A later GetOpenInterest announces
            // with Normal.
            Assert.Contains(PositionPriority.High, iPositionsReady);

            TradingResponse tCover = iService.SendOrder(StockOrder(TradingCommand.CoverLong, TradingWay.Sell, 3), iService.AccountInfoList);
            Assert.True(WaitUntil(iPositionsReadySignal, () => !iService.iOrderResults.ContainsKey("2330")));
            Assert.Equal(3, SoldQuantity(tCover.SeqNumber));

            iService.GetOpenInterest(iService.ActiveAccounts);
            Assert.True(WaitUntil(iPositionsReadySignal, () => iPositionsReady.Contains(PositionPriority.Normal)));
        }

        [Fact]
        public void CoverWithoutEnoughOppositePositionIsRefused()
        {
            // A refusal is thrown as a TradingResponse, not returned.
            TradingResponse tNone = Assert.Throws<TradingResponse>(() => iService.SendOrder(StockOrder(TradingCommand.CoverLong, TradingWay.Sell, 1), iService.AccountInfoList));
            Assert.Equal("執行平倉但無台積電庫存，取消送單", tNone.StatusMessage);

            // The position goes straight into the list, so no report is raised for it.
            OrderResultModel.MergeIntoList(iService.iOrderResults, new OrderResultModel(StockOrder(TradingCommand.Long, TradingWay.Buy, 1)));

            // A cover in the same way as the position is refused. So is a cover larger than it
            // (code 999), and neither sends a report.
            TradingResponse tSameWay = Assert.Throws<TradingResponse>(() => iService.SendOrder(StockOrder(TradingCommand.CoverShort, TradingWay.Buy, 1), iService.AccountInfoList));
            Assert.Equal("執行平倉但無台積電可平倉部位，取消送單", tSameWay.StatusMessage);
            TradingResponse tTooMany = Assert.Throws<TradingResponse>(() => iService.SendOrder(StockOrder(TradingCommand.CoverLong, TradingWay.Sell, 2), iService.AccountInfoList));
            Assert.Equal(999, tTooMany.StatusCode);
            Assert.Contains("可平倉部位1張", tTooMany.StatusMessage);
            Assert.Empty(iReports);
        }

        [Fact]
        public void CancelRefusesAnUnknownKeyAndCancelsAnUnfilledOrder()
        {
            TradingResponse tUnknown = Assert.Throws<TradingResponse>(() => iService.CancelOrderByKeyNo(StockOrder(TradingCommand.Long, TradingWay.Buy, 1), "SimulationOseq----", iService.AccountInfoList));
            Assert.Equal("查無刪單資訊", tUnknown.StatusMessage);

            TradingOrder tOrder = StockOrder(TradingCommand.Long, TradingWay.Buy, 1);
            string tKey = iService.SendOrder(tOrder, iService.AccountInfoList).SeqNumber;
            Assert.Equal(0, iService.CancelOrderByKeyNo(tOrder, tKey, iService.AccountInfoList).StatusCode);

            Assert.True(WaitUntil(iReported, () => iReports.Any(x => x.OrderRespondType == OrderRespondType.Cancel && x.OrderResultModel.OrderKey == tKey)));
            // the market fill that was due after the cancel is dropped: no position comes
            Assert.False(iPositionsReadySignal.WaitOne(TimeSpan.FromSeconds(1.5)));
            Assert.Equal(0, SoldQuantity(tKey));
        }
    }
}
