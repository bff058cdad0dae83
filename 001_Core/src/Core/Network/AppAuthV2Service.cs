/*
 * Wraps one API call: the constructor hands the request object and flag to ApiService and sets the
 * endpoint address, and Send asks the base's generic Send for a reply typed as this class's
 * ResponseJson. The nested classes set the JSON shape through Newtonsoft attributes:
 * Required.Always makes Newtonsoft throw when such a member is missing or null, and Order fixes
 * the order in which properties are written.
 */
using Newtonsoft.Json;

namespace Core
{
    public class AppAuthV2Service : ApiService
    {
        public override string ApiName { get; } = "AppAuthV2";

        //Constructor
        public AppAuthV2Service(RequestJSON aRequestJSON, bool aIsCode) : base(aRequestJSON, aIsCode)
        {
            // The address is written out in full rather than built from ApiName, so changing
            // ApiName leaves this endpoint as it is.
            RequestURL = @"https://api-host.example/api/AppAuthV2?code=YOUR_FUNCTION_KEY";
        }

        /// <summary>
        /// Narrows the base's generic Send to this service's response type, so callers get typed
        /// fields without a cast.
        /// </summary>
        public AppAuthV2Service.ResponseJson Send()
        {
            return base.Send<AppAuthV2Service.ResponseJson>();
        }

        //Nested classes to support JSON: Request
        public class RequestJSON : IRequestJson
        {
            [JsonProperty(Required = Required.Always, Order = 10)]
            public string version { get; set; }
            [JsonProperty(Required = Required.Always, Order = 20)]
            public string userId { get; set; }
            [JsonProperty(Required = Required.Always, Order = 100)]
            public long timestamp { get; set; }
            [JsonProperty(Required = Required.Always, Order = 110)]
            public string checkCode { get; set; }
        }

        //Nested classes to support JSON: Response
        public class ResponseJson : IResponseJson
        {
            [JsonProperty(Required = Required.Always, Order = 10)]
            public string version { get; set; }
            [JsonProperty(Required = Required.Always, Order = 20)]
            public string userId { get; set; }
            /// <summary>
            /// expiredDate, features and greeting have no Required setting, so a reply without them
            /// still deserializes and they stay null.
            /// </summary>
            [JsonProperty(Order = 30)]
            public string expiredDate { get; set; }
            [JsonProperty(Order = 40)]
            public string features { get; set; }
            [JsonProperty(Order = 50)]
            public string greeting { get; set; }
            [JsonProperty(Order = 80)]
            public string errorMessage { get; set; }
            [JsonProperty(Required = Required.Always, Order = 90)]
            public int statusCode { get; set; }
            [JsonProperty(Required = Required.Always, Order = 100)]
            public long timestamp { get; set; }
            [JsonProperty(Required = Required.Always, Order = 110)]
            public string checkCode { get; set; }
        }
    }
}
