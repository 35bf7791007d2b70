/*
 * Tests the maintenance jobs of the device details screen end to end through AppRun's text-driven
 * UI: clear log, power off, logging rate, battery saver, test connection, view hive and the cancel
 * prompt. It also calls BleDataService directly for each model family. The UI tests check the
 * progress screen text, then the simulated Peripheral found with Radio.Find. The direct tests use
 * Start to build a BleDataService whose callbacks record into a BleRun, run ReadData on a pool
 * thread and block on its result. Seen runs a fresh scan, so each Command works on a newly heard
 * IDevice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.Testing;
using Apiary.Models;
using Apiary.Services;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Xunit;

namespace Apiary.Tests
{
    // Issue 4: the maintenance jobs of the device details screen through ProgressPage, and the BleDataService rules they rest on.
    public class MaintenanceTests
    {
        [Fact]
        public void Clear_device_log_asks_first_then_empties_the_sensor_log()
        {
            using (AppRun app = new AppRun { WithServer = true }.Start("--location-granted"))
            {
                Peripheral sensor = Radio.Find("T2-0001");
                // The sample count is kept to prove that declining leaves the log untouched.
                int sample = sensor.Sample;
                Open(app, "T2-0001");
                app.Run("tap Clear Device Log");
                app.WaitFor("THIS WILL CLEAR YOUR DATA LOG");
                // Declining returns to the details screen without running the job.
                Assert.Contains("== Device Details ==", app.Run("answer NO, STOP"));
                Assert.Equal(sample, sensor.Sample);

                app.Run("tap Clear Device Log");
                app.Run("answer Yes, clear now");
                string screen = app.WaitFor("[ CONTINUE ]", 30);
                Assert.Contains("== Finished - Press CONTINUE ==", screen);
                Assert.Contains("T2-0001 | Orchard 1 | PROCESS SUCCESSFUL", screen);
                // The sensor's sample count and stored log are both empty after the clear.
                Assert.Equal(0, sensor.Sample);
                Assert.Empty(sensor.Log);

                // After the run CONTINUE goes back to the list (ReturnToMain), which scans again.
                Assert.Contains("== Devices ==", app.Run("tap CONTINUE"));
                // The rescan hears the emptied sensor, with 0 readings next to its battery level.
                app.WaitFor("Battery 91%  0 readings");
                Open(app, "T2-0001");
                app.Run("tap Sync Device");
                app.WaitFor("[ CONTINUE ]", 30);
                // A sync after the clear sends no readings for the sensor to the server.
                Assert.Empty(app.Server.ReadingsOf("T2-0001"));
            }
        }

        [Fact]
        public void Power_off_stops_the_sensor_advertising()
        {
            using (AppRun app = new AppRun { WithServer = true }.Start("--location-granted"))
            {
                Open(app, "T-0041");
                app.Run("tap Power Off");
                string screen = app.WaitFor("[ CONTINUE ]", 30);
                Assert.Contains("T-0041 | Orchard 1 | PROCESS SUCCESSFUL", screen);
                Assert.False(Radio.Find("T-0041").PoweredOn);

                Assert.Contains("== Devices ==", app.Run("tap CONTINUE"));
                // With T-0041 silent, the rescan lists the six other sensors.
                AppRun.WaitUntil(() => ListNames().Length == 6, "the other sensors listed again");
                Assert.DoesNotContain("T-0041", app.Screen);
            }
        }

        [Fact]
        public void Rate_15_and_60_change_the_logging_period_shown_after_a_rescan()
        {
            using (AppRun app = new AppRun { WithServer = true }.Start("--location-granted"))
            {
                Peripheral sensor = Radio.Find("T2-0001");
                Open(app, "T2-0001");
                app.Run("tap Rate 15 minutes");
                Assert.Contains("T2-0001 | Orchard 1 | PROCESS SUCCESSFUL", app.WaitFor("[ CONTINUE ]", 30));
                Assert.Equal(15, sensor.Period);
                Assert.Contains("== Device Details ==", app.Run("tap CONTINUE"));

                // Back on the list the scan hears the new period; the connection test reports it.
                app.Run("back");
                // The list row shows the new 15-minute period, read from the advertisement.
                app.WaitFor("T2-0001 | Model 47  Firmware 5.10  Battery 91%  19 readings every 15 minutes");
                Open(app, "T2-0001");
                app.Run("tap Test Connection");
                // Test Connection reports the logging rate read from the sensor.
                Assert.Contains("T2-0001 | Orchard 1 | Logging Rate: 15 minutes", app.WaitFor("[ CONTINUE ]", 30));
                Assert.Equal(15, sensor.Period);

                app.Run("tap CONTINUE");
                app.Run("tap Rate 60 minutes");
                app.WaitFor("[ CONTINUE ]", 30);
                Assert.Equal(60, sensor.Period);
            }
        }

        [Fact]
        public void Battery_saver_asks_first_then_the_sensor_advertises_it()
        {
            using (AppRun app = new AppRun { WithServer = true }.Start("--location-granted"))
            {
                Peripheral sensor = Radio.Find("TH2-0001");
                Open(app, "TH2-0001");
                app.Run("tap Battery Saver Mode");
                app.WaitFor("Enable Long Battery Life");
                Assert.Contains("== Device Details ==", app.Run("answer NO, STOP"));
                Assert.False(sensor.BatterySaver);

                app.Run("tap Battery Saver Mode");
                app.Run("answer Yes, enable battery saver mode");
                Assert.Contains("TH2-0001 | PROCESS SUCCESSFUL", app.WaitFor("[ CONTINUE ]", 30));
                Assert.True(sensor.BatterySaver);

                app.Run("tap CONTINUE");
                app.Run("back");
                AppRun.WaitUntil(() => ListNames().Contains("TH2-0001"), "the sensor heard again");
                // The rescan's advertisement carries the battery saver flag, which the base model
                // reads.
                Assert.True(AppRun.Ui(() => AppRun.DeviceList().Devices.First(d => d.Name == "TH2-0001").BaseModel.BatterySaver));
            }
        }

        [Fact]
        public void Test_connection_fails_for_a_sensor_gone_out_of_range()
        {
            using (AppRun app = new AppRun { WithServer = true }.Start("--location-granted"))
            {
                Open(app, "T-0041");
                // The sensor is removed after the details screen is opened, so the job starts but
                // cannot connect.
                Radio.Remove("T-0041");
                app.Run("tap Test Connection");
                app.WaitFor("Problem with device. Will retry at end.", 20);
                // The first attempt is given up, then the retry at the end fails as well.
                string screen = app.WaitFor("Retry not successful.", 20);
                Assert.Contains("T-0041 | Orchard 1 | Failed", screen);
                Assert.Contains("[ CONTINUE ]", app.WaitFor("Sync Finished"));
                // The server log records the failed read at step 1.
                Assert.Contains(app.Server.LogEntries, e => e.StartsWith("T-0041 Exception during log read (step 1)"));
            }
        }

        [Fact]
        public void View_hive_opens_the_hive_page_or_the_home_page_without_a_hive()
        {
            using (AppRun app = new AppRun { WithServer = true }.Start("--location-granted"))
            {
                Open(app, "T2-0001");
                app.Run("tap View Hive on hivelog.example");
                // A registered sensor opens its hive's page in the browser.
                app.WaitFor("browser opened: https://hivelog.example/app/hive/5e1a9d20-3c44-4b8e-b1f0-2a6c9e7d1001");

                // TH2-0001 is not registered: no hive, and the hive button keeps its "-" label.
                app.Run("back");
                // TH2-0001 has no hive, so its details show "not assigned".
                Assert.Contains("Hive: not assigned", Open(app, "TH2-0001"));
                app.Run("tap -");
                app.WaitFor("browser opened: https://hivelog.example/");
                // The last notice is the home page opening.
                Assert.EndsWith("browser opened: https://hivelog.example/", Android.Testing.Screen.Notices.Last());
            }
        }

        [Fact]
        public void Cancel_current_device_skips_to_the_next_and_cancel_all_ends_the_run()
        {
            // Only these three sensors are on the radio.
            using (AppRun app = new AppRun { WithServer = true, RadioJson = AppRun.Peripherals("T-0041", "T2-0001", "W2-0001") }.Start("--location-granted"))
            {
                AppRun.WaitUntil(() => ListNames().Length == 3, "the three sensors listed");
                // The names are taken in list order; the first is removed so it becomes the device
                // skipped.
                string[] order = ListNames();
                Radio.Remove(order[0]);
                // Cancel all lands while an upload of the next sensor waits for its answer.
                app.Server.ReadingsAnswerDelay = 3000;
                app.Run("tap Sync all devices");
                app.WaitFor("Connecting");

                // The hardware back button and the close button give the same prompt.
                string screen = app.Run("back");
                Assert.Contains("Sync in progress. Would you like to proceed?", screen);
                Assert.Contains("[ Cancel current device ]  [ Cancel all ]  [ Continue ]", screen);
                Assert.Contains("[ Cancel Process ]", app.Run("answer Continue"));
                app.Run("tap Cancel Process");
                app.Run("answer Cancel current device");
                screen = app.WaitFor("Device manually skipped");
                // The skipped sensor's row reports the manual skip, and nothing is sent for it.
                Assert.EndsWith(" | Device manually skipped | Not sending", Row(screen, order[0]));

                // The second sensor's readings reach the server within 20 seconds.
                AppRun.WaitUntil(() => app.Server.ReadingsOf(order[1]).Count > 0, "the next sensor synced", 20);
                app.Run("back");
                // Cancel all returns straight to the device list.
                Assert.Contains("== Devices ==", app.Run("answer Cancel all"));
                AppRun.WaitUntil(() => app.Server.LogEntries.Any(e => e.StartsWith("Upload finished")), "the run to end", 20);
                // Neither the skipped first sensor nor the third, which the run never reached,
                // sent readings.
                Assert.Empty(app.Server.ReadingsOf(order[0]));
                Assert.Empty(app.Server.ReadingsOf(order[2]));
            }
        }

        [Fact]
        public void A_touch_on_the_progress_screen_vibrates_500_ms()
        {
            using (AppRun app = new AppRun { RadioJson = "[]" }.Start("--location-granted"))
            {
                app.Run("tap Sync all devices");
                app.WaitFor("No in range devices selected.");
                // No vibration happens until the screen is touched; one touch gives a single 500
                // ms vibration.
                Assert.Empty(Phone.Vibrations);
                app.Run("touch");
                Assert.Equal(new long[] { 500 }, Phone.Vibrations);
            }
        }

        // What reaches the sensor for each maintenance command, per model family (8-, 4- and 16-byte log records).
        [Theory]
        [InlineData(41, "2.60")]
        [InlineData(47, "5.10")]
        [InlineData(49, "3.05")]
        [InlineData(52, "1.10")]
        [InlineData(57, "1.10")]
        public void Maintenance_commands_change_the_sensor_of_each_model_family(int model, string firmware)
        {
            // The radio holds a single sensor S-1 of the model and firmware under test.
            using (new AppRun { RadioJson = "[" + AppRun.Sensor("S-1", "4E:00:01", model, firmware, 12) + "]" }.Start("--location-granted"))
            {
                Peripheral sensor = Radio.Find("S-1");
                // The rate command returns the BleRun, and its Sensor is looked up again in the
                // radio.
                Assert.Equal(15, Command("RATE_15").Sensor.Period);
                // The cleanup also sets the advertising interval and the clock, and logging goes on.
                Assert.Equal(8000, sensor.AdvertisingInterval);
                Assert.InRange(sensor.ClockOffset, -2, 2);
                Assert.True(sensor.Logging);

                BleRun test = Command("TEST_CONNECTION");
                // The connection test reports the rate set just before it.
                Assert.Contains("DownloadingLogComplete: Logging Rate: 15 minutes", test.Progress);
                Assert.Equal(15, sensor.Period);
                Assert.Equal(60, Command("RATE_60").Sensor.Period);

                Assert.True(Command("BATTERY_SAVER_MODE").Sensor.BatterySaver);
                // A fresh scan's advertisement also shows battery saver on.
                Assert.True(new NorvoLorBaseModel(Seen("S-1")).BatterySaver);

                BleRun clear = Command("INIT_DEVICE_LOG");
                // INIT_DEVICE_LOG leaves the link connected; the cleanup then runs separately on a
                // pool thread.
                Assert.Equal(DeviceState.Connected, clear.Device.State);
                Task.Run(() => clear.Service.clearFlashCleanup(false, true)).Wait();
                Assert.Equal(0, sensor.Sample);
                // The sample count is 0 on the sensor and in its next advertisement alike.
                Assert.Equal(0, new NorvoLorBaseModel(Seen("S-1")).Sample);

                // The sensor ends the link itself on power off; that is no lost connection.
                BleRun off = Command("POWER_OFF");
                Assert.False(sensor.PoweredOn);
                // Seen returns null because the powered-off sensor no longer advertises.
                Assert.Null(Seen("S-1"));
                Thread.Sleep(100); // the lost link is reported from another thread
                // A single completion formatted as "ok count error": success, 0 logs and no error
                // message.
                Assert.Equal(new[] { "True 0 " }, off.Completions);
            }
        }

        [Fact]
        public void A_sensor_lost_mid_download_ends_the_read_as_a_lost_connection()
        {
            using (AppRun app = new AppRun { WithServer = true, RadioJson = "[" + AppRun.Sensor("S-1", "4E:00:01", 47, "5.10", 2000) + "]" }.Start("--location-granted"))
            {
                // ReadData returning true only means the read started.
                BleRun read = Start(Seen("S-1"), "GRAB_DATA");
                Assert.True(read.Result);
                // More than 200 download progress lines show the read is well under way.
                AppRun.WaitUntil(() => read.Progress.Count(p => p.StartsWith("DownloadingLog:")) > 200, "the download under way");
                Radio.Remove("S-1");
                AppRun.WaitUntil(() => read.Completions.Count > 0, "the read to end");
                // The logs list is null here, so nothing appears between the two spaces before the
                // message.
                Assert.Equal(new[] { "False  Connection Lost" }, read.Completions);
                Assert.Contains("CancellingProgress: CONNECTION LOST", read.Progress);
                // The device ends up disconnected after the lost link.
                Assert.Equal(DeviceState.Disconnected, read.Device.State);
                AppRun.WaitUntil(() => app.Server.LogEntries.Contains("Adapter connection lost: Device out of range"), "the log entry");
            }
        }

        // One BleDataService read as ProgressViewModel runs it: its progress messages and completions.
        private sealed class BleRun
        {
            /// <summary>
            /// Device, Service and Result are set by Start; Progress and Completions fill from the
            /// service's callbacks.
            /// </summary>
            public IDevice Device;
            public BleDataService Service;
            public bool Result;
            public readonly List<string> Progress = new List<string>();
            public readonly List<string> Completions = new List<string>();

            /// <summary>
            /// Looks up S-1 in the radio on each read, so it always reflects the current simulated
            /// state.
            /// </summary>
            public Peripheral Sensor
            {
                get { return Radio.Find("S-1"); }
            }
        }

        private static BleRun Command(string command)
        {
            BleRun run = Start(Seen("S-1"), command);
            // On failure the message lists every progress line collected so far.
            Assert.True(run.Result, command + " failed: " + string.Join("; ", run.Progress));
            return run;
        }

        private static BleRun Start(IDevice device, string command)
        {
            BleRun run = new BleRun { Device = device };
            // The second argument is passed as null, and each progress line is stored as "step:
            // text".
            run.Service = new BleDataService(new NorvoLorModelView(device, device.Name), null,
                (model, step, text) => { lock (run.Progress) { run.Progress.Add(step + ": " + text); } },
                (model, ok, logs, error) =>
                {
                    lock (run.Completions)
                    {
                        // A null logs list or error contributes an empty string, not "0".
                        run.Completions.Add(ok + " " + logs?.Count + " " + error?.Message);
                    }
                    return Task.CompletedTask;
                });
            // ReadData runs on a pool thread and the test blocks on its result; later callbacks
            // may arrive on other threads, hence the locks.
            run.Result = Task.Run(() => run.Service.ReadData(device, 0, 0, false, command, new CancellationTokenSource())).Result;
            return run;
        }

        // One scan: the sighting of the named peripheral, null when it is not heard.
        private static IDevice Seen(string name)
        {
            IDevice seen = null;
            // Keeps the last sighting with the matching name; other devices leave seen unchanged.
            EventHandler<DeviceEventArgs> heard = (sender, e) => seen = e.Device.Name == name ? e.Device : seen;
            IAdapter adapter = CrossBluetoothLE.Current.Adapter;
            adapter.DeviceDiscovered += heard;
            // Blocks until the scan ends, then removes the handler so later scans do not write to
            // seen.
            adapter.StartScanningForDevicesAsync().Wait();
            adapter.DeviceDiscovered -= heard;
            return seen;
        }

        private static string Open(AppRun app, string name)
        {
            // Waits up to 15 seconds for the list row "name |" before tapping it.
            app.WaitFor(name + " |", 15);
            string screen = app.Run("tap " + name);
            Assert.Contains("== Device Details ==", screen);
            return screen;
        }

        // A list row: "  * " when selected, "  - " else.
        private static string Row(string screen, string name)
        {
            // Rows begin with two spaces and a two-character marker, so the name starts at index
            // 4.
            string row = screen.Split('\n').FirstOrDefault(line => line.StartsWith("  ") && line.Substring(4).StartsWith(name + " |"));
            Assert.True(row != null, "no row " + name + ":\n" + screen);
            return row;
        }

        private static string[] ListNames()
        {
            // Reads the current device list on the UI thread.
            return AppRun.Ui(() => AppRun.DeviceList().Devices.Select(d => d.Name).ToArray());
        }
    }
}
