/*
 * Tests how MainActivity starts and what comes after it. First start covers the permission dialog,
 * where the database goes and the usable screen height. Then come the flyout menu between Devices
 * and Whack-A-Mite, the game's mites, hits, board sizing and timer, and the light and dark themes.
 * The helpers Theme, Game and Shows read state out of Application.Current.MainPage on the UI
 * thread, so the tests can compare the view model and the theme with the rendered screen text.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Android.Testing;
using Apiary.ViewModels;
using Xamarin.Forms;
using Xunit;

namespace Apiary.Tests
{
    // Issue 2: start, menu, whack-a-mite and themes, through MainActivity as stubs/Phone starts it.
    public class StartTests
    {
        [Fact]
        public void Start_shows_the_device_list_and_asks_for_location_once()
        {
            // An empty radio list means no sensors, so the list shows "(empty list)".
            using (AppRun app = new AppRun { RadioJson = "[]" }.Start())
            {
                // WaitFor returns the screen text once it contains the given text, and that screen
                // is checked further below.
                string screen = app.WaitFor("Permission request");
                Assert.Contains("== Devices ==", screen);
                Assert.Contains("[ Sync all devices ]", screen);
                Assert.Contains("(empty list)", screen);
                // Both location permissions are asked for in a single request.
                Assert.Contains("ACCESS_COARSE_LOCATION, ACCESS_FINE_LOCATION", screen);

                // Answering Allow closes the dialog and grants fine location. There is exactly one
                // request and one start, and no crash notice.
                screen = app.Run("answer Allow");
                Assert.DoesNotContain("Permission request", screen);
                Assert.Single(Phone.PermissionRequests);
                Assert.Contains(Android.Manifest.Permission.AccessFineLocation, Phone.GrantedPermissions);
                Assert.Equal(1, Phone.Starts);
                Assert.DoesNotContain(Android.Testing.Screen.Notices, n => n.Contains("crashed"));
                // The database file must sit under this run's own HOME, in Documents.
                Assert.True(File.Exists(Path.Combine(app.Home, "Documents", "database.db3")), "the database is not in the app's HOME");
                // The app's screen height is the phone height less the status bar and the
                // navigation bar.
                Assert.Equal(Phone.HeightPixels - Phone.StatusBarPixels - Phone.NavigationBarPixels, App.ScreenHeight);
            }
        }

        [Fact]
        public void Menu_opens_whack_a_mite_and_goes_back_to_the_devices()
        {
            using (AppRun app = new AppRun().Start("--location-granted"))
            {
                // The scan has listed the sensor before the menu is used, so going back later can
                // show that the list rescans.
                app.WaitFor("T2-0001");
                string screen = app.Run("menu Whack");
                Assert.Contains("== Whack-A-Mite ==", screen);
                Assert.Contains("Killed: 0", screen);

                screen = app.Run("menu Devices");
                Assert.Contains("== Devices ==", screen);
                Assert.Contains("[ Sync all devices ]", screen);
                app.WaitFor("T2-0001"); // the list refreshes and rescans on appearing
            }
        }

        [Fact]
        public void Whack_a_mite_shows_mites_where_the_view_model_puts_them_and_a_hit_scores()
        {
            using (AppRun app = new AppRun().Start("--location-granted"))
            {
                app.Run("menu Whack");
                WhackAMiteViewModel game = Game();
                // Polls until at least one mite is live and the screen shows exactly the mites the
                // view model enables.
                AppRun.WaitUntil(() => AppRun.Ui(() => Shows(game)) && game.Live > 0, "mites placed by the timer");

                AppRun.Ui(() => game.LeaveWhackAMite());
                // Settling the phone lets pending UI updates finish, so the "Live:" line awaited
                // next matches the count read here.
                Phone.Settle();
                int live = game.Live;
                app.WaitFor("Live: " + live);
                // IndexOf(true) + 1 gives the 1-based mite number, or 0 when no mite is enabled,
                // which the assertion rules out.
                int mite = AppRun.Ui(() => new[] { game.EnM1, game.EnM2, game.EnM3, game.EnM4 }.ToList().IndexOf(true) + 1);
                Assert.True(mite > 0, "no mite shown:\n" + app.Screen);

                // A hit raises Killed to 1 and lowers Live by one.
                app.Run("tap Mite " + mite);
                app.WaitFor("Killed: 1");
                app.WaitFor("Live: " + (live - 1));
                string screen = app.Run("tap Mite " + mite); // the hit mite is gone at once
                Assert.Contains("nothing to tap", screen);
                Assert.Contains("Killed: 1", screen);
                // Only one sound plays, because the second tap found nothing.
                Assert.Equal(new[] { "Left Hook.mp3" }, Phone.Sounds);
            }
        }

        [Fact]
        public void Whack_a_mite_fits_the_board_to_a_page_wider_or_taller_than_it()
        {
            using (new AppRun().Start("--location-granted"))
            {
                // A game of its own, so no page lays itself out again at the screen's size.
                WhackAMiteViewModel game = AppRun.Ui(() => new WhackAMiteViewModel());
                AppRun.Ui(() => game.LeaveWhackAMite());
                // These numbers come from the board fitting itself to the size it is handed.
                AppRun.Ui(() => game.ImageSizeUpdated(500, 400)); // as a page's OnSizeAllocated hands it on
                Assert.Equal(29, game.MiteHeight); // 500 / 17.5
                Assert.Equal(14, game.TopMargin); // no spare height, half a mite
                AppRun.Ui(() => game.ImageSizeUpdated(800, 400)); // a page taller than it
                Assert.Equal(21, game.MiteWidth); // 400 / 18.9
                Assert.Equal(11, game.LeftMargin); // no spare width, half a mite
            }
        }

        [Fact]
        public void Whack_a_mite_timer_stops_when_the_page_is_left()
        {
            using (AppRun app = new AppRun().Start("--location-granted"))
            {
                app.Run("menu Whack");
                int changes = 0;
                WhackAMiteViewModel game = Game();
                // The counter uses Interlocked, so the count stays exact whichever thread raises
                // PropertyChanged.
                game.PropertyChanged += (sender, e) => Interlocked.Increment(ref changes);
                AppRun.WaitUntil(() => changes > 0, "a timer tick");

                Assert.Contains("== Devices ==", app.Run("menu Devices"));
                // The count restarts once the page is left, and any tick after that would raise it
                // above zero.
                Interlocked.Exchange(ref changes, 0);
                Thread.Sleep(1200); // three ticks' time
                Assert.Equal(0, changes);
            }
        }

        [Fact]
        public void Night_mode_loads_the_dark_theme_else_the_light_one()
        {
            using (new AppRun().Start("--location-granted"))
            {
                // The light theme gives the flyout a white background and reports App.Theme.Light.
                Assert.Equal(("#FFFFFFFF", App.Theme.Light), Theme());
            }
            // "--night" starts the app dark. "night off" and "night on" then switch the theme
            // while the app runs, without a restart.
            using (AppRun app = new AppRun().Start("--location-granted", "--night"))
            {
                Assert.Equal(("#FF000000", App.Theme.Dark), Theme());
                app.Run("night off");
                Assert.Equal(("#FFFFFFFF", App.Theme.Light), Theme());
                app.Run("night on");
                Assert.Equal(("#FF000000", App.Theme.Dark), Theme());
                // The device list still shows after both switches.
                app.WaitFor("== Devices ==");
            }
        }

        // The menu's background (a DynamicResource) and the theme the app says it runs.
        private static (string, App.Theme) Theme()
        {
            // MainPage is cast to FlyoutPage, and ToHex gives the colour as "#AARRGGBB", so opaque
            // white is "#FFFFFFFF".
            return AppRun.Ui(() => (((FlyoutPage)Application.Current.MainPage).Flyout.BackgroundColor.ToHex(), App.AppTheme));
        }

        private static WhackAMiteViewModel Game()
        {
            // Detail is a NavigationPage. The cast of its current page's BindingContext throws
            // unless the game page is on top.
            return AppRun.Ui(() => (WhackAMiteViewModel)((NavigationPage)((FlyoutPage)Application.Current.MainPage).Detail).CurrentPage.BindingContext);
        }

        // The screen shows each mite the view model enables at its row and column (rows 2-9 once placed), and no other.
        private static bool Shows(WhackAMiteViewModel game)
        {
            string screen = Android.Testing.Screen.Text();
            var mites = new[] { (game.EnM1, game.RowM1, game.ColM1), (game.EnM2, game.RowM2, game.ColM2), (game.EnM3, game.RowM3, game.ColM3), (game.EnM4, game.RowM4, game.ColM4) };
            // At least one enabled mite must be placed at row 2 or below. Each enabled mite must
            // appear on its own line, such as "[ Mite 2 ] @ row 3, col 4" followed by a newline.
            // The newline keeps col 4 from matching col 41, and mites that are not enabled must
            // not be named at all.
            return mites.Any(m => m.Item1 && m.Item2 >= 2)
                && mites.Select((m, i) => m.Item1 ? screen.Contains("[ Mite " + (i + 1) + " ] @ row " + m.Item2 + ", col " + m.Item3 + "\n") : !screen.Contains("Mite " + (i + 1))).All(ok => ok);
        }
    }
}
