/*
 * Posts a request object as JSON to a web API and turns the reply into a typed response. A
 * subclass names the call through ApiName and sets RequestURL. The constructor may first stamp the
 * request with a millisecond UTC timestamp and a SHA-256 check code. Send serializes the request
 * again, so the body carries a code computed over its own other fields. All instances share one
 * HttpClient and one serializer that leaves out null properties.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace Core
{
    /// <summary>
    /// 廠商 Web API 的共用呼叫：以 JSON POST 請求並解回應
    /// 環境變數 GALRINIX_API_HOST (例 http://127.0.0.1:5080) 有值時，取代網址的通訊協定與主機
    /// </summary>
    public abstract class ApiService
    {
        private static Logger iLogger = LogManager.GetCurrentClassLogger();

        private static readonly HttpClient iHttpClient = new HttpClient();

        public static JsonSerializer iJsonSerializer = JsonSerializer.Create(new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

        public const string API_HOST_SETTING = "GALRINIX_API_HOST";

        public abstract string ApiName { get; }

        public string RequestURL { get; set; }

        private IRequestJson iRequest;

        public ApiService(IRequestJson aRequest, bool aIsCode)
        {
            iRequest = aRequest;
            if (aIsCode)
            {
                // 以 UnixTimestamp 與請求內容產生確認碼
                iRequest.timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // Blanked before hashing so the hash covers every other field; an empty string,
                // unlike null, is still written by the serializer, so checkCode appears in the
                // hashed JSON.
                iRequest.checkCode = string.Empty;
                string tContent = JToken.FromObject(iRequest, iJsonSerializer).ToString(Formatting.None);
                using (SHA256 tSha = SHA256.Create())
                {
                    iRequest.checkCode = BitConverter.ToString(tSha.ComputeHash(Encoding.UTF8.GetBytes(tContent))).Replace("-", string.Empty);
                }
            }
        }

        public T Send<T>() where T : IResponseJson
        {
            string tUrl = RequestURL;
            string tHost = Environment.GetEnvironmentVariable(API_HOST_SETTING);
            if (!string.IsNullOrWhiteSpace(tHost))
            {
                Uri tUri = new Uri(RequestURL);
                // Only the path and query of RequestURL are kept, so RequestURL must be an
                // absolute URL; trimming the host's trailing slash leaves a single slash at the
                // join.
                tUrl = tHost.TrimEnd('/') + tUri.PathAndQuery;
            }

            string tRequestText = JToken.FromObject(iRequest, iJsonSerializer).ToString(Formatting.None);
            using (StringContent tContent = new StringContent(tRequestText, Encoding.UTF8, "application/json"))
            {
                // Waiting on .Result blocks the caller; the status code is only logged, so an
                // error reply is still deserialized into T.
                HttpResponseMessage tResponse = iHttpClient.PostAsync(tUrl, tContent).Result;
                string tResponseText = tResponse.Content.ReadAsStringAsync().Result;
                iLogger.Debug($"{ApiName} {(int)tResponse.StatusCode} {tResponseText}");
                return JsonConvert.DeserializeObject<T>(tResponseText);
            }
        }
    }
}
