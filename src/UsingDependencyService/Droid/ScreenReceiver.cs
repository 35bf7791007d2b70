using Android.Content;
using Apiary;

namespace UsingDependencyService.Droid
{
	/// <summary>
	/// Registered by SetCompleteControl(true): when the screen comes on again it brings the app
	/// back to the front, reusing the running activity.
	/// </summary>
	public class ScreenReceiver : BroadcastReceiver
	{
		public override void OnReceive(Context context, Intent intent)
		{
			if (intent.Action == Intent.ActionScreenOn)
			{
				Intent bringToFront = new Intent(context, typeof(MainActivity));
				bringToFront.AddFlags(ActivityFlags.NewTask | ActivityFlags.ReorderToFront);
				context.StartActivity(bringToFront);
			}
		}
	}
}
