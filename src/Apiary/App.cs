using Apiary.Storage;
using Xamarin.Forms;

namespace Apiary
{
    public class App : Application
    {
        public enum Theme
        {
            Light,
            Dark
        }

        public static int ScreenWidth;
        public static int ScreenHeight;
        public static int ScreenDensity;
        public static Theme AppTheme;
        public static string BIOUsername;

        public App()
        {
            Resources = new Styles.LightTheme();
            AppTheme = Theme.Light;
            BIOUsername = new SettingsStorageService().GetSettings().BIOUsername;
            MainPage = new MainPage();
        }

        /// <summary>
        /// The colour of key in the current theme, as a hex string bindings can take.
        /// </summary>
        public static string GetColorHex(string key)
        {
            return ((Color)Current.Resources[key]).ToHex();
        }
    }
}
