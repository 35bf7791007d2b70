/*
 * Drives the app end to end through AppRun and the simulated radio to check firmware updates over
 * the air and their cancel paths, the hub log read and the hub wake. It also calls
 * OtaUpdateService, CellWifiService and the 30-byte hub record reader directly. Most tests script
 * the UI with text commands ("tap", "answer", "wait") and assert on the rendered screen text.
 * Mid-run, Radio.Find, Radio.Remove and Peripheral flags change what a simulated sensor does.
 * Handlers attached on the UI thread through AppRun.Ui record which thread changes a list, or act
 * when a given progress text appears. AdapterListeners reads the adapter's private event fields to
 * count handlers left behind.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Android.Testing;
using Apiary.Models;
using Apiary.Pages;
using Apiary.Services;
using Apiary.ViewModels;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;
using Xamarin.Forms;
using Xunit;

namespace Apiary.Tests
{
    // Issue 5: firmware update over the air and its cancel, the hub log read and the cell hub wake.
    public class FirmwareHubCellTests
    {
        [Fact]
        public void Update_firmware_warns_of_a_weak_battery_runs_to_OTA_Complete_and_the_rescan_shows_the_new_version()
        {
            // The 20% battery brings up the Battery Low question that is answered before the
            // update starts.
            string radio = "[" + AppRun.Sensor("WP-0001", "4E:57:01", 57, "1.05", battery: 20) + "]";
            // Disposing the AppRun at the end of the using block ends the app run for this test.
            using (AppRun app = new AppRun { RadioJson = radio }.Start("--location-granted"))
            {
                app.WaitFor("WP-0001");
                Assert.Contains("[ Update Firmware ]", app.Run("tap WP-0001"));
                app.Run("tap Update Firmware");
                // The confirmation names 1.10, the version the firmware check further down expects
                // the sensor to report.
                app.WaitFor("Update to Ver 1.10");
                app.Run("answer Yes");
                app.WaitFor("Battery Low");
                app.Run("answer Yes");
                // The whole update must finish within 20 seconds.
                string screen = app.WaitFor("UPDATES COMPLETE", 20);
                // The device's row is marked "* " and ends in "| Complete".
                Assert.Matches(@"\* WP-0001 .*\| Complete", screen);
                // Radio.Find reads the simulated peripheral itself, so this checks the new
                // firmware at the radio rather than on screen.
                Assert.Equal("1.10", Radio.Find("WP-0001").Firmware);

                // Closing the progress page raises the "OTA Complete" alert; after OK the list row
                // must show the new version heard from the sensor.
                app.Run("tap Close");
                app.WaitFor("OTA Complete");
                app.Run("answer OK");
                app.WaitFor("WP-0001 | Model 57  Firmware 1.10");
            }
        }

        [Fact]
        public void Cancel_all_stops_an_update_still_connecting_and_the_sensor_keeps_its_firmware()
        {
            // With no RadioJson the default radio is used; its T2-0001 is model 47 on firmware
            // 5.10, as the last checks show.
            using (AppRun app = new AppRun().Start("--location-granted"))
            {
                app.WaitFor("T2-0001");
                app.Run("tap T2-0001");
                // The Peripheral is fetched before the removal so InRange can bring the same
                // sensor back later.
                Peripheral sensor = Radio.Find("T2-0001");
                // Out of reach, the update keeps trying to connect (a retry every second).
                Radio.Remove("T2-0001");
                app.Run("tap Update Firmware");
                app.Run("answer Yes");
                app.WaitFor("Connecting, may take 60 seconds");

                app.Run("tap Cancel");
                // Cancel asks what to cancel while an update is under way.
                app.WaitFor("Firmware updates in progress");
                app.Run("answer Cancel all");
                // Back in reach at once: an update still trying would now connect and go on.
                sensor.InRange = true;
                // Within 3 seconds the row must report the failed retry, which proves the cancel
                // stopped the one-second retries even though the sensor is reachable again.
                app.WaitFor("T2-0001 | Retry not successful.", 3);
                app.WaitFor("OTA Complete");
                app.Run("answer OK");
                app.WaitFor("T2-0001 | Model 47  Firmware 5.10");
                // Ota still false means the sensor never switched into update mode.
                Assert.False(sensor.Ota);
                Assert.Equal("5.10", sensor.Firmware);
            }
        }

        [Fact]
        public void Update_of_a_sensor_that_drops_the_link_as_it_reboots_completes_once()
        {
            // WithServer starts the test server whose LogEntries are searched below.
            using (AppRun app = new AppRun { WithServer = true }.Start("--location-granted"))
            {
                app.WaitFor("T2-0001");
                app.Run("tap T2-0001");
                Peripheral sensor = Radio.Find("T2-0001");
                // As the hardware does, it ends the link itself on the mode switch and on the command after the upload.
                sensor.DropsLinkOnReboot = true;
                app.Run("tap Update Firmware");
                app.Run("answer Yes");

                string screen = app.WaitFor("UPDATES COMPLETE", 20);
                Assert.Matches(@"\* T2-0001 .*\| Complete", screen);
                // A later drop taken for the mode switch would upload again, any other would fail the update.
                app.Run("wait 2");
                Assert.DoesNotContain(app.Server.LogEntries, l => l.Contains("Connection Lost"));
                Assert.False(sensor.Ota);
                // 5.14 is the version carried by the model 47 image.
                Assert.Equal("5.14", sensor.Firmware);
            }
        }

        [Fact]
        public void Update_that_fails_in_the_first_pass_is_retried_at_the_end_and_its_row_changes_on_the_UI_thread()
        {
            // Console output is captured because the app writes "Problem with device. Will retry
            // at end." there, and the test waits on that message.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            // Synchronized, since app threads and the test write and read the capture
            // concurrently.
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                using (AppRun app = new AppRun().Start("--location-granted"))
                {
                    app.WaitFor("T2-0001");
                    app.Run("tap T2-0001");
                    Peripheral sensor = Radio.Find("T2-0001");
                    // With the sensor unreachable, the first pass cannot connect and gives the
                    // device up.
                    Radio.Remove("T2-0001");
                    app.Run("tap Update Firmware");
                    app.Run("answer Yes");
                    // AppRun.Ui runs the lambda on the UI thread and returns its result; this
                    // captures that thread for the comparison at the end.
                    Thread ui = AppRun.Ui(() => Thread.CurrentThread);
                    var threads = new List<Thread>();
                    // Progress texts over 25 characters take the row out of the list and put it back.
                    AppRun.Ui(() => ((OTAProgressViewModel)Application.Current.MainPage.Navigation.ModalStack.Last().BindingContext).DeviceProgressList.CollectionChanged += (sender, e) =>
                    {
                        // The handler can run on any thread, so the list is locked on every add
                        // and read.
                        lock (threads)
                        {
                            threads.Add(Thread.CurrentThread);
                        }
                    });
                    // Back in reach once the first pass has given up on it.
                    AppRun.WaitUntil(() => output.ToString().Contains("Problem with device. Will retry at end."), "the first attempt given up", 20);
                    sensor.InRange = true;

                    // Waits for the Close button, then checks that the retry at the end completed
                    // the device.
                    string screen = app.WaitFor("[ Close ]", 20);
                    Assert.Matches(@"\* T2-0001 .*\| Complete", screen);
                    Assert.Equal("5.14", sensor.Firmware);
                    lock (threads)
                    {
                        Assert.NotEmpty(threads);
                        // Every recorded CollectionChanged must have come from the UI thread.
                        Assert.DoesNotContain(threads, t => t != ui);
                    }
                }
            }
            finally
            {
                // The real console is restored even when an assertion fails.
                Console.SetOut(console);
            }
        }

        [Fact]
        public void Cancel_current_device_moves_on_to_the_next_device_once()
        {
            // Two reachable model 47 sensors on 5.10, so either one could be updated to 5.14.
            string radio = "[" + AppRun.Sensor("T2-0031", "4E:47:31", 47, "5.10") + "," + AppRun.Sensor("T2-0032", "4E:47:32", 47, "5.10") + "]";
            using (AppRun app = new AppRun { RadioJson = radio }.Start("--location-granted"))
            {
                // Both rows are listed before the first sensor is taken out of reach.
                app.WaitFor("T2-0032");
                // Out of reach, the first device keeps trying to connect.
                Radio.Remove("T2-0031");
                // The details screen updates one device; the update page takes a list.
                AppRun.Ui(() => Application.Current.MainPage.Navigation.PushModalAsync(new OTAProgressPage(AppRun.DeviceList().Devices.OrderBy(d => d.Name).ToList())));
                app.WaitFor("Connecting, may take 60 seconds");
                app.Run("tap Cancel");
                // Only the current device is dropped; the run goes on to the next one.
                app.Run("answer Cancel current device");

                // The run gets up to 30 seconds to finish with the second device.
                string screen = app.WaitFor("UPDATES COMPLETE", 30);
                Assert.Contains("T2-0031 | Failed", screen);
                Assert.Contains("T2-0032 | Complete", screen);
                // The skipped sensor keeps 5.10, while the second one reaches 5.14.
                Assert.Equal("5.10", Radio.Find("T2-0031").Firmware);
                Assert.Equal("5.14", Radio.Find("T2-0032").Firmware);
            }
        }

        [Fact]
        public void Hub_log_read_lists_each_sensors_entries_and_closes_after_Hub_Sync_Complete()
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                using (AppRun app = new AppRun().Start("--location-granted"))
                {
                    // The simulated hub's stored records; the summary and the per-sensor counts
                    // are derived from them.
                    List<HubRecord> records = Radio.Find("CELL-0001").Records;
                    List<string> texts = new List<string>();
                    // The handler records every HubText value as it changes, from the moment the
                    // page is created.
                    HubLogReadViewModel hub = PushHubLogRead(app, "CELL-0001", (sender, e) =>
                    {
                        lock (texts)
                        {
                            texts.Add(((HubLogReadViewModel)sender).HubText);
                        }
                    });

                    string screen = app.WaitFor("Hub Sync Complete");
                    // Groups the records by sensor, for example 6 records from 2 sensors giving 2
                    // groups.
                    var sensors = records.GroupBy(r => r.Sensor).ToList();
                    Assert.Contains("The hub retrieved data from " + sensors.Count + " NorvoLor devices", screen);
                    foreach (var sensor in sensors)
                    {
                        // The per-sensor entry counts are printed to the console, not shown on the
                        // screen.
                        Assert.Contains(sensor.Key + "  entries : " + sensor.Count(), output.ToString());
                    }
                    // Each record is 30 bytes, so for example 10 records give a log length of 300.
                    int length = records.Count * 30;
                    lock (texts)
                    {
                        Assert.Contains(texts, t => t.EndsWith("Connecting"));
                        // The progress text for the first packet must appear with exactly this
                        // wording.
                        Assert.Contains("In progress Length " + length + ", index 18: 0%", texts);
                        Assert.Contains(texts, t => t.EndsWith("Cleaning Up"));
                    }
                    // The last text shows the index equal to the length, meaning the whole log was
                    // read.
                    Assert.Equal("In progress Length " + length + ", index " + length + ": 1%", hub.HubText);

                    // OK on the "Hub Sync Complete" alert closes the hub page back to the device
                    // details.
                    screen = app.Run("answer OK");
                    Assert.Contains("== Device Details ==", screen);
                    Assert.DoesNotContain("Hub Log", screen);
                }
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        [Fact]
        public void Hub_that_stops_mid_read_ends_in_connection_lost_with_its_error_and_without_the_summary()
        {
            // WithServer is needed for the "Adapter connection lost" log entry checked below.
            using (AppRun app = new AppRun { WithServer = true }.Start("--location-granted"))
            {
                // The handler runs on the thread that sets HubText, so the hub vanishes right as
                // that packet is reported.
                HubLogReadViewModel hub = PushHubLogRead(app, "CELL-0001", (sender, e) =>
                {
                    // The hub goes out of range as the first packet of records arrives.
                    if (((HubLogReadViewModel)sender).HubText.Contains("index 18:"))
                    {
                        Radio.Remove("CELL-0001");
                    }
                });

                app.WaitFor("CONNECTION LOST");
                AppRun.WaitUntil(() => app.Server.LogEntries.Any(l => l.Contains("Adapter connection lost")), "the lost link logged");
                // The final text ends with the cancel heading followed by the error message.
                AppRun.WaitUntil(() => hub.HubText.EndsWith("CONNECTION LOST\nConnection Lost"), "the error shown");
                // The absence checks come after Phone.Settle, so they look at the settled screen.
                Phone.Settle();
                Assert.DoesNotContain("Hub Sync Complete", app.Screen);
                Assert.DoesNotContain("Cleaning Up", hub.HubText);
                // Close on the failed read returns to the device details.
                Assert.Contains("== Device Details ==", app.Run("tap Close"));
            }
        }

        [Fact]
        public void Wake_CELL_wakes_the_hub_through_the_setup_service_and_Close_returns_to_the_list()
        {
            using (AppRun app = new AppRun().Start("--location-granted"))
            {
                app.WaitFor("CELL-0001");
                // The details screen of a hub offers the Wake CELL button.
                Assert.Contains("[ Wake CELL ]", app.Run("tap CELL-0001"));
                app.Run("tap Wake CELL");
                string screen = app.WaitFor("UPDATES COMPLETE", 20);
                Assert.Matches(@"\* CELL-0001 .*\| Complete", screen);
                // The wake reached the hub exactly once.
                Assert.Equal(1, Radio.Find("CELL-0001").CellWakes);

                // Unlike the hub log page, Close here goes back to the device list.
                Assert.Contains("== Devices ==", app.Run("tap Close"));
            }
        }

        [Fact]
        public async Task Ota_file_is_chosen_by_model_and_an_advertised_name_overrides_it()
        {
            // Firmware after the update (taken from the image): OTAW2 -> 49 file, OTAWH -> 52, plain OTA
            // (no model advertised) -> the 47 file, model 58 -> 58, a name "OTA_57..." -> 57 over model 47.
            var expected = new Dictionary<string, string>
            {
                { "W2-0009", "3.10" }, { "WH-0009", "1.20" }, { "T-0009", "5.14" }, { "DIY-0009", "1.05" }, { "OTA_5709", "1.10" }
            };
            // Three sensors already advertise in update mode (ota: true), DIY-0009 is model 58,
            // and OTA_5709 is a model 47 whose name carries 57.
            string radio = "[" + AppRun.Sensor("W2-0009", "4E:49:09", 49, "3.05", ota: true) + "," + AppRun.Sensor("WH-0009", "4E:52:09", 52, "1.10", ota: true)
                + "," + AppRun.Sensor("T-0009", "4E:41:09", 41, "2.80", ota: true) + "," + AppRun.Sensor("DIY-0009", "4E:58:09", 58, "1.02")
                + "," + AppRun.Sensor("OTA_5709", "4E:47:09", 47, "5.10") + "]";
            using (new AppRun { RadioJson = radio }.Start("--location-granted"))
            {
                // AppRun.Scan returns the devices the adapter hears.
                List<IDevice> devices = await AppRun.Scan();
                // Sensors in update mode advertise OTA names. Under ordinal sorting "OTA" comes
                // before "OTAW2", and "OTA_5709" comes last because '_' sorts after 'W'.
                Assert.Equal(new[] { "DIY-0009", "OTA", "OTAW2", "OTAWH", "OTA_5709" }, devices.Select(d => d.Name).OrderBy(n => n, StringComparer.Ordinal));

                // Each update as OTAProgressViewModel starts it; they run side by side.
                bool[] results = await Task.WhenAll(devices.Select(device => Task.Run(async () =>
                {
                    // Filled by the completion callback; TrySetResult keeps a second completion
                    // from throwing.
                    var completed = new TaskCompletionSource<bool>();
                    // The progress callback ignores its lines; only the completion result matters
                    // here.
                    var service = new OtaUpdateService(new NorvoLorModelView(device, device.Name), (m, line) => { }, (m, ok, e) =>
                    {
                        completed.TrySetResult(ok);
                        return Task.CompletedTask;
                    });
                    // TriggerUpdate returning true only means the update started; the outcome
                    // arrives through the completion callback.
                    Assert.True(await service.TriggerUpdate(device, new CancellationTokenSource()));
                    // WaitAsync throws a TimeoutException if a device has not completed within 30
                    // seconds.
                    return await completed.Task.WaitAsync(TimeSpan.FromSeconds(30));
                })));

                Assert.All(results, Assert.True);
                Assert.All(expected, e => Assert.Equal(e.Value, Radio.Find(e.Key).Firmware));
                // After the updates, no peripheral is left in update mode.
                Assert.DoesNotContain(Radio.Peripherals, p => p.Ota);
            }
        }

        [Fact]
        public async Task Upload_sends_each_embedded_image_in_20_byte_chunks_with_a_short_last_one()
        {
            using (new AppRun { RadioJson = "[]" }.Start("--location-granted"))
            {
                // Uses reflection to find every FirmwareVersions field whose name ends in
                // _OTA_Filename; six such image fields are expected.
                FieldInfo[] files = typeof(FirmwareVersions).GetFields().Where(f => f.Name.EndsWith("_OTA_Filename")).ToArray();
                Assert.Equal(6, files.Length);
                foreach (FieldInfo file in files)
                {
                    // Latest_47_OTA_Filename goes with Latest_47_Version.
                    string model = file.Name.Split('_')[1];
                    // The matching version field is static and read as a double.
                    double version = (double)typeof(FirmwareVersions).GetField("Latest_" + model + "_Version").GetValue(null);
                    var data = new RecordingCharacteristic();
                    var progress = new List<string>();
                    // UploadFile is given no model view and no completion callback; only the
                    // progress lines are collected.
                    var service = new OtaUpdateService(null, (m, line) => progress.Add(line), null);

                    Assert.True(await service.UploadFile((string)file.GetValue(null), data));
                    // 256 bytes: twelve chunks of 20, then 16.
                    Assert.Equal(Enumerable.Repeat(20, 12).Append(16), data.Writes.Select(w => w.Length));
                    // Joining the written chunks in order gives back the image as sent.
                    byte[] image = data.Writes.SelectMany(w => w).ToArray();
                    // Rounding keeps a value such as 5.14 * 100 from truncating to 513; 514 then
                    // splits into 5 and 14.
                    int hundredths = (int)Math.Round(version * 100);
                    // The image's first three bytes are the model, the major version and the minor
                    // version.
                    Assert.Equal(new[] { byte.Parse(model), (byte)(hundredths / 100), (byte)(hundredths % 100) }, image.Take(3));
                    // A 256-byte upload reports progress only once, with this padded text.
                    Assert.Equal(new[] { "0%    " }, progress);
                }
            }
        }

        [Theory]
        // model, raw temperature, degrees F, then the weights as recorded (R, L, R2, L2) and the total weight.
        [InlineData(41, 32768, 108.5, 0, 0, 0, 0, 0)]
        [InlineData(42, 65535, 266.0, 0, 0, 0, 0, 0)]
        [InlineData(43, 0, -49.0, 22.6, 23.1, 0, 0, 45.7)]
        [InlineData(47, 8460, 94.28, 0, 0, 0, 0, 0)]
        [InlineData(49, 8180, 89.24, 23.1, 22.6, 22.4, 21.9, 90.0)]
        [InlineData(57, 8180, 89.24, 23.1, 22.6, 22.4, 21.9, 45.7)]
        public void Hub_record_of_30_bytes_reads_per_model(int model, int temperature, double fahrenheit, double w15, double w17, double w19, double w21, double weight)
        {
            // The record starts zero-filled, so any byte not set below reads as 0.
            byte[] record = new byte[30];
            // The first three bytes become the UUID "4E:47:02" and the fourth becomes the model.
            new byte[] { 0x4E, 0x47, 0x02, (byte)model }.CopyTo(record, 0);
            // Bytes 4 to 7 hold the Unix time in BitConverter's layout.
            BitConverter.GetBytes(1797055260).CopyTo(record, 4);
            // The low byte comes first: 0x2C with 0x01 gives 0x012C, which is 300, the Sample
            // checked below.
            record[8] = 0x2C;
            record[9] = 0x01;
            // -71 stored as the byte 185 must read back as a signed signal of -71.
            record[10] = unchecked((byte)-71);
            record[11] = 66;
            // The raw temperature is stored low byte first in bytes 12 and 13.
            record[12] = (byte)temperature;
            record[13] = (byte)(temperature >> 8);
            record[14] = 61;
            double[] weights = { w15, w17, w19, w21 };
            for (int i = 0; i < 4; i++)
            {
                // Weights are stored in hundredths plus 32767, and 0 stays 0. For example, 22.6
                // becomes 2260 + 32767 = 35027.
                int raw = weights[i] == 0 ? 0 : (int)Math.Round(weights[i] * 100) + 32767;
                // The four weights go to bytes 15, 17, 19 and 21, each low byte first.
                record[15 + 2 * i] = (byte)raw;
                record[16 + 2 * i] = (byte)(raw >> 8);
            }

            var reading = new NorvoLorLogReading(record);
            Assert.Equal("4E:47:02", reading.UUID);
            Assert.Equal(model.ToString(), reading.Model);
            Assert.Equal(1797055260, reading.Unix_Time);
            Assert.Equal(300, reading.Sample);
            Assert.Equal(-71, reading.Signal);
            Assert.Equal(66, reading.Battery);
            Assert.Equal(61, reading.Humidity);
            Assert.Equal(fahrenheit, reading.Temperature, 2);
            // The total depends on the model: for 49 all four weights (23.1 + 22.6 + 22.4 + 21.9 =
            // 90.0), for 57 and 43 only the first two (45.7).
            Assert.Equal(weight, reading.Weight, 2);
            if (model == 43)
            {
                // For model 43 the first stored weight reads as WeightL and the second as WeightR,
                // the reverse of the other models.
                Assert.Equal(new[] { w15, w17 }, new[] { reading.WeightL, reading.WeightR });
            }
            else if (weight != 0)
            {
                Assert.Equal(weights, new[] { reading.WeightR, reading.WeightL, reading.WeightR2, reading.WeightL2 });
            }

            // A trailing partial record (the hub log is cut into 30-byte records) reads as zero-filled.
            var partial = new NorvoLorLogReading(record.Take(5).ToArray());
            // Five bytes are still enough for the full UUID.
            Assert.Equal("4E:47:02", partial.UUID);
            // Only byte 4 of the time survives, and the missing bytes read as zero, so the time
            // equals that byte.
            Assert.Equal(record[4], partial.Unix_Time);
            Assert.Equal(0, partial.Battery);
        }

        [Fact]
        public async Task Cell_wake_of_a_hub_that_does_not_answer_throws_and_neither_completes_nor_wakes_it()
        {
            using (new AppRun().Start("--location-granted"))
            {
                // The hub is scanned while in reach, then removed so the wake's connect fails.
                IDevice hub = (await AppRun.Scan()).Single(d => d.Name == "CELL-0001");
                Radio.Remove("CELL-0001");
                var progress = new List<string>();
                bool completed = false;
                var service = new CellWifiService(new NorvoLorModelView(hub, hub.Name), (m, line) => progress.Add(line), (m, ok, e) =>
                {
                    completed = true;
                    return Task.CompletedTask;
                });

                // Nothing in the service catches it: on the wake page it ends the app, which restarts itself.
                await Assert.ThrowsAsync<DeviceConnectionException>(() => service.WakeUpCell(hub, new CancellationTokenSource()));
                // Only the first progress line was reported before the connect threw.
                Assert.Equal(new[] { "Connecting-" }, progress);
                Assert.False(completed);
                // The hub was never woken.
                Assert.Equal(0, Radio.Find("CELL-0001").CellWakes);
            }
        }

        [Fact]
        public void Wake_CELL_leaves_the_screen_answering_and_no_listener_on_the_adapter()
        {
            using (AppRun app = new AppRun().Start("--location-granted"))
            {
                app.WaitFor("CELL-0001");
                app.Run("tap CELL-0001");
                // The wake waits some 8 s between its steps, leaving the UI thread (which the tap waits for) free.
                var watch = System.Diagnostics.Stopwatch.StartNew();
                // The tap returns while the wake is still connecting, with the row already showing
                // "Connecting-".
                Assert.Contains("CELL-0001 | Connecting-", app.Run("tap Wake CELL"));
                // The tap must come back within 4 seconds, well short of the wake's pauses.
                Assert.InRange(watch.ElapsedMilliseconds, 0, 4000);
                app.WaitFor("UPDATES COMPLETE", 20);
                Assert.Equal(1, Radio.Find("CELL-0001").CellWakes);
                // After the wake no DeviceConnectionLost handler belonging to a CellWifiService
                // remains on the adapter.
                Assert.Equal(0, AdapterListeners<CellWifiService>("DeviceConnectionLost"));
            }
        }

        [Fact]
        public void Wake_CELL_of_a_hub_out_of_reach_fails_and_retries_on_the_UI_thread_without_ending_the_app()
        {
            using (AppRun app = new AppRun().Start("--location-granted"))
            {
                app.WaitFor("CELL-0001");
                app.Run("tap CELL-0001");
                Radio.Remove("CELL-0001");
                Thread ui = AppRun.Ui(() => Thread.CurrentThread);
                var threads = new List<Thread>();
                // Hooking ModalPushing attaches the list handler as the progress page is pushed,
                // so no change to its list is missed.
                AppRun.Ui(() => Application.Current.ModalPushing += (sender, e) =>
                    ((CellWifiProgressViewModel)e.Modal.BindingContext).DeviceProgressList.CollectionChanged += (list, change) =>
                    {
                        lock (threads)
                        {
                            threads.Add(Thread.CurrentThread);
                        }
                    });
                app.Run("tap Wake CELL");

                // "Problem with device. Will retry at end." is long, so its row is put back in the list.
                app.WaitFor("Sync COMPLETE");
                app.WaitFor("CELL-0001 | Failed");
                // A single start means the failed wake did not end and restart the app.
                Assert.Equal(1, Phone.Starts);
                lock (threads)
                {
                    Assert.NotEmpty(threads);
                    // Every list change, including the failure and the retry, happened on the UI
                    // thread.
                    Assert.All(threads, t => Assert.Same(ui, t));
                }
                Assert.Equal(0, AdapterListeners<CellWifiService>("DeviceConnectionLost"));
            }
        }

        [Fact]
        public void Wake_CELL_of_a_hub_lost_mid_wake_is_completed_once_and_retried_once()
        {
            // Two hubs of model 44; the first is lost during its wake and the second must still
            // complete.
            string radio = "[" + AppRun.Sensor("CELL-0031", "4E:44:31", 44, "1.31") + "," + AppRun.Sensor("CELL-0032", "4E:44:32", 44, "1.31") + "]";
            using (AppRun app = new AppRun { RadioJson = radio, WithServer = true }.Start("--location-granted"))
            {
                app.WaitFor("CELL-0032");
                // The page is pushed with both hubs ordered by name, so CELL-0031 goes first.
                AppRun.Ui(() => Application.Current.MainPage.Navigation.PushModalAsync(new CellWifiProgressPage(AppRun.DeviceList().Devices.OrderBy(d => d.Name).ToList())));
                // The first hub goes out of range in the pauses between its lookups and its write.
                AppRun.WaitUntil(() => AppRun.Ui(() => CrossBluetoothLE.Current.Adapter.ConnectedDevices.Any(d => d.Name == "CELL-0031")), "the first hub connected");
                Radio.Remove("CELL-0031");

                AppRun.WaitUntil(() => app.Server.LogEntries.Any(l => l.StartsWith("Firmware updates finished")), "the run to end", 40);
                // Three more seconds allow a duplicate "finished" entry to show up before the
                // count is checked.
                Thread.Sleep(3000);
                Assert.Single(app.Server.LogEntries, l => l.StartsWith("Firmware updates finished"));
                string screen = app.Screen;
                Assert.Contains("CELL-0031 | Failed", screen);
                Assert.Contains("CELL-0032 | Complete", screen);
            }
        }

        [Fact]
        public void Hub_log_page_closed_mid_read_shows_no_summary_when_the_read_ends()
        {
            using (AppRun app = new AppRun().Start("--location-granted"))
            {
                // Blocks the read inside its HubText handler until the page has been closed.
                var closed = new ManualResetEventSlim();
                HubLogReadViewModel hub = PushHubLogRead(app, "CELL-0001", (sender, e) =>
                {
                    // The read waits at its first packet of records until the page is closed.
                    if (((HubLogReadViewModel)sender).HubText.Contains("index 18:"))
                    {
                        // The wait holds the thread that raised the change, which is the read
                        // itself, for up to 10 seconds.
                        closed.Wait(10000);
                    }
                });

                AppRun.WaitUntil(() => hub.HubText.Contains("index 18:"), "the read under way");
                // Close is tapped while the read is held at its first packet.
                Assert.Contains("== Device Details ==", app.Run("tap Close"));
                closed.Set();
                // The last packet's progress (1%) comes after the read's completion.
                AppRun.WaitUntil(() => hub.HubText.EndsWith(": 1%"), "the read ended");
                // Screen.WaitFor returns false when the text does not appear within 2 seconds.
                Assert.False(Android.Testing.Screen.WaitFor("Hub Sync Complete", 2));
                Assert.Contains("== Device Details ==", app.Screen);
            }
        }

        [Fact]
        public void Hub_log_read_of_a_hub_gone_at_connect_leaves_no_listener_on_the_adapter()
        {
            using (AppRun app = new AppRun().Start("--location-granted"))
            {
                // The hub is removed when "Connecting" is shown, so the connect itself fails.
                PushHubLogRead(app, "CELL-0001", (sender, e) =>
                {
                    // Out of reach as the read begins, so the connect fails.
                    if (((HubLogReadViewModel)sender).HubText.EndsWith("Connecting"))
                    {
                        Radio.Remove("CELL-0001");
                    }
                });

                // The read has subscribed once the page has appeared.
                Phone.Settle();
                // Handlers on both adapter events are counted, and their sum must drop to 0 within
                // 5 seconds.
                AppRun.WaitUntil(() => AdapterListeners<HubLogBleService>("DeviceConnectionLost") + AdapterListeners<HubLogBleService>("DeviceDisconnected") == 0,
                    "the read's listeners removed", 5);
            }
        }

        // How many handlers of the adapter's event (name) belong to a T.
        private static int AdapterListeners<T>(string name)
        {
            // Reads the event's private backing field, found by name on the adapter's concrete
            // type.
            IAdapter adapter = CrossBluetoothLE.Current.Adapter;
            var handler = (Delegate)adapter.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(adapter);
            // Counts by delegate target, so only handlers bound to an instance of T are counted;
            // with no handlers the field is null and the count is 0.
            return handler == null ? 0 : handler.GetInvocationList().Count(d => d.Target is T);
        }

        // Opens the hub's details, then pushes HubLogReadPage for it as DeviceDetailsViewModel.GrabHub does
        // (no button label leads there); changed sees every HubText change from the start.
        private static HubLogReadViewModel PushHubLogRead(AppRun app, string hub, PropertyChangedEventHandler changed)
        {
            app.WaitFor(hub);
            app.Run("tap " + hub);
            return AppRun.Ui(() =>
            {
                // The main page's Detail is a NavigationPage whose current page is the device
                // details just opened.
                Page details = ((NavigationPage)((MainPage)Application.Current.MainPage).Detail).CurrentPage;
                // localItem is the device the details page shows, which the hub log page then
                // reads.
                HubLogReadPage page = new HubLogReadPage(((DeviceDetailsViewModel)details.BindingContext).localItem);
                HubLogReadViewModel model = (HubLogReadViewModel)page.BindingContext;
                // The handler is subscribed before the push, so it sees every HubText change.
                model.PropertyChanged += changed;
                // The page is pushed modally inside its own NavigationPage.
                Application.Current.MainPage.Navigation.PushModalAsync(new NavigationPage(page));
                return model;
            });
        }

        // The OTA data characteristic as UploadFile sees it: keeps every chunk written.
        private class RecordingCharacteristic : ICharacteristic
        {
            /// <summary>
            /// Each WriteAsync call adds its chunk here in order.
            /// </summary>
            public readonly List<byte[]> Writes = new List<byte[]>();

            /// <summary>
            /// The event accepts and drops handlers; nothing ever raises it.
            /// </summary>
            public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated
            {
                add { }
                remove { }
            }

            /// <summary>
            /// Reports the OTA data characteristic's id.
            /// </summary>
            public Guid Id => OtaConstants.OtaDataCharactaristic;
            public byte[] Value => null;
            public CharacteristicPropertyType Properties => CharacteristicPropertyType.WriteWithoutResponse;
            public CharacteristicWriteType WriteType { get; set; }

            /// <summary>
            /// Records the chunk and reports a successful write.
            /// </summary>
            public Task<bool> WriteAsync(byte[] data, CancellationToken cancellationToken = default(CancellationToken))
            {
                Writes.Add(data);
                return Task.FromResult(true);
            }

            public Task StartUpdatesAsync()
            {
                return Task.CompletedTask;
            }

            public Task StopUpdatesAsync()
            {
                return Task.CompletedTask;
            }
        }
    }
}
