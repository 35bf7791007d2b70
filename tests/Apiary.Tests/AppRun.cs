using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Android.Testing;
using Apiary.Pages;
using HiveLog;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Xamarin.Forms;
using Xunit;

namespace Apiary.Tests
{
    /// <summary>
    /// Starts the app as stubs/Phone does, on a fresh database (HOME is a new folder), the radio
    /// reloaded and, with WithServer, the hive-log stand-in on a free loopback port; Dispose ends it.
    /// Without a server APIARY_SERVER points at a loopback port nothing listens on.
    /// <code>using (AppRun app = new AppRun { WithServer = true }.Start("--location-granted")) { app.Run("tap T2-0001"); }</code>
    /// </summary>
    public sealed class AppRun : IDisposable
    {
        public static readonly string RepoRoot = FindRoot();
        public static readonly string DefaultRadio = Path.Combine(RepoRoot, "stubs", "Plugin.BLE", "peripherals.json");
        /// <summary>Where the readings of a Sensor log start.</summary>
        public static readonly DateTime SensorLogStart = new DateTime(2026, 12, 12, 6, 0, 0, DateTimeKind.Utc);

        /// <summary>Start the hive-log stand-in (Server) with Registry (default stubs/BioServer/registry.json).</summary>
        public bool WithServer { get; set; }
        public string Registry { get; set; } = Path.Combine(RepoRoot, "stubs", "BioServer", "registry.json");
        /// <summary>The radio's peripherals as JSON text; null: stubs/Plugin.BLE/peripherals.json.</summary>
        public string RadioJson { get; set; }

        public BioServer Server { get; private set; }
        /// <summary>The app's HOME (its database.db3 is here).</summary>
        public string Home { get; private set; }

        /// <summary>Boots the phone with the stand-in's options (Phone.Options) and returns once MainActivity.OnCreate ran.</summary>
        public AppRun Start(params string[] options)
        {
            Home = Directory.CreateTempSubdirectory("apiary-test-").FullName;
            Environment.SetEnvironmentVariable("HOME", Home);
            string radio = DefaultRadio;
            if (RadioJson != null)
            {
                radio = Path.Combine(Home, "peripherals.json");
                File.WriteAllText(radio, RadioJson);
            }
            Environment.SetEnvironmentVariable("APIARY_RADIO", radio);
            Plugin.BLE.Radio.Load(radio);
            if (WithServer)
            {
                Server = new BioServer(BioServer.FreePort(), Registry);
                Server.Start();
            }
            Environment.SetEnvironmentVariable("APIARY_SERVER", Server?.Url ?? "http://127.0.0.1:" + BioServer.FreePort() + "/");
            Phone.Boot(typeof(MainActivity), options);
            return this;
        }

        /// <summary>What the screen shows now.</summary>
        public string Screen
        {
            get { return Android.Testing.Screen.Text(); }
        }

        /// <summary>One screen command (tap, answer, back, menu, ...); returns the screen afterwards.</summary>
        public string Run(string command)
        {
            return Android.Testing.Screen.Run(command);
        }

        /// <summary>Fails unless the screen, or a notice since the last Run, shows text within the time; returns the screen.</summary>
        public string WaitFor(string text, double seconds = 10)
        {
            Assert.True(Android.Testing.Screen.WaitFor(text, seconds), "\"" + text + "\" not shown; screen:\n" + Screen);
            return Screen;
        }

        /// <summary>Fails unless condition comes true within the time.</summary>
        public static void WaitUntil(Func<bool> condition, string what, double seconds = 10)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out waiting for " + what + "; screen:\n" + Android.Testing.Screen.Text());
                Thread.Sleep(50);
            }
        }

        /// <summary>Runs func on the app's UI thread.</summary>
        public static T Ui<T>(Func<T> func)
        {
            return Phone.OnUi(func);
        }

        public static void Ui(Action action)
        {
            Phone.OnUi(() =>
            {
                action();
                return 0;
            });
        }

        /// <summary>The platform service as the app reaches it.</summary>
        public static T Service<T>() where T : class
        {
            return Ui(() => DependencyService.Get<T>());
        }

        /// <summary>
        /// One round of advertisements heard through the app's Bluetooth adapter, each device once (the device list's
        /// own scan may be heard at the same time).
        /// </summary>
        public static async Task<List<IDevice>> Scan()
        {
            var heard = new List<IDevice>();
            EventHandler<DeviceEventArgs> discovered = (sender, e) =>
            {
                lock (heard)
                {
                    if (!heard.Any(d => d.Id == e.Device.Id))
                    {
                        heard.Add(e.Device);
                    }
                }
            };
            IAdapter adapter = CrossBluetoothLE.Current.Adapter;
            adapter.DeviceDiscovered += discovered;
            await adapter.StartScanningForDevicesAsync();
            adapter.DeviceDiscovered -= discovered;
            return heard;
        }

        /// <summary>The device list page, the root of the main page's detail.</summary>
        public static DeviceListPage DeviceList()
        {
            return (DeviceListPage)((NavigationPage)((MainPage)Application.Current.MainPage).Detail).RootPage;
        }

        /// <summary>
        /// A sensor for RadioJson logging readings every hour from SensorLogStart (the 47 family's second reading 5 s
        /// after the first), with changing temperature, humidity and, on scales, weights.
        /// </summary>
        public static string Sensor(string name, string id, int model, string firmware, int readings = 0, int battery = 80, bool ota = false)
        {
            var log = new StringBuilder();
            bool scale = model == 43 || model == 49 || model == 57 || model == 58;
            for (int i = 0; i < readings; i++)
            {
                int seconds = model < 44 || i == 0 ? i * 3600 : 5 + (i - 1) * 3600;
                log.Append(i == 0 ? "" : ",").Append(string.Format(CultureInfo.InvariantCulture,
                    "{{\"time\":\"{0:yyyy-MM-ddTHH:mm:ssZ}\",\"temperature\":{1},\"humidity\":{2}", SensorLogStart.AddSeconds(seconds), 30 + i % 50 * 0.37, 40 + i % 50));
                if (scale)
                {
                    log.Append(string.Format(CultureInfo.InvariantCulture, ",\"weightL\":{0},\"weightR\":{1}", 20 + i % 9 * 0.11, 21 - i % 7 * 0.13));
                    if (model != 43)
                    {
                        log.Append(string.Format(CultureInfo.InvariantCulture, ",\"weightL2\":{0},\"weightR2\":{1}", 19.5 + i % 5 * 0.07, 22.25));
                    }
                }
                log.Append("}");
            }
            return "{\"name\":\"" + name + "\",\"id\":\"" + id + "\",\"model\":" + model + ",\"firmware\":\"" + firmware
                + "\",\"battery\":" + battery + ",\"period\":60,\"ota\":" + (ota ? "true" : "false") + ",\"log\":[" + log + "]}";
        }

        /// <summary>The named peripherals of stubs/Plugin.BLE/peripherals.json, for RadioJson.</summary>
        public static string Peripherals(params string[] names)
        {
            JsonArray all = JsonNode.Parse(File.ReadAllText(DefaultRadio)).AsArray();
            return new JsonArray(all.Where(p => names.Contains((string)p["name"])).Select(p => p.DeepClone()).ToArray()).ToJsonString();
        }

        public void Dispose()
        {
            Phone.EndProcess("test over");
            Server?.Stop();
            if (Home != null)
            {
                Directory.Delete(Home, true);
            }
        }

        private static string FindRoot()
        {
            DirectoryInfo folder = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(folder.FullName, "stubs", "Plugin.BLE")))
            {
                folder = folder.Parent;
            }
            return folder.FullName;
        }
    }
}
