/*
 * Sends requests through the service classes to the server that ApiServerHost runs and checks the
 * parsed replies, where statusCode 0 marks success. The server is started from the constructor,
 * and the notify test also reads back what the server recorded.
 */
using Xunit;

namespace Core.Tests
{
    public class WebApiTests
    {
        public WebApiTests()
        {
            // xUnit builds a new instance for every test, so each test calls EnsureStarted before
            // it sends anything.
            ApiServerHost.EnsureStarted();
        }

        [Fact]
        public void StockListReturnsTheServersStocks()
        {
            StockListService.ResponseJson tResponse = new StockListService(new StockListService.RequestJSON { userId = "A123456789", version = "1.0" }, true).Send();

            Assert.Equal(0, tResponse.statusCode);
            Assert.Contains(tResponse.stockInfos, x => x.id == "0050" && x.name == "元大台灣50");
        }

        [Fact]
        public void FutureListReturnsTheServersFuturesAndOptions()
        {
            FutureListService.ResponseJson tResponse = new FutureListService(new FutureListService.RequestJSON { userId = "A123456789", version = "1.0" }, true).Send();

            Assert.Equal(0, tResponse.statusCode);
            // The expected futures id is MTX plus OrderService.CurrentMonth(), so it follows the
            // month in which the tests run.
            Assert.Contains(tResponse.futureInfos, x => x.id == "MTX" + OrderService.CurrentMonth());
            Assert.Contains(tResponse.optionInfos, x => x.id.StartsWith("TXO"));
        }

        [Fact]
        public void DayTradeListGivesEachStockItsDayTradingType()
        {
            // The list must be fetched first; the queries then map 0050, 2303 and 2317 to the
            // three day-trading types.
            QueryService.UpdateDayTradeList();

            Assert.Equal(DayTradingType.Available, QueryService.QueryDayTradingType("0050"));
            Assert.Equal(DayTradingType.BuyThanSell, QueryService.QueryDayTradingType("2303"));
            Assert.Equal(DayTradingType.Unavailable, QueryService.QueryDayTradingType("2317"));
        }

        [Fact]
        public void DeviceSettingReturnsTheDevicesSetting()
        {
            // The reply for this device name carries the user id and the notification flag.
            DeviceSettingService.ResponseJson tResponse = new DeviceSettingService(new DeviceSettingService.RequestJSON { deviceName = "GALRINIX-PC01", version = "1.2" }, true).Send();

            Assert.Equal(0, tResponse.statusCode);
            Assert.Equal("A123456789", tResponse.userId);
            Assert.True(tResponse.notificationDisabled);
        }

        [Fact]
        public void LineNotifyDeliversTheMessage()
        {
            LineNotifyService.ResponseJson tResponse = new LineNotifyService(new LineNotifyService.RequestJSON { version = "1.0", courseId = "G1", message = "台積電 市價買進 1 張", notificationDisabled = true }, true)
                .Send<LineNotifyService.ResponseJson>();

            Assert.Equal(0, tResponse.statusCode);
            // The server keeps each delivered message, so the test can check that courseId and
            // message arrived unchanged.
            Assert.Contains(ApiServerHost.iServer.LineMessages, x => (string)x["courseId"] == "G1" && (string)x["message"] == "台積電 市價買進 1 張");
        }

        [Fact]
        public void AppAuthV2RefusesTheLicenceSoLoginStops()
        {
            AppAuthV2Service.ResponseJson tResponse = new AppAuthV2Service(new AppAuthV2Service.RequestJSON { userId = "A123456789", version = "1.0.0.0" }, true)
                .Send<AppAuthV2Service.ResponseJson>();

            // LoginViewModel.LoginTimeHandle: statusCode != 0 → throw new TradingResponse(errorMessage, statusCode) → 登入失敗
            Assert.NotEqual(0, tResponse.statusCode);
            // A refusal comes with an error message and no expiry date.
            Assert.False(string.IsNullOrEmpty(tResponse.errorMessage));
            Assert.Null(tResponse.expiredDate);
        }
    }
}
