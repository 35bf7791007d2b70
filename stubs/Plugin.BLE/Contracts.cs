// Stands in for Plugin.BLE's Abstractions.Contracts interfaces, with the members the app calls.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Plugin.BLE.Abstractions.EventArgs;

namespace Plugin.BLE.Abstractions.Contracts
{
    /// <summary>
    /// Only Adapter is here; the library's IBluetoothLE also offers State, IsOn, IsAvailable and a
    /// StateChanged event.
    /// </summary>
    public interface IBluetoothLE
    {
        IAdapter Adapter { get; }
    }

    /// <summary>
    /// The library's IAdapter also has scan settings such as ScanTimeout and ScanMode, plus
    /// IsScanning and more events; only these members are here.
    /// </summary>
    public interface IAdapter
    {
        event EventHandler<DeviceEventArgs> DeviceAdvertised;
        event EventHandler<DeviceEventArgs> DeviceDiscovered;
        event EventHandler<DeviceEventArgs> DeviceDisconnected;
        event EventHandler<DeviceErrorEventArgs> DeviceConnectionLost;

        IReadOnlyList<IDevice> ConnectedDevices { get; }

        Task StartScanningForDevicesAsync(CancellationToken cancellationToken = default(CancellationToken));
        Task StopScanningForDevicesAsync();
        Task ConnectToDeviceAsync(IDevice device, ConnectParameters connectParameters = default(ConnectParameters), CancellationToken cancellationToken = default(CancellationToken));
        Task<IDevice> ConnectToKnownDeviceAsync(Guid deviceGuid, ConnectParameters connectParameters = default(ConnectParameters), CancellationToken cancellationToken = default(CancellationToken));
        Task DisconnectDeviceAsync(IDevice device);
    }

    public interface IDevice : IDisposable
    {
        Guid Id { get; }
        string Name { get; }
        int Rssi { get; }
        object NativeDevice { get; }
        DeviceState State { get; }
        IList<AdvertisementRecord> AdvertisementRecords { get; }

        Task<IService> GetServiceAsync(Guid id, CancellationToken cancellationToken = default(CancellationToken));
        Task<IReadOnlyList<IService>> GetServicesAsync(CancellationToken cancellationToken = default(CancellationToken));
        Task<int> RequestMtuAsync(int requestValue);
        bool UpdateConnectionInterval(ConnectionInterval interval);
        Task<bool> UpdateRssiAsync();
    }

    public interface IService
    {
        Guid Id { get; }

        Task<ICharacteristic> GetCharacteristicAsync(Guid id);
        Task<IReadOnlyList<ICharacteristic>> GetCharacteristicsAsync();
    }

    public interface ICharacteristic
    {
        event EventHandler<CharacteristicUpdatedEventArgs> ValueUpdated;

        Guid Id { get; }
        byte[] Value { get; }
        CharacteristicPropertyType Properties { get; }
        CharacteristicWriteType WriteType { get; set; }

        Task<bool> WriteAsync(byte[] data, CancellationToken cancellationToken = default(CancellationToken));
        Task StartUpdatesAsync();
        Task StopUpdatesAsync();
    }
}
