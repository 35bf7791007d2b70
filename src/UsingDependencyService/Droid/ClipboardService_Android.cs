/*
 * Copies text to the Android clipboard as a plain-text clip, replacing the current primary clip.
 * It is registered for DependencyService.
 */
using Android.Content;
using Apiary;
using Xamarin.Forms;
[assembly: Xamarin.Forms.Dependency(typeof(UsingDependencyService.Droid.ClipboardService_Android))]
namespace UsingDependencyService.Droid
{
	public class ClipboardService_Android : IClipboardService
	{
		public ClipboardService_Android()
		{
		}
		public void CopyText(string text)
		{
			ClipboardManager clipboard = (ClipboardManager)global::Xamarin.Forms.Forms.Context.GetSystemService(Context.ClipboardService);
			// The first argument is only the clip's label; just the text is what gets pasted.
			ClipData clip = ClipData.NewPlainText("xxx_title", text);
			clipboard.PrimaryClip = clip;
		}
	}
}
