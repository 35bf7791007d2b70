// Stands in for Plugin.BLE's CrossBluetoothLE and its adapter: scans and connects to the simulated radio's peripherals.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;
using Plugin.BLE.Abstractions.Exceptions;

namespace Plugin.BLE
{
    public static class CrossBluetoothLE
    {
        private static IBluetoothLE s_current;
        private static string s_process;

        /// <summary>
        /// One per app process, as on a phone: a new process does not hear the old one's listeners.
        /// </summary>
        public static IBluetoothLE Current
        {
            get
            {
                string process = global::Android.Testing.Phone.BootNumber + "." + global::Android.Testing.Phone.Starts;
                if (process != s_process)
                {
                    s_current = new BluetoothLE();
                    s_process = process;
                }
                return s_current;
            }
        }
    }

    internal class BluetoothLE : IBluetoothLE
    {
        public IAdapter Adapter { get; } = new Adapter();
    }

    internal class Adapter : IAdapter
    {
        // Time a connection attempt takes to succeed, or to give up on a peripheral that does not answer.
        private const int ConnectMs = 100;
        private const int ConnectFailMs = 1000;

        private CancellationTokenSource _scan;

        public event EventHandler<DeviceEventArgs> DeviceAdvertised;
        public event EventHandler<DeviceEventArgs> DeviceDiscovered;
        public event EventHandler<DeviceEventArgs> DeviceDisconnected;
        public event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;

        public IReadOnlyList<IDevice> ConnectedDevices
        {
            get { return Radio.Peripherals.Select(p => p.Link).Where(d => d != null).ToList(); }
        }

        /// <summary>
        /// Hears one round of advertisements: each powered-on peripheral in range is reported, as a new device
        /// carrying what it advertises now, while the phone's Bluetooth is on.
        /// </summary>
        public async Task StartScanningForDevicesAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            var scan = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _scan = scan;
            await Task.Run(() =>
            {
                foreach (Peripheral peripheral in Radio.Peripherals.ToList())
                {
                    if (scan.IsCancellationRequested || !Radio.Reachable(peripheral))
                    {
                        continue;
                    }
                    var args = new DeviceEventArgs { Device = new Android.Device(peripheral) };
                    DeviceAdvertised?.Invoke(this, args);
                    DeviceDiscovered?.Invoke(this, args);
                }
            }).ConfigureAwait(false);
        }

        public Task StopScanningForDevicesAsync()
        {
            _scan?.Cancel();
            return Task.CompletedTask;
        }

        public async Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default(ConnectParameters), CancellationToken cancellationToken = default(CancellationToken))
        {
            var target = (Android.Device)device;
            if (target.State == DeviceState.Connected)
            {
                return;
            }
            bool reachable = Radio.Reachable(target.Peripheral);
            await Task.Delay(reachable ? ConnectMs : ConnectFailMs, cancellationToken).ConfigureAwait(false);
            if (!reachable || !Radio.Reachable(target.Peripheral))
            {
                throw new DeviceConnectionException(target.Id, target.Name, "GATT error 133: " + target.Name + " did not answer");
            }
            target.Open();
        }

        public async Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, ConnectParameters connectParameters = default(ConnectParameters), CancellationToken cancellationToken = default(CancellationToken))
        {
            Peripheral peripheral = Radio.Peripherals.FirstOrDefault(p => p.Guid == deviceGuid);
            if (peripheral == null)
            {
                await Task.Delay(ConnectFailMs, cancellationToken).ConfigureAwait(false);
                throw new DeviceConnectionException(deviceGuid, null, "GATT error 133: unknown device");
            }
            var device = new Android.Device(peripheral);
            await ConnectToDeviceAsync(device, connectParameters, cancellationToken).ConfigureAwait(false);
            return device;
        }

        public Task DisconnectDeviceAsync(IDevice device)
        {
            var target = (Android.Device)device;
            if (target.State == DeviceState.Connected)
            {
                target.Disconnect();
                Task.Run(() => DeviceDisconnected?.Invoke(this, new DeviceEventArgs { Device = device }));
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// The peripheral ended the link (powered off, out of range): reported as on a phone, from another thread.
        /// </summary>
        internal void RaiseConnectionLost(IDevice device, string reason)
        {
            Task.Run(() => DeviceConnectionLost?.Invoke(this, new DeviceErrorEventArgs { Device = device, ErrorMessage = reason }));
        }
    }
}
