/*
 * Drives the device list, the details pages and syncing of readings from simulated sensors (Radio)
 * to a local service (BioServer, app.Server with WithServer). A test builds the radio from JSON,
 * often with AppRun.Sensor, and starts the app. It waits for rows with WaitListed and taps through
 * commands. It then checks three things: screen rows through RowOf and Occurrences, what the
 * service kept through AssertServerHolds, and the local stores through the storage services.
 * WatchProgressRows and the network-dropping test hook each progress page as it is pushed
 * (Application.ModalPushing) and watch its rows change. ReadLog runs BleDataService directly on a
 * discovered device and skips the progress page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Apiary.Models;
using Apiary.Services;
using Apiary.Storage;
using Apiary.ViewModels;
using Android.Testing;
using HiveLog;
using Newtonsoft.Json.Linq;
using Plugin.BLE;
using Xamarin.Forms;
using Xunit;

namespace Apiary.Tests
{
    // Issue 3: device list, details and syncing readings through the simulated radio and the hive-log stand-in.
    public class SyncTests
    {
        /// <summary>
        /// The sensor that the expected rows show under hive "Orchard 1".
        /// </summary>
        private const string Registered = "T2-0001";

        [Fact]
        public void List_shows_the_sensors_sync_one_uploads_its_log_and_a_restart_lists_it_from_storage()
        {
            using (AppRun app = new AppRun { WithServer = true }.Start("--location-granted"))
            {
                // Waits for every peripheral of the default radio to have a scanned row.
                WaitListed(app, Radio.Peripherals.Select(p => p.Name).ToArray());
                string screen = app.Screen;
                foreach (Peripheral p in Radio.Peripherals)
                {
                    // Each row starts with name, model, firmware, battery and reading count,
                    // joined by the exact two-space gaps.
                    Assert.StartsWith(p.Name + " | Model " + p.Model + "  Firmware " + p.Firmware + "  Battery " + p.Battery + "%  " + p.Sample + " readings", RowOf(screen, p.Name));
                }
                // The registered sensor shows its hive and no upload yet. TH2-0001 has no hive.
                Assert.EndsWith("| Hive: Orchard 1 | Never uploaded", RowOf(screen, Registered));
                Assert.Contains("| Hive: not assigned |", RowOf(screen, "TH2-0001"));

                app.Run("tap " + Registered);
                app.Run("tap Sync Device");
                // Syncing reads the whole log, so this wait gets a longer limit than the default.
                screen = app.WaitFor("[ CONTINUE ]", 30);
                Assert.Contains("SYNC COMPLETE", screen);
                Assert.Contains("Sent data successfully.", screen);
                Assert.Contains("T2-0001 | Orchard 1 | 100% of 19 | Successful", screen);
                AssertServerHolds(app.Server, Registered);

                app.Run("tap CONTINUE");
                AppRun.WaitUntil(() => RowOf(app.Screen, Registered).Contains("| Hive: Orchard 1 | Last upload "), "last upload listed");
                // The sync stores a LastSeen time in UTC, which must be within five minutes of
                // now.
                Assert.True(DateTime.UtcNow - new NorvoLorDeviceStorageService().GetCellDevice(Registered).LastSeen < TimeSpan.FromMinutes(5), "last seen not stored");

                // The next start: the synced sensor is out of range and listed from storage.
                Radio.Remove(Registered);
                // Booting MainActivity again inside the same run keeps the app's storage, so the
                // sensor that is gone from the radio can only come from there.
                Phone.Boot(typeof(MainActivity), "--location-granted");
                WaitListed(app, "W2-0001", Registered);
                screen = app.Screen;
                Assert.StartsWith("T2-0001 | Model 47  Firmware 5.10", RowOf(screen, Registered));
                Assert.Contains("19 readings", RowOf(screen, Registered));
                Assert.Contains("| Hive: Orchard 1 | Last upload ", RowOf(screen, Registered));
                // The sensor appears once, so a stored row and a scanned row for the same name are
                // not both listed.
                Assert.Equal(1, Occurrences(screen, "T2-0001 |"));
                app.Run("tap " + Registered);
                // A device that is only stored gets a "Device not discovered" button, and tapping
                // it reports it as not found.
                screen = app.Run("tap Device not discovered");
                Assert.Contains("| Not found", screen);
            }
        }

        [Fact]
        public void Details_show_the_buttons_of_the_model_and_the_SubHub_notice()
        {
            using (AppRun app = new AppRun { WithServer = true }.Start("--location-granted"))
            {
                WaitListed(app, Registered, "WH-0001", "T2-0002");
                string screen = app.Run("tap " + Registered);
                Assert.Contains("== Device Details ==", screen);
                Assert.Contains("4E:47:01", screen);
                Assert.Contains("Hive: Orchard 1", screen);
                // These are the eight buttons expected for the registered sensor's model.
                foreach (string button in new[] { "Sync Device to hivelog.example", "Power Off", "Clear Device Log", "Update Firmware",
                                                   "Test Connection", "View Hive on hivelog.example", "Rate 15 minutes", "Rate 60 minutes" })
                {
                    Assert.Contains("[ " + button + " ]", screen);
                }

                app.Run("back");
                screen = app.Run("tap WH-0001");
                Assert.Contains("[ Sync Temperature Data ]", screen);
                // WH-0001 shows seven "[ -- ]" buttons. Tapping one opens a "Not appropriate"
                // dialog, which is cancelled before going back.
                Assert.Equal(7, Occurrences(screen, "[ -- ]"));
                Assert.Contains("| Not appropriate", app.Run("tap --"));
                app.Run("answer Cancel");

                app.Run("back");
                screen = app.Run("tap T2-0002");
                Assert.Contains("[ Readings via SubHub ]", screen);
                // T2-0002 shows seven "[ - ]" buttons and a SubHub button, whose dialog reads
                // "SubHub Value".
                Assert.Equal(7, Occurrences(screen, "[ - ]"));
                Assert.Contains("| SubHub Value", app.Run("tap Readings via SubHub"));
            }
        }

        [Fact]
        public void Sync_all_reads_every_sensor_in_range_and_each_row_ends_in_its_own_result()
        {
            // CELL-0001 is written by hand, without a reading count, and its row ends in Failed
            // with no percentage.
            string radio = "[" + AppRun.Sensor("T-0041", "4E:41:01", 41, "2.60", 6) + "," + AppRun.Sensor("WH-0001", "4E:52:01", 52, "1.10", 5)
                + ",{\"name\":\"CELL-0001\",\"id\":\"4E:44:01\",\"model\":44,\"firmware\":\"1.31\",\"battery\":100,\"period\":60}]";
            using (AppRun app = new AppRun { WithServer = true, RadioJson = radio }.Start("--location-granted"))
            {
                WaitListed(app, "T-0041", "WH-0001", "CELL-0001");
                app.Run("tap Sync all devices");
                // Each sensor's row keeps its own hive and result once the whole batch is done.
                string screen = app.WaitFor("[ CONTINUE ]", 60);
                Assert.Contains("T-0041 | Orchard 1 | 100% of 8 | Successful", screen);
                Assert.Contains("WH-0001 | Meadow 2 | 100% of 6 | Successful", screen);
                Assert.Contains("CELL-0001 | Hillside 3 | Failed", screen);
                AssertServerHolds(app.Server, "T-0041");
                AssertServerHolds(app.Server, "WH-0001");
            }
        }

        [Fact]
        public void Sync_while_offline_warns_that_there_is_no_internet()
        {
            using (AppRun app = new AppRun { WithServer = true }.Start("--location-granted"))
            {
                WaitListed(app, Registered);
                app.Run("network off");
                app.Run("tap " + Registered);
                app.Run("tap Sync Device");
                string screen = app.WaitFor("| No Internet Connection Detected");
                Assert.Contains("== GRAB_DATA ==", screen);
            }
        }

        [Fact]
        public void With_remote_sync_an_offline_sync_stores_the_readings_and_a_later_start_sends_them()
        {
            string radio = "[" + AppRun.Sensor("T-0041", "4E:41:01", 41, "2.60", 8) + "]";
            // No server runs and the phone starts offline.
            using (AppRun app = new AppRun { RadioJson = radio }.Start("--location-granted", "--offline"))
            {
                // RemoteSync is switched on before the sync, which leads to the readings being
                // stored instead of an internet warning.
                new SettingsStorageService().SaveSettings(new SettingsModel { RemoteSync = true });
                WaitListed(app, "T-0041");
                app.Run("tap T-0041");
                app.Run("tap Sync Device");
                string screen = app.WaitFor("Logs Stored Locally", 40);
                Assert.Contains("T-0041 | 100% of 10 | Finish upload later", screen);
                Assert.DoesNotContain("No Internet", screen);
                List<BIOUploadStorageModel> stored = new BIOUploadStorageService().GetAllLogs().ToList();
                // The stored records together hold all 8 readings, each record's JSON carrying a
                // "readings" array, and every record is named T-0041.
                Assert.Equal(8, stored.Sum(s => JObject.Parse(s.UploadJSON)["readings"].Count()));
                Assert.All(stored, s => Assert.Equal("T-0041", s.Name));

                // Online with the service still down: the upload fails before the scan lists the sensor, the store stays.
                app.Run("tap CONTINUE");
                // Without "--offline" the phone is online, but WithServer was false, so no service
                // listens yet.
                Phone.Boot(typeof(MainActivity), "--location-granted");
                // The full row with battery means the scan has listed the sensor, and by then the
                // failed upload has left the store untouched.
                app.WaitFor("T-0041 | Model 41  Firmware 2.60  Battery 80%");
                Assert.Equal(stored.Count, new BIOUploadStorageService().GetAllLogs().Count());

                // The service listens on the port taken from APIARY_SERVER and shares the run's
                // registry. The finally block stops it even when an assertion fails.
                var server = new BioServer(new Uri(Environment.GetEnvironmentVariable("APIARY_SERVER")).Port, app.Registry);
                server.Start();
                try
                {
                    Phone.Boot(typeof(MainActivity), "--location-granted");
                    // A start with the service up sends the stored logs, and the store ends up
                    // empty.
                    AppRun.WaitUntil(() => !new BIOUploadStorageService().GetAllLogs().Any(), "pending uploads sent");
                    AssertServerHolds(server, "T-0041");
                }
                finally
                {
                    server.Stop();
                }
            }
        }

        [Fact]
        public void Unregistered_device_is_synced_as_New_Device_and_an_unreachable_service_shows_Network_error()
        {
            string radio = "[" + AppRun.Sensor("TH2-0001", "4E:56:01", 56, "5.14", 6) + "]";
            using (AppRun app = new AppRun { WithServer = true, RadioJson = radio }.Start("--location-granted"))
            {
                WaitListed(app, "TH2-0001");
                // The hook goes in before the sync, so it catches the rows of the progress page
                // this sync pushes.
                List<string> rows = WatchProgressRows();
                app.Run("tap TH2-0001");
                app.Run("tap Sync Device");
                app.WaitFor("[ CONTINUE ]", 30);
                // The handler adds rows under the same lock, so the list is read here without a
                // concurrent write.
                lock (rows)
                {
                    Assert.Contains("TH2-0001 | Connecting | New Device", rows);
                }
                AssertServerHolds(app.Server, "TH2-0001");
                // The unregistered sensor's posts carry an empty device_uuid.
                Assert.All(app.Server.Posts, p => Assert.Equal("", (string)p["device_uuid"]));

                app.Run("tap CONTINUE");
                app.WaitFor("TH2-0001 | Model 56  Firmware 5.14  Battery 80%"); // heard again, not only its stored row
                // With the service stopped, the next sync fails with a network error.
                app.Server.Stop();
                app.Run("tap TH2-0001");
                app.Run("tap Sync Device");
                app.WaitFor("| Network error");
                string screen = app.WaitFor("[ CONTINUE ]", 30);
                Assert.Contains("TH2-0001 | Failed | Network error", screen);
            }
        }

        [Fact]
        public void Large_log_is_posted_newest_three_first_then_in_batches_of_1000()
        {
            string radio = "[" + AppRun.Sensor("T2-0009", "4E:47:09", 47, "5.14", 2500) + "]";
            using (AppRun app = new AppRun { WithServer = true, RadioJson = radio }.Start("--location-granted"))
            {
                WaitListed(app, "T2-0009");
                app.Run("tap T2-0009");
                app.Run("tap Sync Device");
                string screen = app.WaitFor("[ CONTINUE ]", 60);
                Assert.Contains("T2-0009 | 100% of 2503 | Successful", screen);

                List<JArray> posts = app.Server.Posts.Select(p => (JArray)p["readings"]).ToList();
                // The posted samples run from 3 to 2502. The newest three (2500, 2501 and 2502) go
                // first, then the other 2497 from sample 3 upward in posts of 1000, 1000 and 497.
                Assert.Equal(new[] { 3, 1000, 1000, 497 }, posts.Select(p => p.Count));
                Assert.Equal(new[] { 2500, 2501, 2502 }, posts[0].Select(r => (int)r["sample"]));
                Assert.Equal(3, (int)posts[1][0]["sample"]);
                Assert.Equal(2499, (int)posts[3].Last["sample"]);
                AssertServerHolds(app.Server, "T2-0009");
            }
        }

        [Fact]
        public void Failed_posts_are_retried_under_their_own_device_and_the_next_sync_sends_what_the_retry_could_not()
        {
            // The network drops for T2-0001's oldest 1000 readings (on both passes) and T-0041's newest three (first pass).
            string radio = "[" + AppRun.Sensor(Registered, "4E:47:01", 47, "5.10", 1010) + "," + AppRun.Sensor("T-0041", "4E:41:01", 41, "2.60", 4) + "]";
            using (AppRun app = new AppRun { WithServer = true, RadioJson = radio }.Start("--location-granted"))
            {
                WaitListed(app, Registered, "T-0041");
                // The UI thread is captured, so list changes raised on any other thread can be
                // counted into offUi, which must stay 0.
                Thread ui = AppRun.Ui(() => Thread.CurrentThread);
                int offUi = 0;
                // Runs for each modal push and hooks the progress page's list and every one of its
                // rows.
                EventHandler<ModalPushingEventArgs> dropNetwork = (sender, e) =>
                {
                    var progress = (ProgressViewModel)e.Modal.BindingContext;
                    progress.DeviceProgressList.CollectionChanged += (list, change) => offUi += Thread.CurrentThread == ui ? 0 : 1;
                    foreach (DeviceProgressViewModel row in progress.DeviceProgressList)
                    {
                        row.PropertyChanged += (r, a) =>
                        {
                            // The network goes off when a row shows one of these three exact
                            // upload texts. It comes back once that row reports "Failed" or "Error
                            // sending bulk data", so each drop lasts until the app has seen it.
                            if (a.PropertyName == "UploadText" && new[] { "Sending 4 - 1003 of 1010", "Sending 4 - 1000 of 1000", "Sending 0 - 3 of 4" }.Contains(row.UploadText))
                            {
                                Phone.SetNetwork(false);
                            }
                            else if (a.PropertyName == "UploadText" && (row.UploadText == "Failed" || row.UploadText == "Error sending bulk data"))
                            {
                                Phone.SetNetwork(true);
                            }
                        };
                    }
                };
                // The handler is added on the UI thread and removed after the batch, so the second
                // sync below runs without drops.
                AppRun.Ui(() => Application.Current.ModalPushing += dropNetwork);
                app.Run("tap Sync all devices");
                string screen = app.WaitFor("[ CONTINUE ]", 90);
                AppRun.Ui(() => Application.Current.ModalPushing -= dropNetwork);
                // T2-0001 ends Failed, while T-0041 ends Successful despite its dropped first
                // post.
                Assert.Contains("T2-0001 | Orchard 1 | 100% of 1013 | Failed", screen);
                Assert.Contains("T-0041 | Orchard 1 | 100% of 6 | Successful", screen);
                AssertServerHolds(app.Server, "T-0041");
                var uuids = new Dictionary<string, string> { { Registered, "0b6f3c1e-5d2a-4c1e-9a41-7f2d8e1c0047" }, { "T-0041", "0b6f3c1e-5d2a-4c1e-9a41-7f2d8e1c0041" } };
                // Every post, retries included, carries the uuid of the device named in that same
                // post.
                Assert.All(app.Server.Posts, p => Assert.Equal(uuids[(string)p["device_name"]], (string)p["device_uuid"]));
                Assert.Equal(0, offUi);

                app.Run("tap CONTINUE");
                app.WaitFor(Registered + " | Model 47  Firmware 5.10  Battery 80%"); // heard again, not only its stored row
                app.Run("tap " + Registered);
                app.Run("tap Sync Device");
                app.WaitFor("[ CONTINUE ]", 60);
                // The second sync sends what the retry could not, so the service now holds
                // T2-0001's whole log.
                AssertServerHolds(app.Server, Registered);
            }
        }

        [Fact]
        public void Pending_uploads_are_cleared_only_when_every_one_is_sent()
        {
            // No sensors are in range, and the upload store is driven directly.
            using (AppRun app = new AppRun { WithServer = true, RadioJson = "[]" }.Start("--location-granted"))
            {
                var store = new BIOUploadStorageService();
                Assert.Empty(store.GetAllLogs());
                // One stored record holds two readings, and the service receives both.
                store.AddDataLog(Pending("T-0041", 100, 101));
                store.AddDataLog(Pending("W2-0001", 200));
                Assert.True(store.UploadToMBM().Result);
                Assert.Empty(store.GetAllLogs());
                Assert.Equal(2, app.Server.ReadingsOf("T-0041").Count);
                Assert.Single(app.Server.ReadingsOf("W2-0001"));

                // A log queued while the upload runs is not sent and stays when every post succeeded.
                for (int i = 0; i < 100; i++)
                {
                    store.AddDataLog(Pending("T-0041", 1000 + i));
                }
                Task<bool> upload = store.UploadToMBM();
                AppRun.WaitUntil(() => app.Server.Posts.Count > 2, "the upload started");
                store.AddDataLog(Pending("W2-0001", 600));
                Assert.True(upload.Result);
                // Only the record queued during the upload is left, and the next call sends it.
                Assert.Equal("W2-0001", Assert.Single(store.GetAllLogs()).Name);
                Assert.True(store.UploadToMBM().Result);

                // One post the service refuses keeps the whole store, including the one it took.
                store.AddDataLog(Pending("T2-0001", 300));
                // This record has only a device_name and no readings. The service refuses it, so
                // both records stay, even though T2-0001's reading arrived.
                store.AddDataLog(new BIOUploadStorageModel { Name = "T2-0002", UploadJSON = "{\"device_name\":\"T2-0002\"}" });
                Assert.False(store.UploadToMBM().Result);
                Assert.Equal(new[] { "T2-0001", "T2-0002" }, store.GetAllLogs().Select(l => l.Name));
                Assert.Single(app.Server.ReadingsOf("T2-0001"));

                // One record goes straight to the service, never into the store.
                Assert.True(store.UploadOneRecordToMBM(Pending("WH-0001", 400).UploadJSON).Result);
                Assert.Single(app.Server.ReadingsOf("WH-0001"));
                app.Server.Stop();
                // With the service stopped the single upload fails, and the store still holds only
                // the two records kept above.
                Assert.False(store.UploadOneRecordToMBM(Pending("WH-0001", 500).UploadJSON).Result);
                Assert.Equal(2, store.GetAllLogs().Count());
            }
        }

        [Theory]
        [InlineData(41, "2.60")]
        [InlineData(43, "2.10")]
        [InlineData(47, "5.10")]
        [InlineData(56, "5.14")]
        [InlineData(49, "0.25")]
        [InlineData(49, "3.05")]
        [InlineData(52, "1.10")]
        [InlineData(57, "1.10")]
        [InlineData(58, "1.05")]
        public void Log_of_each_model_family_reads_back_as_the_sensor_logged_it(int model, string firmware)
        {
            // 8 readings: the 41 family reads its 8-byte records in pairs, so its log (2 marks and the readings) is even.
            string radio = "[" + AppRun.Sensor("S-" + model, "4E:" + model + ":09", model, firmware, 8) + "]";
            using (AppRun app = new AppRun { RadioJson = radio }.Start("--location-granted"))
            {
                List<NorvoLorLogReading> read = ReadLog(app, "S-" + model);

                List<Reading> logged = Radio.Find("S-" + model).Log;
                Assert.Equal(logged.Count, read.Count);
                for (int i = 0; i < logged.Count; i++)
                {
                    // Times must match to the second. Temperature is compared as Fahrenheit within
                    // 0.02, so 20 C must read as 68 F. Humidity must be exact and each weight
                    // within 0.001.
                    Assert.Equal(Unix(logged[i].Time), read[i].Unix_Time);
                    Assert.Equal(logged[i].Temperature * 9 / 5 + 32, read[i].Temperature, 0.02);
                    Assert.Equal(logged[i].Humidity, read[i].Humidity);
                    Assert.Equal(logged[i].WeightL, read[i].WeightL, 0.001);
                    Assert.Equal(logged[i].WeightR, read[i].WeightR, 0.001);
                    Assert.Equal(logged[i].WeightL2, read[i].WeightL2, 0.001);
                    Assert.Equal(logged[i].WeightR2, read[i].WeightR2, 0.001);
                }
            }
        }

        /// <summary>
        /// Every state of the progress rows from the next progress page on; a row shows some states for less than a
        /// look at the screen takes.
        /// </summary>
        private static List<string> WatchProgressRows()
        {
            // The hook is never removed, so it watches every progress page for the rest of the
            // run.
            var rows = new List<string>();
            AppRun.Ui(() => Application.Current.ModalPushing += (sender, e) =>
            {
                foreach (DeviceProgressViewModel row in ((ProgressViewModel)e.Modal.BindingContext).DeviceProgressList)
                {
                    row.PropertyChanged += (r, a) =>
                    {
                        lock (rows)
                        {
                            // Each property change appends a "name | download | upload" snapshot,
                            // so short-lived states are kept.
                            rows.Add(row.Name + " | " + row.DownloadText + " | " + row.UploadText);
                        }
                    };
                }
            });
            return rows;
        }

        /// <summary>
        /// A stored upload as ProgressViewModel keeps it: the JSON a failed post (here cancelled before it went out)
        /// hands back.
        /// </summary>
        private static BIOUploadStorageModel Pending(string name, params int[] samples)
        {
            // Readings are spaced an hour apart from the sensor log start, so sample 2 sits 7200
            // seconds after it. Each reading has temperature 90.
            var readings = samples.Select(sample => new NorvoLorLogReading { Sample = sample, Unix_Time = Unix(AppRun.SensorLogStart) + sample * 3600, Temperature = 90 }).ToList();
            // The token source is cancelled at once (0 ms), so the result's message holds the JSON
            // of a post that never went out.
            string json = new BIODataService().PostBIOAsync(readings, "", name, new CancellationTokenSource(0)).Result.Item1.message;
            return new BIOUploadStorageModel { Name = name, UploadJSON = json };
        }

        /// <summary>
        /// The service kept every reading the sensor logged, at its time and temperature (in F).
        /// </summary>
        private static void AssertServerHolds(BioServer server, string name)
        {
            List<Reading> logged = Radio.Find(name).Log;
            List<JObject> kept = server.ReadingsOf(name);
            // Readings are compared in order: Unix times exactly, temperatures as Fahrenheit
            // rounded to one decimal.
            Assert.Equal(logged.Select(r => Unix(r.Time)), kept.Select(r => (int)r["unix_time"]));
            Assert.Equal(logged.Select(r => Math.Round(r.Temperature * 9 / 5 + 32, 1)), kept.Select(r => Math.Round((double)r["temperature"], 1)));
        }

        private static void WaitListed(AppRun app, params string[] names)
        {
            // Polls until each name has a "NAME | Model" row. On a timeout the message lists the
            // names.
            AppRun.WaitUntil(() =>
            {
                string screen = app.Screen;
                return names.All(name => screen.Contains(name + " | Model"));
            }, string.Join(", ", names) + " listed");
        }

        /// <summary>
        /// The list row of the device on the screen ("NAME | summary | hive | last upload"); "" when not listed.
        /// </summary>
        private static string RowOf(string screen, string name)
        {
            // Leading spaces, dashes and asterisks are trimmed, and the match needs "NAME |", so
            // T2-0001 does not match a longer name. Returning "" makes StartsWith and Contains
            // checks fail instead of throwing.
            return screen.Split('\n').Select(line => line.TrimStart(' ', '-', '*')).FirstOrDefault(line => line.StartsWith(name + " |")) ?? "";
        }

        private static int Occurrences(string text, string part)
        {
            // Counts non-overlapping matches by the length removed. Seven "[ -- ]" remove 42
            // characters, and 42 / 6 = 7. part must not be empty.
            return (text.Length - text.Replace(part, "").Length) / part.Length;
        }

        /// <summary>
        /// Reads the whole log of a discovered sensor with BleDataService as ProgressViewModel starts it (on the UI thread).
        /// </summary>
        private static List<NorvoLorLogReading> ReadLog(AppRun app, string name)
        {
            NorvoLorBaseViewModel device = Row(app, name);
            var done = new TaskCompletionSource<List<NorvoLorLogReading>>();
            var model = new NorvoLorModelView(device.BaseModel.BleDevice, name);
            // Progress reports are ignored. The completion callback hands back the readings, or
            // null when the read failed.
            var service = new BleDataService(model, null, (m, step, message) => { }, (m, ok, readings, error) =>
            {
                done.TrySetResult(ok ? readings : null);
                return Task.CompletedTask;
            });
            // Reads from sample 0 up to the row's Sample count under the "GRAB_DATA" step, started
            // on the UI thread.
            AppRun.Ui(() => service.ReadData(device.BaseModel.BleDevice, 0, device.Sample, false, "GRAB_DATA", new CancellationTokenSource()));
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(20)), "log of " + name + " not read");
            Assert.NotNull(done.Task.Result);
            return done.Task.Result;
        }

        /// <summary>
        /// The device list's row of a sensor, once the scan found it.
        /// </summary>
        private static NorvoLorBaseViewModel Row(AppRun app, string name)
        {
            NorvoLorBaseViewModel row = null;
            // Reads the list on the UI thread on each poll. Only rows discovered since the list
            // loaded count, so stored-only rows are skipped.
            AppRun.WaitUntil(() => (row = AppRun.Ui(() => AppRun.DeviceList().Devices.FirstOrDefault(d => d.Name == name && d.DiscoveredSinceLoaded))) != null, name + " found");
            return row;
        }

        private static int Unix(DateTime time)
        {
            // Whole seconds since the Unix epoch, truncated to an int.
            return (int)(time - DateTime.UnixEpoch).TotalSeconds;
        }
    }
}
