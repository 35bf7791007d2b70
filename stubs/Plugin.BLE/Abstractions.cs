// Stands in for Plugin.BLE's Abstractions namespace: the value types and enums the app uses.
namespace Plugin.BLE.Abstractions
{
    public enum DeviceState
    {
        Disconnected,
        Connecting,
        Connected,
        Limited
    }

    public enum AdvertisementRecordType
    {
        /// <summary>
        /// Only two of the library's record types are here; Plugin.BLE's enum names many more, such
        /// as Flags and ShortLocalName.
        /// </summary>
        CompleteLocalName = 0x09,
        ManufacturerSpecificData = 0xFF
    }

    public enum ConnectionInterval
    {
        Normal,
        High,
        Low
    }

    public enum CharacteristicWriteType
    {
        Default,
        WithResponse,
        WithoutResponse
    }

    [System.Flags]
    public enum CharacteristicPropertyType
    {
        Read = 2,
        WriteWithoutResponse = 4,
        Write = 8,
        Notify = 16
    }

    public class AdvertisementRecord
    {
        public AdvertisementRecord(AdvertisementRecordType type, byte[] data)
        {
            Type = type;
            Data = data;
        }

        public AdvertisementRecordType Type { get; }

        public byte[] Data { get; }
    }

    public struct ConnectParameters
    {
        public ConnectParameters(bool autoConnect, bool forceBleTransport)
        {
            AutoConnect = autoConnect;
            ForceBleTransport = forceBleTransport;
        }

        public bool AutoConnect { get; }

        public bool ForceBleTransport { get; }
    }
}
