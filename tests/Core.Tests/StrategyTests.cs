/*
 * Checks StrategyInModel and StrategyOutModel. It covers how entry strategies in the shared
 * collection get their bar length and bar time from the enum name, and how IsMatch answers for a
 * fixed A–B range and for a bar's high and low. It also checks how exit strategies read their
 * time. Each model is picked by name with Single, so every tested name must occur exactly once in
 * the collection.
 */
using System;
using System.Linq;
using Xunit;

namespace Core.Tests
{
    public class StrategyTests
    {
        [Theory]
        [InlineData(StrategyIn.追漲停市價買, 0)]
        [InlineData(StrategyIn.一分K高低點0901多, 1)]
        [InlineData(StrategyIn.三分K高低點0903, 3)]
        [InlineData(StrategyIn.五分K高低點2135反, 5)]
        [InlineData(StrategyIn.十五分K高低點1530空, 15)]
        [InlineData(StrategyIn.小時K高低點1600, 60)]
        public void StrategyInCollectionTakesFrequencyFromTheName(StrategyIn aStrategy, int aMinutes)
        {
            // Slot 0 of the collection is the shared empty model. The chosen strategy's Frequency
            // comes from the 分K or 小時K part of its name, and the first case, whose name has no bar
            // part, gets zero.
            var tStrategies = StrategyInModel.GetStrategisCollection();
            StrategyInModel tModel = tStrategies.Single(x => x.StrategyName == aStrategy.ToString());

            Assert.Same(StrategyInModel.EmptyInstance, tStrategies[0]);
            Assert.Equal(TimeSpan.FromMinutes(aMinutes), tModel.Frequency);
        }

        [Theory]
        [InlineData(false, true, 100, 110, 105, TradingCommand.Long)]
        [InlineData(false, true, 110, 100, 105, TradingCommand.Long)]
        [InlineData(false, true, 100, 110, 111, TradingCommand.Unknow)]
        [InlineData(true, true, 100, 110, 105, TradingCommand.Short)]
        [InlineData(true, true, 100, 110, 99, TradingCommand.Unknow)]
        [InlineData(false, false, 100, 110, 105, TradingCommand.Unknow)]
        public void IsMatchAnswersTheStrategyWithinRangeAB(bool aShort, bool aEnabled, int aA, int aB, int aCheck, TradingCommand aCommand)
        {
            // A and B bound the range in either order, so 110, 100 matches 105 just as 100, 110
            // does. A price outside the range, such as 111 or 99, answers Unknow, and a disabled
            // model answers Unknow even inside the range.
            var tModel = new StrategyInModel(aA, aB, 0m, 0m, aShort ? StrategyInModel.ShortInRangeAB : StrategyInModel.LongInRangeAB) { FunctionEnable = aEnabled };

            Assert.Equal(aCommand, tModel.IsMatch(aCheck));
        }

        // 如下單控制項：自清單取策略、啟用，逐筆報價以 IsMatch(價, 時間) 比對；K棒前一筆(120)不入K棒，K棒內尚不比對，收盤點起 103 在範圍內
        [Theory]
        [InlineData(StrategyIn.五分K高低點0905, "09:05", 0, 0, TradingCommand.Long, TradingCommand.Short)]
        [InlineData(StrategyIn.五分K高低點0905多, "09:05", 0, 0, TradingCommand.Long, TradingCommand.Unknow)]
        [InlineData(StrategyIn.五分K高低點0905空, "09:05", 0, 0, TradingCommand.Unknow, TradingCommand.Short)]
        [InlineData(StrategyIn.五分K高低點0905反, "09:05", 0, 0, TradingCommand.Short, TradingCommand.Long)]
        [InlineData(StrategyIn.小時K高低點1345, "13:45", 0, 0, TradingCommand.Long, TradingCommand.Short)]
        [InlineData(StrategyIn.五分K高低點0905, "09:05", 110, 90, TradingCommand.Unknow, TradingCommand.Unknow)]
        public void KHighLowStrategyAnswersAtTheRangeOfItsBar(StrategyIn aStrategy, string aEnd, int aA, int aB, TradingCommand aAtHigh, TradingCommand aAtLow)
        {
            StrategyInModel tModel = StrategyInModel.GetStrategisCollection().Single(x => x.StrategyName == aStrategy.ToString());
            tModel.FunctionEnable = true;
            tModel.ParameterA = aA;
            tModel.ParameterB = aB;
            // The bar runs from tEnd minus Frequency to tEnd, e.g. 09:00 to 09:05 for a
            // five-minute bar or 12:45 to 13:45 for an hour bar. Ticks one second apart probe each
            // edge.
            TimeSpan tEnd = TimeSpan.Parse(aEnd), tStart = tEnd - tModel.Frequency, tSecond = TimeSpan.FromSeconds(1);
            var tTicks = new[] { (tStart - tSecond, 120m), (tStart, 100m), (tStart + tSecond, 104m), (tEnd - tSecond, 97m), (tEnd, 103m), (tEnd + tSecond, 104m), (tEnd + tSecond, 97m) };

            TradingCommand tNone = TradingCommand.Unknow;
            // Inside the bar the high is 104 and the low 97, because the 120 tick falls just
            // before tStart. After tEnd, 104 gives aAtHigh and 97 gives aAtLow; these are swapped
            // for 反, one side is Unknow for 多 or 空, and both are Unknow once A and B are set to
            // 110 and 90.
            Assert.Equal(new[] { tNone, tNone, tNone, tNone, tNone, aAtHigh, aAtLow }, tTicks.Select(x => tModel.IsMatch(x.Item2, x.Item1)));
        }

        [Theory]
        [InlineData(StrategyIn.尾盤1325漲停價買進, TradingCommand.Long)]
        [InlineData(StrategyIn.尾盤1325跌停價賣出, TradingCommand.Short)]
        public void CloseStrategyAnswersFrom1325(StrategyIn aStrategy, TradingCommand aCommand)
        {
            StrategyInModel tModel = StrategyInModel.GetStrategisCollection().Single(x => x.StrategyName == aStrategy.ToString());
            tModel.FunctionEnable = true;

            // The answer changes between 13:24:59 and 13:25:00, with the same price 500 in both
            // calls.
            Assert.Equal((TradingCommand.Unknow, aCommand), (tModel.IsMatch(500m, new TimeSpan(13, 24, 59)), tModel.IsMatch(500m, new TimeSpan(13, 25, 0))));
        }

        [Theory]
        [InlineData(StrategyOut.時間平倉1310, 13, 10)]
        [InlineData(StrategyOut.時間平倉0430, 4, 30)]
        [InlineData(StrategyOut.時間平倉競價1325, 13, 25)]
        [InlineData(StrategyOut.五檔出場條件1, 0, 0)]
        public void StrategyOutTimeSpanIsReadFromTheName(StrategyOut aStrategy, int aHour, int aMinute)
        {
            // 1310, 0430 and 競價1325 become 13:10, 04:30 and 13:25, and an exit named without a
            // time yields TimeSpan.Zero.
            StrategyOutModel tModel = StrategyOutModel.GetStrategisCollection().Single(x => x.StrategyIndex == aStrategy);

            Assert.Equal(new TimeSpan(aHour, aMinute, 0), tModel.TimeSpan);
        }
    }
}
