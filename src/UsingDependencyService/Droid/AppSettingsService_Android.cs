/*
 * Provides the Android side of IAppSettingsService, registered for DependencyService by the
 * assembly attribute. It reports the app and OS versions and saves the AutoStart choice in private
 * shared preferences. It also attaches a single ScreenReceiver to the current activity, or
 * detaches it, for screen-on and screen-off broadcasts.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Apiary;
using Xamarin.Forms;
[assembly: Xamarin.Forms.Dependency(typeof(UsingDependencyService.Droid.AppSettingsService_Android))]
namespace UsingDependencyService.Droid
{
	public class AppSettingsService_Android:IAppSettingsService
	{
		public ScreenReceiver _screenReceiver;
		public AppSettingsService_Android ()
		{

		}
		public string GetAppVersion()
		{
			var context = global::Xamarin.Forms.Forms.Context;
			var versionName = context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionName;
			var versionCode = context.PackageManager.GetPackageInfo(context.PackageName, 0).VersionCode;
			// The result looks like "v1.2 b17", with the version name followed by the version
			// code.
			return string.Format("v{0} b{1}", versionName, versionCode);
		}
		public string GetOSVersion()
		{
			try{
				return "Android(" + Android.OS.Build.Model + ") " + Android.OS.Build.VERSION.Release;
			}catch(Exception) {
				return "Android";
			}
		}
		private void saveSetting(string key, string value){
			// Commit writes synchronously, so the value is on disk before SetCompleteControl goes
			// on.
			ISharedPreferences sharedPref = global::Xamarin.Forms.Forms.Context.GetSharedPreferences("MyApp", Android.Content.FileCreationMode.Private);
			ISharedPreferencesEditor preferencesEditor = sharedPref.Edit();
			preferencesEditor.PutString(key, value);
			preferencesEditor.Commit();
		}
		public bool ShowDebugView()
		{
			return false;
		}
		public void SetCompleteControl(bool alwaysOn)
		{
			if(alwaysOn){
				saveSetting("AutoStart",  "true");	
			}else{
				saveSetting("AutoStart",  "false");
			}

			// This requires Forms.Context to be an Activity; any other context throws
			// InvalidCastException.
			Activity activity = (Activity)global::Xamarin.Forms.Forms.Context;
			// The same receiver instance is reused, so UnregisterReceiver targets the object that
			// was registered earlier.
			if(_screenReceiver==null){
				_screenReceiver = new ScreenReceiver();
			}
			IntentFilter filter =  new IntentFilter ("android.intent.action.SCREEN_ON");
			filter.AddAction("android.intent.action.SCREEN_OFF");
			if(alwaysOn){						
				try{
					// Unregistering first means repeated true calls never leave two registrations.
					// The exception thrown when nothing is registered is swallowed.
					activity.UnregisterReceiver (_screenReceiver);
				}catch(Exception e1){}
				activity.RegisterReceiver (_screenReceiver,filter);
			}else{
				try{
					activity.UnregisterReceiver (_screenReceiver);
				}catch(Exception e1){}
			}
		}
		public void CatchUpUIThread()
		{
		}
	}
}
