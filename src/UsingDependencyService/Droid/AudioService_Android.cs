/*
 * Android implementation of IAudioService, registered through the Xamarin.Forms DependencyService
 * attribute; Vibrate gets the system vibrator from the Forms context and vibrates for the given
 * milliseconds.
 */
using Android.Content;
using Android.OS;
using Apiary;
[assembly: Xamarin.Forms.Dependency(typeof(UsingDependencyService.Droid.AudioService_Android))]
namespace UsingDependencyService.Droid
{
	public class AudioService_Android : IAudioService
	{
		public void Vibrate(int milliseconds)
		{
			Vibrator vibrator = (Vibrator)global::Xamarin.Forms.Forms.Context.GetSystemService(Context.VibratorService);
			vibrator.Vibrate(milliseconds);
		}
	}
}
