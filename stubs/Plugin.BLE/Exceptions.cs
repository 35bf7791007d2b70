// Stands in for Plugin.BLE's Abstractions.Exceptions: the error a failed connection raises.
using System;

namespace Plugin.BLE.Abstractions.Exceptions
{
    public class DeviceConnectionException : Exception
    {
        public DeviceConnectionException(Guid deviceId, string deviceName, string message) : base(message)
        {
            DeviceId = deviceId;
            DeviceName = deviceName;
        }

        public Guid DeviceId { get; }

        public string DeviceName { get; }
    }
}
