using System;
using System.IO;
using System.Threading;
using Android.Testing;
using HiveLog;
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
            string radio = Path.Combine(RepoRoot, "stubs", "Plugin.BLE", "peripherals.json");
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
