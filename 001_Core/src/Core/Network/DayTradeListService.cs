/*
 * Fetches the day-trade stock list from a remote API: a RequestJSON with version, user ID,
 * timestamp and check code is handed to the ApiService base, and Send asks the base to return the
 * reply deserialized as ResponseJson, whose entries carry a stock id, name and trade type.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Core
{
    /*
    接收傳輸Json: 1.1版本
    {
	    "version": "1.1",
	    "dayTradeInfo": [{
		        "id": "2303",
		        "name": "聯電",
		        "tradeType": "現3沖10"
	        }
        ],
        "errorMessage": "",
        "statusCode": 200,
        "timestamp": 1552557619804,
        "checkCode": "..."
    }

    註解：
    version: v1.1版本
    dayTradeInfo: 當沖股票資訊
    errorMessage: 錯誤訊息(有時會拆解會用來判斷是否有錯誤)
    statusCode: 狀態碼
    timestamp: UnixTimestamp時間
    checkCode: 確認碼
    */
    public class DayTradeListService : ApiService
    {
        #region ApiKeyCode

        override
        public string ApiName { get; } = "DayTradeList";

        #endregion

        #region Constructor
        /// <summary>
        /// The base constructor runs before this body, so RequestURL is set only after ApiService
        /// has received the request and aIsCode.
        /// </summary>
        public DayTradeListService(DayTradeListService.RequestJSON aRequestJSON, bool aIsCode)
            : base(aRequestJSON, aIsCode)
        {
            RequestURL = "https://auth-service.example/api/DayTradeList?code=YOUR_FUNCTION_KEY";

        }
        #endregion

        public class RequestJSON : IRequestJson
        {
            /// <summary>
            /// Json.NET writes properties in ascending Order, so the request keys come out as
            /// version, userId, timestamp, checkCode; Required.Always makes a null value fail
            /// serialization.
            /// </summary>
            [JsonProperty(Order = 10, Required = Required.Always)]
            public string version { get; set; }
            [JsonProperty(Order = 20, Required = Required.Always)]
            public string userId { get; set; }

            // Auto
            [JsonProperty(Order = 100, Required = Required.Always)]
            public long timestamp { get; set; }
            [JsonProperty(Order = 110, Required = Required.Always)]
            public string checkCode { get; set; }
        }

        public class ResponseJson : IResponseJson
        {
            [JsonProperty(Order = 10, Required = Required.Always)]
            public string version { get; set; }
            /// <summary>
            /// Not required: a reply without this key deserializes with a null list, so callers
            /// must check before iterating.
            /// </summary>
            [JsonProperty(Order = 40)]
            public List<DayTradeInfo> dayTradeInfo { get; set; }

            [JsonProperty(Order = 80)]
            public string errorMessage { get; set; }
            /// <summary>
            /// statusCode, timestamp and checkCode must be present and non-null in every reply or
            /// deserialization throws.
            /// </summary>
            [JsonProperty(Order = 90, Required = Required.Always)]
            public int statusCode { get; set; }
            [JsonProperty(Order = 100, Required = Required.Always)]
            public long timestamp { get; set; }
            [JsonProperty(Order = 110, Required = Required.Always)]
            public string checkCode { get; set; }
        }

        public class DayTradeInfo
        {
            [JsonProperty(Order = 10, Required = Required.Always)]
            public string id { get; set; }
            [JsonProperty(Order = 20, Required = Required.Always)]
            public string name { get; set; }
            [JsonProperty(Order = 30, Required = Required.Always)]
            public string tradeType { get; set; }

        }
        public DayTradeListService.ResponseJson Send()
        {
            return base.Send<DayTradeListService.ResponseJson>();
        }
    }
}
