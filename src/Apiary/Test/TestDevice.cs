/*
 * Implements Plugin.BLE's IDevice as a scanned device with a fixed id, name, signal value and one
 * manufacturer-data advertisement, so advertisement parsing can run without real hardware. Only
 * the identity, state and advertisement members return values. Service lookup, MTU,
 * connection-interval and RSSI-refresh calls throw NotImplementedException.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;

namespace Apiary.Test
{
    public class TestDevice : IDevice
    {
        IList<AdvertisementRecord> _advertisementRecords;
        DeviceState _state;
        int _rssi;
        string _name;
        Guid _id;

        public TestDevice(byte[] manufacturerData, Guid Id, int Rssi, string DeviceName)
        {
            _advertisementRecords = new List<AdvertisementRecord>();
            // The given bytes become the only advertisement record, typed as manufacturer-specific
            // data, which is the record type parsers look for.
            AdvertisementRecord record = new AdvertisementRecord(AdvertisementRecordType.ManufacturerSpecificData, manufacturerData);

            _advertisementRecords.Add(record);
            // Reports Limited, and nothing in this class changes it afterwards.
            _state = DeviceState.Limited;
            _rssi = Rssi;
            _name = DeviceName;
            _id = Id;
        }

        public Guid Id => _id;

        public string Name => _name;

        public int Rssi => _rssi;

        /// <summary>
        /// Reading this property throws NotImplementedException.
        /// </summary>
        public object NativeDevice => throw new NotImplementedException();

        public DeviceState State => _state;

        public IList<AdvertisementRecord> AdvertisementRecords => _advertisementRecords;

        /// <summary>
        /// Holds no native resources, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }

        public Task<IService> GetServiceAsync(Guid id, CancellationToken cancellationToken = default(CancellationToken))
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Explicit implementation for the interface's read-only list signature. The public IList
        /// overload below serves calls made on TestDevice directly.
        /// </summary>
        Task<IReadOnlyList<IService>> IDevice.GetServicesAsync(CancellationToken cancellationToken)
        {
            throw new NotImplementedException();
        }

        public Task<IList<IService>> GetServicesAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            throw new NotImplementedException();
        }

        public Task<int> RequestMtuAsync(int requestValue)
        {
            throw new NotImplementedException();
        }

        public bool UpdateConnectionInterval(ConnectionInterval interval)
        {
            throw new NotImplementedException();
        }

        public Task<bool> UpdateRssiAsync()
        {
            throw new NotImplementedException();
        }
    }
}
