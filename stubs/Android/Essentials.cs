// Stand-in for Xamarin.Essentials (Launcher) and Plugin.SimpleAudioPlayer on the phone.
using System;
using System.Threading.Tasks;
using Android.Testing;

namespace Xamarin.Essentials
{
    public static class Launcher
    {
        public static Task OpenAsync(Uri uri)
        {
            Screen.Notice("browser opened: " + uri);
            return Task.CompletedTask;
        }
    }
}

namespace Plugin.SimpleAudioPlayer
{
    public interface ISimpleAudioPlayer
    {
        bool Load(string fileName);
        void Play();
    }

    public static class CrossSimpleAudioPlayer
    {
        public static ISimpleAudioPlayer Current { get; } = new Player();

        /// <summary>
        /// Loads a sound from the app's assets (embedded as "Assets/NAME"); plays nothing and
        /// records what it played.
        /// </summary>
        sealed class Player : ISimpleAudioPlayer
        {
            private string _loaded;

            public bool Load(string fileName)
            {
                _loaded = Phone.LauncherActivity.Assembly.GetManifestResourceInfo("Assets/" + fileName) != null ? fileName : null;
                return _loaded != null;
            }

            public void Play()
            {
                if (_loaded != null)
                {
                    Phone.Sounds.Add(_loaded);
                    Screen.Notice("sound: " + _loaded);
                }
            }
        }
    }
}
