// Stands in for Plugin.BLE's Android Device: one sighting of a simulated peripheral and the GATT link to it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;

namespace Plugin.BLE.Android
{
    public class Device : IDevice
    {
        // Time between two packets on the link (one connection interval).
        private const int IntervalMs = 8;

        private global::Android.Bluetooth.BluetoothGatt _gatt;
        private List<Service> _services;
        private Task _notifications = Task.CompletedTask;
        private readonly object _lock = new object();

        internal Device(Peripheral peripheral)
        {
            Peripheral = peripheral;
            Id = peripheral.Guid;
            Name = peripheral.AdvertisedName;
            Rssi = peripheral.Rssi;
            AdvertisementRecords = new List<AdvertisementRecord>
            {
                new AdvertisementRecord(AdvertisementRecordType.ManufacturerSpecificData, peripheral.Advertisement())
            };
        }

        internal Peripheral Peripheral { get; }

        public Guid Id { get; }

        public string Name { get; }

        public int Rssi { get; }

        public object NativeDevice => Peripheral;

        public DeviceState State => Peripheral.Link == this ? DeviceState.Connected : DeviceState.Disconnected;

        public IList<AdvertisementRecord> AdvertisementRecords { get; }

        public Task<IService> GetServiceAsync(Guid id, CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult<IService>(Services().FirstOrDefault(s => s.Id == id));
        }

        public Task<IReadOnlyList<IService>> GetServicesAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            return Task.FromResult<IReadOnlyList<IService>>(Services());
        }

        public Task<int> RequestMtuAsync(int requestValue)
        {
            // Always answers 23, whatever value is asked for. On Android the library asks the
            // peripheral for the MTU and returns the value they agree on.
            return Task.FromResult(23);
        }

        public bool UpdateConnectionInterval(ConnectionInterval interval)
        {
            // Changes nothing and only reports whether the link is up. On Android the library asks
            // the Bluetooth stack for a new connection priority.
            return State == DeviceState.Connected;
        }

        /// <summary>
        /// Only reports whether the link is up, and Rssi keeps the value from the sighting. The
        /// library reads the signal strength again and stores it in Rssi.
        /// </summary>
        public Task<bool> UpdateRssiAsync()
        {
            return Task.FromResult(State == DeviceState.Connected);
        }

        public void Dispose()
        {
        }

        public void ClearServices()
        {
            _services = null;
        }

        /// <summary>
        /// Drops the link from the phone's side; the peripheral sees it closed.
        /// </summary>
        public void Disconnect()
        {
            if (State == DeviceState.Connected)
            {
                Peripheral.Link = null;
                Peripheral.LinkClosed();
            }
        }

        public void CloseGatt()
        {
            _gatt?.Close();
            _gatt = null;
            _services = null;
        }

        internal void Open()
        {
            Peripheral.Link = this;
            _gatt = new global::Android.Bluetooth.BluetoothGatt();
            _gatt.Refreshed += (sender, e) => _services = null;
        }

        /// <summary>
        /// Discovers the services over the link, or returns the ones found before.
        /// </summary>
        private List<Service> Services()
        {
            if (State != DeviceState.Connected)
            {
                throw new InvalidOperationException(Name + " is not connected");
            }
            if (_services == null)
            {
                _services = Peripheral.Gatt().Select(s => new Service(this, s.Key, s.Value)).ToList();
            }
            return _services;
        }

        internal void Write(Guid characteristic, byte[] data)
        {
            if (State != DeviceState.Connected)
            {
                throw new InvalidOperationException(Name + " is not connected");
            }
            Peripheral.Receive(characteristic, data);
        }

        /// <summary>
        /// Queues a notification; they reach the app in order, one per connection interval, from a pool thread.
        /// </summary>
        internal void Notify(Guid characteristic, byte[] value)
        {
            lock (_lock)
            {
                _notifications = _notifications.ContinueWith(async previous =>
                {
                    await Task.Delay(IntervalMs).ConfigureAwait(false);
                    if (State != DeviceState.Connected || _services == null)
                    {
                        return;
                    }
                    foreach (Characteristic c in _services.SelectMany(s => s.Characteristics).Where(c => c.Id == characteristic))
                    {
                        c.Deliver(value);
                    }
                }, TaskScheduler.Default).Unwrap();
            }
        }
    }
}
