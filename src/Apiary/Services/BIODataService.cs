using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Apiary.Models;

namespace Apiary.Services
{
    /// <summary>
    /// HTTP client of the hive-log service. The base URL is taken from the environment variable
    /// APIARY_SERVER, else the production address.
    /// </summary>
    public class BIODataService
    {
        private static readonly HttpClient _client = new HttpClient();

        private readonly string _baseUrl;

        public BIODataService()
        {
            string server = Environment.GetEnvironmentVariable("APIARY_SERVER");
            _baseUrl = (string.IsNullOrEmpty(server) ? "https://hivelog.example/" : server).TrimEnd('/') + "/";
        }

        /// <summary>
        /// Callers await this inside their own error handling, so a failed post is only written
        /// to the console.
        /// </summary>
        public async Task PostLogEntryAsync(string entry)
        {
            try
            {
                string json = JsonConvert.SerializeObject(new { entry = entry, time = DateTime.UtcNow });
                await _client.PostAsync(_baseUrl + "api/logs", new StringContent(json, Encoding.UTF8, "application/json"));
            }
            catch (Exception ex)
            {
                Console.WriteLine("Log entry not sent: " + ex.Message);
            }
        }

        /// <summary>
        /// code is the HTTP status: 200 registered (payload filled), 203 not registered, and 500
        /// when the service cannot be reached or answers with no JSON.
        /// </summary>
        public async Task<BIODeviceInfoModel> GetBIODeviceAsync(string deviceName)
        {
            try
            {
                var response = await _client.GetAsync(_baseUrl + "api/devices/" + Uri.EscapeDataString(deviceName));
                var info = JsonConvert.DeserializeObject<BIODeviceInfoModel>(await response.Content.ReadAsStringAsync());
                info.code = (int)response.StatusCode;
                return info;
            }
            catch (Exception ex)
            {
                return new BIODeviceInfoModel { code = 500, message = ex.Message };
            }
        }

        public Task<Tuple<BIOResponseModel<object>, string>> PostBIOAsync(List<NorvoLorLogReading> readings, string uuid, string deviceName, CancellationTokenSource cts)
        {
            string json = JsonConvert.SerializeObject(new
            {
                device_name = deviceName,
                device_uuid = uuid,
                readings = readings.Select(r => new
                {
                    sample = r.Sample,
                    unix_time = r.Unix_Time,
                    logging_period = r.loggingPeriod,
                    battery = r.Battery,
                    signal = r.Signal,
                    temperature = r.Temperature,
                    humidity = r.Humidity,
                    weight = r.Weight,
                    weight_l = r.WeightL,
                    weight_r = r.WeightR,
                    weight_l2 = r.WeightL2,
                    weight_r2 = r.WeightR2
                })
            });
            return PostReadingsAsync(json, cts.Token);
        }

        /// <summary>
        /// Posts readings JSON kept from an earlier failed upload.
        /// </summary>
        public Task<Tuple<BIOResponseModel<object>, string>> PostBIOAsyncRemote(string json)
        {
            return PostReadingsAsync(json, CancellationToken.None);
        }

        /// <summary>
        /// Item2 is the response text, or a text containing "error" when the post failed. A failed
        /// post carries the JSON it sent in Item1.message, which callers store for a later upload.
        /// </summary>
        private async Task<Tuple<BIOResponseModel<object>, string>> PostReadingsAsync(string json, CancellationToken token)
        {
            int code;
            string text;
            try
            {
                var response = await _client.PostAsync(_baseUrl + "api/readings", new StringContent(json, Encoding.UTF8, "application/json"), token);
                text = await response.Content.ReadAsStringAsync();
                code = (int)response.StatusCode;
                if (response.IsSuccessStatusCode)
                {
                    var result = JsonConvert.DeserializeObject<BIOResponseModel<object>>(text);
                    result.code = code;
                    return Tuple.Create(result, text);
                }
                text = "error " + code + ": " + text;
            }
            catch (Exception ex)
            {
                code = 500;
                text = "error: " + ex.Message;
            }
            return Tuple.Create(new BIOResponseModel<object> { code = code, message = json }, text);
        }
    }
}
