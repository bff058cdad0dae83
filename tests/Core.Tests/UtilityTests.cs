/*
 * Exercises the shared helpers: trading-shift and time-window checks, tick and text date parsing,
 * unit conversion, licence feature parsing and matching, account lookup by product type, margin
 * names and ThinProduct equality. Each test calls static members or instance methods with fixed
 * inputs. The exceptions are the cases whose expected value depends on today's date or the current
 * clock.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace Core.Tests
{
    public class UtilityTests
    {
        [Theory]
        [InlineData("08:45:00", TradingShift.OFF)]
        [InlineData("08:45:01", TradingShift.AM)]
        [InlineData("13:45:00", TradingShift.AM)]
        [InlineData("15:00:00", TradingShift.OFF)]
        [InlineData("15:00:01", TradingShift.PM)]
        [InlineData("05:00:00", TradingShift.PM)]
        [InlineData("05:00:01", TradingShift.OFF)]
        public void IsTradingTimeSplitsTheFuturesDayIntoShifts(string aTime, TradingShift aShift)
        {
            // Shift starts are exclusive and ends inclusive. AM runs from just after 08:45:00
            // through 13:45:00, and PM from just after 15:00:00 through 05:00:00, wrapping past
            // midnight. The times between are OFF.
            Assert.Equal(aShift, TradingTime.IsTradingTime(DateTime.Today.Add(TimeSpan.Parse(aTime))));
        }

        [Fact]
        public void IsTimeBetweenLeavesOutBothEnds()
        {
            var tStart = new TimeSpan(8, 45, 0);
            var tEnd = new TimeSpan(9, 0, 0);
            // Both bounds are excluded, so 08:45 and 09:00 fall outside an 08:45–09:00 window
            // while 08:50 falls inside.
            Assert.Equal((false, true, false), (TradingTime.IsTimeBetween(tStart, tStart, tEnd), TradingTime.IsTimeBetween(new TimeSpan(8, 50, 0), tStart, tEnd), TradingTime.IsTimeBetween(tEnd, tStart, tEnd)));
        }

        [Fact]
        public void TickTimeAndDateTextBecomeDateTimes()
        {
            // The date is a yyyyMMdd number and the time an HHmmss number, so 93005 is 09:30:05
            // and 5 is 00:00:05. The third argument 123456 becomes 123 milliseconds.
            Assert.Equal(new DateTime(2024, 1, 5, 9, 30, 5, 123), Utility.TickTime2Date(20240105, 93005, 123456));
            Assert.Equal(new DateTime(2024, 1, 5, 0, 0, 5), Utility.TickTime2Date(20240105, 5));
            Assert.Equal(new DateTime(2024, 1, 5, 9, 30, 5), TCommonUtility.ParseDateTime("20240105", "093005"));
            Assert.Equal(new DateTime(2024, 1, 5), TCommonUtility.ParseDateTime("20240105"));
            // An empty date falls back to today. Date text not in yyyyMMdd form, such as
            // 2024-01-05, yields the current time, hence the one-minute window.
            Assert.Equal(DateTime.Today.AddHours(9).AddMinutes(30).AddSeconds(5), TCommonUtility.ParseDateTime("", "093005"));
            Assert.InRange(TCommonUtility.ParseDateTime("2024-01-05"), DateTime.Now.AddMinutes(-1), DateTime.Now);
        }

        [Theory]
        [InlineData(5, 21, TradeUnit.萬, TradeUnit.千, 11)]
        [InlineData(10, 21, TradeUnit.千, TradeUnit.萬, 4)]
        [InlineData(7, 21, TradeUnit.張數, TradeUnit.萬, 7)]
        public void UnitConverterRoundsBetweenLotsAndTenThousands(int aQty, int aPrice, TradeUnit aCurrent, TradeUnit aPost, int aResult)
        {
            // From the cases at price 21: 5 萬 becomes 11 千, 10 千 becomes 4 萬, and 7 張數 stays 7
            // when asked for 萬.
            Assert.Equal(aResult, Utility.UnitConverter(aQty, aPrice, aCurrent, aPost));
        }

        [Fact]
        public void FeaturesParseFromTheLicenceTextAndAllContainsEveryFeature()
        {
            // The licence text splits on dashes and keeps known names in order. Bogus and None are
            // dropped, and null gives an empty list.
            List<AppFeature> tFeatures = UtilityFeature.ParseAppFeatureList("Best5-Bogus-Tick2File-None");
            Assert.Equal(new[] { AppFeature.Best5, AppFeature.Tick2File }, tFeatures);
            Assert.Empty(UtilityFeature.ParseAppFeatureList(null));
            Assert.True(UtilityFeature.FeatureContains(tFeatures, AppFeature.Tick2File));
            Assert.False(UtilityFeature.FeatureContains(tFeatures, AppFeature.ZeroMQ));
            // All in the list matches any asked feature, while a null list matches nothing.
            Assert.True(UtilityFeature.FeatureContains(new List<AppFeature> { AppFeature.All }, AppFeature.ZeroMQ));
            Assert.False(UtilityFeature.FeatureContains(null, AppFeature.Best5));
        }

        [Fact]
        public void AccountIsChosenByProductType()
        {
            var tFuture = new AccountDetail { AccountNo = "F1", ProductType = ProductType.期貨 };
            var tAccounts = new List<AccountDetail> { new AccountDetail { AccountNo = "S1", ProductType = ProductType.股票 }, tFuture, new AccountDetail { AccountNo = "F1", ProductType = ProductType.期貨 } };

            // The first account of the asked type is returned by reference, even though a later
            // entry has the same number. No match gives null.
            Assert.Same(tFuture, AccountDetail.GetAccountByType(tAccounts, ProductType.期貨));
            Assert.Null(AccountDetail.GetAccountByType(tAccounts, ProductType.海期));
        }

        [Theory]
        [InlineData(ProductType.股票, Margin.None, "")]
        [InlineData(ProductType.股票, Margin.MarginTrading, "資買")]
        [InlineData(ProductType.股票, Margin.ShortSelling, "券賣")]
        [InlineData(ProductType.股票, Margin.MarginDayTrade, "資券沖")]
        [InlineData(ProductType.期貨, Margin.MarginTrading, "")]
        public void MarginNamesAreGivenForStocksOnly(ProductType aType, Margin aMargin, string aName)
        {
            // Only stock products get a margin name, and Margin.None maps to an empty string. A
            // futures product gets an empty string even with MarginTrading.
            Assert.Equal(aName, ThinProduct.GetMarginString(new ThinProduct { StockId = "2330", ProductType = aType, Margin = aMargin }));
        }

        [Fact]
        public void ProductsAreEqualByIdAndMargin()
        {
            var tProduct = new ThinProduct { DisplayName = "台積電", StockId = "2330", ProductType = ProductType.股票, Margin = Margin.MarginTrading };

            // Equality uses StockId and Margin only. DisplayName is ignored, and a TradingProduct
            // with the same pair compares equal. A default Margin or a different id breaks
            // equality, and a string is not equal.
            Assert.True(tProduct.Equals((object)new TradingProduct { StockId = "2330", Margin = Margin.MarginTrading }));
            Assert.False(tProduct.Equals(new ThinProduct { DisplayName = "台積電", StockId = "2330" }));
            Assert.False(tProduct.Equals(new ThinProduct { StockId = "2317", Margin = Margin.MarginTrading }));
            Assert.False(tProduct.Equals("2330"));
            // The HashSet lookup with a different DisplayName succeeds only if GetHashCode agrees
            // with this equality.
            Assert.Contains(new ThinProduct { DisplayName = "TSMC", StockId = "2330", Margin = Margin.MarginTrading }, new HashSet<ThinProduct> { tProduct });
        }
    }
}
