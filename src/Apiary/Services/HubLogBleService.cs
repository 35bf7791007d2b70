/*
 * Downloads a hub's stored log over Bluetooth LE and hands it back grouped by device UUID.
 * ReadData connects, finds a fixed service and characteristic, turns on notifications, writes a
 * request command and starts a 20 s watchdog, then returns true. The data arrives later through
 * Characteristic_ValueUpdated and ProcessDataPacket, which read a header for the total length,
 * append payload packets into buffers held in fields, and parse 30-byte records when the end
 * packet arrives. LogRetrievedCleanup then disconnects and calls the completed callback with the
 * grouped entries. Timeouts, errors, a lost connection or a silent watchdog go through
 * taskCancelledCleanup, and then either ReadData returns false or the completed callback gets
 * false.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections;
using System.Threading.Tasks;
using System.Threading;
using System.Timers;


using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;


using Xamarin.Forms;
using Apiary.Models;

namespace Apiary.Services
{
    public class HubLogBleService
    {
        // Progress delegate - displays current action on UI
        Action<NorvoLorBaseModel, DataRetrevialSendStep, string> _progress;

        // Complete delegate - shows done:
        // Func always returns something - Action doesn't
        Func<NorvoLorBaseModel, Boolean, Dictionary<string, IList<NorvoLorLogReading>>, Exception, Task> _completed;

        /// <summary>
        /// Fixed GATT UUIDs for the log channel; the one characteristic takes the command write and
        /// also delivers the log notifications.
        /// </summary>
        Guid _serviceSppUuid = Guid.Parse("4880c12c-fdcb-4077-8920-a450d7f9b907");
        Guid _characteristicSppUuid = Guid.Parse("fec26ec4-6d71-4442-9f81-55bc21d658d6");


        /// <summary>
        /// Replaced with a new list on each ReadData; ParseByteArray appends to it and
        /// LogRetrievedCleanup groups it.
        /// </summary>
        List<NorvoLorLogReading> _logEntries;

        /// <summary>
        /// Its BleDevice, not the device passed to ReadData, is the one both cleanups disconnect.
        /// </summary>
        NorvoLorBaseModel _norvoLor;

        int retrievedSoFar;
        int totalNumToRetrieve;

        ICharacteristic _commandCharSpp;

        /// <summary>
        /// Watchdog created after the request write; the first notification stops and drops it, so
        /// it only acts when nothing arrives at all.
        /// </summary>
        System.Timers.Timer _anyLogDataTimer;

        // A place to hold values as we recover data
        CancellationTokenSource _cancellationTokenSource = null;
        /// <summary>
        /// Download state shared by ProcessDataPacket and AppendLogBytes: the expected byte total
        /// from the header, the buffer (null until a header arrives), and how many bytes of the
        /// buffer are filled.
        /// </summary>
        int length;
        byte[] logBytes;
        int byteIndex;

        public HubLogBleService(NorvoLorBaseModel norvoLor, Action<NorvoLorBaseModel, DataRetrevialSendStep, string> progress, Func<NorvoLorBaseModel, Boolean, Dictionary<string, IList<NorvoLorLogReading>>, Exception, Task> completed)
        {
            _norvoLor = norvoLor;
            _progress = progress;
            _completed = completed;
        }

        /// <summary>
        /// true means the request was sent and the watchdog started, not that the log arrived; the
        /// outcome comes later through the completed callback. false means a step timed out, was
        /// cancelled or failed, and cleanup has been started.
        /// </summary>
        public async Task<bool> ReadData(IDevice device, long fromTimestamp, CancellationTokenSource cancellationTokenSource, int immediateRetryCount = 0)
        {
            Console.WriteLine($"Read Device ID:{device}" + " Start:" + fromTimestamp);
            int step = 0;
            try
            {
                Console.WriteLine($"{device.Name} Step: {step}" + "  0000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000 START");
                     
                _cancellationTokenSource = cancellationTokenSource;
                _cancellationTokenSource.Token.ThrowIfCancellationRequested();

                // Reset on each call so entries from an earlier read on this instance are not
                // handed over again.
                _logEntries = new List<NorvoLorLogReading>();
                retrievedSoFar = 0;
                totalNumToRetrieve = 0;

                //1. Capture the connection events
                _progress(_norvoLor, DataRetrevialSendStep.ConnectingToDevice, "Connecting");

                // Subscribed before connecting so drops during any step reach the handlers;
                // taskCancelledCleanup and LogRetrievedCleanup both unsubscribe them.
                CrossBluetoothLE.Current.Adapter.DeviceConnectionLost += Adapter_DeviceConnectionLost;
                CrossBluetoothLE.Current.Adapter.DeviceDisconnected += Adapter_DeviceDisconnected;

                //*********************************************************************
                DependencyService.Get<IBLEPlatformSpecificExtras>().ClearServices(device);

                //2. Connect to device - timeout after 30 seconds.
                try
                {
                    step = 1;
                    Console.WriteLine($"{device.Name} Step: {step}");

                    // Forces BLE transport, unlike the wake service; auto-connect stays off.
                    var connectParameters = new ConnectParameters(false, true);
                    await CrossBluetoothLE.Current.Adapter.ConnectToDeviceAsync(device, connectParameters, cancellationTokenSource.Token).TimeoutAfter(TimeSpan.FromSeconds(30));
                }
                catch (TimeoutException ex)
                {
                    _progress(_norvoLor, DataRetrevialSendStep.ConnectingToDevice, "Bluetooth connection timeout error");
                    await new BIODataService().PostLogEntryAsync($"{device.Name} Timeout during connect device : {ex.Message}");
                    DependencyService.Get<IBLEPlatformSpecificExtras>().CloseConnection(device);
                    Console.WriteLine($"{device.Name}   Connection Closed 1 *******************");
                    // Unlike the wake service, a connect timeout returns false here instead of
                    // being rethrown.
                    taskCancelledCleanup();
                    return false;
                }

                //*********************************************************************
                //3. Connect to Service - timeout after 30 seconds
                IService serviceSpp;
                try
                {
                    step = 2;
                    Console.WriteLine($"{device.Name} Step: {step}");

                    serviceSpp = await device.GetServiceAsync(_serviceSppUuid, cancellationTokenSource.Token).TimeoutAfter(TimeSpan.FromSeconds(30));
                }
                catch (TimeoutException ex)
                {
                    // Cancels the caller's source too, since it is the same object that was passed
                    // in.
                    cancellationTokenSource.Cancel();
                    _progress(_norvoLor, DataRetrevialSendStep.ConnectingToDevice, "BleService timeout error");
                    await new BIODataService().PostLogEntryAsync($"{device.Name} Timeout during data service: {ex.Message}");
                    taskCancelledCleanup();
                    return false;
                }

                //*********************************************************************
                //4. Connect to characteristic - timeout after 30 seconds
                try
                {
                    step = 3;
                    Console.WriteLine($"{device.Name} Step: {step}");
                    _commandCharSpp = await serviceSpp.GetCharacteristicAsync(_characteristicSppUuid).TimeoutAfter(TimeSpan.FromSeconds(30));
                    Console.WriteLine(_commandCharSpp.Properties);
                }
                catch (TimeoutException ex)
                {
                    cancellationTokenSource.Cancel();
                    _progress(_norvoLor, DataRetrevialSendStep.ConnectingToDevice, "BleCharacteristic timeout error, step 3");
                    await new BIODataService().PostLogEntryAsync($"{device.Name} Timeout during connect characteristic: {ex.Message}");
                    taskCancelledCleanup();
                    return false;
                }


                //*********************************************************************
                //6. write to characteristics
                _commandCharSpp.ValueUpdated += Characteristic_ValueUpdated;

                try
                {
                    step = 4;
                    Console.WriteLine($"{device.Name} Step: {step}");

                    // The ValueUpdated handler is attached just before updates start, so the first
                    // notification is not missed; after a timeout here, cleanup detaches it again.
                    await _commandCharSpp.StartUpdatesAsync().TimeoutAfter(TimeSpan.FromSeconds(30));
                }
                catch (TimeoutException)
                {
                    cancellationTokenSource.Cancel();
                    _progress(_norvoLor, DataRetrevialSendStep.ConnectingToDevice, "BleCharacteristic timeout error, step 6");
                    taskCancelledCleanup();
                    return false;
                }


                //*********************************************************************
                // This is the write 
                try
                {
                    // Overwrites the caller's fromTimestamp, so the command sent is always 162, 0,
                    // 0, 0, 0.
                    fromTimestamp = 0;
                    step = 5;
                    Console.WriteLine($"{device.Name} Step: {step}");

                    // Byte 0 is the command, followed by the timestamp as four bytes, most
                    // significant first; for example, 0x01020304 would give 162, 1, 2, 3, 4.
                    var command = new byte[] { 162, (byte)(fromTimestamp >> 24), (byte)(fromTimestamp >> 16), (byte)(fromTimestamp >> 8), (byte)fromTimestamp };
                    await _commandCharSpp.WriteAsync(command);
                }
                catch (Exception ex)
                {
                    // Any write failure, not only a timeout, lands here and ends the read with
                    // false.
                    cancellationTokenSource.Cancel();
                    _progress(_norvoLor, DataRetrevialSendStep.ConnectingToDevice, "BleCharacteristic timeout error, step 8");
                    taskCancelledCleanup();
                    return false;
                }

                // 20 000 ms, so the check runs 20 s after the start; AutoReset keeps its default
                // of true, but the first packet or cleanup stops and clears the timer.
                _anyLogDataTimer = new System.Timers.Timer(20000);
                _anyLogDataTimer.Elapsed += async (sender, e) =>
                {
                    // True only when no entries are parsed and no log bytes are buffered.
                    if (_logEntries.Count() <= 0 && (logBytes == null || logBytes.Length == 0))
                    {
                        _progress(_norvoLor, DataRetrevialSendStep.CancellingProgress, "Cancelled");
                        taskCancelledCleanup();
                        // Runs on a thread-pool thread, after ReadData has already returned true.
                        await _completed(_norvoLor, false, null, new Exception("No logs after 10 seconds"));
                    }
                };
                _anyLogDataTimer.Start();

                //*********************************************************************
                return true;
            }
            catch (OperationCanceledException ex)
            {
                _progress(_norvoLor, DataRetrevialSendStep.CancellingProgress, "Cancelled");
                DependencyService.Get<IBLEPlatformSpecificExtras>().CloseConnection(device);
                Console.WriteLine($"{device.Name}   Connection Closed 2 *******************");
                taskCancelledCleanup();
                Console.WriteLine(ex);
                return false;
            }
            catch (Exception ex)
            {
                // Any other failure cleans up as a cancel does, then returns false.
                taskCancelledCleanup();
                return false;
            }
        }
        /// <summary>
        /// Declared async void, and it can run more than once (from the watchdog, a lost connection
        /// or errors). The timer is null-checked, but StopUpdatesAsync may be called again, and its
        /// error is only logged. It disconnects only if the adapter reports the device as
        /// connected.
        /// </summary>
        private async void taskCancelledCleanup()
        {
            Console.WriteLine($"{_norvoLor.BleDevice}" + "   Cancellation Cleanup *******************");

            if (_anyLogDataTimer != null)
            {
                _anyLogDataTimer.Stop();
                _anyLogDataTimer = null;
            }
            if (_commandCharSpp != null)
            {
                _commandCharSpp.ValueUpdated -= Characteristic_ValueUpdated;
                try
                {
                    await _commandCharSpp.StopUpdatesAsync();
                }
                catch (Exception ex)
                {
                    await new BIODataService().PostLogEntryAsync($"Exception during log cleanup(1): {ex.Message}");
                }
            }
            CrossBluetoothLE.Current.Adapter.DeviceConnectionLost -= Adapter_DeviceConnectionLost;
            CrossBluetoothLE.Current.Adapter.DeviceDisconnected -= Adapter_DeviceDisconnected;


            if (_norvoLor.BleDevice.State == DeviceState.Connected)
            {
                try
                {
                    Console.WriteLine("Calling disconnect - ");
                    await CrossBluetoothLE.Current.Adapter.DisconnectDeviceAsync(_norvoLor.BleDevice);
                }
                catch (Exception dx)
                {
                    await new BIODataService().PostLogEntryAsync($"Task Cleanup error(2): {dx.Message}");
                }
            }

            DependencyService.Get<IBLEPlatformSpecificExtras>().CloseConnection(_norvoLor.BleDevice);
            Console.WriteLine($"{_norvoLor.BleDevice}" + "   Connection Closed 3 *******************");
        }

        /// <summary>
        /// Unlike the wake service there is no step check, so a drop at any point before
        /// LogRetrievedCleanup unsubscribes is reported as a failure.
        /// </summary>
        private async void Adapter_DeviceConnectionLost(object sender, DeviceErrorEventArgs e)
        {
            _progress(_norvoLor, DataRetrevialSendStep.CancellingProgress, "CONNECTION LOST");

            if (!_cancellationTokenSource.IsCancellationRequested)
            {
                _cancellationTokenSource.Cancel();
            }
            taskCancelledCleanup();

            // The failure callback below is invoked only after this log post completes, and it is
            // not awaited.
            await new BIODataService().PostLogEntryAsync($"Adapter connection lost: {e.ErrorMessage}");

            // so not restart the task and is last in stack
            _completed(_norvoLor, false, null, new Exception("Connection Lost"));
        }
        /// <summary>
        /// Only reports progress; cleanup and completion are left to the connection-lost handler,
        /// the watchdog or an error.
        /// </summary>
        private void Adapter_DeviceDisconnected(object sender, DeviceEventArgs e)
        {
            _progress(_norvoLor, DataRetrevialSendStep.CancellingProgress, "DISCONNECTED - not retrying yet, moving to next device.");
        }
        protected enum BLEMessageType
        {
            StatusInfo, CalibrationInfo, LiveData, LogData, LogDataError, LogDataEnd, Unknown
        }

        /// <summary>
        /// Every notification clears the watchdog, even an empty one, so after any packet has
        /// arrived only a lost connection or an error can end a stalled download.
        /// </summary>
        private void Characteristic_ValueUpdated(object sender, CharacteristicUpdatedEventArgs e)
        {
            if (_anyLogDataTimer != null)
            {
                _anyLogDataTimer.Stop();
                _anyLogDataTimer = null;
            }
            if (e.Characteristic != null && e.Characteristic.Value != null && e.Characteristic.Value.Length != 0)
            {
                ProcessDataPacket(e.Characteristic.Value);
            }
            else
            {
                // Empty notifications are reported but do not end the read.
                Console.WriteLine("NO DATA");
                _progress(_norvoLor, DataRetrevialSendStep.CancellingProgress, "NO DATA");
            }
        }

        /// <summary>
        /// Runs only from ProcessDataPacket after the end packet. Unlike taskCancelledCleanup, it
        /// disconnects without checking the device state, and its BLE errors are only logged. A
        /// throw from SplitLogByDevice or from the completed callback propagates to
        /// ProcessDataPacket's catch.
        /// </summary>
        async Task LogRetrievedCleanup()
        {
            Console.WriteLine("LogRetrievedCleanup");
            _progress(_norvoLor, DataRetrevialSendStep.CompletingLog, "Cleaning Up");

            Console.WriteLine("Logs: " + _logEntries.Count().ToString());

            IAdapter adapter = CrossBluetoothLE.Current.Adapter;
            IDevice device = _norvoLor.BleDevice;


            _commandCharSpp.ValueUpdated -= Characteristic_ValueUpdated;
            try
            {
                await _commandCharSpp.StopUpdatesAsync();
            }
            catch (Exception ex)
            {
                await new BIODataService().PostLogEntryAsync($"Exception during log cleanup(1): {ex.Message}");
            }

            adapter.DeviceConnectionLost -= Adapter_DeviceConnectionLost;
            adapter.DeviceDisconnected -= Adapter_DeviceDisconnected;


            try
            {
                Console.WriteLine("Calling disconnect - ");
                await adapter.DisconnectDeviceAsync(device);
            }
            catch (Exception dx)
            {
                await new BIODataService().PostLogEntryAsync($"Exception during log cleanup(4): {dx.Message}");
            }
            var deviceEntryLogsDictionary = SplitLogByDevice(_logEntries);

            await _completed(_norvoLor, true, deviceEntryLogsDictionary, null);
        }
        /// <summary>
        /// Dispatches on the first byte of each packet: 64 is a header, 79 a payload packet and 128
        /// the last payload packet, and both payload kinds start their data at byte 2. Because it
        /// is async void, every exception is handled by the catch below, which cleans up and
        /// reports failure.
        /// </summary>
        async void ProcessDataPacket(byte[] data)
        {
            try
            {
                // Already complete by default, so the await below waits for nothing except after
                // an end packet.
                Task cleanup = Task.CompletedTask;
                byte code = data[0];
                if (code == 64)
                {
                    // Total byte count, read in machine byte order from bytes 2 to 5. A negative
                    // value becomes 0, which makes AppendLogBytes drop every later payload. A
                    // header shorter than 8 bytes throws and ends the read through the catch.
                    length = Math.Max(0, BitConverter.ToInt32(data, 2));
                    // A second header restarts the download with an empty buffer and discards
                    // bytes gathered so far.
                    logBytes = new byte[0];
                    byteIndex = 0;

                    int timeout = data[7];  // just for information - we use our own timeout
                }
                if (code == 79)
                {
                    AppendLogBytes(data);
                }
                if (code == 128)
                {
                    AppendLogBytes(data);
                    // Trims the buffer to the bytes actually received; for example, length 100
                    // with byteIndex 80 leaves an 80-byte log. If no header came first, logBytes
                    // is null and ParseByteArray throws, ending the read through the catch.
                    if (logBytes != null && logBytes.Length != byteIndex)
                    {
                        Array.Resize(ref logBytes, byteIndex);
                    }

                    if (byteIndex == length)
                    {
                        Console.WriteLine("Done and good");
                    }
                    else
                    {
                        Console.WriteLine("Done and off by " + (length - byteIndex));
                    }
                    ParseByteArray(logBytes);
                    // Awaited after the progress below, so a failure of the cleanup or of the
                    // completion callback reaches the catch and ends the read as failed.
                    cleanup = LogRetrievedCleanup();
                }
                if (length > 0)
                {
                    // Integer division: length 100 with byteIndex 40 gives 0, and the value
                    // becomes 1 only when all bytes are in.
                    int progress = byteIndex / length;

                    _progress(_norvoLor, DataRetrevialSendStep.DownloadingLog, "Length " + length + ", index " + byteIndex + ": " + progress);
                }
                await cleanup;

            }
            catch (Exception ex)
            {
                Console.WriteLine("EXCEPTION in ProcessDataPacket");
                Console.WriteLine(ex);
                taskCancelledCleanup();
                _completed(_norvoLor, false, null, ex);
            }
        }

        /// <summary>
        /// Copies the packet's bytes after its 2-byte prefix, capped so byteIndex never passes
        /// length; extra bytes are dropped, and packets that arrive before any header are ignored.
        /// The buffer grows by doubling up to length; with length 100 and 20-byte payloads its size
        /// goes 20, 40, 80, then 100.
        /// </summary>
        private void AppendLogBytes(byte[] data)
        {
            int count = Math.Min(data.Length - 2, length - byteIndex);
            if (logBytes == null || count <= 0)
            {
                return;
            }
            int needed = byteIndex + count;
            if (logBytes.Length < needed)
            {
                // Computed in long so that doubling a large buffer cannot overflow int before the
                // cap at length is applied.
                int newSize = (int)Math.Min((long)length, Math.Max((long)needed, (long)logBytes.Length * 2));
                Array.Resize(ref logBytes, newSize);
            }
            Array.Copy(data, 2, logBytes, byteIndex, count);
            byteIndex += count;
        }

        void ParseByteArray(byte[] log)
        {
            // An empty log adds no entries, and the completed callback still gets true with an
            // empty dictionary.
            if (log.Length > 0)
            {
                Console.WriteLine("First " + log[0]);
                Console.WriteLine("Last " + log[log.Length - 1]);
            }


            // Each reading is a fixed 30-byte record. A trailing partial record is still handed to
            // NorvoLorLogReading with fewer bytes, e.g. 65 bytes give records of 30, 30 and 5.
            int recordSize = 30;
            for (int i = 0; i < log.Length; i += recordSize)
            {
                var newEntry = new NorvoLorLogReading(log.Skip(i).Take(recordSize).ToArray());
                _logEntries.Add(newEntry);
                string b = " B:" + newEntry.Battery;
                Console.WriteLine(newEntry.UUID + " " + newEntry.Unix_Time.ToString() + b);
            }
        }
        /// <summary>
        /// Groups entries by UUID, and each list keeps the download order. A null UUID makes
        /// Dictionary.Add throw ArgumentNullException, which ProcessDataPacket's catch turns into a
        /// failed read.
        /// </summary>
        Dictionary<string, IList<NorvoLorLogReading>> SplitLogByDevice(IList<NorvoLorLogReading> allLogEntries)
        {
            var allDeviceEntryLogsDictionary = new Dictionary<String, IList<NorvoLorLogReading>>();

            var groups = from e in allLogEntries
                         group e by e.UUID;
            foreach (var g in groups)
            {
                allDeviceEntryLogsDictionary.Add(g.Key, g.ToList());
            }
            return allDeviceEntryLogsDictionary;
        }
    }
}
