/*
 * Fetches a list of futures and options. The constructor hands the request to ApiService and
 * builds the endpoint from ApiName, and Send returns the reply deserialized into ResponseJson. The
 * request's version, user id, timestamp and check code are all required. The reply holds two
 * optional lists of id/name pairs plus status fields, and its Required.Always members make
 * Newtonsoft throw when they are absent.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Core
{
    public class FutureListService : ApiService
    {
        //override ApiName
        public override string ApiName { get; } = "FutureList";

        //Constructor
        public FutureListService(RequestJSON aRequestJSON, bool aIsCode) : base(aRequestJSON, aIsCode)
        {
            // ApiName is "FutureList", so this path segment follows any change to that property.
            RequestURL = @"https://api-host.example/api/" + this.ApiName + "?code=YOUR_FUNCTION_KEY";
        }

        public FutureListService.ResponseJson Send()
        {
            return base.Send<FutureListService.ResponseJson>();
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
            /// <summary>
            /// Neither list is required, so either may be null when the reply leaves it out; check
            /// before iterating.
            /// </summary>
            [JsonProperty(Order = 40)]
            public List<FutureListService.FutureInfo> futureInfos { get; set; }
            [JsonProperty(Order = 50)]
            public List<FutureListService.OptionInfo> optionInfos { get; set; }
            [JsonProperty(Order = 80)]
            public string errorMessage { get; set; }
            [JsonProperty(Required = Required.Always, Order = 90)]
            public int statusCode { get; set; }
            [JsonProperty(Required = Required.Always, Order = 100)]
            public long timestamp { get; set; }
            [JsonProperty(Required = Required.Always, Order = 110)]
            public string checkCode { get; set; }
        }

        /// <summary>
        /// Each entry must carry both id and name, so one incomplete entry makes the whole reply
        /// fail to deserialize.
        /// </summary>
        public class FutureInfo
        {
            [JsonProperty(Required = Required.Always, Order = 10)]
            public string id { get; set; }
            [JsonProperty(Required = Required.Always, Order = 20)]
            public string name { get; set; }
        }

        /// <summary>
        /// Adds no members, so options share the futures' JSON shape while staying a separate type
        /// in optionInfos.
        /// </summary>
        public class OptionInfo : FutureInfo
        {
        }
    }
}
