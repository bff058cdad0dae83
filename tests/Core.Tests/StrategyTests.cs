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
            var tModel = new StrategyInModel(aA, aB, 0m, 0m, aShort ? StrategyInModel.ShortInRangeAB : StrategyInModel.LongInRangeAB) { FunctionEnable = aEnabled };

            Assert.Equal(aCommand, tModel.IsMatch(aCheck));
        }

        [Theory]
        [InlineData(StrategyOut.時間平倉1310, 13, 10)]
        [InlineData(StrategyOut.時間平倉0430, 4, 30)]
        [InlineData(StrategyOut.時間平倉競價1325, 13, 25)]
        [InlineData(StrategyOut.五檔出場條件1, 0, 0)]
        public void StrategyOutTimeSpanIsReadFromTheName(StrategyOut aStrategy, int aHour, int aMinute)
        {
            StrategyOutModel tModel = StrategyOutModel.GetStrategisCollection().Single(x => x.StrategyIndex == aStrategy);

            Assert.Equal(new TimeSpan(aHour, aMinute, 0), tModel.TimeSpan);
        }
    }
}
