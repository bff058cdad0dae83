/*
 * Posts a message tied to a course id. The constructor passes the request to ApiService and builds
 * the endpoint from ApiName, and Send returns the typed reply. Every request member is marked
 * Required.Always. The reply carries only version, status code, timestamp and check code, plus an
 * optional error message.
 */
using Newtonsoft.Json;

namespace Core
{
    public class LineNotifyService : ApiService
    {
        //override ApiName
        public override string ApiName { get; } = "LineNotify";

        //Constructor
        public LineNotifyService(RequestJSON aRequestJSON, bool aIsCode) : base(aRequestJSON, aIsCode)
        {
            RequestURL = @"https://api-host.example/api/" + ApiName + "?code=YOUR_FUNCTION_KEY";
        }

        public LineNotifyService.ResponseJson Send()
        {
            return base.Send<LineNotifyService.ResponseJson>();
        }

        //Nested classes to support JSON: Request
        public class RequestJSON : IRequestJson
        {
            [JsonProperty(Required = Required.Always, Order = 10)]
            public string version { get; set; }
            [JsonProperty(Required = Required.Always, Order = 20)]
            public string courseId { get; set; }
            [JsonProperty(Required = Required.Always, Order = 30)]
            public string message { get; set; }
            /// <summary>
            /// A plain bool is always written, so it goes out as false when the caller never sets
            /// it.
            /// </summary>
            [JsonProperty(Required = Required.Always, Order = 40)]
            public bool notificationDisabled { get; set; }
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
            /// <summary>
            /// The only optional reply member; it stays null when the reply leaves it out.
            /// </summary>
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
