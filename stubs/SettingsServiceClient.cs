// Stand-in for the settings service's client library, which can't be had: RpcClient, SerializeUtil
// and Response, with only the members that src/Program.cs calls. The service itself is a host
// program that doesn't run here; RpcClient answers for it, from the setting QUIET_PERIOD_END.
using System;
using System.Globalization;
using System.IO;
using Lenovo.VantageService.Utilities.Contract;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Lenovo.VantageService.Utilities
{
    public static class SerializeUtil
    {
        public class Serialization<T>
        {
            public static T FromJson(string json)
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
        }
    }
}

namespace Lenovo.VantageService.Utilities.Contract
{
    public class Response
    {
        public int ErrorCode { get; set; }
        public string ErrorDesc { get; set; }
        public string Payload { get; set; }
    }
}

namespace Lenovo.Vantage
{
    public class RpcClient
    {
        private readonly string _ServiceId;

        public RpcClient(string serviceId)
        {
            _ServiceId = serviceId;
        }

        /// <summary>
        /// Sends a JSON request {"contract", "command", "payload"} and returns the service's Response
        /// as JSON. The stand-in sends no progress or events, so both handlers go unused.
        /// QUIET_PERIOD_END (ISO 8601) is the end of the setup quiet period; unset, the service is
        /// not running.
        /// </summary>
        public string MakeRequest(string request, Action<string> progressHandler, Action<string> eventHandler)
        {
            string quietPeriodEnd = Environment.GetEnvironmentVariable("QUIET_PERIOD_END");
            if (string.IsNullOrEmpty(quietPeriodEnd))
            {
                throw new IOException("Cannot connect to service " + _ServiceId);
            }

            JObject requestObject = JObject.Parse(request);
            string contract = (string)requestObject["contract"];
            string command = (string)requestObject["command"];
            Response response = new Response();
            if (contract == "VantageService.OOBE" && command == "Calc-QuietPeriod")
            {
                DateTimeOffset end = DateTimeOffset.Parse(quietPeriodEnd, CultureInfo.InvariantCulture);
                response.Payload = JsonConvert.SerializeObject(new { isQuietPeriod = DateTimeOffset.Now < end });
            }
            else
            {
                response.ErrorCode = 1;
                response.ErrorDesc = "Unknown contract or command: " + contract + " " + command;
            }
            return JsonConvert.SerializeObject(response);
        }
    }
}
