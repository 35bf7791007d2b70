/*
 * Runs an over-the-air firmware update of one BLE device in two phases. TriggerUpdate connects,
 * finds the update service and writes 0 to its control characteristic. The link loss that follows,
 * or a direct call after an explicit disconnect, reaches Adapter_DeviceConnectionLost, which hands
 * off to reconnectAndUpload on the main thread. That method reconnects by the saved device Id,
 * picks a firmware resource by model and advertised name, streams it through UploadFile and
 * finishes with a 0x03 write. _step is the shared state the handler reads, and _completed reports
 * the final outcome.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Apiary;
using Apiary.Models;
using Apiary.Services;
using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Xamarin.Forms;

namespace Apiary.Services
{
    /// <summary>
    /// Identifiers for the update service and its control and data characteristics. The service
    /// value equals MagicNumbers.OTAUpdateService in SetupService.
    /// </summary>
    public static class OtaConstants
    {
        public static Guid OtaServiceID = Guid.Parse("1d14d6ee-fd63-4fa1-bfa4-8f47b42119f0");
        public static Guid OtaControlCharactaristic = Guid.Parse("F7BF3564-FB6D-4E53-88A4-5E37E0326063");
        public static Guid OtaDataCharactaristic = Guid.Parse("984227f3-34fc-4045-a5d0-2c581f81a153");
    }

    /// <summary>
    /// Holds one update run's state in instance fields. TriggerUpdate sets them, and the
    /// connection-lost handler and reconnectAndUpload read them later, so the fields must stay
    /// untouched until the run reports through _completed.
    /// </summary>
    public class OtaUpdateService
    {
        /// <summary>
        /// Receives the view model and a status text at each stage, including the percentage lines
        /// from UploadFile.
        /// </summary>
        private Action<NorvoLorModelView, string> _progress;
        /// <summary>
        /// Reports the end of the run with a success flag and an exception. Success comes only from
        /// reconnectAndUpload, and failures come from the connection-lost handler's paths.
        /// </summary>
        private Func<NorvoLorModelView, bool, Exception, Task> _completed;
        NorvoLorModelView _norvoLor;
        /// <summary>
        /// Stage of the run. The handler compares it with WritingCharacteristic to tell the planned
        /// drop from a failure, and changes it so that only one upload starts.
        /// </summary>
        OTAStep _step;
        /// <summary>
        /// Saved because, after the switch, the device is found again only by this Id through
        /// ConnectToKnownDeviceAsync.
        /// </summary>
        Guid _deviceGuid;
        /// <summary>
        /// Platform GATT object from GetGatt, kept for cache refreshes. The handler skips its
        /// refresh while this is null.
        /// </summary>
        object _androidGatt;

        public OtaUpdateService(NorvoLorModelView norvoLor, Action<NorvoLorModelView, string> progress, Func<NorvoLorModelView, bool, Exception, Task> completed)
        {
            _norvoLor = norvoLor;
            _progress = progress;
            _completed = completed;
        }

        /// <summary>
        /// Lets the handler cancel the run. It is set only on the full path, not when TriggerUpdate
        /// takes the shortcut for the update-mode names.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Returns true once the mode-switch command is written and the handoff has begun, not when
        /// the firmware is in place. Any exception other than cancellation causes a retry with the
        /// count raised by one, so counts 0 through 4 allow at most five attempts. The later
        /// timeouts that return false directly are not retried.
        /// </summary>
        public async Task<bool> TriggerUpdate(IDevice device, CancellationTokenSource cancellationTokenSource, int immediateRetryCount = 0)
        {
            _step = OTAStep.NotStarted;
            _deviceGuid = device.Id;
            // For these advertised names, connecting and the mode switch are skipped and
            // reconnectAndUpload's result is returned as is. On this path the handler is not
            // attached and no cancellation source is stored.
            if (device.Name == "OTA" || device.Name == "OTAW2" || device.Name == "OTAWH")
            {
                //We are already in OTA mode, so lets go upload File
                Console.WriteLine("Skipping to reconnect");
                return await this.reconnectAndUpload();
            }

            try
            {
                this._cancellationTokenSource = cancellationTokenSource;
                // A source that was already cancelled, including by a failed earlier attempt,
                // throws here and lands in the cancellation branch, which does not retry.
                cancellationTokenSource.Token.ThrowIfCancellationRequested();
                _progress.Invoke(_norvoLor, "Connecting, may take 60 seconds");
                
                // This handler drives the rest of the flow. When the link drops while _step is
                // WritingCharacteristic, the drop is treated as the device rebooting into update
                // mode, and the upload starts. A drop at any other step cancels the update. It is
                // detached again in taskCancelledCleanup, or before the command that ends the upload.
                CrossBluetoothLE.Current.Adapter.DeviceConnectionLost += Adapter_DeviceConnectionLost;

                try
                {
                    _step = OTAStep.ConnectingBLE;
                    await CrossBluetoothLE.Current.Adapter.ConnectToDeviceAsync(device, new ConnectParameters(false, false), cancellationTokenSource.Token).TimeoutAfter(TimeSpan.FromSeconds(30));
                }
                catch (TimeoutException e)
                {
                    // A connect timeout closes the link and is rethrown, so it reaches the general
                    // catch and counts toward the retries.
                    _progress.Invoke(_norvoLor, "Bluetooth connection timeout error");
                    await new BIODataService().PostLogEntryAsync(device.Name + " Timeout during connect device (Ota update): " + e.Message);
                    DependencyService.Get<IBLEPlatformSpecificExtras>().CloseConnection(device);
                    throw e;
                }

                _progress.Invoke(_norvoLor, "Connected");

                IService otaService;
                try
                {
                    _step = OTAStep.ConnectingService;
                    otaService = await device.GetServiceAsync(OtaConstants.OtaServiceID, cancellationTokenSource.Token).TimeoutAfter(TimeSpan.FromSeconds(30));
                }
                catch(TimeoutException e1)
                {
                    // Cancelling the shared source also makes any later TriggerUpdate call that
                    // uses the same source stop at its first cancellation check.
                    cancellationTokenSource.Cancel();
                    _progress.Invoke(_norvoLor, "Timeout error - getting service");
                    await new BIODataService().PostLogEntryAsync(device.Name + " Timeout during data service (ota update): " + e1.Message);
                    taskCancelledCleanup();
                    return false;
                }

                try
                {
                    // Only a TimeoutException is caught around this platform call. Any other
                    // exception reaches the general catch and triggers a retry.
                    _androidGatt = DependencyService.Get<IBLEPlatformSpecificExtras>().GetGatt(device);
                }
                catch (TimeoutException e5)
                {
                    System.Console.Write("Error getting Gatt " + e5.Message);
                }

                ICharacteristic otaCommandChar;
                try
                {
                    _step = OTAStep.ConnectingCharacteristic;
                    otaCommandChar = await otaService.GetCharacteristicAsync(OtaConstants.OtaControlCharactaristic).TimeoutAfter(TimeSpan.FromSeconds(30));
                }
                catch (TimeoutException e2)
                {
                    cancellationTokenSource.Cancel();
                    _progress.Invoke(_norvoLor, "Timeout error - getting characteristic");
                    await new BIODataService().PostLogEntryAsync(device.Name + " Timeout during connect characteristic: " + e2.Message);
                    taskCancelledCleanup();
                    return false;
                }

                try
                {
                    // The refresh result is only logged, and the flow continues whether it
                    // succeeded or not.
                    var refresh = DependencyService.Get<IBLEPlatformSpecificExtras>().TryGattRefresh(_androidGatt);
                    System.Console.WriteLine("Service Refresh before reconnect: " + refresh.ToString());
                }
                catch (TimeoutException e5)
                {
                    System.Console.Write("Error getting Gatt " + e5.Message);
                }

                _progress.Invoke(_norvoLor, "Putting device into OTA mode");
                try
                {
                    // The stage is set before the write, so a link loss caused by the write itself
                    // is already read by the handler as the planned drop.
                    _step = OTAStep.WritingCharacteristic;
                    Console.WriteLine("Before OTAS Command");
                    await otaCommandChar.WriteAsync(new byte[] { 0}, cancellationTokenSource.Token).TimeoutAfter(TimeSpan.FromSeconds(30));
                     Console.WriteLine("After OTAS Command");
                }
                catch (TimeoutException e3)
                {
                    cancellationTokenSource.Cancel();
                    _progress.Invoke(_norvoLor, "Timeout error - writing characteristic");
                    taskCancelledCleanup();
                    return false;
                }

                _progress.Invoke(_norvoLor, "Getting ready to reconnect");
                // Thread.Sleep blocks the calling thread for five seconds instead of awaiting. If
                // the link drops during the pause, the event changes _step, and that stops the
                // direct handler call below.
                Thread.Sleep(5000);
                System.Console.WriteLine("Marking Time");
                System.Console.WriteLine("Marking Time");
                System.Console.WriteLine("Marking Time");
                System.Console.WriteLine("Made it to the end of the put device in OTA mode routine");
                // The link is dropped on purpose here, and the handler is then called directly. If
                // _step is still WritingCharacteristic, this starts reconnectAndUpload on the main
                // thread; if the device dropped the link itself, the handler already ran.
                await CrossBluetoothLE.Current.Adapter.DisconnectDeviceAsync(device);
                if (_step == OTAStep.WritingCharacteristic)
                {
                    Adapter_DeviceConnectionLost(null, null);
                }
                System.Console.WriteLine("Made it to the end of the put device in OTA UPDATE routine");
                

                // True here means only that the handoff happened. reconnectAndUpload may still be
                // running on the main thread.
                return true;

            }
            catch (OperationCanceledException)
            {
                // A cancelled token ends the run here without a retry, after the link is closed
                // and the handler detached.
                _progress.Invoke(_norvoLor, "Cancelled");
                DependencyService.Get<IBLEPlatformSpecificExtras>().CloseConnection(device);
                taskCancelledCleanup();
                return false;
            }
            catch (Exception e)
            {
                // Cleanup detaches the handler before the retry attaches it again, so a retry does
                // not leave it attached twice.
                taskCancelledCleanup();
                if (immediateRetryCount <= 3)
                {
                    bool attempt = await TriggerUpdate(device, cancellationTokenSource, immediateRetryCount + 1);

                    if (attempt)
                    {

                        // Only the outermost call, with count 0, logs the recovery, so a success
                        // after several nested retries is logged once.
                        if (immediateRetryCount == 0)
                        {
                            await new BIODataService().PostLogEntryAsync(device.Name + " Recovered exception ");
                        }
                        return attempt;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Being async void, this method returns to its caller at the first await. The disconnect
        /// and CloseConnection can therefore finish after the caller has already returned. The
        /// handler is detached synchronously, before that await.
        /// </summary>
        private async void taskCancelledCleanup()
        {
            CrossBluetoothLE.Current.Adapter.DeviceConnectionLost -= Adapter_DeviceConnectionLost;
            // Acts on the view model's BleDevice, not on the device object passed to TriggerUpdate
            // or found on reconnect.
            if (_norvoLor.BleDevice.State == DeviceState.Connected)
            {
                try
                {
                    System.Console.WriteLine("Calling disconnect - ");
                    await CrossBluetoothLE.Current.Adapter.DisconnectDeviceAsync(_norvoLor.BleDevice);
                }
                catch (Exception e1)
                {
                    await new BIODataService().PostLogEntryAsync("Task Cleanup error(2): " + e1.Message);
                }
            }
            DependencyService.Get<IBLEPlatformSpecificExtras>().CloseConnection(_norvoLor.BleDevice);
        }

        /// <summary>
        /// The sender and arguments are not read, which lets TriggerUpdate call this with nulls. It
        /// also means that, while attached, a lost link on any device reaches the same logic.
        /// </summary>
        private async void Adapter_DeviceConnectionLost(object sender, DeviceErrorEventArgs e)
        {
            if (_step == OTAStep.WritingCharacteristic)
            {
                // The stage changes before anything else, so only the first call after the mode
                // switch starts the upload.
                _step = OTAStep.DisconnectBeforeReconnect;
                if (_androidGatt != null)
                {
                    DependencyService.Get<IBLEPlatformSpecificExtras>().TryGattRefresh(_androidGatt);
                }

                // On success reconnectAndUpload calls _completed itself, so only failure is
                // reported here, after cleanup.
                Device.BeginInvokeOnMainThread( async () =>
                {
                    if (!await this.reconnectAndUpload())
                    {
                        taskCancelledCleanup();
                        await _completed.Invoke(_norvoLor, false, new Exception("Error reconnecting or uploading firmware"));
                    }
                });
            }
            else
            {
                // Any other stage counts as a failed run. The source is cancelled once, the
                // handler is detached, and _completed is called without awaiting its task.
                _progress.Invoke(_norvoLor, "CONNECTION LOST");
                if (!this._cancellationTokenSource.IsCancellationRequested)
                {
                    this._cancellationTokenSource.Cancel();
                }
                taskCancelledCleanup();
                _completed.Invoke(_norvoLor, false, new Exception("Connection Lost"));
            }
        }

        /// <summary>
        /// Returns true only after the upload and the closing 0x03 write both succeed, and then
        /// also calls _completed with success. Every false return leaves reporting the failure to
        /// the caller.
        /// </summary>
        private async Task<bool> reconnectAndUpload()
        {
            _progress.Invoke(_norvoLor, "Reconnecting in OTA mode");
            IDevice device = null;
            int connectingTryCount = 0;
            bool resetServiceOnce = false;
            IService otaService = null;
            ICharacteristic dataChar = null;

            // Up to 20 connect attempts are made. Each can wait up to 30 seconds on connect and 30
            // on each lookup. A connect timeout counts as one failed attempt.
            while (device == null && connectingTryCount < 20)
            {
                // Device is non-null after any successful connect, so the loop ends then, whether
                // or not the lookups inside worked. The continue only skips the count increment.
                // Example: timeouts on tries one and two, then a connect, end the loop with a
                // count of 2.
                try
                {
                    device = await CrossBluetoothLE.Current.Adapter.ConnectToKnownDeviceAsync(this._deviceGuid,new ConnectParameters(false,false)).TimeoutAfter(TimeSpan.FromSeconds(30));
                    // The GATT object is fetched again for the new connection, and its cache is
                    // refreshed only on the first successful connect.
                    if (device != null && resetServiceOnce == false)
                    {
                        this._androidGatt = DependencyService.Get<IBLEPlatformSpecificExtras>().GetGatt(device);
                        var refresh = DependencyService.Get<IBLEPlatformSpecificExtras>().TryGattRefresh(_androidGatt);
                        System.Console.WriteLine("Service Refresh Attempt: " + refresh.ToString());
                        resetServiceOnce = true;
                    }
                    try
                    {
                        // Failed lookups here are swallowed. The same lookups are repeated after
                        // the loop, and there a failure ends the run.
                        otaService = await device.GetServiceAsync(OtaConstants.OtaServiceID).TimeoutAfter(TimeSpan.FromSeconds(30));
                        dataChar = await otaService.GetCharacteristicAsync(OtaConstants.OtaDataCharactaristic).TimeoutAfter(TimeSpan.FromSeconds(30));
                        if (dataChar != null)
                        {
                            //We are done, make it break out
                            continue;
                        }
                    } catch (Exception)
                    { }
                }
                catch (TimeoutException ex)
                {
                    _progress.Invoke(_norvoLor, "Bluetooth connection timeout error");
                }
                catch (Exception ex)
                {
                    System.Console.Write(ex);
                }
                connectingTryCount++;
            }

            if (device == null)
            {
                _progress.Invoke(_norvoLor, "Error - could not reconnect.");
                return false;
            }

            try
            {
                // The service is looked up again on the connected device. Any failure closes the
                // link and returns false.
                otaService = await device.GetServiceAsync(OtaConstants.OtaServiceID).TimeoutAfter(TimeSpan.FromSeconds(30));
            }
            catch(TimeoutException e1)
            {
                _progress.Invoke(_norvoLor, "Timeout error - getting service");
                await new BIODataService().PostLogEntryAsync(device.Name + " Timeout during data service (ota update): " + e1.Message);
                DependencyService.Get<IBLEPlatformSpecificExtras>().CloseConnection(device);
                return false;
            }
            catch (Exception e2)
            {
                _progress.Invoke(_norvoLor, "Error getting ota service");
                await new BIODataService().PostLogEntryAsync(device.Name + " Timeout during data service (ota update): " + e2.Message);
                DependencyService.Get<IBLEPlatformSpecificExtras>().CloseConnection(device);
                return false;
            }

            // The control command 0 is sent again after reconnecting, before the data
            // characteristic is used.
            try
            {
                await (await otaService.GetCharacteristicAsync(OtaConstants.OtaControlCharactaristic).TimeoutAfter(TimeSpan.FromSeconds(30))).WriteAsync(new byte[] { 0 }).TimeoutAfter(TimeSpan.FromSeconds(30));
            }
            catch (Exception e3)
            {
                _progress.Invoke(_norvoLor, "Error - writing characteristic");
                DependencyService.Get<IBLEPlatformSpecificExtras>().CloseConnection(device);
                return false;
            }

            try
            {
                // The full characteristic list is read before asking for the data characteristic.
                // Its writes are then switched to without-response for the chunked upload.
                await otaService.GetCharacteristicsAsync();
                dataChar = await otaService.GetCharacteristicAsync(OtaConstants.OtaDataCharactaristic).TimeoutAfter(TimeSpan.FromSeconds(30));
                dataChar.WriteType = CharacteristicWriteType.WithoutResponse;
                Console.WriteLine(dataChar.WriteType);
            }
            catch (TimeoutException e1)
            {
                _progress.Invoke(_norvoLor, "Timeout error - getting characteristic");
                await new BIODataService().PostLogEntryAsync(device.Name + " Timeout during connect characteristic: " + e1.Message);
                DependencyService.Get<IBLEPlatformSpecificExtras>().CloseConnection(device);
                return false;
            }
            catch (Exception eNext)
            {
                // If a non-timeout error happens after the loop already found the data
                // characteristic, that earlier object is kept and the upload goes on with it.
                if (dataChar == null)
                {
                    _progress.Invoke(_norvoLor, "Error - could not get OtaDataCharactaristic");
                    DependencyService.Get<IBLEPlatformSpecificExtras>().CloseConnection(device);
                    return false;
                }
            }

            _progress.Invoke(_norvoLor, "Starting file upload");
            // From here on a link loss reaches the handler's failure branch, since _step no longer
            // equals WritingCharacteristic.
            _step = OTAStep.UploadingFirmware;
            Console.WriteLine(Convert.ToString(this._norvoLor.BleDevice.Id));
            // The firmware choice starts from the 47 file, is overridden by model and then by the
            // view model device's name, and later matches win. Example: a W2 model advertising as
            // OTA_56 plus more characters gets the 56 file, and one advertising as OTAW2 gets the
            // 49 file.
            string otaFirmwareFile = FirmwareVersions.Latest_47_OTA_Filename;
            {
                if (this._norvoLor.Model == NorvoLorModelView.ModelType.Temp)
                    otaFirmwareFile = FirmwareVersions.Latest_47_OTA_Filename;
                if (this._norvoLor.Model == NorvoLorModelView.ModelType.T2_SM)
                    otaFirmwareFile = FirmwareVersions.Latest_47_OTA_Filename;
                if (this._norvoLor.Model == NorvoLorModelView.ModelType.W2)
                    otaFirmwareFile = FirmwareVersions.Latest_49_OTA_Filename;
                if (this._norvoLor.Model == NorvoLorModelView.ModelType.WH)
                    otaFirmwareFile = FirmwareVersions.Latest_52_OTA_Filename;
                if (this._norvoLor.Model == NorvoLorModelView.ModelType.TH2_SM)
                    otaFirmwareFile = FirmwareVersions.Latest_56_OTA_Filename;
                if (this._norvoLor.Model == NorvoLorModelView.ModelType.WPLUS)
                    otaFirmwareFile = FirmwareVersions.Latest_57_OTA_Filename;
                if (this._norvoLor.Model == NorvoLorModelView.ModelType.DIY)
                    otaFirmwareFile = FirmwareVersions.Latest_58_OTA_Filename;
                if (_norvoLor.BleDevice.Name.Length > 3)
                {
                    if (this._norvoLor.BleDevice.Name == "OTAW2")
                    {
                        otaFirmwareFile = FirmwareVersions.Latest_49_OTA_Filename;
                    }
                    if (this._norvoLor.BleDevice.Name == "OTAWH")
                    {
                        otaFirmwareFile = FirmwareVersions.Latest_52_OTA_Filename;
                    }
                }
                // Only names longer than six characters have their first six compared, so
                // Substring is never given a string that is too short.
                if (_norvoLor.BleDevice.Name.Length > 6)
                {
                    if (this._norvoLor.BleDevice.Name.Substring(0,6) == "OTA_47")
                    {
                        otaFirmwareFile = FirmwareVersions.Latest_47_OTA_Filename;
                    }
                    if (this._norvoLor.BleDevice.Name.Substring(0, 6) == "OTA_49")
                    {
                        otaFirmwareFile = FirmwareVersions.Latest_49_OTA_Filename;
                    }
                    if (this._norvoLor.BleDevice.Name.Substring(0, 6) == "OTA_52")
                    {
                        otaFirmwareFile = FirmwareVersions.Latest_52_OTA_Filename;
                    }
                    if (this._norvoLor.BleDevice.Name.Substring(0, 6) == "OTA_56")
                    {
                        otaFirmwareFile = FirmwareVersions.Latest_56_OTA_Filename;
                    }
                    if (this._norvoLor.BleDevice.Name.Substring(0, 6) == "OTA_57")
                    {
                        otaFirmwareFile = FirmwareVersions.Latest_57_OTA_Filename;
                    }
                    if (this._norvoLor.BleDevice.Name.Substring(0, 6) == "OTA_58")
                    {
                        otaFirmwareFile = FirmwareVersions.Latest_58_OTA_Filename;
                    }
                }
            }

            Console.WriteLine("Using firmware update file " + otaFirmwareFile);
            // A false result covers a missing or empty resource, a failed chunk write and any
            // exception inside UploadFile.
            if (await this.UploadFile(otaFirmwareFile, dataChar))
            {
                _progress.Invoke(_norvoLor, "Upload Success");
                try
                {
                    _step = OTAStep.WritingCharacteristic;
                    ICharacteristic otaCommandChar = await otaService.GetCharacteristicAsync(OtaConstants.OtaControlCharactaristic).TimeoutAfter(TimeSpan.FromSeconds(30));
                    // Writing 0x03 to the control characteristic follows a successful upload. Any
                    // failure of this write counts as a failed update. The device reboots on it,
                    // so the connection-lost handler is detached first.
                    CrossBluetoothLE.Current.Adapter.DeviceConnectionLost -= Adapter_DeviceConnectionLost;
                    await otaCommandChar.WriteAsync(new byte[] { 0x03 }).TimeoutAfter(TimeSpan.FromSeconds(30));
                    Console.WriteLine(otaCommandChar.Properties);
                }
                catch (TimeoutException e)
                {
                    // Both failure branches pause one second, disconnect only if the device still
                    // reports Connected, and return false so the handler's failure path reports
                    // it.
                    _progress.Invoke(_norvoLor, "Timeout error - writing characteristic");
                    Thread.Sleep(1000);
                    if (device.State == DeviceState.Connected)
                    {
                        System.Console.WriteLine("Calling disconnect - ");
                        await CrossBluetoothLE.Current.Adapter.DisconnectDeviceAsync(device);
                    }
                    return false;
                }
                catch (Exception e)
                {
                    _progress.Invoke(_norvoLor, "Error - writing characteristic");
                    Thread.Sleep(1000);
                    if (device.State == DeviceState.Connected)
                    {
                        System.Console.WriteLine("Calling disconnect - ");
                        await CrossBluetoothLE.Current.Adapter.DisconnectDeviceAsync(device);
                    }
                    return false;
                }
            }
            else
            {
                _progress.Invoke(_norvoLor, "Upload Fail");
                Thread.Sleep(1000);
                if (device.State == DeviceState.Connected)
                {
                    System.Console.WriteLine("Calling disconnect - ");
                    await CrossBluetoothLE.Current.Adapter.DisconnectDeviceAsync(device);
                }
                return false;
            }

            // Past this point the run counts as successful, and the remaining steps only tidy up
            // the connection.
            _step = OTAStep.AllComplete;

            // If the adapter no longer lists the device, the refresh and the disconnect are
            // skipped and success is reported directly.
            if (CrossBluetoothLE.Current.Adapter.ConnectedDevices.ToList().Contains(device))
            {
                if (resetServiceOnce)
                {
                    var refresh = await DependencyService.Get<IBLEPlatformSpecificExtras>().TryServicesRefresh(device);
                    System.Console.WriteLine("Service Refresh Attempt: " + refresh.ToString());
                }
                Thread.Sleep(1000);
                if (device.State == DeviceState.Connected)
                {
                    System.Console.WriteLine("Calling disconnect - ");
                    await CrossBluetoothLE.Current.Adapter.DisconnectDeviceAsync(device);
                }
            }
            // _completed is invoked without awaiting its task, so true is returned before that
            // callback's asynchronous work is done.
            _completed.Invoke(_norvoLor, true, null);
            return true;
        }

        /// <summary>
        /// Reads the whole firmware file from an embedded resource and writes it in 20-byte pieces,
        /// stopping at the first write that returns false. Every failure, including an exception,
        /// yields false.
        /// </summary>
        public async Task<bool> UploadFile(string otaFileName, ICharacteristic dataChar)
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                // A platform prefix is added to the resource name so that the file resolves in the
                // iOS or Android assembly. On other platforms the bare name is used.
                if (Device.OS == TargetPlatform.iOS)
                    otaFileName = "Apiary.iOS.Resources." + otaFileName;
                if (Device.OS == TargetPlatform.Android)
                    otaFileName = "Apiary.Resources." + otaFileName;
                System.Console.WriteLine("UploadFile 1");
                byte[] fileBytes;
                using (var stream = assembly.GetManifestResourceStream(otaFileName))
                {
                    // A missing resource gives a null stream, so reading its length throws, and
                    // the catch below turns that into false.
                    fileBytes = new byte[stream.Length];
                    stream.Read(fileBytes, 0, fileBytes.Length);
                }

                if (fileBytes.Length == 0)
                {
                    return false;
                }
                System.Console.WriteLine("UploadFile 2");
                if (dataChar != null)
                {
                    int fileIndex = 0;
                    int chunkCount = 0;
                    while (fileIndex < fileBytes.Length)
                    {
                        // Example with 45 bytes: the pieces cover 0-20, 20-40 and 40-45, with
                        // sizes 20, 20 and 5. The loop ends when the index reaches 60.
                        int chunkEndIndex = fileIndex + 20;
                        if (chunkEndIndex > fileBytes.Length)
                        {
                            chunkEndIndex = fileBytes.Length;
                        }
                        int chunkSize = chunkEndIndex - fileIndex;

                        var chunk = new byte[chunkSize];

                        Array.Copy(fileBytes, fileIndex, chunk, 0, chunkSize);
                       
                        var ret = await dataChar.WriteAsync(chunk);
                        // Progress is reported on pieces 0, 100, 200 and so on, so no 100% line
                        // appears. The last value shown comes from the last multiple of 100.
                        if (chunkCount % 100 == 0)
                        {
                            DependencyService.Get<IAppSettingsService>().CatchUpUIThread();
                            double perc = ((double)(fileIndex + 1) / (double)(fileBytes.Length));
                            if (perc > 100)
                            {
                                perc = 100;
                            }
                            if (perc < 0)
                            {
                                perc = 0;
                            }
                            var line = (Math.Round(perc * 100, 0).ToString()) + "%    ";
                            _progress.Invoke(_norvoLor, line);
                        }
                        chunkCount++;
                        // Both platforms block for 5 ms after every write. For a 100,000-byte file
                        // that is 5000 pieces and at least 25 seconds of pauses.
                        if (Device.OS == TargetPlatform.iOS)
                        {
                            Thread.Sleep(5);
                        }
                        else
                        {
                            Thread.Sleep(5);
                        }
                        // The result is checked after the pause, so a failed write still costs one
                        // pause before the upload stops.
                        if (ret == false)
                        {
                            return false;
                        }
                        fileIndex += 20;
                    }
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void Adapter_DeviceDisconnected(object sender, DeviceEventArgs e)
        {
            System.Console.WriteLine("DISCONNECTED - not retrying yet, moving to next device.");
        }
    }
}
