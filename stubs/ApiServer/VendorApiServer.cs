// Stand-in of the vendor's web API (not the vendor's code): a small HTTP server on 127.0.0.1 that answers
// the program's web API clients (ApiService and its services) at /api/StockList, /api/FutureList,
// /api/DayTradeList, /api/GetDeviceSetting, /api/LineNotify and /api/AppAuthV2, from the data files in
// data/ (copied beside it as ApiServerData/*.json); FutureList's futures and options are those of the day it
// answers, in the program's own ids (TX{MM}, MTX{MM}). LineNotify keeps the messages it was sent
// (GET /api/LineNotify lists them). AppAuthV2 is the licence server: it always refuses.
// Start: dotnet run --project stubs/ApiServer -- <port>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace ApiServer
{
    public class VendorApiServer : IDisposable
    {
        #region Field

        private readonly HttpListener iListener = new HttpListener();

        private readonly string iDataFolder = Path.Combine(Path.GetDirectoryName(typeof(VendorApiServer).Assembly.Location), "ApiServerData");

        private readonly List<JsonObject> iLineMessages = new List<JsonObject>();

        private static readonly JsonSerializerOptions iJsonOptions = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public string BaseAddress { get; }

        #endregion

        #region Method

        public static void Main(string[] aArgs)
        {
            int tPort = aArgs.Length > 0 ? int.Parse(aArgs[0]) : 5080;
            using (VendorApiServer tServer = new VendorApiServer(tPort))
            {
                Console.WriteLine($"Vendor web API stand-in listening on {tServer.BaseAddress}");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public VendorApiServer(int aPort)
        {
            BaseAddress = $"http://127.0.0.1:{aPort}";
            iListener.Prefixes.Add(BaseAddress + "/api/");
            iListener.Start();
            Task.Run(Listen);
        }

        /// <summary>
        /// LineNotify 收到的訊息 (courseId, message, notificationDisabled, receivedTime)
        /// </summary>
        public List<JsonObject> LineMessages
        {
            get { lock (iLineMessages) { return iLineMessages.ConvertAll(x => (JsonObject)x.DeepClone()); } }
        }

        private async Task Listen()
        {
            while (iListener.IsListening)
            {
                HttpListenerContext tContext;
                try
                {
                    tContext = await iListener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Answer(tContext));
            }
        }

        private void Answer(HttpListenerContext aContext)
        {
            string tApiName = aContext.Request.Url.AbsolutePath.TrimEnd('/');
            tApiName = tApiName.Substring(tApiName.LastIndexOf('/') + 1);
            JsonNode tAnswer;
            try
            {
                if (aContext.Request.HttpMethod == "GET" && tApiName == "LineNotify")
                {
                    tAnswer = new JsonArray(LineMessages.ToArray());
                }
                else
                {
                    string tBody = new StreamReader(aContext.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    tAnswer = Respond(tApiName, JsonNode.Parse(tBody).AsObject());
                }
            }
            catch (Exception ex)
            {
                tAnswer = Response(null, 500, $"請求處理失敗：{ex.Message}");
            }

            byte[] tBytes = Encoding.UTF8.GetBytes(tAnswer.ToJsonString(iJsonOptions));
            aContext.Response.ContentType = "application/json; charset=utf-8";
            aContext.Response.ContentLength64 = tBytes.Length;
            aContext.Response.OutputStream.Write(tBytes, 0, tBytes.Length);
            aContext.Response.Close();
        }

        private JsonObject Respond(string aApiName, JsonObject aRequest)
        {
            string tVersion = (string)aRequest["version"];
            JsonObject tResponse;
            switch (aApiName)
            {
                case "StockList":
                    tResponse = Response(tVersion, 0, string.Empty);
                    tResponse["stockInfos"] = ReadData(aApiName);
                    break;
                case "FutureList":
                    // 依回答當日：期貨為近月(當月第三個星期三結算後換下個月)與次月，代號用程式的 TX{MM}、MTX{MM}；
                    // 選擇權為近月台指選擇權(買權月份碼 A-L，賣權 M-X，加年份末碼)，與群益替身的商品表相同
                    DateTime tSettle = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 15);
                    while (tSettle.DayOfWeek != DayOfWeek.Wednesday)
                    {
                        tSettle = tSettle.AddDays(1);
                    }
                    DateTime tNear = DateTime.Today <= tSettle ? DateTime.Today : DateTime.Today.AddMonths(1);
                    JsonArray tFutures = new JsonArray(), tOptions = new JsonArray();
                    foreach (string tMonth in new[] { tNear.ToString("MM"), tNear.AddMonths(1).ToString("MM") })
                    {
                        tFutures.Add(Info("TX" + tMonth, "台指期" + tMonth));
                        tFutures.Add(Info("MTX" + tMonth, "小型台指" + tMonth));
                    }
                    foreach (int tStrike in new[] { 17900, 18000, 18100 })
                    {
                        tOptions.Add(Info($"TXO{tStrike}{(char)('A' + tNear.Month - 1)}{tNear.Year % 10}", $"台選{tNear:MM} {tStrike} 買權"));
                        tOptions.Add(Info($"TXO{tStrike}{(char)('M' + tNear.Month - 1)}{tNear.Year % 10}", $"台選{tNear:MM} {tStrike} 賣權"));
                    }
                    tResponse = Response(tVersion, 0, string.Empty);
                    tResponse["futureInfos"] = tFutures;
                    tResponse["optionInfos"] = tOptions;
                    break;
                case "DayTradeList":
                    tResponse = Response(tVersion, 0, string.Empty);
                    tResponse["dayTradeInfo"] = ReadData(aApiName);
                    break;
                case "GetDeviceSetting":
                    string tDeviceName = (string)aRequest["deviceName"];
                    JsonNode tDevice = null;
                    foreach (JsonNode tItem in ReadData(aApiName).AsArray())
                    {
                        if ((string)tItem["deviceName"] == tDeviceName)
                        {
                            tDevice = tItem;
                        }
                    }

                    if (tDevice == null)
                    {
                        tResponse = Response(tVersion, 404, $"查無裝置{tDeviceName}的設定");
                        break;
                    }

                    tResponse = Response(tVersion, 0, string.Empty);
                    foreach (string tKey in new[] { "userId", "expiredDate", "signalRSupported", "notificationDisabled", "lineGroups" })
                    {
                        tResponse[tKey] = tDevice[tKey]?.DeepClone();
                    }
                    break;
                case "LineNotify":
                    lock (iLineMessages)
                    {
                        iLineMessages.Add(new JsonObject
                        {
                            ["courseId"] = (string)aRequest["courseId"],
                            ["message"] = (string)aRequest["message"],
                            ["notificationDisabled"] = (bool)aRequest["notificationDisabled"],
                            ["receivedTime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                        });
                    }
                    tResponse = Response(tVersion, 0, string.Empty);
                    break;
                case "AppAuthV2":
                    // 授權伺服器的替代品：一律拒絕
                    tResponse = Response(tVersion, 403, "此授權伺服器為替代品，不核發授權");
                    tResponse["userId"] = (string)aRequest["userId"] ?? string.Empty;
                    break;
                default:
                    tResponse = Response(tVersion, 404, $"查無API：{aApiName}");
                    break;
            }

            tResponse["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            tResponse["checkCode"] = string.Empty;
            tResponse["checkCode"] = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(tResponse.ToJsonString(iJsonOptions))));
            return tResponse;
        }

        private static JsonObject Response(string aVersion, int aStatusCode, string aErrorMessage)
        {
            return new JsonObject
            {
                ["version"] = aVersion ?? "1.0",
                ["errorMessage"] = aErrorMessage,
                ["statusCode"] = aStatusCode
            };
        }

        private static JsonObject Info(string aId, string aName)
        {
            return new JsonObject { ["id"] = aId, ["name"] = aName };
        }

        private JsonNode ReadData(string aApiName)
        {
            return JsonNode.Parse(File.ReadAllText(Path.Combine(iDataFolder, aApiName + ".json")));
        }

        public void Dispose()
        {
            iListener.Close();
        }

        #endregion
    }
}
