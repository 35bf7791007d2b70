// Stand-in for Android.OS, Android.Net, Android.Util, Android.Views, Android.Runtime and Android.Manifest of the Android OS.
using System;
using System.IO;
using Android.Testing;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
        }
    }
}

namespace Android.OS
{
    public sealed class Bundle : Java.Lang.Object
    {
    }

    public enum BuildVersionCodes
    {
        Q = 29
    }

    public static class Build
    {
        /// <summary>
        /// The model, SDK level and release are fixed values here, not read from a device.
        /// </summary>
        public static string Model
        {
            get { return "Pixel 3a"; }
        }

        public static class VERSION
        {
            public static BuildVersionCodes SdkInt
            {
                get { return BuildVersionCodes.Q; }
            }

            public static string Release
            {
                get { return "10"; }
            }
        }
    }

    public static class Process
    {
        public static int MyPid()
        {
            return Phone.Pid;
        }

        public static void KillProcess(int pid)
        {
            if (pid == Phone.Pid)
            {
                Phone.EndProcess("killed");
            }
        }
    }

    public class Vibrator : Java.Lang.Object
    {
        /// <summary>
        /// Only records and shows the duration; Android throws SecurityException unless the app
        /// holds the VIBRATE permission.
        /// </summary>
        public void Vibrate(long milliseconds)
        {
            Phone.Vibrations.Add(milliseconds);
            Screen.Notice("vibrate " + milliseconds + " ms");
        }
    }
}

namespace Android.Net
{
    public class NetworkInfo : Java.Lang.Object
    {
        public bool IsConnected { get; internal set; }
    }

    public class ConnectivityManager : Java.Lang.Object
    {
        public NetworkInfo ActiveNetworkInfo
        {
            get { return Phone.Online ? new NetworkInfo { IsConnected = true } : null; }
        }
    }
}

namespace Android.Util
{
    public class DisplayMetrics : Java.Lang.Object
    {
        public int WidthPixels
        {
            get { return Phone.WidthPixels; }
        }

        public int HeightPixels
        {
            get { return Phone.HeightPixels; }
        }

        public float Density
        {
            get { return Phone.Density; }
        }
    }

    public static class Log
    {
        /// <summary>
        /// Writes to the console and returns 0; Android's Log.d returns the number of bytes
        /// written.
        /// </summary>
        public static int Debug(string tag, string msg)
        {
            Console.WriteLine("D/" + tag + ": " + msg);
            return 0;
        }
    }
}

namespace Android.Views
{
    [Flags]
    public enum WindowManagerFlags
    {
        KeepScreenOn = 0x80
    }

    public class WindowManagerLayoutParams : Java.Lang.Object
    {
        public WindowManagerFlags Flags { get; set; }

        // Negative means the system default brightness.
        public float ScreenBrightness { get; set; } = -1;

        /// <summary>
        /// Copies only Flags and ScreenBrightness and always returns 1; Android copies every field
        /// and returns a mask of the fields that changed.
        /// </summary>
        public int CopyFrom(WindowManagerLayoutParams o)
        {
            Flags = o.Flags;
            ScreenBrightness = o.ScreenBrightness;
            return 1;
        }
    }

    public class Window : Java.Lang.Object
    {
        private readonly WindowManagerLayoutParams _attributes = new WindowManagerLayoutParams();

        public WindowManagerLayoutParams Attributes
        {
            get { return _attributes; }
            set { _attributes.CopyFrom(value); }
        }

        public void AddFlags(WindowManagerFlags flags)
        {
            _attributes.Flags |= flags;
        }

        public void ClearFlags(WindowManagerFlags flags)
        {
            _attributes.Flags &= ~flags;
        }
    }

    public enum MotionEventActions
    {
        Down = 0,
        Up = 1
    }

    public sealed class MotionEvent : Java.Lang.Object
    {
        internal MotionEvent(MotionEventActions action)
        {
            Action = action;
        }

        public MotionEventActions Action { get; }
    }
}

namespace Android.Runtime
{
    public sealed class RaiseThrowableEventArgs : EventArgs
    {
        internal RaiseThrowableEventArgs(Exception e)
        {
            Exception = e;
        }

        public Exception Exception { get; }
        public bool Handled { get; set; }
    }

    public static class AndroidEnvironment
    {
        public static event EventHandler<RaiseThrowableEventArgs> UnhandledExceptionRaiser;

        internal static void Reset()
        {
            UnhandledExceptionRaiser = null;
        }

        internal static bool Raise(Exception e)
        {
            RaiseThrowableEventArgs args = new RaiseThrowableEventArgs(e);
            foreach (Delegate handler in UnhandledExceptionRaiser?.GetInvocationList() ?? new Delegate[0])
            {
                // A handler that ended the process was the last thing it ran.
                if (!Phone.CallerDead)
                {
                    ((EventHandler<RaiseThrowableEventArgs>)handler)(null, args);
                }
            }
            return args.Handled;
        }
    }
}
