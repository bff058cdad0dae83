/*
 * Checks the per-user settings stored under the test app-data root. ReadUIConfig writes a default
 * file for a user it has not seen. WriteUIConfig stores changes that a later read returns, and a
 * second user's settings stay separate. The last test saves a custom product list and checks the
 * query list that InitQueryStocks builds from it.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Core.Tests
{
    public class SettingsStoreTests
    {
        [Fact]
        public void ReadUIConfigWritesDefaultForNewUserAndReadsBackWhatWasWritten()
        {
            // Every settings path below is built from this root, which keeps the test's files
            // under the test folder.
            Assert.StartsWith(TestEnvironment.iAppDataRoot, Encrypt.GetAppDataPath());

            UIConfig tDefault = UIConfigUtility.ReadUIConfig("A100000001");
            Assert.Equal(StrategyOut.時間平倉1310, tDefault.DefultStrategyOut);
            // The file name is the SmallHash of the user id plus _UICONFIG.dat.
            Assert.True(File.Exists(Path.Combine(Encrypt.GetAppDataPath(), Encrypt.SmallHash("A100000001") + "_UICONFIG.dat")));

            tDefault.DayTradeAlert = true;
            tDefault.DefultStrategyOut = StrategyOut.時間平倉1250;
            // ShiftOption stored for Broker.Sino futures reads back as a take-profit of 1.00.
            tDefault.BrokerConf.ConfigDictionary[BrokerConf.GetCode(Broker.Sino, ProductType.期貨)] = BrokerConf.ShiftOption;
            UIConfigUtility.WriteUIConfig("A100000001", tDefault);

            UIConfig tRead = UIConfigUtility.ReadUIConfig("A100000001");
            Assert.True(tRead.DayTradeAlert);
            Assert.Equal(StrategyOut.時間平倉1250, tRead.DefultStrategyOut);
            Assert.Equal(1.00m, tRead.BrokerConf.GetTradeShiftConf(Broker.Sino, ProductType.期貨).TakeProfit.Value);
            // Another user still gets a default with DayTradeAlert off.
            Assert.False(UIConfigUtility.ReadUIConfig("A100000002").DayTradeAlert);
        }

        [Fact]
        public void InitQueryStocksGivesEachCustomProductOnceTrimmedThenTheAutomaticEntries()
        {
            // Lines are trimmed, so the padded 2303 comes back bare. Automatic entries follow the
            // custom ones, starting with MTX for the current month.
            Encrypt.SaveStringToFile("自定義商品列表", "2330\n 2303 \nTXFB6");

            Assert.Equal(new[] { "2330", "2303", "TXFB6", "MTX" + OrderService.CurrentMonth() }, OrderService.InitQueryStocks().Take(4));
        }
    }
}
