// Stand-in for the hive-log web service: device info by name, readings and log entries, on the loopback address.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace HiveLog
{
    /// <summary>
    /// GET api/devices/{name} answers 200 with the registry entry as payload, 203 when the name is
    /// not registered; POST api/readings keeps the readings per device (one per unix_time);
    /// POST api/logs keeps the entry. Tests start it in process and read what was posted.
    /// </summary>
    public class BioServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, JObject> _registry = new Dictionary<string, JObject>();
        private readonly Dictionary<string, SortedDictionary<double, JObject>> _readings = new Dictionary<string, SortedDictionary<double, JObject>>();
        private readonly List<JObject> _posts = new List<JObject>();
        private readonly List<string> _logEntries = new List<string>();
        private readonly object _lock = new object();

        /// <summary>
        /// The registry file is a JSON array of {name, uuid, hive_uuid, hive_name}; null registers nothing.
        /// </summary>
        public BioServer(int port, string registryPath)
        {
            Url = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(Url);
            if (registryPath != null)
            {
                foreach (JObject entry in JArray.Parse(File.ReadAllText(registryPath)))
                {
                    _registry[(string)entry["name"]] = entry;
                }
            }
        }

        public string Url { get; }

        /// <summary>
        /// Milliseconds a readings post waits for its answer after the readings are kept, as on a slow network.
        /// </summary>
        public int ReadingsAnswerDelay { get; set; }

        /// <summary>
        /// Every readings body posted, in order.
        /// </summary>
        public List<JObject> Posts
        {
            get { lock (_lock) { return _posts.ToList(); } }
        }

        public List<string> LogEntries
        {
            get { lock (_lock) { return _logEntries.ToList(); } }
        }

        /// <summary>
        /// The readings kept for a device, oldest first.
        /// </summary>
        public List<JObject> ReadingsOf(string deviceName)
        {
            lock (_lock)
            {
                return _readings.TryGetValue(deviceName, out var kept) ? kept.Values.ToList() : new List<JObject>();
            }
        }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(Listen);
        }

        public void Stop()
        {
            _listener.Close();
        }

        private async Task Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            string path = request.Url.AbsolutePath;
            int code;
            string message;
            object payload = null;
            try
            {
                if (request.HttpMethod == "GET" && path.StartsWith("/api/devices/"))
                {
                    string name = Uri.UnescapeDataString(path.Substring("/api/devices/".Length));
                    JObject entry;
                    lock (_lock)
                    {
                        code = _registry.TryGetValue(name, out entry) ? 200 : 203;
                    }
                    payload = entry;
                    message = code == 200 ? "Device registered" : "Device not registered";
                    Console.WriteLine("device info " + name + ": " + code + (code == 200 ? " hive " + entry["hive_name"] : ""));
                }
                else if (request.HttpMethod == "POST" && path == "/api/readings")
                {
                    message = StoreReadings(ReadBody(request));
                    code = 201;
                    System.Threading.Thread.Sleep(ReadingsAnswerDelay);
                }
                else if (request.HttpMethod == "POST" && path == "/api/logs")
                {
                    string entry = (string)ReadBody(request)["entry"];
                    lock (_lock)
                    {
                        _logEntries.Add(entry);
                    }
                    Console.WriteLine("log: " + entry);
                    message = "Log entry stored";
                    code = 201;
                }
                else
                {
                    code = 404;
                    message = "No such path: " + request.HttpMethod + " " + path;
                }
            }
            catch (Exception ex)
            {
                code = 400;
                message = "Bad request: " + ex.Message;
            }

            byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { code = code, message = message, payload = payload }));
            context.Response.StatusCode = code;
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private static JObject ReadBody(HttpListenerRequest request)
        {
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                return JObject.Parse(reader.ReadToEnd());
            }
        }

        /// <summary>
        /// Body: {device_name, device_uuid, readings: [{sample, unix_time, ...}]}. A reading with
        /// the unix_time of one already kept replaces it.
        /// </summary>
        private string StoreReadings(JObject post)
        {
            string name = (string)post["device_name"];
            var readings = post["readings"].Children<JObject>().ToList();
            lock (_lock)
            {
                if (!_readings.TryGetValue(name, out var kept))
                {
                    kept = new SortedDictionary<double, JObject>();
                    _readings[name] = kept;
                }
                int before = kept.Count;
                foreach (JObject reading in readings)
                {
                    kept[(double)reading["unix_time"]] = reading;
                }
                _posts.Add(post);
                int postsOfDevice = _posts.Count(p => (string)p["device_name"] == name);
                Console.WriteLine("readings " + name + " (uuid \"" + post["device_uuid"] + "\"): " + readings.Count + " posted, "
                                  + (kept.Count - before) + " new, " + kept.Count + " kept from " + postsOfDevice + " posts; newest "
                                  + (kept.Count > 0 ? kept.Values.Last().ToString(Formatting.None) : "none"));
                return readings.Count + " readings stored";
            }
        }
    }
}
