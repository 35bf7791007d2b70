// Stand-in for Android.Content (contexts, intents, receivers, preferences, clipboard) of the Android OS.
using System;
using System.Collections.Generic;
using Android.Content.PM;
using Android.Content.Res;
using Android.Testing;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string AlarmService = "alarm";
        public const string BluetoothService = "bluetooth";
        public const string ClipboardService = "clipboard";
        public const string ConnectivityService = "connectivity";
        public const string VibratorService = "vibrator";

        public Resources Resources
        {
            get { return new Resources(); }
        }

        public PackageManager PackageManager
        {
            get { return new PackageManager(); }
        }

        public string PackageName
        {
            get { return Phone.Package.PackageName; }
        }

        public Java.Lang.Object GetSystemService(string name)
        {
            switch (name)
            {
                case AlarmService: return new App.AlarmManager();
                case BluetoothService: return new Bluetooth.BluetoothManager();
                case ClipboardService: return new ClipboardManager();
                case ConnectivityService: return new Net.ConnectivityManager();
                case VibratorService: return new OS.Vibrator();
            }
            return null;
        }

        public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode)
        {
            if (!Phone.Preferences.TryGetValue(name, out Dictionary<string, string> values))
            {
                values = Phone.Preferences[name] = new Dictionary<string, string>();
            }
            return new SharedPreferences(values);
        }

        public Permission CheckSelfPermission(string permission)
        {
            return Phone.GrantedPermissions.Contains(permission) ? Permission.Granted : Permission.Denied;
        }

        public void StartActivity(Intent intent)
        {
            Phone.Launch(intent);
        }

        /// <summary>
        /// Always returns null; Android returns the current sticky broadcast that matches the
        /// filter, if there is one.
        /// </summary>
        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            Phone.Receivers.Add(new KeyValuePair<BroadcastReceiver, IntentFilter>(receiver, filter));
            return null;
        }

        public void UnregisterReceiver(BroadcastReceiver receiver)
        {
            if (Phone.Receivers.RemoveAll(r => r.Key == receiver) == 0)
            {
                throw new ArgumentException("Receiver not registered: " + receiver);
            }
        }
    }

    public class ContextWrapper : Context
    {
        /// <summary>
        /// Always the single application context in this stub; in Android it is the context this
        /// wrapper was built around.
        /// </summary>
        public Context BaseContext
        {
            get { return App.Application.Context; }
        }
    }

    [Flags]
    public enum ActivityFlags
    {
        ClearTop = 0x4000000,
        ClearTask = 0x8000,
        NewTask = 0x10000000,
        ReorderToFront = 0x20000,
        SingleTop = 0x20000000
    }

    public enum FileCreationMode
    {
        Private = 0
    }

    public sealed class ComponentName : Java.Lang.Object
    {
        internal readonly Type ActivityType;

        internal ComponentName(Type activityType)
        {
            ActivityType = activityType;
        }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionScreenOff = "android.intent.action.SCREEN_OFF";
        public const string ActionScreenOn = "android.intent.action.SCREEN_ON";

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(Context packageContext, Type type)
        {
            Component = new ComponentName(type);
        }

        public string Action { get; }
        public ComponentName Component { get; private set; }
        public ActivityFlags Flags { get; private set; }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        /// <summary>
        /// Sets only the two task flags; Android's version also gives the intent the MAIN action
        /// and the LAUNCHER category.
        /// </summary>
        public static Intent MakeRestartActivityTask(ComponentName mainActivity)
        {
            return new Intent(null, mainActivity.ActivityType).AddFlags(ActivityFlags.NewTask | ActivityFlags.ClearTask);
        }
    }

    public class IntentFilter : Java.Lang.Object
    {
        internal readonly List<string> Actions = new List<string>();

        public IntentFilter(string action)
        {
            Actions.Add(action);
        }

        public void AddAction(string action)
        {
            Actions.Add(action);
        }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public interface ISharedPreferences
    {
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string key, string value);
        bool Commit();
    }

    /// <summary>
    /// One preferences file of the phone; an editor's changes land only on Commit.
    /// </summary>
    sealed class SharedPreferences : ISharedPreferences, ISharedPreferencesEditor
    {
        private readonly Dictionary<string, string> _values;
        private readonly Dictionary<string, string> _pending = new Dictionary<string, string>();

        internal SharedPreferences(Dictionary<string, string> values)
        {
            _values = values;
        }

        public ISharedPreferencesEditor Edit()
        {
            return new SharedPreferences(_values);
        }

        /// <summary>
        /// A null value is stored as null here, while Android treats PutString with null as
        /// removing the key.
        /// </summary>
        public ISharedPreferencesEditor PutString(string key, string value)
        {
            _pending[key] = value;
            return this;
        }

        public bool Commit()
        {
            lock (_values)
            {
                foreach (KeyValuePair<string, string> change in _pending)
                {
                    _values[change.Key] = change.Value;
                }
            }
            _pending.Clear();
            return true;
        }
    }

    public sealed class ClipData : Java.Lang.Object
    {
        internal string Label;
        internal string Text;

        public static ClipData NewPlainText(string label, string text)
        {
            return new ClipData { Label = label, Text = text };
        }
    }

    public class ClipboardManager : Java.Lang.Object
    {
        public ClipData PrimaryClip
        {
            get { return Phone.Clip; }
            set { Phone.Clip = value; }
        }
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenSize = 0x400
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName { get; internal set; }
        public string VersionName { get; internal set; }
        public int VersionCode { get; internal set; }
    }

    public class PackageManager : Java.Lang.Object
    {
        /// <summary>
        /// An unknown package throws ArgumentException here, where Android throws
        /// PackageManager.NameNotFoundException.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, int flags)
        {
            if (packageName != Phone.Package.PackageName)
            {
                throw new ArgumentException("Package not installed: " + packageName);
            }
            return Phone.Package;
        }

        public Intent GetLaunchIntentForPackage(string packageName)
        {
            return packageName == Phone.Package.PackageName ? new Intent(null, Phone.LauncherActivity) : null;
        }
    }
}

namespace Android.Content.Res
{
    [Flags]
    public enum UiMode
    {
        TypeNormal = 0x01,
        NightNo = 0x10,
        NightYes = 0x20
    }

    public class Configuration : Java.Lang.Object
    {
        public UiMode UiMode { get; internal set; }
    }

    public class Resources : Java.Lang.Object
    {
        // Ids of the system dimensions the app looks up, and their sizes in pixels.
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>
        {
            { "android:dimen/status_bar_height", 0x01050010 },
            { "android:dimen/navigation_bar_height", 0x01050011 }
        };
        private static readonly Dictionary<int, int> s_pixels = new Dictionary<int, int>
        {
            { 0x01050010, Phone.StatusBarPixels },
            { 0x01050011, Phone.NavigationBarPixels }
        };

        public Util.DisplayMetrics DisplayMetrics
        {
            get { return new Util.DisplayMetrics(); }
        }

        public Configuration Configuration
        {
            get { return new Configuration { UiMode = UiMode.TypeNormal | (Phone.NightMode ? UiMode.NightYes : UiMode.NightNo) }; }
        }

        public int GetIdentifier(string name, string defType, string defPackage)
        {
            return s_ids.TryGetValue(defPackage + ":" + defType + "/" + name, out int id) ? id : 0;
        }

        /// <summary>
        /// An id that is not in the table throws KeyNotFoundException here, where Android throws
        /// Resources.NotFoundException.
        /// </summary>
        public int GetDimensionPixelSize(int id)
        {
            return s_pixels[id];
        }
    }
}
