// Stand-in for the Xamarin.Forms Android platform (Forms.Init, FormsAppCompatActivity) with no renderers.
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.OS;
using Android.Testing;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static global::Android.Content.Context Context { get; private set; }

        public static void Init(global::Android.Content.Context activity, Bundle bundle)
        {
            Context = activity;
            Device.PlatformServices = new PlatformServices();
            Device.Info = new PhoneInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
        }

        sealed class SystemResourcesProvider : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources()
            {
                return new ResourceDictionary();
            }
        }

        sealed class PhoneInfo : DeviceInfo
        {
            public override Size PixelScreenSize
            {
                get { return new Size(Phone.WidthPixels, Phone.HeightPixels); }
            }

            public override Size ScaledScreenSize
            {
                get { return new Size(Phone.WidthPixels / Phone.Density, Phone.HeightPixels / Phone.Density); }
            }

            public override double ScalingFactor
            {
                get { return Phone.Density; }
            }
        }

        sealed class PlatformServices : IPlatformServices
        {
            // The UI thread of the process that started Forms.
            private readonly AppProcess _process = Phone.Caller;

            public bool IsInvokeRequired
            {
                get { return Thread.CurrentThread != _process.Thread; }
            }

            public string RuntimePlatform
            {
                get { return Device.Android; }
            }

            public OSAppTheme RequestedTheme
            {
                get { return Phone.NightMode ? OSAppTheme.Dark : OSAppTheme.Light; }
            }

            public void BeginInvokeOnMainThread(Action action)
            {
                _process.Post(action);
            }

            /// <summary>
            /// Android's Forms platform returns a working ticker; here anything that animates
            /// fails.
            /// </summary>
            public Ticker CreateTicker()
            {
                throw new NotSupportedException("no animations");
            }

            public Assembly[] GetAssemblies()
            {
                return AppDomain.CurrentDomain.GetAssemblies();
            }

            public string GetHash(string input)
            {
                return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input)));
            }

            public string GetMD5Hash(string input)
            {
                return GetHash(input);
            }

            // Android's default text size; the app names no other.
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
            {
                // Xamarin.Forms on Android gives each NamedSize its own size; this stub returns 14
                // for every one, whatever the element type or useOldSizes.
                return 14;
            }

            public Color GetNamedColor(string name)
            {
                return Color.Default;
            }

            /// <summary>
            /// The real platform downloads the stream and stores files for the app; both members
            /// throw in this stub.
            /// </summary>
            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
            {
                throw new NotSupportedException();
            }

            public IIsolatedStorageFile GetUserStoreForApplication()
            {
                throw new NotSupportedException();
            }

            public void OpenUriAction(Uri uri)
            {
                Xamarin.Essentials.Launcher.OpenAsync(uri);
            }

            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                Timer timer = null;
                timer = new Timer(state => _process.Post(() =>
                {
                    if (!callback())
                    {
                        timer.Dispose();
                    }
                }), null, interval, interval);
            }

            public void QuitApplication()
            {
                Phone.EndProcess("quit");
            }

            /// <summary>
            /// What a native view would measure: text at about half its font size a character, wrapped to the width.
            /// </summary>
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
            {
                string text = (view as Label)?.Text ?? (view as Button)?.Text ?? "";
                double fontSize = (view as Label)?.FontSize ?? (view as Button)?.FontSize ?? 14;
                double width = Math.Max(1, text.Length) * fontSize * 0.55;
                double lines = double.IsInfinity(widthConstraint) || width <= widthConstraint ? 1 : Math.Ceiling(width / widthConstraint);
                double height = lines * fontSize * 1.3 + (view is Button ? 20 : 0);
                return new SizeRequest(new Size(Math.Min(width, widthConstraint), height));
            }
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        public static int TabLayoutResource { get; set; }
        public static int ToolbarResource { get; set; }

        internal Application Application { get; private set; }

        protected void LoadApplication(Application application)
        {
            Application.Current = application;
            Application = application;
            Screen.Sync();
        }
    }
}
