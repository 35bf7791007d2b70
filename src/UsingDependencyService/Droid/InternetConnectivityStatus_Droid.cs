/*
 * Implements IInternetConnectionStatus on Android through Application.Context and the current
 * Forms activity. It answers whether the active network is connected, and toggles the window's
 * keep-screen-on flag. It also sets window brightness and restarts the app by launching a fresh
 * task and exiting the runtime. Most methods catch their own exceptions, but RestartApp does not.
 */
using System;
using Android.App;
using Android.Content;
using Android.Net;
using Android.OS;
using Apiary;
using Xamarin.Forms;
[assembly: Xamarin.Forms.Dependency(typeof(UsingDependencyService.Droid.InternetConnectivityStatus_Droid))]
namespace UsingDependencyService.Droid
{
    public class InternetConnectivityStatus_Droid : IInternetConnectionStatus
    {
        public InternetConnectivityStatus_Droid()
        {

        }

        public bool IsConnected()
        {
            try
            {
                ConnectivityManager cm = (ConnectivityManager)Android.App.Application.Context.GetSystemService(Context.ConnectivityService);
                NetworkInfo activeNetwork = cm.ActiveNetworkInfo;
                // With no active network the method returns false. An exception instead returns
                // true, so an error is reported as connected.
                if(activeNetwork!=null) return activeNetwork.IsConnected;
            }
            catch (Exception ex)
            {
                System.Console.Write(ex);
                return true;
               
            }
            return false;
        }
        public void AllowSleep(bool allow)
        {
            try
            {
                
                // The keep-screen-on flag applies only while this activity's window is visible.
                // allow=false keeps the screen awake, and allow=true lets it sleep again.
                Activity activity = (Activity)global::Xamarin.Forms.Forms.Context;
                if (allow)
                {
                    activity.Window.ClearFlags(Android.Views.WindowManagerFlags.KeepScreenOn);
                }
                else
                {
                    activity.Window.AddFlags(Android.Views.WindowManagerFlags.KeepScreenOn);

                }
            }
            catch (Exception ex)
            {
                System.Console.Write(ex);
            }
        }

        public void SetBrightness(int level)
        {
            try
            {
                Activity activity= (Activity)global::Xamarin.Forms.Forms.Context;
                Android.Views.WindowManagerLayoutParams lp = new Android.Views.WindowManagerLayoutParams();
                // Copying the current attributes first means only the brightness changes.
                // Assigning the whole set back is what applies it.
                lp.CopyFrom(activity.Window.Attributes);
                // Window brightness runs from 0 to 1, and a negative value means the system
                // default. Because level is an int, only values such as 0, 1 or -1 fall in that
                // range.
                lp.ScreenBrightness = level;
                activity.Window.Attributes = lp;
            }
            catch (Exception ex)
            {
              
            }
        }
        public void RestartApp()
        {
            Context context = Android.App.Application.Context;
            Intent i = context.PackageManager.GetLaunchIntentForPackage(context.PackageName);
            // MakeRestartActivityTask builds an intent that clears the existing task and starts
            // the launch activity at its root. Exit(0) then ends the process that started it.
            Intent mainStartup = Intent.MakeRestartActivityTask(i.Component);
            context.StartActivity(mainStartup);
            Java.Lang.Runtime.GetRuntime().Exit(0);
        }
    }

}
