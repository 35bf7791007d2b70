// Stands in for Plugin.BLE's services and characteristics of a connected device.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE
{
    internal class Service : IService
    {
        internal Service(Android.Device device, Guid id, IEnumerable<Guid> characteristics)
        {
            Id = id;
            Characteristics = characteristics.Select(c => new Characteristic(device, c)).ToList();
        }

        public Guid Id { get; }

        internal List<Characteristic> Characteristics { get; }

        public Task<ICharacteristic> GetCharacteristicAsync(Guid id)
        {
            return Task.FromResult<ICharacteristic>(Characteristics.FirstOrDefault(c => c.Id == id));
        }

        public Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync()
        {
            return Task.FromResult<IReadOnlyList<ICharacteristic>>(Characteristics);
        }
    }

    internal class Characteristic : ICharacteristic
    {
        private readonly Android.Device _device;
        private bool _notifying;

        internal Characteristic(Android.Device device, Guid id)
        {
            _device = device;
            Id = id;
        }

        public event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;

        public Guid Id { get; }

        public byte[] Value { get; private set; } = new byte[0];

        /// <summary>
        /// Every characteristic reports the same three flags here, whereas the library reports the
        /// properties the peripheral declares for each one.
        /// </summary>
        public CharacteristicPropertyType Properties => CharacteristicPropertyType.Write | CharacteristicPropertyType.WriteWithoutResponse | CharacteristicPropertyType.Notify;

        public CharacteristicWriteType WriteType { get; set; }

        public Task<bool> WriteAsync(byte[] data, CancellationToken cancellationToken = default(CancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            _device.Write(Id, data);
            // Always returns true, and WriteType is never consulted, while in the library the
            // write type decides whether a response is awaited.
            return Task.FromResult(true);
        }

        public Task StartUpdatesAsync()
        {
            _notifying = true;
            return Task.CompletedTask;
        }

        public Task StopUpdatesAsync()
        {
            _notifying = false;
            return Task.CompletedTask;
        }

        internal void Deliver(byte[] value)
        {
            if (_notifying)
            {
                Value = value;
                ValueUpdated?.Invoke(this, new CharacteristicUpdatedEventArgs(this));
            }
        }
    }
}
