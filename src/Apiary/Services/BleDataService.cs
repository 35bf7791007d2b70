using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using Apiary.Models;
using Apiary.Storage;
using Plugin.BLE;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Apiary.Services
{
    /// <summary>
    /// Holds the state of one session and reports only through the two callbacks given to the
    /// constructor; clearFlashCleanup is a separate public step that reuses the same device and
    /// command characteristic after a session left the link open.
    /// </summary>
    public class BleDataService
    {

        /// <summary>
        /// Service holding the characteristic that commands are written to; ReadData,
        /// LogRetrievedCleanup and clearFlashCleanup each look it up by this value.
        /// </summary>
        private Guid _service_data = Guid.Parse("55b4ad7e-e800-45ef-b665-c08546759350");
        /// <summary>
        /// Characteristic that every command is written to: 's', 'g', 'V', 'r', 'R', 'X', 'A', 'P',
        /// 'i' and one fixed three-byte sequence.
        /// </summary>
        private Guid _characteristic_read_data = Guid.Parse("5ad64911-2220-4134-aff0-bdeb4e0d44cd");
        /// <summary>
        /// Called with a step and a message; during download the message is the fraction
        /// retrievedSoFar / totalNumToRetrieve formatted as text, otherwise a short status string.
        /// </summary>
        private Action<NorvoLorModelView, DataRetrevialSendStep, string> _progress;
        /// <summary>
        /// Called when a session ends: with true and the timestamped readings from
        /// LogRetrievedCleanup, or with false, a null list and an exception from the watchdog, the
        /// connection-lost handler or a failed end-of-log cleanup. The paths inside ReadData that
        /// return false do not call it.
        /// </summary>
        private Func<NorvoLorModelView, bool, List<NorvoLorLogReading>, Exception, Task> _completed;
        /// <summary>
        /// Readings grouped by timestamp marker. Index 0 holds readings decoded before any accepted
        /// marker; every accepted marker appends both an entry to _timeStamps and a new empty list
        /// here, so Count is always _timeStamps.Count + 1 and segment i (i ≥ 1) starts at
        /// _timeStamps[i - 1].
        /// </summary>
        private List<List<NorvoLorLogReading>> _dataLogLog;
        /// <summary>
        /// Accepted markers in arrival order, each with its epoch, the sample index it was found
        /// at, and the Sample of the last reading stored before it.
        /// </summary>
        private List<TimeStampLogModel> _timeStamps;

        /// <summary>
        /// Result of ConvertDataPacket; ProcessDataPacket acts only on LogDataEnd and counts the
        /// non-log kinds in _other.
        /// </summary>
        protected enum BLEMessageType
        {
            StatusInfo,
            CalibrationInfo,
            LiveData,
            LogData,
            LogDataError,
            LogDataEnd,
            Unknown
        }


        /// <summary>
        /// Service holding the log characteristic whose notifications carry status and log packets.
        /// </summary>
        private Guid _service_readLog = Guid.Parse("de9ac80b-d7a7-4a31-8524-47473b381a7e");
        private Guid _characteristic_readLog = Guid.Parse("c731f4b3-98d2-4e0a-8882-ac47eee4748b");

        /// <summary>
        /// Count of status, calibration, live, error and unknown packets in this session; reset in
        /// ReadData and only printed.
        /// </summary>
        private int _other = 0;

        /// <summary>
        /// Device view model: supplies the BLE device, model, firmware numbers and sample count,
        /// and receives SamplePeriod when a status packet is decoded.
        /// </summary>
        private NorvoLorModelView _norvoLor;
        private BIODeviceInfoModel _deviceInfo;
        /// <summary>
        /// Log characteristic subscribed in ReadData; kept so taskCancelledCleanup and
        /// LogRetrievedCleanup can detach the handler and stop updates.
        /// </summary>
        ICharacteristic _characteristic;
        /// <summary>
        /// Incremented once per decoded reading entry in a log packet, whether or not the reading
        /// passes the temperature filter.
        /// </summary>
        private int retrievedSoFar;
        /// <summary>
        /// Set from ReadData's length argument, not from the capped and adjusted count sent with
        /// 'R', so the progress fraction is measured against the requested length.
        /// </summary>
        private int totalNumToRetrieve;
        /// <summary>
        /// Copied from ReadData so the end-of-log path in ProcessDataPacket can pass it to
        /// LogRetrievedCleanup, and so a retry repeats the same choice.
        /// </summary>
        private bool _allowClearFlash;
        /// <summary>
        /// Upper 16 bits of an epoch from a 221 marker; on the T2_SM, W2, TH2_SM, WPLUS, WH and DIY
        /// models (the W2 group below) the next 222 marker supplies the lower 16 bits.
        /// </summary>
        private int UnixTODFirstHalf;
        /// <summary>
        /// Command string of the current session; read by the connection-lost handler and by
        /// LogRetrievedCleanup to choose which writes and which processing apply.
        /// </summary>
        private string _deviceCommand;
        /// <summary>
        /// Logging period in seconds carried across packets; set by 223 and 235 markers, forced to
        /// 3600 when a reading has sample index 0, and stamped on each reading as loggingPeriod.
        /// </summary>
        private int runningSampleRate;
        /// <summary>
        /// Epoch given to the next reading; set by timestamp markers and advanced after each stored
        /// reading. ReadData does not reset it, so before the first marker of a session it holds
        /// the value left by the previous session on this instance, or 0 on the first.
        /// </summary>
        private int runningUnixTime;
        /// <summary>
        /// Readings stored since the last 222 or 235 marker; the first one after such a marker
        /// advances the clock by 5 seconds instead of the period on the W2 group.
        /// </summary>
        private int samplesAfterTimestamp;

        /// <summary>
        /// Corner values from markers 231 to 234, each (little-endian 16-bit value − 32767) / 100;
        /// W2, WPLUS and DIY firmware below 0.26 copies them into the next reading's weights.
        /// </summary>
        private double leftFront;
        private double rightFront;
        private double leftRear;
        private double rightRear;
        /// <summary>
        /// Upper bound on records requested in one grab; a status packet from circular-log firmware
        /// overwrites it, and ReadData does not restore it, so the new value applies to later
        /// ReadData calls on this instance.
        /// </summary>
        private int _max_Log_Records = 31000;
        NorvoLorDeviceStorageService _storageService;

        /// <summary>
        /// Ten-second watchdog started after the read request; the first notification of any kind
        /// stops and clears it.
        /// </summary>
        private Timer _anyLogDataTimer;
        /// <summary>
        /// Token source shared with the caller; cancelled by timeouts and connection loss, and
        /// checked on each notification.
        /// </summary>
        private System.Threading.CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Only stores its arguments; no Bluetooth work happens until ReadData.
        /// </summary>
        public BleDataService(NorvoLorModelView norvoLor, BIODeviceInfoModel deviceInfo, Action<NorvoLorModelView, DataRetrevialSendStep, string> progress, Func<NorvoLorModelView, bool, List<NorvoLorLogReading>, Exception, Task> completed)
        {
            _norvoLor = norvoLor;
            _deviceInfo = deviceInfo;

            _progress = progress;
            _completed = completed;
        }

 



        /// <summary>
        /// Returns true once the command sequence is written. For GRAB_DATA and MULTIPLE_GRAB_DATA
        /// that only means the read request went out and readings follow through notifications and
        /// the completed callback; for other commands LogRetrievedCleanup has already run and
        /// reported. Otherwise returns false, unless a retry succeeds. immediateRetryCount counts
        /// recursive retries: an exception reaching the outer catch while step is 0 or 1 retries
        /// while the count is 7 or less, so one call makes at most 9 attempts.
        /// </summary>
        public async Task<bool> ReadData(IDevice device, int start, int length, bool allowClearFlash, string deviceCommand,System.Threading.CancellationTokenSource cancellationTokenSource, int immediateRetryCount = 0)
        {

            // Stored before the try so the connection-lost handler and cleanup see the command
            // even when connecting fails.
            _deviceCommand = deviceCommand;
            string connectedDevices = "";

            // Only builds a log line listing devices the adapter already reports as connected.
            foreach (var dev in CrossBluetoothLE.Current.Adapter.ConnectedDevices)
            {
                connectedDevices += "" + dev.Name + " ";
            }
            System.Console.WriteLine("         Connected Devices " + connectedDevices);

            // This chain only prints the command; each command's behaviour is chosen after the
            // characteristics are found.
            if (_deviceCommand == "GRAB_DATA")
            {
                System.Console.WriteLine("******** Read Device ID:" + device + " Start:" + start + " Len:" + length + "  0000000000000000000000000000000000000000000000000000000000000000000000 START");
            }
            else if (_deviceCommand == "MULTIPLE_GRAB_DATA")
            {
                System.Console.WriteLine("******** Read Device ID:" + device + " Start:" + start + " Len:" + length + "  0000000000000000000000000000000000000000000000000000000000000000000000 START");
            }
            else if (_deviceCommand == "INIT_DEVICE_LOG")
            {
                System.Console.WriteLine("INIT_DEVICE_LOG");
            }
            else if (_deviceCommand == "INIT_HUB_LOG")
            {
                System.Console.WriteLine("INIT_HUB_LOG");
            }
            else if (_deviceCommand == "POWER_OFF")
            {
                System.Console.WriteLine("POWER_OFF");
            }
            else if (_deviceCommand == "UPDATE_FIRMWARE")
            {
                System.Console.WriteLine("UPDATE_FIRMWARE");
            }
            else if (_deviceCommand == "TEST_CONNECTION")
            {
                System.Console.WriteLine("TEST_CONNECTION");
            }
            else if (_deviceCommand == "RATE_15")
            {
                System.Console.WriteLine("RATE_15");
            }
            else if (_deviceCommand == "RATE_60")
            {
                System.Console.WriteLine("RATE_60");
            }
            else if (_deviceCommand == "BATTERY_SAVER_MODE")
            {
                System.Console.WriteLine("BATTERY_SAVER_MODE");
            }
            else
            {
                System.Console.WriteLine("NO VALID COMMAND");
            }

            _allowClearFlash = allowClearFlash;
            // Records how far the sequence got; it is printed in the error log entry and decides
            // whether the outer catch retries (only at 0 or 1).
            int step = 0;
            try
            {
                System.Console.WriteLine(device.Name + " Step: " + step);

                // Kept in a field because the watchdog, connection-lost handler and notification
                // handler cancel or check it outside this method.
                _cancellationTokenSource = cancellationTokenSource;


                System.Threading.CancellationToken cancellationToken = cancellationTokenSource.Token;
                // Throws OperationCanceledException at once if the caller already cancelled; the
                // outer catch turns that into a cancelled progress report and false.
                cancellationToken.ThrowIfCancellationRequested();

                // Fresh collections for each session, starting with one empty segment for readings
                // that arrive before any timestamp marker.
                _dataLogLog = new List<List<NorvoLorLogReading>>();
                _dataLogLog.Add(new List<NorvoLorLogReading>());
      

                _timeStamps = new List<TimeStampLogModel>();

                _other = 0;

                // Progress counters restart at zero on each call, including each retry.
                retrievedSoFar = 0;
                totalNumToRetrieve = length;
                

                _progress(_norvoLor, DataRetrevialSendStep.ConnectingToDevice, "Connecting");


                    // Adapter handlers are attached before connecting and detached by
                    // taskCancelledCleanup, LogRetrievedCleanup or clearFlashCleanup.
                    CrossBluetoothLE.Current.Adapter.DeviceConnectionLost += Adapter_DeviceConnectionLost;
                    CrossBluetoothLE.Current.Adapter.DeviceDisconnected += Adapter_DeviceDisconnected;

                    DependencyService.Get<IBLEPlatformSpecificExtras>().ClearServices(device);

                    try
                    {
                            step = 1;
                            System.Console.WriteLine(device.Name + " Step: " + step);

                            // Plugin.BLE ConnectParameters(autoConnect: false, forceBleTransport:
                            // true): no auto-connect, and the BLE transport is forced.
                            var param = new Plugin.BLE.Abstractions.ConnectParameters(false, true);

                            // Each step waits at most 30 seconds through TimeoutAfter; a
                            // TimeoutException is handled by the catch just below it, while other
                            // exceptions reach the outer catch.
                            await CrossBluetoothLE.Current.Adapter.ConnectToDeviceAsync(device, param, cancellationToken: cancellationTokenSource.Token).TimeoutAfter(TimeSpan.FromSeconds(30));
            



                    }
                    catch (TimeoutException ex)
                    {
                        // Timeout handling, repeated at every step: cancel the shared token,
                        // report the failure, post a log entry, run taskCancelledCleanup and
                        // return false. These timeouts never lead to a retry.
                        cancellationTokenSource.Cancel();

                        _progress(_norvoLor, DataRetrevialSendStep.ConnectingToDevice, "Bluetooth connection timeout error");
                        await new BIODataService().PostLogEntryAsync(device.Name + " Timeout during connect device : " + ex.Message);
                        DependencyService.Get<IBLEPlatformSpecificExtras>().CloseConnection(device);
                        System.Console.WriteLine(device.Name + "   Connection Closed 1 *******************");
                        taskCancelledCleanup();
                        return false;
                    }

                    IService service;
                    try
                    {
                            step = 2;
                            System.Console.WriteLine(device.Name + " Step: " + step);
                            // Service discovery is bounded by both the token and the 30-second
                            // timeout.
                            service = await device.GetServiceAsync(_service_data, cancellationToken: cancellationTokenSource.Token).TimeoutAfter<IService>(TimeSpan.FromSeconds(30));
                    }
                    catch (TimeoutException ex)
                    {
                        System.Console.WriteLine(device.Name + "   TimeoutException Step 2 *******************");
                        cancellationTokenSource.Cancel();

                        _progress(_norvoLor, DataRetrevialSendStep.ConnectingToDevice, "BleService timeout error");
                        await new BIODataService().PostLogEntryAsync(device.Name + " Timeout during data service: " + ex.Message);
                        DependencyService.Get<IBLEPlatformSpecificExtras>().CloseConnection(device);
                        System.Console.WriteLine(device.Name + "   Connection Closed Step 2 *******************");
                        taskCancelledCleanup();
                        return false;
                    }

                    ICharacteristic commandChar;
                    try
                    {
                            step = 3;
                            System.Console.WriteLine(device.Name + " Step: " + step);

                            // This lookup passes no cancellation token, so only the timeout bounds
                            // it.
                            commandChar = await service.GetCharacteristicAsync(_characteristic_read_data).TimeoutAfter<ICharacteristic>(TimeSpan.FromSeconds(30));
                    }
                    catch (TimeoutException ex)
                    {

                        cancellationTokenSource.Cancel();

                        _progress(_norvoLor, DataRetrevialSendStep.ConnectingToDevice, "BleCharacteristic timeout error, step 3");
                        await new BIODataService().PostLogEntryAsync(device.Name + " Timeout during connect characteristic: " + ex.Message);
                        System.Console.WriteLine("tC-3");
                        taskCancelledCleanup();
                        return false;
                    }


                    IService logService;
                    try
                    {
                            step = 4;
                            System.Console.WriteLine(device.Name + " Step: " + step);
                            // The log service is a second service on the same device, looked up
                            // after the command characteristic is in hand.
                            logService = await device.GetServiceAsync(_service_readLog, cancellationToken: cancellationTokenSource.Token).TimeoutAfter<IService>(TimeSpan.FromSeconds(30));

                    }
                    catch (TimeoutException ex)
                    {
                        cancellationTokenSource.Cancel();

                        _progress(_norvoLor, DataRetrevialSendStep.ConnectingToDevice, "BleService timeout error, step 4");
                        await new BIODataService().PostLogEntryAsync(device.Name + " Timeout during  log service: " + ex.Message);
                        System.Console.WriteLine("tC-4");
                        taskCancelledCleanup();
                        return false;
                    }

                    try
                    {
                            step = 5;
                            System.Console.WriteLine(device.Name + " Step: " + step);

                            // Stored in the field so cleanup can detach from it later.
                            _characteristic = await logService.GetCharacteristicAsync(_characteristic_readLog).TimeoutAfter<ICharacteristic>(TimeSpan.FromSeconds(30));
                    }
                    catch (TimeoutException ex)
                    {


                        cancellationTokenSource.Cancel();

                        _progress(_norvoLor, DataRetrevialSendStep.ConnectingToDevice, "BleCharacteristic timeout error, step 5");
                        await new BIODataService().PostLogEntryAsync(device.Name + " Timeout during connect log characteristic: " + ex.Message);
                        System.Console.WriteLine("tC-5");
                        taskCancelledCleanup();
                        return false;
                    }


                    // The handler is attached before StartUpdatesAsync so a notification sent
                    // right after updates are enabled still reaches it.
                    _characteristic.ValueUpdated += Characteristic_ValueUpdated;

                    try
                    {
                            step = 6;
                            System.Console.WriteLine(device.Name + " Step: " + step);

                            // Enables notifications on the log characteristic; from here on
                            // incoming packets reach Characteristic_ValueUpdated.
                            await _characteristic.StartUpdatesAsync().TimeoutAfter(TimeSpan.FromSeconds(30));
                    }
                    catch (TimeoutException)
                    {
                        cancellationTokenSource.Cancel();

                        _progress(_norvoLor, DataRetrevialSendStep.ConnectingToDevice, "BleCharacteristic timeout error, step 6");
                        System.Console.WriteLine("tC-6");
                        taskCancelledCleanup();
                        return false;
                    }

                    // POWER_OFF writes a single 'X' and pauses two seconds on the current thread;
                    // it then falls through to LogRetrievedCleanup, whose POWER_OFF branch only
                    // detaches handlers.
                    if (_deviceCommand == "POWER_OFF")
                    {
                        try
                        {
                                step = 7;
                                System.Console.WriteLine(device.Name + " Step: " + step + "Power Off");
                                await commandChar.WriteAsync(new byte[] { Convert.ToByte('X') }, cancellationToken: cancellationTokenSource.Token).TimeoutAfter(TimeSpan.FromSeconds(30));
                                System.Threading.Thread.Sleep(2000);
                        }
                        catch (TimeoutException)
                        {
                            cancellationTokenSource.Cancel();

                            _progress(_norvoLor, DataRetrevialSendStep.ConnectingToDevice, "BleCharacteristic timeout error, step 7");
                            System.Console.WriteLine("tC-7");
                            taskCancelledCleanup();
                            return false;
                        }
                    }

                    // BATTERY_SAVER_MODE writes a fixed three-byte command and pauses one second,
                    // then reaches LogRetrievedCleanup, which writes the usual settings but skips
                    // timestamp processing.
                    if (_deviceCommand == "BATTERY_SAVER_MODE")
                    {
                        try
                        {
                                step = 7;
                                System.Console.WriteLine(device.Name + " Step: " + step + "Battery Saver Mode");
                                await commandChar.WriteAsync(new byte[] { 0x88, 0x94, 0x02 });
                                 
                                System.Threading.Thread.Sleep(1000);
                        }
                        catch (TimeoutException)
                        {
                            cancellationTokenSource.Cancel();

                            _progress(_norvoLor, DataRetrevialSendStep.ConnectingToDevice, "BleCharacteristic timeout error, step 7");
                            System.Console.WriteLine("tC-7");
                            taskCancelledCleanup();
                            return false;
                        }
                    }
                    // TEST_CONNECTION writes 'V' except on W2, then goes to LogRetrievedCleanup,
                    // which reports the logging rate and completes with an empty list.
                    if (_deviceCommand == "TEST_CONNECTION")
                    {

                        try
                        {
                            // Step 21 appears only in log output and the error entry; being above
                            // 1, it never allows a retry.
                            step = 21;
                            System.Console.WriteLine(device.Name + " Step: " + step);
                            if (_norvoLor.Model != NorvoLorModelView.ModelType.W2 )
                            {
                                await commandChar.WriteAsync(new byte[] { Convert.ToByte('V') }, cancellationToken: cancellationTokenSource.Token).TimeoutAfter(TimeSpan.FromSeconds(30));
                            }
                        }
                        catch (TimeoutException)
                        {
                            cancellationTokenSource.Cancel();

                            _progress(_norvoLor, DataRetrevialSendStep.ConnectingToDevice, "BleCharacteristic timeout error, step 10");
                            System.Console.WriteLine("tC-10");
                            taskCancelledCleanup();
                            return false;
                        }


                    }

                    // The grab sequence writes, in order: 's', 'g' with the current time, 's'
                    // again, 'V' (not on W2), 'r' with the start address, and 'R' with the record
                    // count; readings then arrive asynchronously.
                    if (_deviceCommand == "GRAB_DATA" || _deviceCommand == "MULTIPLE_GRAB_DATA")
                    {
                        try
                        {
                            step = 7;
                            System.Console.WriteLine(device.Name + " Step: " + step);
                            await commandChar.WriteAsync(new byte[] { Convert.ToByte('s') }, cancellationToken: cancellationTokenSource.Token).TimeoutAfter(TimeSpan.FromSeconds(30));
                        }
                        catch (TimeoutException)
                        {
                            cancellationTokenSource.Cancel();

                            _progress(_norvoLor, DataRetrevialSendStep.ConnectingToDevice, "BleCharacteristic timeout error, step 7");
                            System.Console.WriteLine("tC-7");
                            taskCancelledCleanup();
                            return false;
                        }


                        // Current UTC time in Unix seconds, sent big-endian after 'g'. Example:
                        // 1577836800 is 0x5E0BE100, sent as 0x5E, 0x0B, 0xE1, 0x00.
                        int unixNow = DataConversionHelper.ConvertDateTime2Unix(DateTime.UtcNow);
                        try
                        {
                            step = 8;
                            System.Console.WriteLine(device.Name + " Step: " + step);

                            await commandChar.WriteAsync(new byte[] { Convert.ToByte('g'), (byte)(unixNow >> 24), (byte)(unixNow >> 16), (byte)(unixNow >> 8), (byte)unixNow });
                        }
                        catch (Exception ex)
                        {
                            // This write has no timeout wrapper and its catch takes any exception,
                            // so any failure of the 'g' write ends the session with false.
                            cancellationTokenSource.Cancel();

                            _progress(_norvoLor, DataRetrevialSendStep.ConnectingToDevice, "BleCharacteristic timeout error, step 8");
                            System.Console.WriteLine("tC-8");
                            taskCancelledCleanup();
                            return false;
                        }
                        try
                        {
                            step = 9;
                            System.Console.WriteLine(device.Name + " Step: " + step);

                            await commandChar.WriteAsync(new byte[] { Convert.ToByte('s') }, cancellationToken: cancellationTokenSource.Token).TimeoutAfter(TimeSpan.FromSeconds(30));
                        }
                        catch (TimeoutException)
                        {
                            cancellationTokenSource.Cancel();

                            _progress(_norvoLor, DataRetrevialSendStep.ConnectingToDevice, "BleCharacteristic timeout error, step 9");
                            System.Console.WriteLine("tC-9");
                            taskCancelledCleanup();
                            return false;
                        }

                        try
                        {
                            step = 10;
                            System.Console.WriteLine(device.Name + " Step: " + step);

                            if (_norvoLor.Model != NorvoLorModelView.ModelType.W2)
                            {
                                await commandChar.WriteAsync(new byte[] { Convert.ToByte('V') }, cancellationToken: cancellationTokenSource.Token).TimeoutAfter(TimeSpan.FromSeconds(30));
                            }
                        }
                        catch (TimeoutException)
                        {
                            cancellationTokenSource.Cancel();

                            _progress(_norvoLor, DataRetrevialSendStep.ConnectingToDevice, "BleCharacteristic timeout error, step 10");
                            System.Console.WriteLine("tC-10");
                            taskCancelledCleanup();
                            return false;
                        }

                        // Quarter-second pause on the current thread before the address write.
                        System.Threading.Thread.Sleep(250);

                        // When more records are requested than the cap allows, the start moves
                        // forward so only the newest _max_Log_Records are read. Example: start 0,
                        // length 40000, cap 31000 gives startRecord 9000.
                        int startRecord = start;
                        int address = 0;
                        if (length > _max_Log_Records)
                        {
                            startRecord = startRecord + (length - _max_Log_Records);
                        }

                        // The W2 group addresses the log by record index, other models by byte
                        // offset at 8 bytes per record. Example: record 9000 is address 9000 on a
                        // W2 but 72000 on other models.
                        if (_norvoLor.Model == NorvoLorModelView.ModelType.T2_SM | _norvoLor.Model == NorvoLorModelView.ModelType.W2
                            | _norvoLor.Model == NorvoLorModelView.ModelType.TH2_SM | _norvoLor.Model == NorvoLorModelView.ModelType.WPLUS | _norvoLor.Model == NorvoLorModelView.ModelType.WH | _norvoLor.Model == NorvoLorModelView.ModelType.DIY)
                        {
                            address = startRecord;
                        }
                        else
                        {
                            address = startRecord * 8; // 8 bytes per record
                        }


                        // Splits the address into three bytes. Example: 72000 gives tUpper 1,
                        // tMiddle 25 (6464 / 256) and tLower 64, since 65536 + 25·256 + 64 =
                        // 72000. The byte casts keep 8 bits each, so addresses must stay below
                        // 16777216.
                        int tUpper = address / (256 * 256);
                        int tMiddle = (address - (tUpper * (256 * 256))) / 256;
                        int tLower = address - (tUpper * (256 * 256)) - (tMiddle * 256);
                       
                        try
                        {
                            step = 11;
                            System.Console.WriteLine(device.Name + " Step: " + step + "  Start Address:" + address);

                            // 'r' takes the start address low byte first.
                            await commandChar.WriteAsync(new byte[] { Convert.ToByte('r'), (byte)tLower, (byte)tMiddle, (byte)tUpper }, cancellationToken: cancellationTokenSource.Token).TimeoutAfter(TimeSpan.FromSeconds(30));
                        }
                        catch (TimeoutException)
                        {
                            cancellationTokenSource.Cancel();

                            _progress(_norvoLor, DataRetrevialSendStep.ConnectingToDevice, "BleCharacteristic timeout error, step 11");
                            System.Console.WriteLine("tC-11");
                            taskCancelledCleanup();
                            return false;
                        }



                        System.Threading.Thread.Sleep(250);

                        // System.Timers.Timer repeats by default, so this fires every 10 seconds
                        // until stopped; Characteristic_ValueUpdated stops it on the first
                        // notification and taskCancelledCleanup stops it on failure.
                        _anyLogDataTimer = new Timer(10000);

                        _anyLogDataTimer.Elapsed += async (object sender, ElapsedEventArgs e) =>
                        {
                            // Runs on a thread-pool thread. When no marker has added a segment and
                            // no reading has been stored, the session is treated as silent:
                            // cleanup runs and the completed callback gets false with an
                            // exception.
                            if (_dataLogLog.Count() <= 1 && _dataLogLog.FirstOrDefault().Count() <= 0)
                            {
                                System.Console.WriteLine(device.Name + " No logs after 10 seconds");

                                _progress(_norvoLor, DataRetrevialSendStep.CancellingProgress, "Cancelled");
                                System.Console.WriteLine("tC-11a");
                                taskCancelledCleanup();
                                await _completed(_norvoLor, false, null, new Exception("No logs after 10 seconds"));
                            }
                        };
                        _anyLogDataTimer.Start();

                        // Record count for 'R'. When start and length are both 0, the count comes
                        // from _norvoLor.Sample; it is then capped, raised by one on the W2 group
                        // and halved on other models, matching two records per sample. Example:
                        // length 500 sends 501 on a W2 and 250 otherwise.
                        int numberToReturn = length;
                        if (start == 0 && length == 0)
                        {
                            numberToReturn = _norvoLor.Sample;
                        }
                        if (numberToReturn > _max_Log_Records)
                        {
                            numberToReturn = _max_Log_Records;
                        }
                        if (_norvoLor.Model == NorvoLorModelView.ModelType.T2_SM | _norvoLor.Model == NorvoLorModelView.ModelType.W2
                            | _norvoLor.Model == NorvoLorModelView.ModelType.TH2_SM | _norvoLor.Model == NorvoLorModelView.ModelType.WPLUS || _norvoLor.Model == NorvoLorModelView.ModelType.WH || _norvoLor.Model == NorvoLorModelView.ModelType.DIY)
                        {
                            numberToReturn = numberToReturn + 1;
                        }
                        else
                        {
                            numberToReturn = numberToReturn / 2; // 2 recors per sample
                        }

                        // Two-byte little-endian count. Example: 501 gives hNumberHi 1 and
                        // hNumberLow 245.
                        int hNumberHi = numberToReturn / 256;
                        int hNumberLow = numberToReturn - (hNumberHi * 256);

                        try
                        {
                            step = 12;
                            // With the ConnectionTest setting on, the count is replaced by a small
                            // fixed request: 16 on the W2 group, 2 otherwise; the printed length
                            // still shows the unreplaced value.
                            if (new SettingsStorageService().GetSettings().ConnectionTest)
                            {
                                if (_norvoLor.Model == NorvoLorModelView.ModelType.T2_SM | _norvoLor.Model == NorvoLorModelView.ModelType.W2
                                | _norvoLor.Model == NorvoLorModelView.ModelType.TH2_SM | _norvoLor.Model == NorvoLorModelView.ModelType.WPLUS || _norvoLor.Model == NorvoLorModelView.ModelType.WH || _norvoLor.Model == NorvoLorModelView.ModelType.DIY)
                                {
                                    hNumberLow = 16;
                                    hNumberHi = 0;
                                }
                                else
                                {
                                    hNumberLow = 2;
                                    hNumberHi = 0;
                                }
                            }
                            System.Console.WriteLine(device.Name + " Step: " + step + "  Xfer length:" + numberToReturn);
                            System.Console.WriteLine(device.Name + "       Read Data - R " + hNumberLow + ":" + hNumberHi);
                            await commandChar.WriteAsync(new byte[] { Convert.ToByte('R'), (byte)hNumberLow, (byte)hNumberHi }, cancellationToken: cancellationTokenSource.Token).TimeoutAfter(TimeSpan.FromSeconds(30));
                        }
                        catch (TimeoutException)
                        {
                            cancellationTokenSource.Cancel();

                            _progress(_norvoLor, DataRetrevialSendStep.ConnectingToDevice, "BleCharacteristic timeout error, step 12");
                            System.Console.WriteLine("tC-12");
                            taskCancelledCleanup();
                            return false;
                        }

                      
                    }  // Grab Data
                    else
                    { // not Grab Data
                        // Non-grab commands skip the read request and go straight to
                        // LogRetrievedCleanup, which writes settings and awaits the completed
                        // callback before this method returns true.
                        await LogRetrievedCleanup(allowClearFlash);
                    }


                    // For grab commands this returns while the log is still streaming; the outcome
                    // arrives through the completed callback.
                    return true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation at any awaited step lands here: report cancelled, close the
                // connection, clean up and return false without retrying.
                _progress(_norvoLor, DataRetrevialSendStep.CancellingProgress, "Cancelled");
                DependencyService.Get<IBLEPlatformSpecificExtras>().CloseConnection(device);
                System.Console.WriteLine(device.Name + "   Connection Closed 2 *******************");
                System.Console.WriteLine("tC-12a");
                taskCancelledCleanup();

                return false;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("tC-12b");
                // taskCancelledCleanup is async void, so it runs on without being awaited, before
                // any retry starts.
                taskCancelledCleanup();

                
                // Retries only failures in the connect phase (step 0 or 1), recursing with the
                // same token source and stored arguments. Example: the first call fails at step 1
                // with count 0, the retry with count 1 succeeds, so the outer call posts one
                // recovered entry and returns true.
                if (immediateRetryCount <= 7 & step < 2)
                {
                    bool attempt = await ReadData(device, start, length, _allowClearFlash, _deviceCommand, cancellationTokenSource, (immediateRetryCount + 1));
                    if (attempt)
                    {
                        if (immediateRetryCount == 0)
                        {

                                await new BIODataService().PostLogEntryAsync(device.Name + " Recovered exception during log read (step " + step + ")");
                        }
                        return attempt;
                    }
                }
                // Only the outermost call posts the exception and reports cancelled, so a chain of
                // failed retries leaves one entry describing the outermost call's exception.
                if (immediateRetryCount ==0)
                {
                    await new BIODataService().PostLogEntryAsync(device.Name + " Exception during log read (step " + step + "): " + ex.ToString());

                    _progress(_norvoLor, DataRetrevialSendStep.CancellingProgress, "Cancelled");
                 }
                return false;
            }
        }


       /// <summary>
       /// Tears down after failure or cancellation. Each disconnect and each stop is wrapped on its
       /// own, so an error is posted as a log entry and the remaining steps still run. Callers
       /// cannot await it, and it may run several times in one session; the null checks and handler
       /// removals allow repeats.
       /// </summary>
       private async void taskCancelledCleanup()
        {


            // We need to close any connection
            System.Console.WriteLine(_norvoLor.BleDevice + "   Cancellation Cleanup *******************");

            string connectedDevices = "";

            // Disconnects every device the adapter reports as connected, not only this session's
            // device.
            foreach (var dev in CrossBluetoothLE.Current.Adapter.ConnectedDevices)
            {
                connectedDevices += "" + dev.Name + " ";
                try
                {
                    System.Console.WriteLine("Calling disconnect - taskCancelledCleanup");
                    await CrossBluetoothLE.Current.Adapter.DisconnectDeviceAsync(dev);
                }
                catch (Exception err)
                {
                    await new BIODataService().PostLogEntryAsync("Task Cleanup error(2): " + err.Message);

                }
            }

             
            System.Console.WriteLine("                  Connected Devices " + connectedDevices);

            // Stopping and clearing the watchdog keeps another Elapsed from starting cleanup
            // again.
            if (_anyLogDataTimer != null)
            {
                _anyLogDataTimer.Stop();
                _anyLogDataTimer = null;
            }


            // We need to close the characteristic
            if (_characteristic != null)
            {
                // Detaching first means packets still in flight are not decoded while updates are
                // being stopped.
                _characteristic.ValueUpdated -= Characteristic_ValueUpdated;
                try { await _characteristic.StopUpdatesAsync(); }
                catch (Exception err) { await new BIODataService().PostLogEntryAsync("Task Cleanup error(1): " + err.Message); }
            }

            // Removing a C# event handler that is not attached does nothing, so repeat calls need
            // no guard.
            CrossBluetoothLE.Current.Adapter.DeviceConnectionLost -= Adapter_DeviceConnectionLost;
            CrossBluetoothLE.Current.Adapter.DeviceDisconnected -= Adapter_DeviceDisconnected;


            // The device comes from the view model rather than from ReadData's argument; it is
            // disconnected again if it is still connected after the loop above.
            if (_norvoLor.BleDevice.State == Plugin.BLE.Abstractions.DeviceState.Connected)
            {
                try 
                {
                    System.Console.WriteLine("Calling disconnect - ");
                    await CrossBluetoothLE.Current.Adapter.DisconnectDeviceAsync(_norvoLor.BleDevice);
                } 
                catch (Exception err) 
                {
                    await new BIODataService().PostLogEntryAsync("Task Cleanup error(2): " + err.Message); 
                }
            }
            // The platform close runs whether or not the disconnect succeeded.
            DependencyService.Get<IBLEPlatformSpecificExtras>().CloseConnection(_norvoLor.BleDevice);
            System.Console.WriteLine(_norvoLor.BleDevice + "   Connection Closed 3 *******************");
        }

  

        /// <summary>
        /// Raised on connection loss at the adapter. POWER_OFF and INIT_DEVICE_LOG sessions ignore
        /// it; for other commands it cancels the token once, posts a log entry and reports failure
        /// through the completed callback. The cancelled token then makes the next notification run
        /// taskCancelledCleanup.
        /// </summary>
        private async void Adapter_DeviceConnectionLost(object sender, DeviceErrorEventArgs e)
        {

            if (_deviceCommand != "POWER_OFF" && _deviceCommand != "INIT_DEVICE_LOG")
            {
                System.Console.WriteLine(e.Device.Name + " Device Connection Lost " + e.Device.Name);

                _progress(_norvoLor, DataRetrevialSendStep.CancellingProgress, "CONNECTION LOST");

                if (!_cancellationTokenSource.IsCancellationRequested)
                {
                    _cancellationTokenSource.Cancel();

                }
                await new BIODataService().PostLogEntryAsync("Adapter connection lost: " + e.ErrorMessage);
                await _completed(_norvoLor, false, null, new Exception("Connection Lost"));
            }
        }

        private void Adapter_DeviceDisconnected(object sender, DeviceEventArgs e)
        {

        }
     

        /// <summary>
        /// Runs for each notification on the log characteristic; any notification, whatever its
        /// type, satisfies the watchdog.
        /// </summary>
        private void Characteristic_ValueUpdated(object sender, Plugin.BLE.Abstractions.EventArgs.CharacteristicUpdatedEventArgs e)
        {

            if (_anyLogDataTimer != null)
            {
                _anyLogDataTimer.Stop();
                _anyLogDataTimer = null;
            }


            // Process characteristic data

            if (!_cancellationTokenSource.IsCancellationRequested)
            {
                // ProcessDataPacket is async void, so the end-of-log cleanup it may start runs on
                // without this handler waiting.
                ProcessDataPacket(e.Characteristic.Value);

            }
            else
            {
                System.Console.WriteLine("tC1");
                // After cancellation packets are not decoded; each one starts another teardown
                // pass.
                taskCancelledCleanup();
            }

        }

        /// <summary>
        /// Finishes a session. Except for POWER_OFF it detaches from the log characteristic, writes
        /// the advertising value ('A'), the sample period ('P', when known or set by a RATE
        /// command) and the clock ('g'), turns the segments into timestamped readings for data
        /// commands, and disconnects unless clearFlash is set or the command is INIT_DEVICE_LOG.
        /// Write failures are only posted as log entries. It ends by calling the completed callback
        /// with true, unless an exception escapes first and is left to the caller.
        /// </summary>
        private async Task LogRetrievedCleanup(bool clearFlash)
        {
            

            _progress(_norvoLor, DataRetrevialSendStep.CompletingLog, "Cleaning Up");
            System.Console.WriteLine("               Logs: " + _dataLogLog.Count());
            System.Console.WriteLine("               Other : " + _other);

            IAdapter adapter = CrossBluetoothLE.Current.Adapter;
            IDevice device = _norvoLor.BleDevice;
            // Stays empty for commands that skip processing, so those sessions complete with an
            // empty list.
            List<NorvoLorLogReading> ReadyToSendList = new List<NorvoLorLogReading>();

            if (_deviceCommand == "TEST_CONNECTION")
            {
                // SamplePeriod is integer-divided by 60: 3600 prints 60 minutes, 900 prints 15 and
                // 90 prints 1. A null SamplePeriod leaves the number blank.
                _progress(_norvoLor, DataRetrevialSendStep.DownloadingLogComplete, "Logging Rate: " + (_norvoLor.SamplePeriod / 60) + " minutes");
            }

            if (_deviceCommand != "POWER_OFF")
            {
                _characteristic.ValueUpdated -= Characteristic_ValueUpdated;

                // A stop failure is posted but does not end the cleanup.
                try { await _characteristic.StopUpdatesAsync(); } catch (Exception err) { await new BIODataService().PostLogEntryAsync("Exception during log cleanup(1): " + err.Message); }

                ICharacteristic commandChar;
                // Looked up again without timeout or token; an exception here leaves the method
                // before the completed callback.
                commandChar = await (await device.GetServiceAsync(_service_data)).GetCharacteristicAsync(_characteristic_read_data);


                // Set Advertising Time
                int t = 8000;
                // The 'A' value is 8000, or 1600 with the FastAdvertising setting on.
                if (new SettingsStorageService().GetSettings().FastAdvertising)
                {
                    t = 1600;
                }
                // Low/high byte split. Example: 8000 gives tMiddle 31 and tLower 64 (31·256 =
                // 7936); 1600 gives 6 and 64.
                int tMiddle = t / 256;
                int tLower = t - (tMiddle * 256);
                try
                {
                    await commandChar.WriteAsync(new byte[] { Convert.ToByte('A'), (byte)tLower, (byte)tMiddle });
                    System.Console.WriteLine("set advertising rate");
                }
                catch (Exception err)
                {
                    await new BIODataService().PostLogEntryAsync("Exception during log cleanup(2): " + err.Message);
                }

                // Set sensor reading time
                if (_norvoLor.SamplePeriod != null || _deviceCommand == "RATE_15" || _deviceCommand == "RATE_60")
                {
                    // The 'P' period starts at 3600 (14·256 + 16), is replaced by SamplePeriod
                    // when known, then by RATE_15 (900 = 3·256 + 132) or RATE_60 (3600), the later
                    // assignment winning. ConvertDataPacket caps the SamplePeriod it stores at
                    // 3600, so that value fits these two bytes.
                    int tMiddle2 = 14;    // 3584
                    int tLower2 = 3600 - (tMiddle2 * 256);
                    if (_norvoLor.SamplePeriod != null)
                    {
                        tMiddle2 = ((int)_norvoLor.SamplePeriod) / 256; // middle
                        tLower2 = ((int)_norvoLor.SamplePeriod) - (tMiddle2 * 256); // lower
                    }
                    if (_deviceCommand == "RATE_15")
                    {
                        tMiddle2 = 3;  // 900
                        tLower2 = 900 - (tMiddle2 * 256);
                    }
                    if (_deviceCommand == "RATE_60")
                    {
                        tMiddle2 = 14;  // 3600
                        tLower2 = 3600 - (tMiddle2 * 256);
                    }

                    try
                    {
                        await commandChar.WriteAsync(new byte[] { Convert.ToByte('P'), (byte)tLower2, (byte)tMiddle2 });
                        System.Console.WriteLine("set sample duration " + (tLower2 + tMiddle2 * 256));
                    }
                    catch (Exception err)
                    {
                        await new BIODataService().PostLogEntryAsync("Exception during log cleanup(2): " + err.Message);
                    }
                }

              
                // The clock is written again for every command except POWER_OFF, in the same
                // big-endian layout as in ReadData.
                int unixNow = DataConversionHelper.ConvertDateTime2Unix(DateTime.UtcNow);
                try
                {
                    await commandChar.WriteAsync(new byte[] { Convert.ToByte('g'), (byte)(unixNow >> 24), (byte)(unixNow >> 16), (byte)(unixNow >> 8), (byte)unixNow });
                    System.Console.WriteLine("Set time and go");
                }
                catch (Exception err)
                {
                    await new BIODataService().PostLogEntryAsync("Exception during log cleanup(3): " + err.Message);
                }

                // Timestamp processing runs for GRAB_DATA, MULTIPLE_GRAB_DATA and any other
                // command not excluded here, such as INIT_HUB_LOG, UPDATE_FIRMWARE or an
                // unrecognised string; for non-grab commands the segments were reset in ReadData,
                // so the result is normally empty.
                if (_deviceCommand != "INIT_DEVICE_LOG" && _deviceCommand != "TEST_CONNECTION" && _deviceCommand != "RATE_15" && _deviceCommand != "RATE_60" && _deviceCommand != "BATTERY_SAVER_MODE")
                {


                    // The calculator is chosen by model: the W2 group first, then Temp,
                    // Temp_And_Humidity and Scale, then all remaining models.
                    if (_norvoLor.Model == NorvoLorModelView.ModelType.T2_SM | _norvoLor.Model == NorvoLorModelView.ModelType.W2
                        | _norvoLor.Model == NorvoLorModelView.ModelType.TH2_SM | _norvoLor.Model == NorvoLorModelView.ModelType.WPLUS | _norvoLor.Model == NorvoLorModelView.ModelType.WH | _norvoLor.Model == NorvoLorModelView.ModelType.DIY)
                    {
                        ReadyToSendList = CalculateBRADEREX47Timestamps();
                    }
                    else if (_norvoLor.Model == NorvoLorModelView.ModelType.Temp | _norvoLor.Model == NorvoLorModelView.ModelType.Temp_And_Humidity | _norvoLor.Model == NorvoLorModelView.ModelType.Scale)
                    {
                        ReadyToSendList = CalculateBRADEREX414243Timestamps();
                    }
                    else
                    {
                        ReadyToSendList = CalculateTradTimestamps();
                    }


                } // Don't process data for a init log command or a ping
                adapter.DeviceConnectionLost -= Adapter_DeviceConnectionLost;
                adapter.DeviceDisconnected -= Adapter_DeviceDisconnected;

                try
                {
                    // With clearFlash set the link stays open for clearFlashCleanup, which writes
                    // over it and then disconnects when the device is still connected;
                    // INIT_DEVICE_LOG also leaves it open.
                    if (!clearFlash && _deviceCommand != "INIT_DEVICE_LOG")
                    {
                        System.Console.WriteLine("Calling disconnect -A ");
                        await adapter.DisconnectDeviceAsync(device);
                    }
                }
                catch (Exception err)
                {
                    await new BIODataService().PostLogEntryAsync("Exception during log cleanup(4): " + err.Message);
                }
            }
            else
            {
                // POWER_OFF only detaches handlers: no writes, no stop of updates and no
                // disconnect happen here.
                _characteristic.ValueUpdated -= Characteristic_ValueUpdated;
                adapter.DeviceConnectionLost -= Adapter_DeviceConnectionLost;
                adapter.DeviceDisconnected -= Adapter_DeviceDisconnected;
            }

            await _completed(_norvoLor,true, ReadyToSendList, null);
        }

        /// <summary>
        /// Timestamps for models outside the other two groups. Segment 0 is timed backwards from
        /// the first marker, or from now when there is none; each later segment i is spread evenly
        /// between marker i - 1 and marker i, or now. Readings are changed in place and gathered
        /// into one list, with extra T2_SM handling keyed on humidity values 29 and 41.
        /// </summary>
        private List<NorvoLorLogReading> CalculateTradTimestamps()
        {

            List<NorvoLorLogReading> returnList = new List<NorvoLorLogReading>();

            int unixNow = DataConversionHelper.ConvertDateTime2Unix(DateTime.UtcNow);

            // Clearing the field means a later taskCancelledCleanup skips the characteristic.
            _characteristic = null;
            int totalCount = 0;
            int humi = 0;
            int humi2 = 0;

            // Total readings over all segments; with none, the empty list is returned.
            _dataLogLog.ForEach(x => totalCount = totalCount + x.Count());

            if (totalCount > 0)
            {

                // Segment 0 is anchored at the first accepted marker; without one the current time
                // is used.
                TimeStampLogModel ts2 = _timeStamps.FirstOrDefault();

                if (ts2 == null)
                {
                    ts2 = new TimeStampLogModel();
                    ts2.epoch = unixNow;
                }


                // Branch for a log whose first reading has sample index 0: the loop stops before
                // index 0, which is then placed 3 seconds before the reading after it.
                if ((_dataLogLog.First().FirstOrDefault() != null) && (_dataLogLog.First().FirstOrDefault().Sample == 0))
                {
                    
                    // Spacing per reading: 3600 for T2_SM and W2,
                    // DeviceConstants.True_414243_HourlyRate for firmware above 2.3, otherwise
                    // 3585.
                    int unixTimestampDecrement = 3600;


                    if (_norvoLor.Model == NorvoLorModelView.ModelType.T2_SM | _norvoLor.Model == NorvoLorModelView.ModelType.W2)
                    {
                        unixTimestampDecrement = 3600;
                    }
                    else if (_norvoLor.FirmwareVersion > 2.3)
                    {
                        unixTimestampDecrement = DeviceConstants.True_414243_HourlyRate;
                    }
                    else
                    {
                        unixTimestampDecrement = 3585;
                    }

                    List<NorvoLorLogReading> logList = _dataLogLog[0];


                    int new_last_epoch = ts2.epoch;
                    humi2 = 0;
                    // Walks backwards from the last reading, one step per reading. Example: 3600
                    // spacing, marker 100000 and three readings give index 2 96400, index 1 92800
                    // and index 0 92797.
                    for (int s = logList.Count() - 1; s > 0; s--)
                    {
                        // T2_SM spacing depends on humidity while walking backwards: a non-29
                        // reading followed by a 29 reading adds 2100, a 29 or 41 reading subtracts
                        // 60, any other subtracts a twelfth of True_414243_HourlyRate. humi keeps
                        // its value across all loops of this method.
                        if (_norvoLor.Model == NorvoLorModelView.ModelType.T2_SM)
                        {
                            humi2 = humi;
                            humi = logList[s].Humidity;
                            if ((humi != 29) && (humi2 == 29))
                            {
                                new_last_epoch = new_last_epoch + 2100;
                            }
                            else if (humi == 29 || humi == 41)
                            {
                                new_last_epoch = new_last_epoch - 60;
                            }
                            else
                            {
                                new_last_epoch = new_last_epoch - DeviceConstants.True_414243_HourlyRate / 12;
                            }
                        }
                        else
                        {
                            new_last_epoch = new_last_epoch - unixTimestampDecrement;
                        }
                        logList[s].Unix_Time = new_last_epoch;
                    }
                    logList.First().Unix_Time = new_last_epoch - 3;

                    humi2 = 0;
                    // Copies the readings in order; on T2_SM the first reading of each run of 29
                    // removes the eight readings added just before it. With fewer than eight
                    // already in the list RemoveAt throws, and the exception ends the cleanup.
                    foreach (NorvoLorLogReading br in logList)
                    {
                        if ((br.Humidity == 29) && (humi2 != 29) && (_norvoLor.Model == NorvoLorModelView.ModelType.T2_SM))
                        {
                            for (int i = 0; i < 8; i++)
                            {
                                returnList.RemoveAt(returnList.Count() - 1);
                            }
                        }
                        humi2 = br.Humidity;
                        returnList.Add(br);
                    }
                    
                }
                else
                {
                    // Branch for a first reading with a nonzero sample index: the same backward
                    // walk including index 0, with the spacing taken from SamplePeriod when known.
                    if(_dataLogLog.First().Count() > 0)
                    {
                        int unixTimestampDecrement = 3600;
                        humi2 = 0;
                        if(_norvoLor.Model == NorvoLorModelView.ModelType.T2_SM | _norvoLor.Model == NorvoLorModelView.ModelType.W2
                            | _norvoLor.Model == NorvoLorModelView.ModelType.TH2_SM | _norvoLor.Model == NorvoLorModelView.ModelType.WPLUS | _norvoLor.Model == NorvoLorModelView.ModelType.WH | _norvoLor.Model == NorvoLorModelView.ModelType.DIY)
                        {
                            unixTimestampDecrement = 3600;
                        }
                        else if (_norvoLor.FirmwareVersion > 2.3) 
                        {
                            unixTimestampDecrement = DeviceConstants.True_414243_HourlyRate;
                        }
                        else
                        {
                            unixTimestampDecrement = 3585;
                        }
                        // W2-group models use SamplePeriod as is; others scale it. Example: 900 on
                        // firmware 2.3 or below gives 900·3585 / 3600 = 896.25, rounded by
                        // Convert.ToInt16 to 896.
                        if (_norvoLor.SamplePeriod != null)
                        {
                            if (_norvoLor.Model == NorvoLorModelView.ModelType.T2_SM | _norvoLor.Model == NorvoLorModelView.ModelType.W2
                            | _norvoLor.Model == NorvoLorModelView.ModelType.TH2_SM | _norvoLor.Model == NorvoLorModelView.ModelType.WPLUS | _norvoLor.Model == NorvoLorModelView.ModelType.WH | _norvoLor.Model == NorvoLorModelView.ModelType.DIY)
                            {
                                unixTimestampDecrement = (int)_norvoLor.SamplePeriod;
                            }
                            else if (_norvoLor.FirmwareVersion > 2.3)
                            {
                                unixTimestampDecrement = Convert.ToInt16(((double)(((int)_norvoLor.SamplePeriod) * DeviceConstants.True_414243_HourlyRate) / 3600.0));
                            }
                            else
                            {
                                unixTimestampDecrement = Convert.ToInt16(((double)(((int)_norvoLor.SamplePeriod) * 3585) / 3600.0));
                            }
                        }
                        List<NorvoLorLogReading> logList = _dataLogLog.First();


                        int new_last_epoch = ts2.epoch;
                        for (int s = logList.Count() - 1; s >= 0; s--)
                        {
                            if (_norvoLor.Model == NorvoLorModelView.ModelType.T2_SM )
                            {
                                humi2 = humi;
                                humi = logList[s].Humidity;
                                if ((humi != 29) && (humi2 == 29))
                                {
                                    new_last_epoch = new_last_epoch + 2100;
                                }
                                else if (humi == 29 || humi == 41)
                                {
                                    new_last_epoch = new_last_epoch - 60;
                                }
                                else
                                {
                                    new_last_epoch = new_last_epoch - DeviceConstants.True_414243_HourlyRate / 12;
                                }
                            }
                            else {
                                new_last_epoch = new_last_epoch - unixTimestampDecrement;
                            }
                            logList[s].Unix_Time = new_last_epoch;
                        }

                        humi2 = 0;
                        foreach(NorvoLorLogReading br in logList)
                        {
                            if ((br.Humidity == 29) && (humi2 != 29) && (_norvoLor.Model == NorvoLorModelView.ModelType.T2_SM))
                            {
                                for (int i = 0; i < 8; i++)
                                {
                                    returnList.RemoveAt(returnList.Count() - 1);
                                }
                            }
                            humi2 = br.Humidity;
                            returnList.Add(br);
                        }
                    }
                    

                }

                // Later segments. tempInt starts at the first marker, and only T2_SM uses it,
                // moving forward through all later segments.
                int tempInt = ts2.epoch;
                humi2 = 0;

                for (int i = 1; i < _dataLogLog.Count(); i++)
                {
                    // T2_SM: each reading adds a twelfth of True_414243_HourlyRate, or 60 for a 29
                    // or 41 value; the first 29 of a run instead subtracts 2100 and removes the
                    // previous eight readings from the output.
                    if (_norvoLor.Model == NorvoLorModelView.ModelType.T2_SM)
                    {
                        List<NorvoLorLogReading> logList = _dataLogLog[i];
                        if (logList.Count() > 0)
                        {
                            for (int j = 0; j < logList.Count(); j++)
                            {
                                int decrement = DeviceConstants.True_414243_HourlyRate / 12;
                                humi2 = humi;
                                humi = logList[j].Humidity;
                                if ((humi == 29) || (humi == 41))
                                {
                                    if ((humi == 29) && (humi2 != 29))
                                    {
                                        decrement = -2100;
                                        for (int k = 0; k < 8; k++)
                                        {
                                            returnList.RemoveAt(returnList.Count() - 1);
                                        }
                                    }
                                    else
                                    {
                                        decrement = 60;
                                    }
                                }
                                tempInt = tempInt + decrement;

                                logList[j].Unix_Time = tempInt;
                                returnList.Add(logList[j]);
                            }
                        }

                    }
                    else
                    {
                        List<NorvoLorLogReading> logList = _dataLogLog[i];
                        if (logList.Count() > 0)
                        {
                            // ts1 always exists because every segment after the first was added
                            // with a marker; ts3 is absent only for the last segment, which then
                            // ends at the current time.
                            TimeStampLogModel ts1 = _timeStamps.ElementAtOrDefault(i - 1);
                            TimeStampLogModel ts3 = _timeStamps.ElementAtOrDefault(i);
                            if (ts3 == null)
                            {
                                ts3 = new TimeStampLogModel();
                                ts3.epoch = unixNow;
                            }
                            // Even spacing with integer division; the Count check above keeps the
                            // divisor nonzero. Example: markers 1000 and 4600 with 4 readings give
                            // 900, so times 1000, 1900, 2800 and 3700.
                            int tsincrement = (ts3.epoch - ts1.epoch) / logList.Count();
                            for (int j = 0; j < logList.Count(); j++)
                            {
                                logList[j].Unix_Time = ts1.epoch + (tsincrement * j);
                            }
                            returnList.AddRange(logList);
                        }
                    }
                }
            }
            return returnList;
        }

        /// <summary>
        /// Timestamps for Temp, Temp_And_Humidity and Scale. Times below wallclockMinTimeStamp are
        /// device-clock times and are shifted by an offset that maps the largest of them onto a
        /// wall-clock time: the next wall-clock reading in the list, the earliest wall-clock time
        /// for readings after the last one, or now when none exists. A forward pass gathers bounds;
        /// a backward pass rewrites times, fills zero times at fixed spacing, and flattens any
        /// reading later than its successor. Segments are joined in order and changed in place.
        /// </summary>
        private List<NorvoLorLogReading> CalculateBRADEREX414243Timestamps()
        {
            List<NorvoLorLogReading> sortedlist = new List<NorvoLorLogReading>();
            List<NorvoLorLogReading> fulllist = new List<NorvoLorLogReading>();
            bool debugMessages = true;

            foreach (List<NorvoLorLogReading> dl in _dataLogLog)
            {

                foreach (NorvoLorLogReading b in dl)
                {
                    fulllist.Add(b);
                }
            }

            // Spacing used for readings whose time is 0.
            int maxSampleRate = DeviceConstants.True_414243_HourlyRate;
            int wallclockMinTimeStamp = 1577836800;  // Jan 01,2020
            int wallClockNow = DataConversionHelper.ConvertDateTime2Unix(DateTime.UtcNow);
            // Largest device-clock time, smallest wall-clock time, and the last wall-clock time in
            // list order; the last also serves in the backward pass as the time of the reading
            // after the current one.
            int lastMaxClockBeforeMaxWallClock = 0;
            int firstTimestampAfterMinWallClock = 0;
            int lastTimestampAfterMaxWallClock = 0;


            if (debugMessages)
            {
                System.Console.WriteLine("Post Process - Going forward");
            }
            // Any wall-clock time exceeds every device-clock time, so the comparison at the end
            // always holds and lastTimestampAfterMaxWallClock ends as the last wall-clock time in
            // list order, not necessarily the largest.
            for (int i = 0; i < fulllist.Count(); i++)
            {
                if (fulllist[i].Unix_Time < wallclockMinTimeStamp)
                {
                    if (fulllist[i].Unix_Time > lastMaxClockBeforeMaxWallClock)
                    {
                        lastMaxClockBeforeMaxWallClock = fulllist[i].Unix_Time;
                    }

                }
                else
                {
                    if (firstTimestampAfterMinWallClock == 0 || fulllist[i].Unix_Time < firstTimestampAfterMinWallClock)
                    {
                        firstTimestampAfterMinWallClock = fulllist[i].Unix_Time;
                    }
                    if (fulllist[i].Unix_Time > lastMaxClockBeforeMaxWallClock)
                    {
                        lastTimestampAfterMaxWallClock = fulllist[i].Unix_Time;
                    }
                }
                // debugMessages is a local set to true, so every reading is printed in both
                // passes.
                if (debugMessages)
                {
                    System.Console.WriteLine("Post Process Pass 1C " + fulllist[i].Sample.ToString() + " : " + fulllist[i].Temperature.ToString("000.00") + "   Sample Period:" +
                        fulllist[i].loggingPeriod + " Timestamp:" + fulllist[i].Unix_Time + " Time:" +
                        DataConversionHelper.ConvertUnix2DateTime(fulllist[i].Unix_Time));
                }
            }
            if (debugMessages)
            {
                System.Console.WriteLine("Post Process - Going Backward");
            }


            // Offset for readings after the last wall-clock one. Example: largest device time 4000
            // and earliest wall-clock time 1600000000 give 1599996000, so device time 4000 becomes
            // 1600000000.
            int unixTimestampCorrectionFactor = firstTimestampAfterMinWallClock - lastMaxClockBeforeMaxWallClock;

            // No wall-clock reading at all: the largest device time maps to now. Example: now
            // 1700000000 and largest device time 4000 give 1699996000, so device time 100 becomes
            // 1699996100.
            if ((lastTimestampAfterMaxWallClock < wallclockMinTimeStamp))
            {
                unixTimestampCorrectionFactor = wallClockNow - lastMaxClockBeforeMaxWallClock;
            }
            if (debugMessages)
            {
                System.Console.WriteLine("unixTimestampCorrectionFactor: " + unixTimestampCorrectionFactor);
            }
            int last_timestamp = wallClockNow;
            // Backward from the newest reading; last_timestamp starts at now and follows the time
            // given to each reading.
            for (int i = fulllist.Count() - 1; i >= 0; i--)
            {
                // A zero time takes the following reading's time, or now for the last reading, and
                // each further zero steps back by maxSampleRate. Zero is tested first because it
                // is also below the threshold.
                if (fulllist[i].Unix_Time == 0)
                {
                    fulllist[i].Unix_Time = last_timestamp;
                    last_timestamp = last_timestamp - maxSampleRate;
                }
                else if (fulllist[i].Unix_Time < wallclockMinTimeStamp)
                {
                    fulllist[i].Unix_Time = fulllist[i].Unix_Time + unixTimestampCorrectionFactor;
                    last_timestamp = fulllist[i].Unix_Time;
                }
                else
                {
                    // A wall-clock reading resets the offset so earlier device-clock readings are
                    // anchored to it: its time minus the largest device time.
                    unixTimestampCorrectionFactor = fulllist[i].Unix_Time - lastMaxClockBeforeMaxWallClock;
                    last_timestamp = fulllist[i].Unix_Time;

                }

                // Keeps times non-decreasing: a reading later than its successor takes the
                // successor's time and measured values. Example: a reading shifted to 5000 before
                // one at 4800 becomes 4800 with that reading's battery, temperature, humidity and
                // weights. The last reading is never compared.
                if (i < fulllist.Count() - 1 && (fulllist[i].Unix_Time > lastTimestampAfterMaxWallClock))
                {
                    fulllist[i].Unix_Time = lastTimestampAfterMaxWallClock;
                    fulllist[i].Battery = fulllist[i + 1].Battery;
                    fulllist[i].Temperature = fulllist[i + 1].Temperature;
                    fulllist[i].Humidity = fulllist[i + 1].Humidity;
                    fulllist[i].Weight = fulllist[i + 1].Weight;
                    fulllist[i].WeightL = fulllist[i + 1].WeightL;
                    fulllist[i].WeightLRaw = fulllist[i + 1].WeightLRaw;
                    fulllist[i].WeightR = fulllist[i + 1].WeightR;
                    fulllist[i].WeightRRaw = fulllist[i + 1].WeightRRaw;
                    fulllist[i].WeightL2 = fulllist[i + 1].WeightL2;
                    fulllist[i].WeightR2 = fulllist[i + 1].WeightR2;


                }
                // From here the variable holds the time of reading i, the successor of the next
                // reading visited.
                lastTimestampAfterMaxWallClock = fulllist[i].Unix_Time;



                if (debugMessages)
                {
                    System.Console.WriteLine("Post Process Pass 2 " + fulllist[i].Sample.ToString() + " : " + fulllist[i].Temperature.ToString("000.00") + "      Sample Period:" +
                        fulllist[i].loggingPeriod + " Timestamp:" + fulllist[i].Unix_Time + " Time:" +
                        DataConversionHelper.ConvertUnix2DateTime(fulllist[i].Unix_Time));
                }
            }
            if (debugMessages)
            {
                System.Console.WriteLine("Post Process - Done");
            }
            return (fulllist);
        }


        /// <summary>
        /// Same two-pass correction as CalculateBRADEREX414243Timestamps, applied to the W2 group;
        /// the only difference is that zero times are spaced by a fixed 3600 seconds.
        /// </summary>
        private List<NorvoLorLogReading> CalculateBRADEREX47Timestamps()
        {
            List<NorvoLorLogReading> sortedlist = new List<NorvoLorLogReading>();
            List<NorvoLorLogReading> fulllist = new List<NorvoLorLogReading>();
            bool debugMessages = true;

            foreach (List<NorvoLorLogReading> dl in _dataLogLog)
            {

                foreach (NorvoLorLogReading b in dl)
                {
                    fulllist.Add(b);
                }
            }



            int maxSampleRate = 3600;
            int wallclockMinTimeStamp = 1577836800;  // Jan 01,2020
            int wallClockNow = DataConversionHelper.ConvertDateTime2Unix(DateTime.UtcNow);  
            int lastMaxClockBeforeMaxWallClock = 0;
            int firstTimestampAfterMinWallClock = 0;
            int lastTimestampAfterMaxWallClock = 0;


            if (debugMessages)
            {
                System.Console.WriteLine("Post Process - Going forward");
            }

            // Forward pass: as in the other calculator, lastTimestampAfterMaxWallClock ends as the
            // last wall-clock time in list order.
            for (int i = 0; i < fulllist.Count(); i++)
            {
                if (fulllist[i].Unix_Time < wallclockMinTimeStamp)
                {
                    if (fulllist[i].Unix_Time > lastMaxClockBeforeMaxWallClock)
                    {
                        lastMaxClockBeforeMaxWallClock = fulllist[i].Unix_Time;
                    }

                }
                else
                {
                    if (firstTimestampAfterMinWallClock == 0 || fulllist[i].Unix_Time < firstTimestampAfterMinWallClock)
                    {
                        firstTimestampAfterMinWallClock = fulllist[i].Unix_Time;
                    }
                    if (fulllist[i].Unix_Time > lastMaxClockBeforeMaxWallClock)
                    {
                        lastTimestampAfterMaxWallClock = fulllist[i].Unix_Time;
                    }
                }
                if (debugMessages)
                {
                    System.Console.WriteLine("Post Process Pass 1C " + fulllist[i].Sample.ToString() + " : " + fulllist[i].Temperature.ToString("000.00") + "   Sample Period:" +
                        fulllist[i].loggingPeriod + " Timestamp:" + fulllist[i].Unix_Time + " Time:" +
                        DataConversionHelper.ConvertUnix2DateTime(fulllist[i].Unix_Time));
                }
            }
            if (debugMessages)
            {
                System.Console.WriteLine("Post Process - Going Backward");
            }


            // Offset from device time to wall-clock time, replaced by now minus the largest device
            // time when no reading has a wall-clock time.
            int unixTimestampCorrectionFactor = firstTimestampAfterMinWallClock - lastMaxClockBeforeMaxWallClock; 

            if((lastTimestampAfterMaxWallClock < wallclockMinTimeStamp))
            {
                unixTimestampCorrectionFactor = wallClockNow - lastMaxClockBeforeMaxWallClock;
            }
            if (debugMessages)
            {
                System.Console.WriteLine("unixTimestampCorrectionFactor: " + unixTimestampCorrectionFactor);
            }
            int last_timestamp = wallClockNow;
            // Backward pass: fill zeros at 3600-second steps, shift device times, re-anchor at
            // each wall-clock reading, and clamp any reading later than its successor to the
            // successor's time and values.
            for (int i = fulllist.Count() - 1; i >= 0; i--)
            {
                if (fulllist[i].Unix_Time == 0)
                {
                    fulllist[i].Unix_Time = last_timestamp;
                    last_timestamp = last_timestamp - maxSampleRate;
                }
                else if (fulllist[i].Unix_Time < wallclockMinTimeStamp)
                {
                    fulllist[i].Unix_Time = fulllist[i].Unix_Time + unixTimestampCorrectionFactor;
                    last_timestamp = fulllist[i].Unix_Time;
                }
                else
                {
                    unixTimestampCorrectionFactor = fulllist[i].Unix_Time - lastMaxClockBeforeMaxWallClock;
                    last_timestamp = fulllist[i].Unix_Time;

                }

                if (i < fulllist.Count() - 1 && (fulllist[i].Unix_Time > lastTimestampAfterMaxWallClock))
                {
                    fulllist[i].Unix_Time = lastTimestampAfterMaxWallClock;
                    fulllist[i].Battery = fulllist[i + 1].Battery;
                    fulllist[i].Temperature = fulllist[i + 1].Temperature;
                    fulllist[i].Humidity = fulllist[i + 1].Humidity;
                    fulllist[i].Weight = fulllist[i + 1].Weight;
                    fulllist[i].WeightL = fulllist[i + 1].WeightL;
                    fulllist[i].WeightLRaw = fulllist[i + 1].WeightLRaw;
                    fulllist[i].WeightR = fulllist[i + 1].WeightR;
                    fulllist[i].WeightRRaw = fulllist[i + 1].WeightRRaw;
                    fulllist[i].WeightL2 = fulllist[i + 1].WeightL2;
                    fulllist[i].WeightR2 = fulllist[i + 1].WeightR2;


                }
                lastTimestampAfterMaxWallClock = fulllist[i].Unix_Time;



                if (debugMessages)
                {
                    System.Console.WriteLine("Post Process Pass 2 " + fulllist[i].Sample.ToString() + " : " + fulllist[i].Temperature.ToString("000.00") + "      Sample Period:" +
                        fulllist[i].loggingPeriod + " Timestamp:" + fulllist[i].Unix_Time + " Time:" +
                        DataConversionHelper.ConvertUnix2DateTime(fulllist[i].Unix_Time)); 
                }
            }
            if (debugMessages)
            {
                System.Console.WriteLine("Post Process - Done");
            }
            return (fulllist);
        }

        /// <summary>
        /// Dispatches one notification. Only an end-of-log result acts: LogRetrievedCleanup runs
        /// with the stored _allowClearFlash, and an exception from it reaches the completed
        /// callback with false. Status, calibration, live, error and unknown packets are only
        /// counted; ordinary log packets need nothing here because ConvertDataPacket already stored
        /// their readings.
        /// </summary>
        private async void ProcessDataPacket(byte[] data)
        {
            BLEMessageType messageType = ConvertDataPacket(data);
            if (messageType == BLEMessageType.StatusInfo)
            {
                _other += 1;
            }

            if (messageType == BLEMessageType.CalibrationInfo)
            {

                _other += 1;
            }
            if (messageType == BLEMessageType.LiveData)
            {
                _other += 1;
            }
            if (messageType == BLEMessageType.LogDataError)
            {
                _other += 1;
            }
            else if (messageType == BLEMessageType.Unknown)
            {
                _other += 1;
            }
            else if (messageType == BLEMessageType.LogDataEnd)
            {

                try { await LogRetrievedCleanup(_allowClearFlash); }
                catch (Exception err) { await _completed(_norvoLor, false, null, err); }
            }
        }
        
        
        /// <summary>
        /// Follow-up to a session that left the link open: clears the device flash when its Sample
        /// count exceeds a model threshold and clearing is allowed, or when forced; otherwise only
        /// disconnects and closes. Before clearing it writes a 3600-second period with 'P', then
        /// 'i'. It reports progress but never calls the completed callback.
        /// </summary>
        public async Task clearFlashCleanup(bool allowClearFlash, bool forceClear)
        {
            IAdapter adapter = CrossBluetoothLE.Current.Adapter;
            IDevice device = _norvoLor.BleDevice;


            // Thresholds: 12000 by default, 7000 for Temp above firmware 2.6, 23000 for W2 and
            // 13000 for T2_SM. Example: a W2 with Sample 20000 is cleared only when forced.
            int flashThreshold = 12000;
            if (_norvoLor.Model == NorvoLorModelView.ModelType.Temp && _norvoLor.FirmwareVersion > 2.6)
            {
                flashThreshold = 7000;
            }
            if (_norvoLor.Model == NorvoLorModelView.ModelType.W2)
            {
                flashThreshold = 23000;
            }
            if (_norvoLor.Model == NorvoLorModelView.ModelType.T2_SM)
            {
                flashThreshold = 13000;
            }
            if (((_norvoLor.Sample > flashThreshold) && allowClearFlash) || forceClear)
            {
                _progress(_norvoLor, DataRetrevialSendStep.ClearingFlash, "Clearing Flash");
                // If the device has dropped, only a log line is printed: no disconnect, no close
                // and no completion progress.
                if (device.State == Plugin.BLE.Abstractions.DeviceState.Connected)
                {
                    ICharacteristic commandChar;
                    commandChar = await (await device.GetServiceAsync(_service_data)).GetCharacteristicAsync(_characteristic_read_data);

                    // Rechecked after the service lookup; if the device dropped in between, the
                    // period write is skipped but the 'i' write is still attempted.
                    if (device.State == Plugin.BLE.Abstractions.DeviceState.Connected)
                    {

                        // 3600 = 14·256 + 16, sent as 'P', 16, 14.
                        int t2 = 3600;
                        int tMiddle2 = t2 / 256;
                        int tLower2 = t2 - (tMiddle2 * 256);

                        try
                        {
                            await commandChar.WriteAsync(new byte[] { Convert.ToByte('P'), (byte)tLower2, (byte)tMiddle2 });
                            System.Console.WriteLine(device.Name + " Duration set");
                        }
                        catch (Exception err)
                        {
                            await new BIODataService().PostLogEntryAsync("Exception during log cleanup(2): " + err.Message);
                        }
                    }

                    try
                    {
                        _progress(_norvoLor, DataRetrevialSendStep.ClearingFlash, "Making room for new data");
                        System.Console.WriteLine(device.Name + " Clearing now");
                        // Only a timeout of the 5-second wait is caught; other write errors leave
                        // the method to the caller.
                        await commandChar.WriteAsync(new byte[] { Convert.ToByte('i') }).TimeoutAfter(TimeSpan.FromSeconds(5));
                    }
                    catch (TimeoutException)
                    {
                        await new BIODataService().PostLogEntryAsync("Timeout flash clear");
                        System.Console.WriteLine(device.Name + " Timeout flash clear");
                    }

                    // Reported after the 'i' write whether it completed or timed out.
                    _progress(_norvoLor, DataRetrevialSendStep.ClearingFlashComplete, "Device successfully cleared");

                    adapter.DeviceConnectionLost -= Adapter_DeviceConnectionLost;
                    adapter.DeviceDisconnected -= Adapter_DeviceDisconnected;
                    try
                    {
                        System.Console.WriteLine("Calling disconnect - ");
                        await adapter.DisconnectDeviceAsync(device);
                    }
                    catch (Exception err)
                    {
                        await new BIODataService().PostLogEntryAsync("Exception during log cleanup(5): " + err.Message);
                    }
                    
                    DependencyService.Get<IBLEPlatformSpecificExtras>().CloseConnection(device);
                    System.Console.WriteLine(device.Name + "   Connection Closed 4 *******************");
                } else
                {  
                    System.Console.WriteLine(device.Name + " not connected any more");
       
                }
            }
            else
            {
                // No clearing: disconnect and close; a disconnect error is posted and the close
                // still runs.
                try
                {
                    System.Console.WriteLine("Calling disconnect -B ");
                    await adapter.DisconnectDeviceAsync(device);
                }
                catch (Exception err)
                {

                    System.Console.WriteLine(device.Name + " Exception in Connection Closed 5" );


                    await new BIODataService().PostLogEntryAsync("Exception during log cleanup(5): " + err.Message);
                }

                DependencyService.Get<IBLEPlatformSpecificExtras>().CloseConnection(device);
                System.Console.WriteLine(device.Name + "   Connection Closed 5 *******************");

            }

        }
            /// <summary>
            /// Decodes one notification by its first byte: 1 is status (also 2 when MajorVersion is
            /// below 2), 2 calibration, 3 live data, 5 and 6 log packets, anything else Unknown.
            /// Log packets append readings to the last segment and update the running period, clock
            /// and markers; 6 also ends the log. Any exception, such as an index past the end of a
            /// short packet or a null array, makes it return LogDataError, keeping readings already
            /// added from that packet.
            /// </summary>
            protected BLEMessageType ConvertDataPacket(byte[] data)
        {
            try
            {
                int sample = 0;
                int b0 = 0;
                int battery = 0;
                int b12 = 0;
                double temperature = 0;

                int confidence = 0;
                int humidity = 0;
                double weightLeftRaw = 0;
                double weightRightRaw = 0;
                double weightLeft2 = 0;
                double weightRight2 = 0;
                double weightTotal = 0;

                bool debugMessages = true;
                bool veryDebugMessages = false;
                bool headerMessages = true;

                // Hex dump of the whole packet, printed because debugMessages is true.
                StringBuilder sb = new StringBuilder(data.Length * 2);

                foreach (byte b in data)
                    sb.AppendFormat("{0:x2}  ", b);
                if (debugMessages)
                {
                    System.Console.WriteLine("               " + sb);
                }

                // Status packet: sets SamplePeriod and, on circular-log firmware, the record cap.
                if (data[0] == 1 || (data[0] == 2 && _norvoLor.MajorVersion < 2))
                {// UART_RX uart_status:
                 // Byte 1: Firmware version major
                 // Byte 1 - High Bit: UART Debugging(First three pages are Log info, subsequent pages are sensor repts)
                 //
                 // Byte 2: Firmware version minor
                 // Byte 3: Immediate Command byte or command ack same command
                 //          value as being received
                 // Byte 4: SW_ID(used for CLR INIT or Status)
                 // Byte 5 - UTC_LastReport[31 - 24]
                 // Byte 6 - UTC_LastReport[23 - 16]
                 // Byte 7 - UTC_LastReport[15 - 08]
                 // Byte 8 - UTC_LastReport[07 - 00]), Little Endiant
                 // == means max 136 years from Jan 1 1900
                 // Byte 9 - Battery voltage indication: Battery%, 0 ~ 255 represent
                 //          0~ % / 255 * 100%, Values below 204 ~ 80 % are
                 //          low battery condition
                 // Byte 10 - Seconds remaining period of time in which immediate commands
                 //          can be received by the device
                 // Byte 11 - [Firmware version major | | | 110XXXXX indicate immediate
                 //           command is not received]
                 // Byte 12 - Sample interval of time, unit: second
                 // Byte 13 - Sample interval of measurements, being logged
                 // Byte 14 - Metric(bit 0) and StopMode(bit 1)
                 // Byte 15 - Offset to be added to the Temperature Reading Sensor<LSB>
                 // Byte 16 - Offset to be added to the Temperature Reading Sensor<MSB>
                 // Byte 17 - Offset to be added to the Humidity Reading Sensor

                 //Record 0: 2 Bytes for log length
                 
                 
                 
                    int tempNorvoLorSampleRate = 0;
                    // Logging period, little-endian: bytes 17-18 on Temp and Temp_And_Humidity
                    // below firmware 2, otherwise bytes 18-19. Example: 0x10, 0x0E gives 16 +
                    // 14·256 = 3600. Larger values are capped at 3600.
                    if (_norvoLor.FirmwareVersion < 2 && (_norvoLor.Model == NorvoLorModelView.ModelType.Temp_And_Humidity || _norvoLor.Model == NorvoLorModelView.ModelType.Temp))
                    {
                        tempNorvoLorSampleRate = data[17] + (data[18] << 8);
                    }
                    else
                    {
                        tempNorvoLorSampleRate = data[18] + (data[19] << 8);
                    }
                    if (tempNorvoLorSampleRate > 3600)
                    {
                        tempNorvoLorSampleRate = 3600;
                    }
                    // LogRetrievedCleanup reads this for the 'P' write and CalculateTradTimestamps
                    // for spacing.
                    _norvoLor.SamplePeriod = tempNorvoLorSampleRate;

                    // & binds tighter than | in C#, so each model is paired with its own firmware
                    // threshold; on those versions bytes 1-2 give the record cap, little-endian.
                    if (_norvoLor.Model == NorvoLorModelView.ModelType.T2_SM & _norvoLor.FirmwareVersion >= FirmwareVersions.Circular_Log_47_Version | 
                        _norvoLor.Model == NorvoLorModelView.ModelType.W2 & _norvoLor.FirmwareVersion >= FirmwareVersions.Circular_Log_49_Version | 
                         _norvoLor.Model == NorvoLorModelView.ModelType.WH & _norvoLor.FirmwareVersion >= FirmwareVersions.Circular_Log_52_Version | 
                         _norvoLor.Model == NorvoLorModelView.ModelType.TH2_SM & _norvoLor.FirmwareVersion >= FirmwareVersions.Circular_Log_56_Version |
                         _norvoLor.Model == NorvoLorModelView.ModelType.WPLUS & _norvoLor.FirmwareVersion >= FirmwareVersions.Circular_Log_57_Version | 
                         _norvoLor.Model == NorvoLorModelView.ModelType.DIY & _norvoLor.FirmwareVersion >= FirmwareVersions.Circular_Log_58_Version)
                    {
                        _max_Log_Records = data[1] + (data[2] << 8);

                    }

                if (!(_norvoLor.FirmwareVersion < 2.08 && (_norvoLor.Model == NorvoLorModelView.ModelType.Temp_And_Humidity || _norvoLor.Model == NorvoLorModelView.ModelType.Temp)))
                    {

                    int temp_cal = data[14];
                    int humidity_cal = data[15];

                    }

                int num_times = 0;
                DataConversionHelper.ConvertUnix2DateTime((data[5 + (num_times * 5)] << 24) + (data[6 + (num_times * 5)] << 16) + (data[7 + (num_times * 5)] << 8) + (data[8 + (num_times * 5)]));
                if (headerMessages)
                {
                    System.Console.WriteLine("Status Packet: Log Period " + tempNorvoLorSampleRate);
                }
                return BLEMessageType.StatusInfo;
            }
            else if (data[0] == 2)
            {
                return BLEMessageType.CalibrationInfo;
            }  
            else if (data[0] == 3)
            {
                return BLEMessageType.LiveData;

            }    else if (data[0] == 5 || data[0] == 6)
            { // Log Packet

              // Bytes 1-3 are the sample index of the first entry, little-endian. Example: 0x10,
              // 0x27, 0x00 gives 10000. Temp firmware between 2.7 and 2.8 is lowered by one, never
              // below 0.
              int numberOfEntries = 0;
                bool debugMessages41 = true;
                bool samplePositive = true;

                    if (_norvoLor.Model == NorvoLorModelView.ModelType.Temp && _norvoLor.FirmwareVersion > 2.7 && _norvoLor.FirmwareVersion < 2.8)
                    { // 28 firmware issue
                        int tempFirst = data[1] + (data[2] << 8) + (data[3] << 16);
                        if (tempFirst > 0)
                        {
                            tempFirst--;
                        }
                        sample = tempFirst;
                    }
                    else
                    {
                        sample = data[1] + (data[2] << 8) + (data[3] << 16);
                    }

                    // Entry layout: Temp models with MajorVersion below 2 have 5 entries of 3
                    // bytes; model prefixes 47, 56, and 49 below firmware 0.26 have 4 of 4; 49
                    // from 0.26, 52, 57 and 58 have 1 of 16; others 2 of 8. & binds before |, so
                    // each firmware test applies only to its own 49 term. A DeviceModel shorter
                    // than two characters throws, making the packet LogDataError.
                    int entryOffset = 0;
                    int entryIncrement = 0;
                    if (_norvoLor.MajorVersion < 2d && (_norvoLor.Model == NorvoLorModelView.ModelType.Temp || _norvoLor.Model == NorvoLorModelView.ModelType.Temp_And_Humidity))
                    {
                        numberOfEntries = 5;
                        entryIncrement = 3;
                    }
                    else if (_norvoLor.DeviceModel.Substring(0, 2).Contains("47") | _norvoLor.DeviceModel.Substring(0, 2).Contains("49") & _norvoLor.FirmwareVersion < 0.26 | _norvoLor.DeviceModel.Substring(0, 2).Contains("56"))
                    {
                        numberOfEntries = 4;
                        entryIncrement = 4;
                    }
                    else if (_norvoLor.DeviceModel.Substring(0, 2).Contains("49") & _norvoLor.FirmwareVersion >= 0.26 | _norvoLor.DeviceModel.Substring(0, 2).Contains("52") | _norvoLor.DeviceModel.Substring(0, 2).Contains("57") | _norvoLor.DeviceModel.Substring(0, 2).Contains("58"))
                    {
                        numberOfEntries = 1;
                        entryIncrement = 16;
                    }
                    else
                    {
                        numberOfEntries = 2;
                        entryIncrement = 8;
                    }

                    
                    
                    // Each entry starts at byte 4 + entryOffset. Its first byte is a marker code
                    // when above 200 and a battery value otherwise; older Temp packets have no
                    // such byte, so every entry is a reading. An entry's sample index is sample +
                    // readingLoop.
                    for (int readingLoop = 0; readingLoop < numberOfEntries; readingLoop++)
                    {

                        int tempReading = 0;
                        if (_norvoLor.MajorVersion < 2d && (_norvoLor.Model == NorvoLorModelView.ModelType.Temp || _norvoLor.Model == NorvoLorModelView.ModelType.Temp_And_Humidity))
                        {
                            tempReading = 0;
                        }
                        else
                        {
                            tempReading = data[4 + entryOffset];
                        }

                     
                    if (tempReading > 200)
                    {
                        samplePositive = true;
                        if (tempReading == 221)
                        {
                            // 221 carries the upper 16 bits: byte 7 gives bits 24-31 and byte 6
                            // bits 16-23.
                            UnixTODFirstHalf = (data[7 + entryOffset] << 24) + (data[6 + entryOffset] << 16);

                            if (debugMessages41)
                            {
                                System.Console.WriteLine("       S:" + (sample + readingLoop) + " Time Stamp 1st half SampleOffset:" + entryOffset);
                            }
                        }
                        else if (tempReading == 222)
                        {

                            if (debugMessages41)
                            {
                                System.Console.Write("       S:" + (sample + readingLoop));
                            }
                            // 222 on the W2 group completes the epoch with byte 7 as bits 8-15 and
                            // byte 6 as bits 0-7. Example: 221 with 0x0B, 0x5E at bytes 6 and 7,
                            // then 222 with 0x00, 0xE1, gives 0x5E0BE100 = 1577836800.
                            if (_norvoLor.Model == NorvoLorModelView.ModelType.T2_SM | _norvoLor.Model == NorvoLorModelView.ModelType.W2
                                | _norvoLor.Model == NorvoLorModelView.ModelType.TH2_SM | _norvoLor.Model == NorvoLorModelView.ModelType.WPLUS | _norvoLor.Model == NorvoLorModelView.ModelType.WH | _norvoLor.Model == NorvoLorModelView.ModelType.DIY)
                            {


                                TimeStampLogModel newtimemarker = new TimeStampLogModel();
                                newtimemarker.epoch = UnixTODFirstHalf + (data[7 + entryOffset] << 8) + (data[6 + entryOffset]);
                                runningUnixTime = newtimemarker.epoch;


                                // Only epochs above 1388534400 become markers and open a segment,
                                // storing the marker's sample index and the Sample of the last
                                // stored reading; smaller epochs still reset the running clock.
                                if (newtimemarker.epoch > 1388534400)
                                {
                                    newtimemarker.sample = sample + readingLoop;
                                    newtimemarker.previousSample = 0;

                                    NorvoLorLogReading lastSample = _dataLogLog.Last().LastOrDefault();
                                    if (lastSample != null)
                                    {
                                        
                                        newtimemarker.previousSample = lastSample.Sample;

                                    }

                                    _timeStamps.Add(newtimemarker);
                                    _dataLogLog.Add(new List<NorvoLorLogReading>());
                                }


                                // On the W2 group b0 moves here even when the marker was not
                                // accepted; the other branch moves it only for an accepted marker.
                                b0 = sample + readingLoop;
                                samplesAfterTimestamp = 0;

                                if (debugMessages41)
                                {
                                    System.Console.WriteLine(" Time Stamp 47/49/52:" + newtimemarker.epoch + " SampleOffset:" + entryOffset);
                                }
                            }
                            else {
                                TimeStampLogModel newtimemarker = new TimeStampLogModel();
                                // Other models send the whole epoch big-endian in bytes 5-8.
                                newtimemarker.epoch = (data[5 + entryOffset] << 24) + (data[6 + entryOffset] << 16) + (data[7 + entryOffset] << 8) + (data[8 + entryOffset]);
                                runningUnixTime = newtimemarker.epoch;

                                if (newtimemarker.epoch > 1388534400)
                                {
                                    newtimemarker.sample = sample + readingLoop;
                                    newtimemarker.previousSample = 0;

                                    NorvoLorLogReading lastSample = _dataLogLog.Last().LastOrDefault();
                                    if (lastSample != null)
                                    {

                                        newtimemarker.previousSample = lastSample.Sample;
                                    }
                                    _timeStamps.Add(newtimemarker);
                                    _dataLogLog.Add(new List<NorvoLorLogReading>());

                                    b0 = sample + readingLoop;
                                }                              
                                samplesAfterTimestamp = 0;

                                if (debugMessages41)
                                {
                                    System.Console.WriteLine(" Time Stamp 41/42/43:" + newtimemarker.epoch + " SampleOffset:" + entryOffset);
                                }
                            }
                        }
                        else if (tempReading == 223)
                        {
                            if (debugMessages41)
                            {
                                System.Console.WriteLine("       S:" + (sample + readingLoop) + " Sample Rate SampleOffset:" + entryOffset);
                            }
                            // 223 sets the running period: W2 group big-endian (byte 6 high, byte
                            // 7 low), other models little-endian (byte 5 low, byte 6 high).
                            // Example: 0x0E, 0x10 at bytes 6 and 7 on a W2 give 3600.
                            if (_norvoLor.Model == NorvoLorModelView.ModelType.T2_SM | _norvoLor.Model == NorvoLorModelView.ModelType.W2
                                | _norvoLor.Model == NorvoLorModelView.ModelType.TH2_SM | _norvoLor.Model == NorvoLorModelView.ModelType.WPLUS | _norvoLor.Model == NorvoLorModelView.ModelType.WH | _norvoLor.Model == NorvoLorModelView.ModelType.DIY)
                            {
                                runningSampleRate = data[7 + entryOffset] + (data[6 + entryOffset] << 8);
                            }
                            else
                            {
                                runningSampleRate = data[5 + entryOffset] + (data[6 + entryOffset] << 8);
                            }
                            b0 = sample + readingLoop;
                        }
                        else if (tempReading == 224)
                        {
                            if (debugMessages41)
                            {
                                System.Console.WriteLine("       S:" + (sample + readingLoop) + " Cal left SampleOffset:" + entryOffset);
                            }

                            b0 = sample + readingLoop;
                        }
                        else if (tempReading == 225)
                        {
                            if (debugMessages41)
                            {
                                System.Console.WriteLine("       S:" + (sample + readingLoop) + " Cal Right SampleOffset:" + entryOffset);
                            }
                            b0 = sample + readingLoop;
                        }
                        else if (tempReading == 226)
                        {
                            if (debugMessages41)
                            {
                                System.Console.WriteLine("       S:" + (sample + readingLoop) + " Temp Comp SampleOffset:" + entryOffset);
                            }
                            b0 = sample + readingLoop;
                        }
                        else if (tempReading == 227)
                        {

                          

                            if (debugMessages41)
                            {
                                
                                System.Console.WriteLine("       S:" + (sample + readingLoop) + " Adv Rate SampleOffset:" + entryOffset);
                            }
                            b0 = sample + readingLoop;
                        }
                        else if (tempReading == 231)
                        {
                            // Little-endian 16 bits at bytes 5-6, minus 32767, over 100. Example:
                            // 0x10, 0x80 gives 32784 − 32767 = 17, so 0.17. Corner markers leave
                            // b0 unchanged, except 234.
                            leftFront = ((Convert.ToDouble(data[5 + entryOffset]) + (data[6 + entryOffset] << 8)) - 32767) / 100;
                            samplePositive = false;
                            if (veryDebugMessages)
                            {
                                System.Console.WriteLine("       LF: " + leftFront + "  RF: " + rightFront + "  LR: " + leftRear + "  RR: " + rightRear);
                            }
                        }
                        else if (tempReading == 232)
                        {
                            // 232 clears all four corners before storing its own, so any corner
                            // stored before it is discarded.
                            leftFront = 0;
                            rightFront = 0;
                            leftRear = 0;
                            rightRear = 0;
                            rightFront = ((Convert.ToDouble(data[5 + entryOffset]) + (data[6 + entryOffset] << 8)) - 32767) / 100;
                            samplePositive = false;

                            if (veryDebugMessages)
                            {
                                System.Console.WriteLine("       LF: " + leftFront + "  RF: " + rightFront + "  LR: " + leftRear + "  RR: " + rightRear);
                            }

                        }
                        else if (tempReading == 233)
                        {

                            leftRear = ((Convert.ToDouble(data[5 + entryOffset]) + (data[6 + entryOffset] << 8)) - 32767) / 100;
                            samplePositive = false;
                            if (veryDebugMessages)
                            {
                                System.Console.WriteLine("       LF: " + leftFront + "  RF: " + rightFront + "  LR: " + leftRear + "  RR: " + rightRear);
                            }

                        }
                        else if (tempReading == 234)
                        {

                            rightRear = ((Convert.ToDouble(data[5 + entryOffset]) + (data[6 + entryOffset] << 8)) - 32767) / 100;
                            samplePositive = false;
                            b0 = sample + readingLoop;
                           
                        }
                        else if (tempReading==235)  // Device init message
                        {
                            // 235 carries the period big-endian in bytes 6-7, the epoch
                            // little-endian in bytes 8-11 and an advertising value little-endian
                            // in bytes 14-15. The epoch becomes a marker under the same threshold
                            // as 222; the advertising value only labels the log line: below 1000
                            // fast, below 6000 balanced, otherwise battery. Example: 1600 is
                            // balanced, 8000 battery.
                            runningSampleRate = data[7 + entryOffset] + (data[6 + entryOffset] << 8);
                            TimeStampLogModel newtimemarker = new TimeStampLogModel();
                            newtimemarker.epoch = (data[11 + entryOffset] << 24) + (data[10 + entryOffset] << 16) + (data[9 + entryOffset] << 8) + (data[8 + entryOffset]);
                            runningUnixTime = newtimemarker.epoch;

                            samplesAfterTimestamp = 0;

                            if (newtimemarker.epoch > 1388534400)
                            {
                                newtimemarker.sample = sample + readingLoop;
                                newtimemarker.previousSample = 0;

                                NorvoLorLogReading lastSample = _dataLogLog.Last().LastOrDefault();
                                if (lastSample != null)
                                {

                                    newtimemarker.previousSample = lastSample.Sample;

                                }

                                _timeStamps.Add(newtimemarker);
                                _dataLogLog.Add(new List<NorvoLorLogReading>());
                            }


                            int init_adjust_rate = (data[14 + entryOffset] + (data[15 + entryOffset] << 8));
                            b0 = sample + readingLoop;
                            string adv_select = " (optimize battery life)";
                            if (init_adjust_rate < 6000)
                            { 
                                adv_select = " (balanced)";
                            }
                            if (init_adjust_rate < 1000)
                            {
                                adv_select = " (fast connection)";
                            }
                            
                            if (debugMessages41)
                                {
                                System.Console.WriteLine("W2" +
                                    "       S:" + (sample + readingLoop) +
                                  " Period:" + runningSampleRate +
                                  " TS:" + newtimemarker.epoch +
                                  " Adv Rate" + adv_select +
                                  " SampleOffset:" + entryOffset);

                            }
                        }
                        else
                        {
                            // Any other code above 200 is printed and only moves b0.
                            b0 = sample + readingLoop;
                            if (debugMessages41)
                            {
                                System.Console.WriteLine("ILEGAL value battery_percent_indicator: " + tempReading);
                            }

                        }

                        // Marker entries advance by the same stride as readings.
                        entryOffset = entryOffset + entryIncrement;
                    }
                    else
                    {
                            samplePositive = true;
                            // getting valid temperature data
                            if (_norvoLor.MajorVersion < 2d && (_norvoLor.Model == NorvoLorModelView.ModelType.Temp || _norvoLor.Model == NorvoLorModelView.ModelType.Temp_And_Humidity))
                            {
                                // Older Temp format: no battery byte, 16-bit raw value at bytes
                                // 4-5, humidity at byte 6.
                                battery = 0;
                                b12 = data[4 + entryOffset] + (data[5 + entryOffset] << 8);
                                // raw / 65536 · 165 − 40, then converted by ·9/5 + 32. Example:
                                // raw 32768 gives 42.5, then 108.5.
                                temperature = (((double)b12 / (Math.Pow(2, 16))) * 165 - 40) * 9 / 5 + 32;
                                humidity = data[6 + entryOffset];
                            }
                            else
                            {
                                // Current formats: battery at byte 4, 16-bit raw value at bytes
                                // 5-6, humidity at byte 7.
                                battery = data[4 + entryOffset];
                                b12 = data[5 + entryOffset] + (data[6 + entryOffset] << 8);
                                if (_norvoLor.Model == NorvoLorModelView.ModelType.T2_SM | _norvoLor.Model == NorvoLorModelView.ModelType.W2 | 
                                    _norvoLor.Model == NorvoLorModelView.ModelType.TH2_SM | _norvoLor.Model == NorvoLorModelView.ModelType.WPLUS | _norvoLor.Model == NorvoLorModelView.ModelType.WH | _norvoLor.Model == NorvoLorModelView.ModelType.DIY)
                                {
                                    // W2 group: raw / 100 − 50, then ·9/5 + 32. Example: raw 7500
                                    // gives 25, then 77.
                                    temperature = (((Convert.ToDouble(b12)) / 100) - 50) * 9 / 5 + 32;
                                }
                                else if (_norvoLor.Model == NorvoLorModelView.ModelType.Temp || _norvoLor.MajorVersion < 2)
                                {
                                    // Temp, or any model with MajorVersion below 2, uses the
                                    // older-format formula.
                                    temperature = (((double)b12 / (Math.Pow(2, 16))) * 165 - 40) * 9 / 5 + 32;
                                }
                                else
                                {
                                    // Remaining models: −49 + 315 · raw / 65535, used as is.
                                    // Example: raw 0 gives −49, which the range filter below
                                    // drops.
                                    temperature = (-49.0 + 315.0 * ((double)b12 / (Math.Pow(2, 16) - 1.0)));
                                }
                                humidity = data[7 + entryOffset];
                            }
                            // Scale: left at bytes 8-9 and right at 10-11, little-endian, minus
                            // 32767 in integer arithmetic, then divided by 100.0; the total is
                            // their sum. Example: 0x10, 0x80 gives 17, so 0.17.
                            if (_norvoLor.Model == NorvoLorModelView.ModelType.Scale)
                            { 
                                // W Lx10 Rx10
                                // 0D 68 81 E8 84 E8 31 4B 00 00 3F E2 00 00 00 00 00 00 00 00 D0 49 BF 02 00
                                int weightL = (data[8 + entryOffset]) + (data[9 + entryOffset] << 8) - 32767;
                                int weightR = (data[10 + entryOffset]) + (data[11 + entryOffset] << 8) - 32767;
                                
                                weightLeftRaw = weightL / 100.0;
                                weightRightRaw = weightR / 100.0;
                                weightTotal = weightLeftRaw + weightRightRaw ;

                            }
                            // W2, WPLUS and DIY: below firmware 0.26 the weights come from corner
                            // markers decoded earlier; from 0.26 the 16-byte entry holds them,
                            // right before left, each (16-bit little-endian − 32767) / 100, and
                            // battery, temperature and humidity are decoded again with the W2
                            // formula.
                            if (_norvoLor.Model == NorvoLorModelView.ModelType.W2 || _norvoLor.Model == NorvoLorModelView.ModelType.WPLUS
                                || _norvoLor.Model == NorvoLorModelView.ModelType.DIY)
                            {
                                int weightL = 0;
                                int weightR = 0;

                                if (_norvoLor.FirmwareVersion < 0.26)
                                {
                                    weightLeftRaw = leftFront;
                                    weightRightRaw = rightFront;
                                    weightLeft2 = leftRear;
                                    weightRight2 = rightRear;
                                }
                                else
                                {  // W2 32 16
                                    battery = data[4 + entryOffset];
                                    b12 = data[5 + entryOffset] + (data[6 + entryOffset] << 8);
                                    temperature = (((Convert.ToDouble(b12)) / 100) - 50) * 9 / 5 + 32;
                                    humidity = data[7 + entryOffset];

                                    weightRightRaw = ((Convert.ToDouble(data[8 + entryOffset]) + (data[9 + entryOffset] << 8)) - 32767) / 100;
                                    weightLeftRaw = ((Convert.ToDouble(data[10 + entryOffset]) + (data[11 + entryOffset] << 8)) - 32767) / 100;
                                    weightRight2 = ((Convert.ToDouble(data[12 + entryOffset]) + (data[13 + entryOffset] << 8)) - 32767) / 100;
                                    weightLeft2 = ((Convert.ToDouble(data[14 + entryOffset]) + (data[15 + entryOffset] << 8)) - 32767) / 100;

                                }
                                // WPLUS totals only the first pair; W2 and DIY add all four
                                // values.
                                if (_norvoLor.Model == NorvoLorModelView.ModelType.WPLUS)
                                {
                                    weightTotal = weightLeftRaw + weightRightRaw;
                                }
                                else
                                {
                                    weightTotal = weightLeftRaw + weightRightRaw + weightLeft2 + weightRight2; 
                                }
                            }


                            b0 = sample + readingLoop;

                            // The offset moves on before the reading is stored, so the debug line
                            // prints the next entry's offset.
                            entryOffset = entryOffset + entryIncrement;
                            // A reading with sample index 0 resets the running period to 3600.
                            if(b0 == 0)
                            {
                                runningSampleRate = 3600;
                            }

                            // Only temperatures strictly between −39 and 200 are kept; rejected
                            // readings still advance b0 and the progress counter.
                            if ((temperature > -39 && temperature < 200) && samplePositive)
                        {
                            NorvoLorLogReading bmdl = new NorvoLorLogReading();
                            bmdl.UUID = _norvoLor.Name;
                            bmdl.Model = _norvoLor.DeviceModel;
                            // Time comes from the running clock; it may be 0 or left over before
                            // the first marker, which the timestamp calculators later fill or
                            // replace.
                            bmdl.Unix_Time = runningUnixTime;
                            bmdl.loggingPeriod = runningSampleRate;
                            bmdl.Sample = b0;
                            bmdl.Signal = confidence;
                            bmdl.Battery = battery;
                            bmdl.Metric = false;
                            bmdl.Temperature = temperature;
                            bmdl.Humidity = humidity;
                            bmdl.WeightL = weightLeftRaw;
                            bmdl.WeightR = weightRightRaw;
                            bmdl.WeightL2 = weightLeft2;
                            bmdl.WeightR2 = weightRight2;
                            bmdl.Weight = weightTotal;
                            // Appended to the newest segment, the one opened by the latest
                            // accepted marker.
                            _dataLogLog.Last().Add(bmdl);


                            // For Temp, Temp_And_Humidity and Scale, periods of 3600, 900 and 300
                            // map to True_414243_HourlyRate and its quarter and twelfth; 5 stays 5
                            // and other values pass unchanged.
                            int calSampleRate = runningSampleRate;
                                if(_norvoLor.Model == NorvoLorModelView.ModelType.Temp | _norvoLor.Model == NorvoLorModelView.ModelType.Temp_And_Humidity
                                       | _norvoLor.Model == NorvoLorModelView.ModelType.Scale)
                                {
                                    if(runningSampleRate == 3600)
                                    {
                                        calSampleRate = DeviceConstants.True_414243_HourlyRate;
                                    }
                                    if (runningSampleRate == 900)
                                    {
                                        calSampleRate = DeviceConstants.True_414243_HourlyRate / 4;
                                    }
                                    if (runningSampleRate == 300)
                                    {
                                        calSampleRate = DeviceConstants.True_414243_HourlyRate / 12;
                                    }
                                    if (runningSampleRate == 5)
                                    {
                                        calSampleRate = 5;
                                    }

                                }

                            // The first reading after a marker advances the clock by 5 seconds on
                            // the W2 group and on Temp firmware between 2.7 and 2.8, later
                            // readings by the period. Example: marker T, period 3600 gives
                            // readings at T, T + 5, T + 3605, T + 7205.
                            samplesAfterTimestamp = samplesAfterTimestamp + 1;
                                if ((_norvoLor.Model == NorvoLorModelView.ModelType.T2_SM | _norvoLor.Model == NorvoLorModelView.ModelType.W2
                                    | _norvoLor.Model == NorvoLorModelView.ModelType.TH2_SM | _norvoLor.Model == NorvoLorModelView.ModelType.WPLUS || _norvoLor.Model == NorvoLorModelView.ModelType.WH || _norvoLor.Model == NorvoLorModelView.ModelType.DIY || 
                                    (_norvoLor.Model == NorvoLorModelView.ModelType.Temp && _norvoLor.FirmwareVersion > 2.7 && _norvoLor.FirmwareVersion < 2.8)) && samplesAfterTimestamp == 1)
                            {
                                runningUnixTime = runningUnixTime + 5;																  
                            }
                            else
                            {
                                runningUnixTime = runningUnixTime + calSampleRate;
                            }

                                if (debugMessages41)
                                {
                                    System.Console.WriteLine("       S:" + bmdl.Sample +" TS:" + bmdl.Unix_Time + " T:" + bmdl.Temperature + " SampleOffset:" + entryOffset);
                                }
                        }
                            // Both branches send the same fraction; it is computed before the
                            // increment, so the first entry reports 0. A zero totalNumToRetrieve
                            // gives NaN or Infinity as text.
                            if (_norvoLor.Model == NorvoLorModelView.ModelType.W2 | _norvoLor.Model == NorvoLorModelView.ModelType.WPLUS || _norvoLor.Model == NorvoLorModelView.ModelType.DIY)
                            {
                                _progress(_norvoLor, DataRetrevialSendStep.DownloadingLog, "" + ((double)retrievedSoFar / (double)totalNumToRetrieve));

                            }
                            else {
                                _progress(_norvoLor, DataRetrevialSendStep.DownloadingLog, "" + ((double)retrievedSoFar / (double)totalNumToRetrieve));
                            }
                            retrievedSoFar++;
                        }
                    }
                        // Packet type 6 carries readings like type 5 and also ends the log; after
                        // its entries are stored every segment is printed and LogDataEnd starts
                        // the cleanup.
                        if (data[0] == 6)
                        {

                        foreach (List<NorvoLorLogReading> li in _dataLogLog)
                        {
                            System.Console.WriteLine("item next");
                            if (li.Count() == 0)
                            {
                                System.Console.WriteLine("EMPTY");
                            }
                            foreach (NorvoLorLogReading b in li)
                            {
                                System.Console.WriteLine("Sample:" + b.Sample + " Bat:" + b.Battery + " Temp:" + b.Temperature);
                            }
                        }

                        return BLEMessageType.LogDataEnd;
                        }

                        return BLEMessageType.LogData;

                    
            }
            else
                return BLEMessageType.Unknown;

        }
            catch (Exception ex)
            {
                // An exception ends decoding of this packet; readings already appended stay, and
                // ProcessDataPacket counts the packet as an error.
                System.Console.WriteLine(ex);
                return BLEMessageType.LogDataError;
            }

        
        }
    }
}
