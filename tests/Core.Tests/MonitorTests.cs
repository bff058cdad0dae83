/*
 * Checks two classes. PositionUnit folds fills into one net position and measures how far a base
 * value sits from that position's price. MonitorUnit turns a base value plus a shift into a
 * tick-rounded monitor price. The first test chains fills that open, reverse and reduce a futures
 * position, while watching the AiEnable callback and what SetBaseValue returns. The other tests
 * start from NewUnit, so each case changes only the shift or the setting mode.
 */
using Xunit;

namespace Core.Tests
{
    public class MonitorTests
    {
        [Fact]
        public void PositionUnitMergesFillsAndMeasuresDistanceFromBaseValue()
        {
            // The 0.004 threshold is a fraction of price; the handler records whatever shift
            // AiEnable passes.
            var tUnit = new PositionUnit { StockId = "TX12", ProductType = ProductType.期貨, AiThresholdPercentage = 0.004m, AiShiftValuePercentage = 0.5m };
            decimal tAiShift = 0m;
            tUnit.AiEnable += aShift => tAiShift = aShift;

            tUnit.MergeOrderResult(new OrderResultModel("TX12", TradingWay.Buy, 20000m, 1));
            Assert.True(tUnit.IsQuantityIncrement());
            // Base 20100 against the 20000 fill gives Distance 100 and BalancePercentage 100 /
            // 20000 = 0.005. That is above the 0.004 threshold, so AiEnable fires with the 0.5
            // shift and the threshold itself then reads 1.
            Assert.True(tUnit.SetBaseValue(20100m));
            Assert.Equal((100m, 0.005m), (tUnit.Distance, tUnit.BalancePercentage));
            Assert.Equal(0.5m, tAiShift);
            Assert.Equal(1m, tUnit.AiThresholdPercentage);

            // Selling 3 against a long of 1 reverses to a short of 2 at the sell price, and
            // BaseValue is reset to that 20100 fill.
            tUnit.MergeOrderResult(new OrderResultModel("TX12", TradingWay.Sell, 20100m, 3));
            Assert.Equal((TradingWay.Sell, 20100m, 2), (tUnit.TradingWay, tUnit.Price, tUnit.Quantity));
            Assert.Equal(20100m, tUnit.BaseValue);
            Assert.True(tUnit.SetBaseValue(20000m));
            // Base 20000 under the 20100 short still gives Distance 100, a magnitude rather than a
            // signed gap.
            Assert.Equal(100m, tUnit.Distance);

            tUnit.MergeOrderResult(new OrderResultModel("TX12", TradingWay.Buy, 19900m, 1));
            // Buying 1 against the short of 2 shrinks it, so no increment is reported, and a zero
            // base value is refused.
            Assert.False(tUnit.IsQuantityIncrement());
            Assert.False(tUnit.SetBaseValue(0m));
        }

        /// <summary>
        /// Traced on base 100. A buy take-profit of 100 + 2.2 = 102.2 rounds up to the 0.5 tick as
        /// 102.5. A buy stop-loss of 100 × (1 - 0.0135) = 98.65 rounds down to the 0.1 tick as
        /// 98.6. A sell flips the sides, so its take-profit lies below the base and its stop-loss
        /// above, and each rounds away from the base.
        /// </summary>
        [Theory]
        [InlineData(TradingWay.Buy, MonitorPosition.TakeProfit, IndirectSetting.ValueMode, 2.2, 102.5)]
        [InlineData(TradingWay.Buy, MonitorPosition.StopLoss, IndirectSetting.PercentageMode, 0.0135, 98.6)]
        [InlineData(TradingWay.Sell, MonitorPosition.TakeProfit, IndirectSetting.PercentageMode, 0.0135, 98.6)]
        [InlineData(TradingWay.Sell, MonitorPosition.StopLoss, IndirectSetting.ValueMode, 2.2, 102.5)]
        public void MonitorValueShiftsFromBaseAndRoundsAwayFromIt(TradingWay aWay, MonitorPosition aPosition, IndirectSetting aSetting, double aShift, double aValue)
        {
            MonitorUnit tUnit = NewUnit(aWay, aPosition);
            tUnit.SetMonitorShift(aSetting, (decimal)aShift);

            Assert.Equal((decimal)aValue, tUnit.MonitorValue);
        }

        [Fact]
        public void DirectModeKeepsTheValueAndIndirectModeKeepsTheShift()
        {
            MonitorUnit tUnit = NewUnit(TradingWay.Buy, MonitorPosition.TakeProfit);
            // In direct mode the value 103 is fixed and the shift follows the base: moving the
            // base to 101 leaves 103 and recomputes the shift as 2.
            tUnit.MonitorSettingMode = MonitorSetting.DirectMode;
            tUnit.MonitorValue = 103m;

            tUnit.SetBaseValue(101m);
            Assert.Equal((103m, 2m), (tUnit.MonitorValue, tUnit.MonitorShift));

            // Switching to indirect mode keeps the shift of 2, so the new base of 102 moves the
            // value to 104.
            tUnit.ChangeMonitorSetting();
            tUnit.SetBaseValue(102m);
            Assert.Equal((104m, 2m), (tUnit.MonitorValue, tUnit.MonitorShift));
        }

        /// <summary>
        /// Builds a unit on a stock product with window 1 and the given way and position, then sets
        /// a base value of 100 that every case shifts from.
        /// </summary>
        private static MonitorUnit NewUnit(TradingWay aWay, MonitorPosition aPosition)
        {
            var tUnit = new MonitorUnit();
            tUnit.SetProduct(new TradingProduct { StockId = "2330", ProductType = ProductType.股票 });
            tUnit.SetWindowNo(1, aPosition);
            tUnit.TradingWay = aWay;
            tUnit.SetBaseValue(100m);
            return tUnit;
        }
    }
}
