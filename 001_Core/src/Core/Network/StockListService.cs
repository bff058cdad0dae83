/*
 * Fetches the list of stocks available to a user from a remote API: the request carries version,
 * user ID, timestamp and check code, and Send has the ApiService base return the reply as
 * ResponseJson with one id and name pair per stock.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Core
{
    /*
        傳送Json: 1.1版本
        {
           "version": "1.1",
           "userId": "F123456789",

           "timestamp": 1552634210784,
           "checkCode": "..."
        }

        註解：
        version: v1.1版本
        userId: 使用者身分證字號
        timestamp: UnixTimestamp時間
        checkCode: 確認碼

        
        接收傳輸Json: 1.1版本
        {
	        "version": "1.1",
	        "stockInfos": [{
		        "id": "0050",
		        "name": "元大台灣50"
	        }, {
		        "id": "0052",
		        "name": "富邦科技"
	        }],
            "errorMessage": "",
	        "statusCode": 200,
	        "timestamp": 1552634210784,
	        "checkCode": "..."
        }

        註解：
        version: v1.1版本
        stockInfos: 個股資訊
        errorMessage: 錯誤訊息(有時會拆解會用來判斷是否有錯誤)
        statusCode: 狀態碼
        timestamp: UnixTimestamp時間
        checkCode: 確認碼
     */
    public class StockListService : ApiService
    {
        #region ApiKeyCode

        override
        public string ApiName { get; } = "StockList";

        #endregion

        #region Constructor
        /// <summary>
        /// The base constructor receives the request and aIsCode before this body assigns
        /// RequestURL.
        /// </summary>
        public StockListService(StockListService.RequestJSON aRequestJSON, bool aIsCode)
            : base(aRequestJSON, aIsCode)
        {
            RequestURL = "https://auth-service.example/api/StockList?code=YOUR_FUNCTION_KEY";
        }
        #endregion

        public class RequestJSON : IRequestJson
        {
            /// <summary>
            /// Json.NET emits properties by ascending Order, giving version, userId, timestamp,
            /// checkCode; Required.Always rejects a null value when serializing.
            /// </summary>
            [JsonProperty(Order = 10, Required = Required.Always)]
            public string version { get; set; }
            [JsonProperty(Order = 20, Required = Required.Always)]
            public string userId { get; set; }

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
            /// Required here, unlike the optional day-trade list: a reply missing stockInfos, or
            /// with it null, throws during deserialization rather than yielding a null list.
            /// </summary>
            [JsonProperty(Order = 40, Required = Required.Always)]
            public List<StockInfo> stockInfos { get; set; }

            /// <summary>
            /// errorMessage is optional and may be null when the key is absent.
            /// </summary>
            [JsonProperty(Order = 80)]
            public string errorMessage { get; set; }
            [JsonProperty(Order = 90, Required = Required.Always)]
            public int statusCode { get; set; }
            [JsonProperty(Order = 100, Required = Required.Always)]
            public long timestamp { get; set; }
            [JsonProperty(Order = 110, Required = Required.Always)]
            public string checkCode { get; set; }
        }

        public class StockInfo
        {
            /// <summary>
            /// Each entry needs both id and name; one missing field rejects the whole reply.
            /// </summary>
            [JsonProperty(Order = 10, Required = Required.Always)]
            public string id { get; set; }
            [JsonProperty(Order = 20, Required = Required.Always)]
            public string name { get; set; }
        }

        /// <summary>
        /// Returns whatever the generic base Send produces for ResponseJson; no status or error
        /// checks happen here.
        /// </summary>
        public StockListService.ResponseJson Send()
        {
            return base.Send<StockListService.ResponseJson>();
        }
    }
}
