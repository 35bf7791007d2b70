/*
 * Checks the platform services that the app gets through AppRun.Service: settings, Bluetooth
 * extras, clipboard and connection status. Each test also checks what these services change on the
 * simulated phone, and then the restart after a crash and the location prompt. Every test starts
 * an app run with AppRun.Start and its options, and the using block disposes the run. The test
 * drives it with app.Run commands and reads the result back from app.Screen, Phone and Screen.
 * Calls that touch the app's pages go through AppRun.Ui, and AppRun.Service is called inside or
 * outside it as each test needs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Bluetooth;
using Android.Testing;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Xamarin.Forms;
using Xunit;

namespace Apiary.Tests
{
    // Issue 6: the Droid services through DependencyService as the app reaches them, and the crash restart.
    public class PlatformServiceTests
    {
        [Fact]
        public void App_settings_give_version_os_and_no_debug_view()
        {
            // "--location-granted" leaves no permission dialog on the screen; the theory at the
            // end counts zero requests with it.
            using (new AppRun().Start("--location-granted"))
            {
                IAppSettingsService settings = AppRun.Service<IAppSettingsService>();
                // Only the version is read through AppRun.Ui here, and the OS version and the
                // debug flag are read on the test thread.
                Assert.Equal("v1.0 b1", AppRun.Ui(() => settings.GetAppVersion()));
                Assert.Equal("Android(Pixel 3a) 10", settings.GetOSVersion());
                Assert.False(settings.ShowDebugView());
            }
        }

        [Fact]
        public void Complete_control_brings_the_app_back_when_the_screen_comes_on()
        {
            using (AppRun app = new AppRun().Start("--location-granted"))
            {
                IAppSettingsService settings = AppRun.Service<IAppSettingsService>();
                // The setting lands in the phone's preferences as the string "true" or "false",
                // under the file "MyApp" and the key "AutoStart".
                AppRun.Ui(() => settings.SetCompleteControl(true));
                Assert.Equal("true", Phone.Preferences["MyApp"]["AutoStart"]);
                // With the setting on, turning the screen off and on again shows the device list
                // and puts the app in front.
                Assert.Contains("(screen off)", app.Run("screen off"));
                Assert.Contains("== Devices ==", app.Run("screen on"));
                Assert.True(Phone.InFront);

                AppRun.Ui(() => settings.SetCompleteControl(false));
                Assert.Equal("false", Phone.Preferences["MyApp"]["AutoStart"]);
                // With the setting off, the same off and on cycle leaves the phone on its home
                // screen.
                app.Run("screen off");
                Assert.Contains("(home screen: Apiary is in the background)", app.Run("screen on"));
            }
        }

        [Fact]
        public async Task Bluetooth_extras_switch_the_adapter_and_the_scan_follows()
        {
            using (AppRun app = new AppRun().Start("--location-granted"))
            {
                IBLEPlatformSpecificExtras extras = AppRun.Service<IBLEPlatformSpecificExtras>();
                // The extras switch the simulated adapter directly, and the screen shows its
                // state. A scan while it is off finds nothing.
                extras.TurnOffBluetooth();
                Assert.Contains("bluetooth off", app.Screen);
                Assert.Empty(await AppRun.Scan());

                extras.TurnOnBluetooth();
                Assert.Contains("bluetooth on", app.Screen);
                // The scan finds the sensor again once the adapter is back on, so the scan follows
                // the adapter state.
                Assert.Contains("T2-0001", (await AppRun.Scan()).Select(d => d.Name));
            }
        }

        [Fact]
        public async Task Bluetooth_extras_refresh_clear_and_close_the_gatt_link()
        {
            using (new AppRun().Start("--location-granted"))
            {
                IBLEPlatformSpecificExtras extras = AppRun.Service<IBLEPlatformSpecificExtras>();
                IAdapter adapter = CrossBluetoothLE.Current.Adapter;
                IDevice device = (await AppRun.Scan()).First(d => d.Name == "T2-0001");
                await adapter.ConnectToDeviceAsync(device);
                // GetGatt returns a plain object, which is an Android BluetoothGatt once the
                // device is connected.
                object gatt = extras.GetGatt(device);
                Assert.IsType<BluetoothGatt>(gatt);

                IReadOnlyList<IService> services = await device.GetServicesAsync();
                // Asking twice without a refresh gives the very same list instance, so the
                // services are cached.
                Assert.Same(services, await device.GetServicesAsync());
                Assert.True(extras.TryGattRefresh(gatt));
                // The assignment inside the assertion swaps services for the list fetched after
                // the refresh. The ClearServices check below therefore compares against that newer
                // list, not the first one.
                Assert.NotSame(services, services = await device.GetServicesAsync());
                extras.ClearServices(device);
                Assert.NotSame(services, await device.GetServicesAsync());

                // After CloseConnection the device is disconnected and gone from ConnectedDevices.
                // GetGatt gives null, and refreshing the old gatt object now fails.
                extras.CloseConnection(device);
                Assert.Equal(DeviceState.Disconnected, device.State);
                Assert.DoesNotContain(device, adapter.ConnectedDevices);
                Assert.Null(extras.GetGatt(device));
                Assert.False(extras.TryGattRefresh(gatt));
            }
        }

        [Fact]
        public void Clipboard_gets_the_copied_text()
        {
            using (new AppRun().Start("--location-granted"))
            {
                // The copy runs on the UI thread, and the phone's clipboard must hold the text
                // unchanged.
                AppRun.Ui(() => AppRun.Service<IClipboardService>().CopyText("T2-0001 4E:47:01"));
                Assert.Equal("T2-0001 4E:47:01", Phone.ClipboardText);
            }
        }

        [Fact]
        public void Connection_status_follows_the_network_and_sets_sleep_and_brightness()
        {
            using (AppRun app = new AppRun().Start("--location-granted"))
            {
                IInternetConnectionStatus status = AppRun.Service<IInternetConnectionStatus>();
                // IsConnected follows the simulated network both ways without a restart.
                Assert.True(status.IsConnected());
                app.Run("network off");
                Assert.False(status.IsConnected());
                app.Run("network on");
                Assert.True(status.IsConnected());

                // AllowSleep(false) puts a "keep-screen-on" mark on the screen, and
                // AllowSleep(true) takes it away again.
                AppRun.Ui(() => status.AllowSleep(false));
                Assert.Contains("keep-screen-on", app.Screen);
                AppRun.Ui(() => status.AllowSleep(true));
                Assert.DoesNotContain("keep-screen-on", app.Screen);
                AppRun.Ui(() => status.SetBrightness(1));
                // The closing bracket pins the exact value: "brightness 10]" contains "brightness
                // 1" but not "brightness 1]".
                Assert.Contains("brightness 1]", app.Screen);
            }
        }

        [Fact]
        public void Restart_app_starts_main_activity_in_a_new_process()
        {
            using (AppRun app = new AppRun().Start("--location-granted"))
            {
                // "(start 2)" marks the second start, and the device list is awaited before
                // counting starts.
                AppRun.Ui(() => AppRun.Service<IInternetConnectionStatus>().RestartApp());
                app.WaitFor("(start 2)");
                app.WaitFor("== Devices ==");
                Assert.Equal(2, Phone.Starts);
                Assert.True(Phone.Running);
            }
        }

        [Fact]
        public void Crash_on_the_ui_thread_schedules_main_activity_and_restarts()
        {
            using (AppRun app = new AppRun().Start("--location-granted"))
            {
                // The exception is thrown inside a main-thread callback, so nothing in the test
                // catches it.
                Device.BeginInvokeOnMainThread(() => throw new System.InvalidOperationException("test crash"));
                app.WaitFor("(start 2)");
                app.WaitFor("== Devices ==");
                // The old process is reported as killed, and exactly one alarm is set, which
                // starts MainActivity.
                Assert.Contains(Android.Testing.Screen.Notices, n => n.Contains("ended (killed)"));
                Assert.Contains("start MainActivity", Assert.Single(Phone.Alarms));
                Assert.Equal(2, Phone.Starts);
            }
        }

        /// <summary>
        /// The first row passes no options, so params is empty and one request is expected. Any
        /// grant option gives zero requests.
        /// </summary>
        [Theory]
        [InlineData(1)]
        [InlineData(0, "--location-granted")]
        [InlineData(0, "--coarse-location-granted")]
        [InlineData(0, "--location-granted", "--coarse-location-granted")]
        public void Location_is_asked_only_when_neither_permission_is_granted(int requests, params string[] options)
        {
            using (AppRun app = new AppRun().Start(options))
            {
                // Counting waits for the device list, so a request made during start has been
                // recorded.
                app.WaitFor("== Devices ==");
                Assert.Equal(requests, Phone.PermissionRequests.Count);
                // The dialog is on the screen exactly when one request was made.
                Assert.Equal(requests == 1, app.Screen.Contains("Permission request"));
            }
        }
    }
}
