using System;
using System.Linq;
using Plugin.BLE.Abstractions;
using Plugin.BLE.Abstractions.Contracts;

namespace Apiary.Models
{
    /// <summary>
    /// One sensor as its advertisement shows it. The manufacturer data holds: model, firmware
    /// major and minor, battery %, log sample count (2 bytes LE), logging period in minutes
    /// (2 bytes LE), a 3-byte id and a flag byte (bit 0 SubHub relayed, bit 1 battery saver).
    /// </summary>
    public class NorvoLorBaseModel
    {
        public IDevice BleDevice { get; set; }
        public Guid BleId { get; set; }
        public string Name { get; set; }
        public int Rssi { get; set; }
        public int Model { get; set; }
        public int MajorVersion { get; set; }
        public int MinorVersion { get; set; }
        public int Battery { get; set; }
        public int Sample { get; set; }
        /// <summary>
        /// Logging period in seconds.
        /// </summary>
        public int? SamplePeriod { get; set; }
        public string DeviceID { get; set; }
        public bool ViaSubHub { get; set; }
        public bool BatterySaver { get; set; }
        public bool Include { get; set; }
        public DateTime LastSeen { get; set; }
        public string HiveName { get; set; }
        public string HiveUUID { get; set; }
        public int? LastLocalUploadSample { get; set; }
        public DateTime? LastLocalUploadTime { get; set; }
        public int? remote_data_last_upload_timestamp { get; set; }
        public int? remote_last_received_sample { get; set; }
        public int? remote_last_uploaded_mobile_sample { get; set; }
        public int? remote_last_uploaded_mobile_sample_timestamp { get; set; }
        public int? remote_last_uploaded_cell_sample { get; set; }
        public int? remote_last_uploaded_cell_sample_timestamp { get; set; }
        public bool remote_data_stored { get; set; }

        /// <summary>
        /// Reads the advertisement of device; null gives an empty model for storage to fill.
        /// </summary>
        public NorvoLorBaseModel(IDevice device)
        {
            Include = true;
            if (device == null)
            {
                return;
            }
            BleDevice = device;
            BleId = device.Id;
            Name = device.Name;
            Rssi = device.Rssi;
            LastSeen = DateTime.UtcNow;
            var record = device.AdvertisementRecords.FirstOrDefault(r => r.Type == AdvertisementRecordType.ManufacturerSpecificData);
            if (record == null || record.Data.Length < 12)
            {
                return;
            }
            byte[] data = record.Data;
            Model = data[0];
            MajorVersion = data[1];
            MinorVersion = data[2];
            Battery = data[3];
            Sample = data[4] + (data[5] << 8);
            SamplePeriod = (data[6] + (data[7] << 8)) * 60;
            DeviceID = string.Format("{0:X2}:{1:X2}:{2:X2}", data[8], data[9], data[10]);
            ViaSubHub = (data[11] & 1) != 0;
            BatterySaver = (data[11] & 2) != 0;
        }

        public string Firmware
        {
            get { return MajorVersion + "." + MinorVersion.ToString("00"); }
        }
    }
}
