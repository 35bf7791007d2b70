/*
 * Hosts the Forms app on Android and sets up process-wide state before any page runs. OnCreate
 * sets the tab and toolbar layouts and installs a handler that relaunches the app after an
 * unhandled exception. It then loads App, chooses light or dark resources from the system night
 * mode, and writes the screen size into static App fields. The height stored there excludes the
 * status and navigation bars. Location permission is requested when neither location permission is
 * held, and touch-downs are passed on to whichever page is on top.
 */
using System;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Apiary;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;

namespace Apiary
{
    [Activity(Label = "Apiary", Icon = "@drawable/icon", Theme = "@style/MyTheme", NoHistory = true, ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize)]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {

        protected override void OnCreate(Bundle bundle)
        {
            // Both layout resources must be set before base.OnCreate, because
            // FormsAppCompatActivity reads them while it builds its views.
            TabLayoutResource = Resource.Layout.Tabbar;
            ToolbarResource = Resource.Layout.Toolbar;

            base.OnCreate(bundle);

            // The handler is static, so removing it first matches any earlier subscription, and a
            // recreated activity still ends up with exactly one.
            AndroidEnvironment.UnhandledExceptionRaiser -= RaiseEvent_Restart;
            AndroidEnvironment.UnhandledExceptionRaiser += RaiseEvent_Restart;
            global::Xamarin.Forms.Forms.Init(this, bundle);

            LoadApplication(new Apiary.App());
            // This runs after LoadApplication because SetTheme replaces
            // Application.Current.Resources, which needs the App to exist.
            SetAppTheme();

            App.ScreenWidth = Resources.DisplayMetrics.WidthPixels;
            App.ScreenHeight = Resources.DisplayMetrics.HeightPixels;
            // The cast drops the fraction, so a density of 2.625 is stored as 2 and 1.5 as 1.
            App.ScreenDensity = (int)Resources.DisplayMetrics.Density;

            // get status bar height
            int statusBarHeightId = Resources.GetIdentifier("status_bar_height", "dimen", "android");
            // GetIdentifier returns 0 when the resource is absent, and then no subtraction is
            // made. For example, 2340 px minus a 63 px status bar and a 126 px navigation bar
            // leaves 2151.
            if (statusBarHeightId > 0)
            {
                // The bar heights are already in pixels, like the screen height.
                App.ScreenHeight -= Resources.GetDimensionPixelSize(statusBarHeightId);
            }
            int navigationBarHeightId = Resources.GetIdentifier("navigation_bar_height", "dimen", "android");
            if (navigationBarHeightId > 0)
            {
                App.ScreenHeight -= Resources.GetDimensionPixelSize(navigationBarHeightId);
            }

            // Request location permissions
            // Have to check every store time since user may finally disable access manually
            if ((int)Android.OS.Build.VERSION.SdkInt >= 23)
            {
                var permissionCoarse = BaseContext.CheckSelfPermission(Android.Manifest.Permission.AccessCoarseLocation);
                var permissionFine = BaseContext.CheckSelfPermission(Android.Manifest.Permission.AccessFineLocation);
                // The request is made only when both permissions are missing, so holding either
                // one skips it. The request code is 0.
                if (permissionCoarse != Android.Content.PM.Permission.Granted && permissionFine != Android.Content.PM.Permission.Granted)
                {
                    string[] permission = {Android.Manifest.Permission.AccessCoarseLocation,
                                     Android.Manifest.Permission.AccessFineLocation};
                    RequestPermissions(permission, 0);
                }
            }
            
        }

        /// <summary>
        /// Schedules MainActivity to start about 100 ms later through AlarmManager, then kills the
        /// current process so the app comes back fresh. If any step fails, it only writes to the
        /// debug log.
        /// </summary>
        private static void RaiseEvent_Restart(object sender, RaiseThrowableEventArgs e)
        {
            string errorLogTitle = "XRestart:" + typeof(MainActivity).Name;
            try
            {
                Context context = Android.App.Application.Context;
                if (context != null)
                {
                    Intent mStartActivity = new Intent(context, typeof(MainActivity));
                    if (mStartActivity != null)
                    {
                        // ClearTask together with NewTask makes the relaunch start a new task,
                        // with no old activities left above it.
                        mStartActivity.AddFlags(ActivityFlags.ClearTask);
                        mStartActivity.AddFlags(ActivityFlags.NewTask);
                        mStartActivity.AddFlags(ActivityFlags.ClearTop);
                        mStartActivity.AddFlags(ActivityFlags.SingleTop);

                        int mPendingIntentId = 223344;
                        // CancelCurrent cancels an existing pending intent with the same request
                        // code before this one is created, so repeated crashes keep only the
                        // latest.
                        PendingIntent mPendingIntent = PendingIntent.GetActivity(context, mPendingIntentId, mStartActivity, PendingIntentFlags.CancelCurrent);
                        AlarmManager mgr = (AlarmManager)context.GetSystemService(Context.AlarmService);
                        // An Rtc alarm expects wall-clock milliseconds.
                        mgr.Set(AlarmType.Rtc, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 100, mPendingIntent);
                        // This must come after the alarm is set. The alarm is held by the system,
                        // so it still fires once this process is gone.
                        Android.OS.Process.KillProcess(Android.OS.Process.MyPid());
                    }
                    else
                    {
                        Android.Util.Log.Debug(errorLogTitle, "Was not able to restart application, mStartActivity null");
                    }
                }
                else
                {
                    Android.Util.Log.Debug(errorLogTitle, "Was not able to restart application, Context null");
                }
            }
            catch (Exception ex)
            {
                // When restarting fails, nothing else is done, and the exception keeps its normal
                // course.
                Android.Util.Log.Debug(errorLogTitle, "Was not able to restart application");
            }
        }

        /// <summary>
        /// Hands a touch to the page on top (the last modal page, else the flyout's current page)
        /// when that page listens for touches.
        /// </summary>
        public override bool DispatchTouchEvent(MotionEvent ev)
        {
            // Only Down is acted on, so the page is told once per gesture rather than on every
            // move event.
            if (ev.Action == MotionEventActions.Down)
            {
                INavigation navigation = Xamarin.Forms.Application.Current.MainPage.Navigation;
                // With no modal page open, this assumes MainPage is a FlyoutPage whose Detail is a
                // NavigationPage. Any other layout throws InvalidCastException here.
                Page top = navigation.ModalStack.Count > 0 ? navigation.ModalStack[navigation.ModalStack.Count - 1] : ((NavigationPage)((FlyoutPage)Xamarin.Forms.Application.Current.MainPage).Detail).CurrentPage;
                (top as ITouchListener)?.TouchEvent();
            }
            // The base call always runs, so the touch still reaches the views whether or not a
            // page was notified.
            return base.DispatchTouchEvent(ev);
        }

        void SetAppTheme()
        {
            var uiMode = Resources.Configuration.UiMode;
            if (uiMode.HasFlag(UiMode.NightYes))
            {
                SetTheme(App.Theme.Dark);
            }
            else
            {
                SetTheme(App.Theme.Light);
            }
        }

        /// <summary>
        /// Resources are swapped only when the requested theme differs from App.AppTheme. A light
        /// request changes nothing unless the current theme is Dark, so the resources App started
        /// with are kept.
        /// </summary>
        void SetTheme(App.Theme mode)
        {
            if (mode == App.Theme.Dark)
            {
                if (App.AppTheme == App.Theme.Dark)
                {
                    return;
                }
                Xamarin.Forms.Application.Current.Resources = new Styles.DarkTheme();
                App.AppTheme = App.Theme.Dark;

            }
            else
            {
                if (App.AppTheme == App.Theme.Dark)
                {
                    Xamarin.Forms.Application.Current.Resources = new Styles.LightTheme();
                    App.AppTheme = App.Theme.Light;

                }
            }
        }
    }
}
