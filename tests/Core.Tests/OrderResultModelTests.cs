/*
 * Exercises the static helpers of OrderResultModel. MergeIntoList folds each fill into a
 * dictionary of net positions, keyed by stock id or by stock id plus margin kind. The rest cover
 * the tick and rounding rules of each price band, fee and balance arithmetic, and the display text
 * built for contract ids and position types. Fill dates a stock fill one day back by default, so
 * only fills given aDaysAgo 0 count as today's.
 */
using System;
using System.Collections.Concurrent;
using Xunit;

namespace Core.Tests
{
    public class OrderResultModelTests
    {
        private static OrderResultModel Fill(TradingWay aWay, decimal aPrice, int aQty, Margin aMargin = Margin.None, int aDaysAgo = 1)
        {
            return new OrderResultModel("2330", aWay, aPrice, aQty) { ProductType = ProductType.股票, Margin = aMargin, CreateTime = DateTime.Today.AddDays(-aDaysAgo) };
        }

        [Fact]
        public void MergeIntoListOpensAddsReducesReversesAndClosesOutAPosition()
        {
            var tPositions = new ConcurrentDictionary<string, OrderResultModel>();

            // Two buys of 2 at 100 and 110 average to 105 over 4 lots: (200 + 220) / 4.
            OrderResultModel.MergeIntoList(tPositions, Fill(TradingWay.Buy, 100m, 2));
            OrderResultModel.MergeIntoList(tPositions, Fill(TradingWay.Buy, 110m, 2));
            Assert.Equal((TradingWay.Buy, 105m, 4), (tPositions["2330"].TradingWay, tPositions["2330"].Price, tPositions["2330"].Quantity));

            // A smaller opposite fill cuts the quantity to 3 but keeps the 105 average; the sell
            // price does not enter it.
            OrderResultModel.MergeIntoList(tPositions, Fill(TradingWay.Sell, 120m, 1));
            Assert.Equal((TradingWay.Buy, 105m, 3), (tPositions["2330"].TradingWay, tPositions["2330"].Price, tPositions["2330"].Quantity));

            // Selling 5 against a long of 3 closes those 3 and opens a short of 2 at the new
            // fill's 130.
            OrderResultModel.MergeIntoList(tPositions, Fill(TradingWay.Sell, 130m, 5));
            Assert.Equal((TradingWay.Sell, 130m, 2), (tPositions["2330"].TradingWay, tPositions["2330"].Price, tPositions["2330"].Quantity));

            // Buying exactly the 2 shorted closes the position: the returned model shows quantity
            // 0 and its key is removed.
            Assert.Equal(0, OrderResultModel.MergeIntoList(tPositions, Fill(TradingWay.Buy, 125m, 2)).Quantity);
            Assert.Empty(tPositions);
        }

        [Fact]
        public void MarginFilledTodayIsKeptApartAsMarginDayTrade()
        {
            var tPositions = new ConcurrentDictionary<string, OrderResultModel>();
            // A margin fill is keyed 2330_MarginTrading, separate from the plain 2330 key used for
            // cash positions.
            OrderResultModel.MergeIntoList(tPositions, Fill(TradingWay.Buy, 100m, 1, Margin.MarginTrading));

            // today's margin buy on top of an older margin position goes to a day-trade record of its own
            OrderResultModel tDayTrade = OrderResultModel.MergeIntoList(tPositions, Fill(TradingWay.Buy, 102m, 1, Margin.MarginTrading, 0));
            Assert.Equal(Margin.MarginDayTrade, tDayTrade.Margin);
            Assert.Equal("資沖", tDayTrade.PositionType);
            Assert.Equal(1, tPositions["2330_MarginTrading"].Quantity);
            Assert.Equal(102m, tPositions["2330_MarginDayTrade"].Price);

            // today's short sale meets that day-trade record and closes it
            OrderResultModel.MergeIntoList(tPositions, Fill(TradingWay.Sell, 103m, 1, Margin.ShortSelling, 0));
            // Only the older margin lot's key is left, so the short sale was matched against the
            // day-trade record instead of being stored under a key of its own.
            Assert.Equal(new[] { "2330_MarginTrading" }, tPositions.Keys);
        }

        /// <summary>
        /// Stocks step 0.01 under 10, then 0.05 to 50, 0.1 to 100, 0.5 to 500, 1 to 1000 and 5
        /// above; the no-limit ETF 00632R follows the same first two steps. The option rows give
        /// 0.1, 0.5, 1, 5 and 10 at 9.95, 10.7, 50.5, 507 and 1003, and TX12 steps 1. In every row
        /// rounding drops to the tick below, so 507 becomes 505.
        /// </summary>
        [Theory]
        [InlineData("2330", false, 9.996, 0.01, 9.99)]
        [InlineData("2330", false, 10.07, 0.05, 10.05)]
        [InlineData("2330", false, 50.17, 0.1, 50.1)]
        [InlineData("2330", false, 100.7, 0.5, 100.5)]
        [InlineData("2330", false, 500.5, 1, 500)]
        [InlineData("2330", false, 1003, 5, 1000)]
        [InlineData("00632R", true, 49.996, 0.01, 49.99)]
        [InlineData("00632R", true, 50.07, 0.05, 50.05)]
        [InlineData("TXO17000L4", false, 9.95, 0.1, 9.9)]
        [InlineData("TXO17000L4", false, 10.7, 0.5, 10.5)]
        [InlineData("TX117000L4", false, 50.5, 1, 50)]
        [InlineData("TXO17000L4", false, 507, 5, 505)]
        [InlineData("TXO17000L4", false, 1003, 10, 1000)]
        [InlineData("TX12", false, 20000.5, 1, 20000)]
        public void IncrementAndRoundValueFollowThePriceBands(string aStockId, bool aNoLimit, double aValue, double aIncrement, double aRounded)
        {
            // Both limits at 0 mark an ordinary product; 0.01 and 9999.95 mark one without price
            // limits.
            var tProduct = new TradingProduct { StockId = aStockId, DownLimit = aNoLimit ? 0.01m : 0m, UpLimit = aNoLimit ? 9999.95m : 0m };

            Assert.Equal((decimal)aIncrement, OrderResultModel.GetIncrement(tProduct, (decimal)aValue));
            Assert.Equal((decimal)aRounded, OrderResultModel.GetRoundValue(tProduct, (decimal)aValue));
        }

        /// <summary>
        /// The fee is 471 for one 2330 lot at 200, 55 for one at 10, and 241 for two TX lots at
        /// 20000, whether the id is written TX12 or TXFL4. The same price goes into both price
        /// arguments.
        /// </summary>
        [Theory]
        [InlineData("2330", 200, 1, 471)]
        [InlineData("2330", 10, 1, 55)]
        [InlineData("TX12", 20000, 2, 241)]
        [InlineData("TXFL4", 20000, 2, 241)]
        public void TradingFeeAddsTaxAndCommission(string aStockId, int aPrice, int aQty, int aFee)
        {
            Assert.Equal(aFee, OrderResultModel.TradingFee(aStockId, TradingWay.Buy, aPrice, aPrice, aQty));
        }

        /// <summary>
        /// The balance is point gain × unit value × lots, signed by side. 2330 gains 5 × 1000 × 2 =
        /// 10000 when long and loses as much when short. A TX short gains 10 × 200 = 2000, MTX and
        /// MXF give 10 × 50 = 500, CDF gives 1 × 2000, and the option gives 10 × 50 = 500.
        /// </summary>
        [Theory]
        [InlineData(ProductType.股票, "2330", TradingWay.Buy, 105, 100, 2, 10000)]
        [InlineData(ProductType.股票, "2330", TradingWay.Sell, 105, 100, 2, -10000)]
        [InlineData(ProductType.期貨, "TX12", TradingWay.Sell, 19990, 20000, 1, 2000)]
        [InlineData(ProductType.期貨, "MTX12", TradingWay.Buy, 20010, 20000, 1, 500)]
        [InlineData(ProductType.期貨, "TXFL4", TradingWay.Buy, 20010, 20000, 1, 2000)]
        [InlineData(ProductType.期貨, "MXFL4", TradingWay.Buy, 20010, 20000, 1, 500)]
        [InlineData(ProductType.期貨, "CDFL4", TradingWay.Buy, 101, 100, 1, 2000)]
        [InlineData(ProductType.選擇權, "TXO17000L4", TradingWay.Buy, 110, 100, 1, 500)]
        public void AccountBalanceIsPointsTimesUnitValueTimesQuantity(ProductType aType, string aStockId, TradingWay aWay, int aMarket, int aOpen, int aQty, int aBalance)
        {
            var tProduct = new ThinProduct { StockId = aStockId, ProductType = aType };
            Assert.Equal(aBalance, OrderResultModel.AccountBalance(tProduct, aWay, aMarket, aOpen, aQty));
        }

        /// <summary>
        /// Option ids end in a month letter and a digit: L gives 12月 Call, X gives 12月 Put and A
        /// gives 1月 Call, with the digit shown after a 1 (4 as 14). The TX1 prefix adds W1 to the
        /// name. Futures ids with a two-digit month print no such number, and a stock id comes back
        /// unchanged. Trailing spaces are part of the expected text.
        /// </summary>
        [Theory]
        [InlineData("TXO17000L4", "台指權 14 12月  17000 Call  ")]
        [InlineData("TXO17000X4", "台指權 14 12月  17000 Put   ")]
        [InlineData("TX117000A5", "台指權W1 15 1月  17000 Call  ")]
        [InlineData("TXFL4", "大台 14 12月 ")]
        [InlineData("TX12", "大台 12月 ")]
        [InlineData("MTX03", "小台 03月 ")]
        [InlineData("MXFA5", "小台 15 1月 ")]
        [InlineData("2330", "2330")]
        public void StockNoParseNamesFuturesAndOptions(string aStockId, string aName)
        {
            Assert.Equal(aName, OrderResultModel.StockNoParse(aStockId));
        }

        /// <summary>
        /// For stocks the text depends on both Margin and way: MarginDayTrade gives 券沖 on a sell,
        /// while the buy in the margin test above gives 資沖. A future shows the way alone.
        /// </summary>
        [Theory]
        [InlineData(ProductType.股票, Margin.None, TradingWay.Buy, "現買")]
        [InlineData(ProductType.股票, Margin.MarginTrading, TradingWay.Sell, "資賣")]
        [InlineData(ProductType.股票, Margin.ShortSelling, TradingWay.Sell, "券賣")]
        [InlineData(ProductType.股票, Margin.MarginDayTrade, TradingWay.Sell, "券沖")]
        [InlineData(ProductType.期貨, Margin.None, TradingWay.Sell, "賣")]
        public void PositionTypeNamesWayAndMargin(ProductType aType, Margin aMargin, TradingWay aWay, string aName)
        {
            Assert.Equal(aName, new OrderResultModel { ProductType = aType, Margin = aMargin, TradingWay = aWay }.PositionType);
        }
    }
}
