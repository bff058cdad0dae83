/*
 * Checks three things. TradingOrderRecord.SetOrder derives the trading way and restriction.
 * TradingFullOrder.FinalCheck settles restriction, price and quantity. TradingOrderRecorder
 * indexes records by key, by broker order number and by motive, and holds deferred calls. The
 * recorder test runs one record through adding, pairing, lookup, stored calls and removal, then
 * re-adds it to show that removal cleared every index.
 */
using System.Threading.Tasks;
using Xunit;

namespace Core.Tests
{
    public class OrderRecordTests
    {
        /// <summary>
        /// The 0.01 and 9999.95 limits are the ones OrderResultModelTests uses for a product with
        /// no price limit, so an ETF built here counts as such.
        /// </summary>
        private static TradingProduct Product(ProductType aType)
        {
            return new TradingProduct { StockId = "00632R", ProductType = aType, DownLimit = 0.01m, UpLimit = 9999.95m };
        }

        /// <summary>
        /// Long and CoverShort give Buy; Short and CoverLong give Sell. A market order on the
        /// no-limit ETF becomes the matching limit type, priced above the 61 argument for a buy
        /// (66.45) or below it for a sell (55.5). Every other row keeps its restriction and the 0
        /// price passed in, the stock market order included.
        /// </summary>
        [Theory]
        [InlineData(ProductType.ETF, TradingRestriction.MarketPrice, TradingCommand.Long, TradingRestriction.LimitPrice, 66.45, TradingWay.Buy)]
        [InlineData(ProductType.ETF, TradingRestriction.MarketPriceDayTrade, TradingCommand.CoverLong, TradingRestriction.LimitPriceDayTrade, 55.5, TradingWay.Sell)]
        [InlineData(ProductType.ETF, TradingRestriction.LimitPrice, TradingCommand.Short, TradingRestriction.LimitPrice, 0, TradingWay.Sell)]
        [InlineData(ProductType.股票, TradingRestriction.MarketPrice, TradingCommand.CoverShort, TradingRestriction.MarketPrice, 0, TradingWay.Buy)]
        public void SetOrderTakesWayFromCommandAndLimitsMarketOrdersOfNoLimitEtfs(ProductType aType, TradingRestriction aRestriction, TradingCommand aCommand, TradingRestriction aFinalRestriction, double aPrice, TradingWay aWay)
        {
            var tOrder = new TradingOrderRecord(Product(aType));
            tOrder.SetOrder(aCommand, 61m, 0m, 1, aRestriction, OrderMotive.Ordinary);

            Assert.Equal((aFinalRestriction, (decimal)aPrice, aWay), (tOrder.Restriction, tOrder.Price, tOrder.TradingWay));
        }

        /// <summary>
        /// Rows traced, first to last. With no restriction, day trade and simulation, a Long
        /// becomes LimitPriceDayTrade at the up limit 110. A real day-trade Short becomes
        /// MarketPriceDayTrade at 100. A simulated non-day-trade CoverLong becomes LimitPrice at
        /// the down limit 90. A LimitPrice CoverShort only gains the day-trade flag. Opening
        /// commands take the quantity 3 and covering commands take 5, and the trade handle is
        /// copied as given.
        /// </summary>
        [Theory]
        [InlineData(TradingRestriction.None, true, true, TradingCommand.Long, TradingRestriction.LimitPriceDayTrade, 110, 3)]
        [InlineData(TradingRestriction.None, true, false, TradingCommand.Short, TradingRestriction.MarketPriceDayTrade, 100, 3)]
        [InlineData(TradingRestriction.None, false, true, TradingCommand.CoverLong, TradingRestriction.LimitPrice, 90, 5)]
        [InlineData(TradingRestriction.LimitPrice, true, false, TradingCommand.CoverShort, TradingRestriction.LimitPriceDayTrade, 100, 5)]
        public void FinalCheckSetsRestrictionPriceAndQuantity(TradingRestriction aRestriction, bool aDayTrade, bool aSimulate, TradingCommand aCommand, TradingRestriction aFinalRestriction, int aPrice, int aQty)
        {
            var tOrder = new TradingFullOrder(new TradingProduct { StockId = "2330", ProductType = ProductType.股票, DownLimit = 90m, UpLimit = 110m });
            tOrder.SetOrder(aCommand, 100m, 100m, 1, aRestriction, OrderMotive.Ordinary);

            tOrder.FinalCheck(aDayTrade, aSimulate, 3, 5, TradeHandle.IceMountain);

            Assert.Equal((aFinalRestriction, (decimal)aPrice, aQty, TradeHandle.IceMountain), (tOrder.Restriction, tOrder.Price, tOrder.Quantity, tOrder.TradeHandle));
        }

        [Fact]
        public void RecorderFindsOrdersByKeyAndOrderNoAndRunsStoredCalls()
        {
            var tRecorder = new TradingOrderRecorder();
            // The motive is set so that FindOrderKeyList can list the record under PreOrder.
            var tOrder = new TradingOrderRecord(Product(ProductType.股票)) { Motive = OrderMotive.PreOrder };
            int tPosted = 0, tCancelled = 0;

            Assert.True(tRecorder.Add("K1", tOrder, () => ++tPosted));
            // The same key is refused a second time, even with no stored call attached.
            Assert.False(tRecorder.Add("K1", tOrder));
            Assert.Equal(new[] { "K1" }, tRecorder.FindOrderKeyList(OrderMotive.PreOrder));
            Assert.Empty(tRecorder.FindOrderKeyList(OrderMotive.PreBenefitOrder));

            // AddKeyPair links key K1 to order number N0001 only once. The pair lets Find locate
            // the record from a result that carries nothing but the order number.
            Assert.True(tRecorder.AddKeyPair("K1", "N0001"));
            Assert.False(tRecorder.AddKeyPair("K1", "N0001"));
            Assert.Same(tOrder, tRecorder.Find("K1"));
            Assert.Same(tOrder, tRecorder.Find(new OrderResultModel { OrderNo = "N0001" }));

            // The call stored with the key runs and its result, 1, is returned; an unknown key
            // yields null.
            Assert.Equal(1, tRecorder.ExecPostOrderStorage("K1"));
            Assert.Null(tRecorder.ExecPostOrderStorage("K2"));
            tRecorder.AddPostCancelStorage(() => ++tCancelled);
            tRecorder.AddPostCancelStorage(() => ++tCancelled);
            // Both stored cancel calls run on the first pass and the store is emptied, so the
            // second pass adds nothing and the count stays 2.
            tRecorder.ExecPostCancelStorage();
            tRecorder.ExecPostCancelStorage();
            Assert.Equal(2, tCancelled);

            // Removal hands back the record and also clears the order-number pair and the motive
            // listing; a second removal fails.
            Assert.True(tRecorder.Remove("K1", out TradingOrderRecord tRemoved));
            Assert.Same(tOrder, tRemoved);
            Assert.Null(tRecorder.Find(new OrderResultModel { OrderNo = "N0001" }));
            Assert.Empty(tRecorder.FindOrderKeyList(OrderMotive.PreOrder));
            Assert.False(tRecorder.Remove("K1", out tRemoved));
            // Re-adding under a five-second wait shows the key is free again; the new stored call
            // returns 2, and the pair can be linked once more.
            Assert.True(Task.Run(() => tRecorder.Add("K1", tOrder, () => 2)).Wait(5000));
            Assert.Equal(2, tRecorder.ExecPostOrderStorage("K1"));
            Assert.True(tRecorder.AddKeyPair("K1", "N0001"));
        }
    }
}
