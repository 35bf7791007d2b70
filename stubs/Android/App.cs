// Stand-in for Android.App (activities, the application context, pending intents, alarms) of the Android OS.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Android.Testing;
using Android.Views;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool NoHistory { get; set; }
        public Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    public class Activity : ContextWrapper
    {
        public Window Window { get; } = new Window();

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        /// <summary>
        /// Always returns true without passing the event to the window, whereas Android's Activity
        /// dispatches it to the window and its views and reports whether any of them consumed it.
        /// </summary>
        public virtual bool DispatchTouchEvent(MotionEvent ev)
        {
            return true;
        }

        /// <summary>
        /// The request code is ignored here; on Android it is handed back with the result in the
        /// activity's permission-result callback.
        /// </summary>
        public void RequestPermissions(string[] permissions, int requestCode)
        {
            Phone.RequestPermissions(permissions);
        }

        internal void PerformCreate(Bundle savedInstanceState)
        {
            OnCreate(savedInstanceState);
        }
    }

    public class Application : ContextWrapper
    {
        private static readonly Application s_context = new Application();

        public static Context Context
        {
            get { return s_context; }
        }
    }

    [Flags]
    public enum PendingIntentFlags
    {
        CancelCurrent = 0x10000000
    }

    public sealed class PendingIntent : Java.Lang.Object
    {
        private static readonly Dictionary<int, PendingIntent> s_activities = new Dictionary<int, PendingIntent>();
        internal readonly Intent Intent;
        internal bool Canceled;

        private PendingIntent(Intent intent)
        {
            Intent = intent;
        }

        /// <summary>
        /// This stub keys only by request code and always stores and returns a new PendingIntent;
        /// Android also matches the intent and, without CancelCurrent, returns the existing one.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            lock (s_activities)
            {
                if (s_activities.TryGetValue(requestCode, out PendingIntent existing) && flags.HasFlag(PendingIntentFlags.CancelCurrent))
                {
                    existing.Canceled = true;
                }
                return s_activities[requestCode] = new PendingIntent(intent);
            }
        }
    }

    public enum AlarmType
    {
        Rtc = 1
    }

    public class AlarmManager : Java.Lang.Object
    {
        /// <summary>
        /// Rtc alarms are wall-clock milliseconds; one already due fires at once.
        /// </summary>
        public void Set(AlarmType type, long triggerAtMillis, PendingIntent operation)
        {
            long delay = Math.Max(0, triggerAtMillis - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            int boot = Phone.BootNumber;
            Phone.Alarms.Add(type + " at " + triggerAtMillis + " (in " + delay + " ms): start " + operation.Intent.Component.ActivityType.Name);
            Task.Delay(TimeSpan.FromMilliseconds(delay)).ContinueWith(t =>
            {
                if (!operation.Canceled && boot == Phone.BootNumber)
                {
                    Phone.Launch(operation.Intent);
                }
            });
        }
    }
}
