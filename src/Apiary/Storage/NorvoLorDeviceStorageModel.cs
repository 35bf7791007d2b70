/*
 * Maps a device model into a SQLite-net table row so the device's settings and upload progress can
 * be persisted. The copy constructor takes each value from a NorvoLorBaseModel, turning DateTime
 * values into integer Unix times through DataConversionHelper. Nullable upload markers are copied
 * only when set.
 */
using System;
using Apiary.Models;
using SQLite;
namespace Apiary.Storage
{

    /// <summary>
    /// Rows live in the NorvoLorDevices table; SQLite-net builds the schema from the attributes on
    /// these properties.
    /// </summary>
    [Table("NorvoLorDevices")]
    public class NorvoLorDeviceStorageModel
    {
        /// <summary>
        /// Stored in the "_id" column; SQLite fills it on insert, so the copy constructor leaves it
        /// at 0.
        /// </summary>
        [PrimaryKey, AutoIncrement, Column("_id")]
        public int Id { get; set; }

        public int Rssi { get; set; }

        /// <summary>
        /// The Unique constraint means inserting a second row with an existing Name fails at the
        /// database, so updates must target the existing row.
        /// </summary>
        [MaxLength(20), Unique]
        public string Name { get; set; }

        public string HiveName { get; set; }
        public string HiveUUID { get; set; }
        public int Model { get; set; }
        public int MajorVersion { get; set; }
        public int MinorVersion { get; set; }
        /// <summary>
        /// Integer Unix time, converted from the model's DateTime in the copy constructor.
        /// </summary>
        public int LastSeen { get; set; }
        public bool Include { get; set; }
        public bool SeenRecently { get; set; }
        public int Sample { get; set; }
        public Guid BleID { get; set; }
        public int LastLocalUploadEpoch { get; set; }
        public int LastLocalUploadSample { get; set; }
        /// <summary>
        /// Nullable so "never uploaded" stays distinct from a real value of 0.
        /// </summary>
        public int? remote_data_last_upload_timestamp { get; set; }
        public int? remote_last_received_sample { get; set; }
        public int? remote_last_uploaded_mobile_sample { get; set; }
        public int? remote_last_uploaded_mobile_sample_timestamp { get; set; }
        public int? remote_last_uploaded_cell_sample { get; set; }
        public int? remote_last_uploaded_cell_sample_timestamp { get; set; }
        public bool remote_data_stored { get; set; }

        /// <summary>
        /// SQLite-net needs a parameterless constructor to create rows when reading from the table.
        /// </summary>
        public NorvoLorDeviceStorageModel()
        {
        }

        public NorvoLorDeviceStorageModel(NorvoLorBaseModel deviceModel)
        {
            Rssi = deviceModel.Rssi;
            Name = deviceModel.Name;
            Model = deviceModel.Model;
            MajorVersion = deviceModel.MajorVersion;
            MinorVersion = deviceModel.MinorVersion;
            Include = deviceModel.Include;
            Sample = deviceModel.Sample;
            BleID = deviceModel.BleId;
            HiveName = deviceModel.HiveName;
            HiveUUID = deviceModel.HiveUUID;
            LastSeen = DataConversionHelper.ConvertDateTime2Unix(deviceModel.LastSeen);
            // When the model has no local upload sample, this field keeps its default of 0 rather
            // than null.
            if(deviceModel.LastLocalUploadSample != null)
            {
                LastLocalUploadSample = (int)deviceModel.LastLocalUploadSample;
            }
            if(deviceModel.LastLocalUploadTime != null)
            {
                // Stored as an integer Unix time; left at 0 when the model has no upload time.
                LastLocalUploadEpoch = DataConversionHelper.ConvertDateTime2Unix((DateTime)deviceModel.LastLocalUploadTime);
            }
            // The target is nullable and starts as null, so skipping a null source gives the same
            // result as a direct copy.
            if(deviceModel.remote_data_last_upload_timestamp != null)
            {
                remote_data_last_upload_timestamp = deviceModel.remote_data_last_upload_timestamp;
            }
            if(deviceModel.remote_last_received_sample != null)
            {
                remote_last_received_sample = deviceModel.remote_last_received_sample;
            }
            if (deviceModel.remote_last_uploaded_mobile_sample != null)
            {
                remote_last_uploaded_mobile_sample = deviceModel.remote_last_uploaded_mobile_sample;
            }
            if (deviceModel.remote_last_uploaded_mobile_sample_timestamp != null)
            {
                remote_last_uploaded_mobile_sample_timestamp = deviceModel.remote_last_uploaded_mobile_sample_timestamp;
            }
            if (deviceModel.remote_last_uploaded_cell_sample != null)
            {
                remote_last_uploaded_cell_sample = deviceModel.remote_last_uploaded_cell_sample;
            }
            if (deviceModel.remote_last_uploaded_cell_sample_timestamp != null)
            {
                remote_last_uploaded_cell_sample_timestamp = deviceModel.remote_last_uploaded_cell_sample_timestamp;
            }
            remote_data_stored = deviceModel.remote_data_stored;
        }
    }
}
