/*
 * Wakes a cell over Bluetooth LE and reports through the progress and completed callbacks given to
 * the constructor. WakeUpCell connects, finds the setup service and its info characteristic, and
 * writes a one-byte reboot command. It does these steps in order, recording the current one in
 * _step, and bounds each by a 30 s limit followed by fixed pauses. A timeout at a lookup or at the
 * write cancels the shared token source, cleans up and returns false; a connect timeout or an
 * unexpected error is rethrown after cleanup. Adapter_DeviceConnectionLost reads _step: during the
 * write it only refreshes GATT, otherwise it cancels, cleans up and reports failure.
 */
using System;
using System.Threading.Tasks;
using System.Threading;

using Plugin.BLE;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;


using Xamarin.Forms;
using Xamarin.Essentials;
using Apiary.Models;
using Newtonsoft.Json;

namespace Apiary.Services
{
    public class CellWifiService

    {
        // Progress delegate - displays current action on UI
        Action<NorvoLorModelView, string> _progress;

        // Complete delegate - shows done:
        // Func always returns something - Action doesn't
        Func<NorvoLorModelView, bool, Exception, Task> _completed;

        NorvoLorModelView _norvoLor;
        /// <summary>
        /// Last step reached in WakeUpCell; the connection-lost handler reads it to tell a drop
        /// during the write from a failure at an earlier step.
        /// </summary>
        EnableDeviceStep _step;

        Guid _deviceGuid;

        /// <summary>
        /// Platform GATT handle, typed as object, fetched after the service lookup and handed back
        /// to TryGattRefresh.
        /// </summary>
        object _androidGatt;

        /// <summary>
        /// The caller's own source, kept so the connection-lost handler can cancel the wake in
        /// progress.
        /// </summary>
        CancellationTokenSource _cancellationTokenSource = null;


        /// <summary>
        /// Only stores the model and callbacks; no Bluetooth work starts until WakeUpCell is
        /// called.
        /// </summary>
        public CellWifiService(NorvoLorModelView norvoLor, Action<NorvoLorModelView, string> progress, Func<NorvoLorModelView, bool, Exception, Task> completed)
        {
            _norvoLor = norvoLor;
            _progress = progress;
            _completed = completed;
        }

        /// <summary>
        /// Returns true only after the reboot command is written and the connection closed; returns
        /// false after a timeout at the service, characteristic or write step, or after
        /// cancellation.
        /// </summary>
        public async Task<bool> WakeUpCell(IDevice device, CancellationTokenSource cancellationTokenSource, int immediateRetryCount = 0)
        {
            _deviceGuid = device.Id;
            try
            {
                _cancellationTokenSource = cancellationTokenSource;
                // If the caller has already cancelled, this goes straight to the
                // OperationCanceledException catch before any subscription is made.
                _cancellationTokenSource.Token.ThrowIfCancellationRequested();

                _progress(_norvoLor, "Connecting-");

                // Subscribed before connecting so a drop during any step reaches the handler; every
                // way out of the wake unsubscribes it.
                CrossBluetoothLE.Current.Adapter.DeviceConnectionLost += Adapter_DeviceConnectionLost;

                //*********************************************************************
                //2. Connect to device - timeout after 30 seconds.
                try
                {
                    _step = EnableDeviceStep.ConnectingBLE;
                    // Both flags are off: no auto-connect and no forced BLE transport.
                    var connectParameters = new ConnectParameters(false, false);
                    await CrossBluetoothLE.Current.Adapter.ConnectToDeviceAsync(device, connectParameters, cancellationTokenSource.Token).TimeoutAfter(TimeSpan.FromSeconds(30));
                }
                catch (TimeoutException ex)
                {
                    _progress(_norvoLor, "Bluetooth connection timeout error");
                    await new BIODataService().PostLogEntryAsync($"{device.Name} Timeout during connect device (wake hub): {ex.Message}");
                    // Closes through the platform helper before the rethrow; the outer catch then
                    // runs taskCancelledCleanup as well.
                    DependencyService.Get<IBLEPlatformSpecificExtras>().CloseConnection(device);
                    // Rethrown rather than returning false, so the caller sees the timeout; the
                    // catch below removes the event subscription.
                    throw ex;
                }

                //*********************************************************************
                //3. Connect to Service - timeout after 30 seconds
                IService wakeService;
                try
                {
                    System.Console.WriteLine("...........................................................GetServiceAsync - GetServiceAsync: ");
                    _step = EnableDeviceStep.ConnectingService;
                    wakeService = await device.GetServiceAsync(SetupService.Id, cancellationTokenSource.Token).TimeoutAfter(TimeSpan.FromSeconds(30));
                }
                catch (TimeoutException ex)
                {
                    // Cancels the caller's source as well, since it is the same object that was
                    // passed in.
                    cancellationTokenSource.Cancel();
                    _progress(_norvoLor, "Timeout error - getting service");
                    await new BIODataService().PostLogEntryAsync($"{device.Name} Timeout during data service (wake hub): {ex.Message}");
                    taskCancelledCleanup();
                    return false;
                }

                try
                {
                    // Runs outside the 30 s limits. Only a TimeoutException is swallowed here,
                    // leaving _androidGatt at its earlier value; any other exception goes to the
                    // outer catch, which cleans up and rethrows.
                    _androidGatt = DependencyService.Get<IBLEPlatformSpecificExtras>().GetGatt(device);
                }
                catch (TimeoutException ex)
                {
                    System.Console.Write("Error getting Gatt " + ex.Message);
                }

                //*********************************************************************
                //4. Connect to characteristic - timeout after 30 seconds
                ICharacteristic wakeCommandChar;
                try
                {
                    System.Console.WriteLine("...........................................................ConnectingCharacteristic - GetCharacteristicAsync: ");
                    _step = EnableDeviceStep.ConnectingCharacteristic;
                    wakeCommandChar = await wakeService.GetCharacteristicAsync(SetupService.InfoCharacteristicId).TimeoutAfter(TimeSpan.FromSeconds(30));
                    // One of the fixed pauses before the write: 1 s here, 1 s after the refresh
                    // and 5 s just before writing.
                    await Task.Delay(1000);
                }
                catch (TimeoutException ex)
                {
                    cancellationTokenSource.Cancel();
                    _progress(_norvoLor, "Timeout error - getting characteristic");
                    await new BIODataService().PostLogEntryAsync($"{device.Name} Timeout during connect characteristic: {ex.Message}");
                    taskCancelledCleanup();
                    return false;
                }


                ////*********************************************************************
                ////5 refresh characteristics
                try
                {
                    System.Console.WriteLine("...........................................................TryGattRefresh - TryGattRefresh: ");
                    // Passes whatever _androidGatt holds, possibly null; the result is only
                    // logged, and the wake goes on whether or not the refresh worked.
                    bool refreshed = DependencyService.Get<IBLEPlatformSpecificExtras>().TryGattRefresh(_androidGatt);
                    System.Console.WriteLine("Service Refresh before reconnect: " + refreshed);

                     await Task.Delay(1000);

                }
                catch (TimeoutException ex)
                {
                    System.Console.Write("Error getting Gatt " + ex.Message);
                }

                //*********************************************************************
                //7a. Write wake command
                try
                {
                    System.Console.WriteLine("...........................................................WriteAsync - WriteAsync: ");
                    // Set before the pauses and the write, so a connection drop from here on takes
                    // the handler's refresh-only branch instead of failing the wake.
                    _step = EnableDeviceStep.WritingCharacteristic;

                    // Fixed 5 s pause after the refresh, on top of the earlier pauses; it does not
                    // block the calling thread.
                    await Task.Delay(5000);
                    // A single byte; Convert.ToByte throws OverflowException if the enum value is
                    // above 255, and the outer catch then cleans up and rethrows.
                    var command = new byte[] { Convert.ToByte(InfoCharacteristicCommandChars.RebootDevice) };

                    // **********************
                    // weirdness is that iOS stops talking (waiting for write response) but Android has delay on write response.   
                    // so have to use different methods
                    if (Device.RuntimePlatform == Device.iOS)
                    {
                        // Not awaited, so only the 1 s pause separates the write from closing the
                        // connection, and a write failure does not reach the catches here.
                        wakeCommandChar.WriteAsync(command);
                        // and allow a little time to throw exception
                        await Task.Delay(1000);
                    }
                    else
                    {
                        // Awaited, so a failed write or the 10 s timeout reaches the catches below.
                        await wakeCommandChar.WriteAsync(command).TimeoutAfter(TimeSpan.FromSeconds(10));
                        await Task.Delay(1000);
                    }


                    // _step is still WritingCharacteristic, so a connection-lost event raised by
                    // this close goes to the handler's refresh branch rather than its failure
                    // path.
                    DependencyService.Get<IBLEPlatformSpecificExtras>().CloseConnection(device);
                    CrossBluetoothLE.Current.Adapter.DeviceConnectionLost -= Adapter_DeviceConnectionLost;

                    // The returned Task is not awaited, so WakeUpCell can return true before the
                    // callback finishes.
                    _completed(_norvoLor, true, null);
                    return true;
                }
                catch (TimeoutException)
                {
                    // Only a timed-out write lands here; other write errors reach the outer catch
                    // and are rethrown.
                    cancellationTokenSource.Cancel();
                    _progress(_norvoLor, "Timeout error - writing characteristic");
                    taskCancelledCleanup();
                    return false;
                }

            }
            catch (OperationCanceledException)
            {
                _progress(_norvoLor, "Cancelled");
                DependencyService.Get<IBLEPlatformSpecificExtras>().CloseConnection(device);
                taskCancelledCleanup();
                return false;
            }
            catch (Exception)
            {
                taskCancelledCleanup();
                throw;
            }
        }
        /// <summary>
        /// Declared async void, so callers go on without waiting and WakeUpCell may return before
        /// the disconnect finishes. It acts on the model's BleDevice, not the device passed to
        /// WakeUpCell. It disconnects only when the adapter reports that device as connected, then
        /// closes it through the platform helper.
        /// </summary>
        private async void taskCancelledCleanup()
        {
            CrossBluetoothLE.Current.Adapter.DeviceConnectionLost -= Adapter_DeviceConnectionLost;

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
        }

        private async void Adapter_DeviceConnectionLost(object sender, DeviceErrorEventArgs e)
        {
            // During the write a drop is expected, so the wake is neither cancelled nor reported
            // as failed; the GATT cache is refreshed if a handle was obtained.
            if (_step == EnableDeviceStep.WritingCharacteristic)
            {
                if (_androidGatt != null)
                {
                    DependencyService.Get<IBLEPlatformSpecificExtras>().TryGattRefresh(_androidGatt);
                }
                // Android doesnt call disconnect after issuing write command
                Device.BeginInvokeOnMainThread(async () =>
                {
                });
            }
            else
            {
                _progress(_norvoLor, "CONNECTION LOST");
                if (!_cancellationTokenSource.IsCancellationRequested)
                {
                    // Cancelling the shared source can make a pending connect or service lookup in
                    // WakeUpCell end with OperationCanceledException, whose catch also runs
                    // cleanup.
                    _cancellationTokenSource.Cancel();
                }
                // Cleanup is started before the failure callback, and neither one is awaited.
                taskCancelledCleanup();

                // so not restart the task and is last in stack

                _completed(_norvoLor, false, new Exception("Connection Lost"));
            }
        }
    }
}
