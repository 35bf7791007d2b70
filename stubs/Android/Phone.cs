// Stand-in for the phone itself: its state, the app's process with its one UI thread, activity starts and broadcasts.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Xamarin.Forms.Platform.Android;

namespace Android.Testing
{
    /// <summary>
    /// The phone: what the OS knows and the one app process it runs. Boot starts the app as its launcher would.
    /// </summary>
    public static class Phone
    {
        /// <summary>
        /// Every boot gets these same display metrics, where a real device reports its own. Screen
        /// lays pages out at 1080 / 2.625 ≈ 411.4 by (2220 − 63 − 126) / 2.625 ≈ 773.7 units.
        /// </summary>
        public const int WidthPixels = 1080;
        public const int HeightPixels = 2220;
        public const float Density = 2.625f;
        public const int StatusBarPixels = 63;
        public const int NavigationBarPixels = 126;

        public static bool NightMode { get; private set; }
        public static bool Online { get; private set; } = true;
        public static bool ScreenOn { get; private set; } = true;
        /// <summary>The app's activity is what the screen shows (not the lock screen, nor the background).</summary>
        public static bool InFront { get; private set; }
        public static readonly HashSet<string> GrantedPermissions = new HashSet<string>();
        public static readonly List<string[]> PermissionRequests = new List<string[]>();
        public static readonly Dictionary<string, Dictionary<string, string>> Preferences = new Dictionary<string, Dictionary<string, string>>();
        public static readonly List<long> Vibrations = new List<long>();
        public static readonly List<string> Alarms = new List<string>();
        public static readonly List<string> Sounds = new List<string>();
        /// <summary>How often the app's process has started since Boot.</summary>
        public static int Starts { get; private set; }
        public static int BootNumber { get; private set; }
        public static Type LauncherActivity { get; private set; }
        public static PackageInfo Package { get; private set; }
        internal static ClipData Clip;

        private static readonly object s_lock = new object();
        private static AppProcess s_process;
        private static int s_nextPid = 4242;

        public static string ClipboardText
        {
            get { return Clip?.Text; }
        }

        public static bool Running
        {
            get { return s_process != null && !s_process.Dead; }
        }

        public static Activity Activity
        {
            get { return Running ? s_process.Activity : null; }
        }

        internal static Xamarin.Forms.Application App
        {
            get { return (Activity as FormsAppCompatActivity)?.Application; }
        }

        internal static List<KeyValuePair<BroadcastReceiver, IntentFilter>> Receivers
        {
            get { return Caller.Receivers; }
        }

        internal static int Pid
        {
            get { return Caller.Pid; }
        }

        // The process the calling code runs in: its UI thread's, else the current one.
        internal static AppProcess Caller
        {
            get { return SynchronizationContext.Current as AppProcess ?? s_process; }
        }

        // Code still running on the UI thread of a process that was ended changes nothing any more.
        internal static bool CallerDead
        {
            get { return (SynchronizationContext.Current as AppProcess)?.Dead == true; }
        }

        public const string Options = "--night --location-granted --coarse-location-granted --offline --bluetooth-off";

        /// <summary>
        /// A fresh phone (see Options; --location-granted grants fine location) that starts
        /// activityType as the launcher would; returns once its OnCreate has run.
        /// </summary>
        public static void Boot(Type activityType, params string[] options)
        {
            string unknown = options.FirstOrDefault(o => !Options.Split(' ').Contains(o));
            if (unknown != null)
            {
                throw new ArgumentException("unknown option " + unknown + " (options: " + Options + ")");
            }
            EndProcess("phone restarted", false);
            lock (s_lock)
            {
                BootNumber++;
                NightMode = options.Contains("--night");
                Online = !options.Contains("--offline");
                BluetoothAdapter.Switch(!options.Contains("--bluetooth-off"));
                ScreenOn = true;
                GrantedPermissions.Clear();
                if (options.Contains("--location-granted"))
                {
                    GrantedPermissions.Add(Manifest.Permission.AccessFineLocation);
                }
                if (options.Contains("--coarse-location-granted"))
                {
                    GrantedPermissions.Add(Manifest.Permission.AccessCoarseLocation);
                }
                PermissionRequests.Clear();
                Preferences.Clear();
                Vibrations.Clear();
                Alarms.Clear();
                Sounds.Clear();
                Clip = null;
                Starts = 0;
                LauncherActivity = activityType;
                Package = ReadManifest(activityType.Assembly);
                // Web requests go out only while the phone is online.
                System.Net.Http.HttpClient.DefaultProxy = new Network();
                // The app's private files folder (SpecialFolder.Personal) exists on a phone.
                Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create);
                Screen.Reset();
            }
            Launch(new Intent(null, activityType).AddFlags(ActivityFlags.NewTask));
            Settle();
        }

        // The app package's manifest (embedded in its assembly as "AndroidManifest.xml").
        private static PackageInfo ReadManifest(Assembly app)
        {
            XNamespace android = "http://schemas.android.com/apk/res/android";
            XElement manifest = XDocument.Load(app.GetManifestResourceStream("AndroidManifest.xml")).Root;
            return new PackageInfo
            {
                PackageName = (string)manifest.Attribute("package"),
                VersionName = (string)manifest.Attribute(android + "versionName"),
                VersionCode = (int)manifest.Attribute(android + "versionCode")
            };
        }

        /// <summary>
        /// Starts an activity: in the running process, or in a new one when the app is not running.
        /// </summary>
        internal static void Launch(Intent intent)
        {
            if (!CallerDead)
            {
                Start(intent);
            }
        }

        private static void Start(Intent intent)
        {
            lock (s_lock)
            {
                AppProcess process = s_process;
                if (process == null || process.Dead)
                {
                    process = s_process = new AppProcess(s_nextPid++);
                    Starts++;
                    Runtime.AndroidEnvironment.Reset();
                    Screen.Attach(process);
                    Screen.Notice("Apiary process " + process.Pid + " started (start " + Starts + ")");
                }
                process.PendingLaunches.Add(intent);
                process.Post(() =>
                {
                    lock (s_lock)
                    {
                        process.PendingLaunches.Remove(intent);
                    }
                    Show(process, intent, null);
                });
            }
        }

        private static void Show(AppProcess process, Intent intent, Bundle savedState)
        {
            Type type = intent.Component.ActivityType;
            // Reordering the activity already on top only resumes the Forms app here. Android
            // would also run the activity's own OnRestart, OnStart and OnResume.
            if (intent.Flags.HasFlag(ActivityFlags.ReorderToFront) && process.Activity?.GetType() == type)
            {
                if (!InFront)
                {
                    InFront = true;
                    App?.SendResume();
                    Screen.Notice("Apiary brought to the front");
                }
                return;
            }
            // Only PerformCreate runs on the new activity. Any activity it replaces is dropped
            // without being paused, stopped or destroyed, unlike on Android.
            Activity activity = (Activity)Activator.CreateInstance(type);
            process.Activity = activity;
            InFront = true;
            activity.PerformCreate(savedState);
            App?.SendStart();
            Screen.Notice(type.Name + " created");
        }

        /// <summary>
        /// Ends the app's process (the caller's); activities started but not shown yet start it again.
        /// </summary>
        public static void EndProcess(string why)
        {
            EndProcess(why, true);
        }

        private static void EndProcess(string why, bool relaunch)
        {
            AppProcess process;
            List<Intent> pending;
            lock (s_lock)
            {
                process = Caller;
                if (process == null || process.Dead)
                {
                    return;
                }
                process.Kill();
                pending = new List<Intent>(process.PendingLaunches);
                InFront = false;
            }
            Screen.Detach(process);
            Screen.Notice("Apiary process " + process.Pid + " ended (" + why + ")");
            foreach (Intent intent in relaunch ? pending : new List<Intent>())
            {
                Start(intent);
            }
        }

        internal static void Crash(AppProcess process, Exception e)
        {
            Console.WriteLine("E/AndroidRuntime: " + e);
            if (!process.Dead && !Runtime.AndroidEnvironment.Raise(e))
            {
                EndProcess("crashed: " + e.GetType().Name + ": " + e.Message);
            }
        }

        internal static void RequestPermissions(string[] permissions)
        {
            PermissionRequests.Add(permissions);
            // The answer only updates GrantedPermissions. Unlike Android, the activity's
            // OnRequestPermissionsResult is not called, and Deny leaves earlier grants in place.
            Screen.AskPermissions(permissions, allowed =>
            {
                if (allowed)
                {
                    GrantedPermissions.UnionWith(permissions);
                }
            });
        }

        public static void SetScreen(bool on)
        {
            ScreenOn = on;
            OnUi(() =>
            {
                if (!on && InFront)
                {
                    InFront = false;
                    App?.SendSleep();
                }
                Broadcast(new Intent(on ? Intent.ActionScreenOn : Intent.ActionScreenOff));
                return 0;
            });
        }

        public static void SetNetwork(bool on)
        {
            Online = on;
        }

        // The phone's network as the app's web requests see it: while offline every request goes to a
        // loopback port where nothing listens, so it fails.
        private class Network : System.Net.IWebProxy
        {
            public System.Net.ICredentials Credentials { get; set; }

            public Uri GetProxy(Uri destination)
            {
                return new Uri("http://127.0.0.1:9/");
            }

            /// <summary>
            /// Offline requests go to the dead loopback port and fail there, rather than failing
            /// name lookup as they would on a phone with no network.
            /// </summary>
            public bool IsBypassed(Uri host)
            {
                return Online;
            }
        }

        public static void SetBluetooth(bool on)
        {
            if (on)
            {
                BluetoothAdapter.DefaultAdapter.Enable();
            }
            else
            {
                BluetoothAdapter.DefaultAdapter.Disable();
            }
        }

        /// <summary>
        /// A change of night mode is a configuration change: the running activity is created anew.
        /// </summary>
        public static void SetNight(bool on)
        {
            bool changed = NightMode != on;
            NightMode = on;
            AppProcess process = s_process;
            if (changed && Running && process.Activity != null)
            {
                // The recreated activity gets an empty Bundle. Android would first save the old
                // activity's instance state and pass that saved state on.
                process.Post(() => Show(process, new Intent(null, process.Activity.GetType()), new Bundle()));
            }
        }

        /// <summary>
        /// Opens the app from the launcher: brings it to the front, or starts it.
        /// </summary>
        public static void Open()
        {
            Launch(new Intent(null, LauncherActivity).AddFlags(ActivityFlags.NewTask | ActivityFlags.ReorderToFront));
        }

        internal static void MoveToBack()
        {
            // Only the Forms app is told it sleeps. The activity gets no OnPause or OnStop, as it
            // would on Android.
            InFront = false;
            App?.SendSleep();
            Screen.Notice("Apiary moved to the background");
        }

        private static void Broadcast(Intent intent)
        {
            foreach (KeyValuePair<BroadcastReceiver, IntentFilter> receiver in s_process.Receivers.ToList())
            {
                if (receiver.Value.Actions.Contains(intent.Action))
                {
                    receiver.Key.OnReceive(Android.App.Application.Context, intent);
                }
            }
        }

        internal static void Post(Action action)
        {
            s_process?.Post(action);
        }

        /// <summary>
        /// Runs func on the app's UI thread and returns its result (default when the app is not running).
        /// </summary>
        public static T OnUi<T>(Func<T> func, int timeoutMilliseconds = 10000)
        {
            AppProcess process = s_process;
            if (process == null || process.Dead)
            {
                return default(T);
            }
            if (Thread.CurrentThread == process.Thread)
            {
                return func();
            }
            T result = default(T);
            ManualResetEventSlim done = new ManualResetEventSlim();
            process.Post(() =>
            {
                try
                {
                    result = func();
                }
                finally
                {
                    done.Set();
                }
            });
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMilliseconds);
            while (!done.Wait(50) && !process.Dead)
            {
                if (DateTime.UtcNow > end)
                {
                    throw new TimeoutException("the app's UI thread is busy");
                }
            }
            return result;
        }

        /// <summary>
        /// Lets the UI thread finish what is queued (a few rounds, as work may queue more).
        /// </summary>
        public static void Settle()
        {
            for (int i = 0; i < 3; i++)
            {
                Thread.Sleep(50);
                OnUi(() => 0);
            }
        }
    }

    /// <summary>
    /// The app's process: one UI thread running posted work in order, and the synchronization context awaits resume on.
    /// </summary>
    sealed class AppProcess : SynchronizationContext
    {
        internal readonly int Pid;
        internal readonly Thread Thread;
        internal readonly List<KeyValuePair<BroadcastReceiver, IntentFilter>> Receivers = new List<KeyValuePair<BroadcastReceiver, IntentFilter>>();
        internal readonly List<Intent> PendingLaunches = new List<Intent>();
        internal Activity Activity;
        internal volatile bool Dead;
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();

        internal AppProcess(int pid)
        {
            Pid = pid;
            Thread = new Thread(Loop) { IsBackground = true, Name = "main " + pid };
            Thread.Start();
        }

        private void Loop()
        {
            SetSynchronizationContext(this);
            foreach (Action action in _queue.GetConsumingEnumerable())
            {
                if (Dead)
                {
                    break;
                }
                try
                {
                    action();
                    if (!Dead)
                    {
                        Screen.Sync();
                    }
                }
                catch (Exception e)
                {
                    Phone.Crash(this, e);
                }
            }
        }

        internal void Post(Action action)
        {
            lock (_queue)
            {
                if (!Dead)
                {
                    _queue.Add(action);
                }
            }
        }

        internal void Kill()
        {
            lock (_queue)
            {
                Dead = true;
                _queue.CompleteAdding();
            }
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            Post(() => d(state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            Phone.OnUi(() =>
            {
                d(state);
                return 0;
            });
        }

        public override SynchronizationContext CreateCopy()
        {
            return this;
        }
    }
}
