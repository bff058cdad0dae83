/*
 * Fetches settings for a named device from a remote API: the request carries version, device name,
 * timestamp and check code, and Send has the ApiService base return the reply as ResponseJson.
 */
using Newtonsoft.Json;

namespace Core
{
    /*
    接收傳輸Json: 1.2版本
    {
        "version": "1.2",
        "statusCode": 200,
        "notificationDisabled": true
    }
     */
    public class DeviceSettingService : ApiService
    {
        #region ApiKeyCode

        override
        public string ApiName { get; } = "DeviceSetting";

        #endregion

        #region Constructor
        public DeviceSettingService(DeviceSettingService.RequestJSON aRequestJSON, bool aIsCode)
            : base(aRequestJSON, aIsCode)
        {
            // Set after the base constructor has already received the request, so the endpoint is
            // the same for every instance.
            RequestURL = "https://auth-service.example/api/GetDeviceSetting?code=YOUR_FUNCTION_KEY";
        }
        #endregion

        public class RequestJSON : IRequestJson
        {
            [JsonProperty(Order = 10, Required = Required.Always)]
            public string version { get; set; }
            [JsonProperty(Order = 20, Required = Required.Always)]
            public string deviceName { get; set; }

            /// <summary>
            /// Order 100 and 110 keep timestamp and checkCode after the device fields in the
            /// serialized request.
            /// </summary>
            [JsonProperty(Order = 100, Required = Required.Always)]
            public long timestamp { get; set; }
            [JsonProperty(Order = 110, Required = Required.Always)]
            public string checkCode { get; set; }
        }

        public class ResponseJson : IResponseJson
        {
            /// <summary>
            /// Only version, statusCode, timestamp and checkCode are required; a reply may omit
            /// every other member.
            /// </summary>
            [JsonProperty(Order = 10, Required = Required.Always)]
            public string version { get; set; }
            // Optional

            [JsonProperty(Order = 20)]
            public string userId { get; set; }
            /// <summary>
            /// expiredDate stays a raw string; no date parsing happens here.
            /// </summary>
            [JsonProperty(Order = 30)]
            public string expiredDate { get; set; }
            /// <summary>
            /// Absent booleans deserialize as false, so a missing key cannot be told apart from an
            /// explicit false.
            /// </summary>
            [JsonProperty(Order = 50)]
            public bool signalRSupported { get; set; }
            [JsonProperty(Order = 60)]
            public bool notificationDisabled { get; set; }
            [JsonProperty(Order = 70)]
            public string lineGroups { get; set; }

            [JsonProperty(Order = 80)]
            public string errorMessage { get; set; }
            [JsonProperty(Order = 90, Required = Required.Always)]
            public int statusCode { get; set; }
            [JsonProperty(Order = 100, Required = Required.Always)]
            public long timestamp { get; set; }
            [JsonProperty(Order = 110, Required = Required.Always)]
            public string checkCode { get; set; }

        }

        public DeviceSettingService.ResponseJson Send()
        {
            return base.Send<DeviceSettingService.ResponseJson>();
        }
    }
}
