/*
 * Stores NorvoLor device records in the app's SQLite database and turns them back into
 * NorvoLorBaseModel views. Each method opens its own connection to StorageHelper.GetDbPath() and
 * closes it before it returns, so calls share no connection state. Rows are matched by device
 * Name. The names "NorvoLor" and "2NorvoLor" are rejected by AddOrUpdateDevice and GetCellDevice
 * and are left out of GetAll. The write path and the read paths create a missing table when they
 * need it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;
using Apiary.Models;


namespace Apiary.Storage
{
    public class NorvoLorDeviceStorageService
    {
        public NorvoLorDeviceStorageService() { }

        /// <summary>
        /// Add or update the device if it already exists
        /// </summary>
        /// <returns><c>true</c>, if device was added, <c>false</c> otherwise.</returns>
        /// <param name="deviceModel">Device model.</param>
        public bool AddOrUpdateDevice(NorvoLorBaseModel deviceModel)
        {
            // Names that are empty or exactly "NorvoLor" or "2NorvoLor" are never stored; the
            // method returns false for them and when the write itself failed.
            if (String.IsNullOrEmpty(deviceModel.Name) || deviceModel.Name.Equals("NorvoLor") || deviceModel.Name.Equals("2NorvoLor"))
                return false;
            
            var conn = new SQLiteConnection(StorageHelper.GetDbPath(), true);

            try
            {
                // The lookup is by exact Name, so Name works as the device key. One row per name
                // is kept by updating a match rather than inserting a second row.
                var currentDevice = conn.Table<NorvoLorDeviceStorageModel>().Where(s => s.Name.Equals(deviceModel.Name)).FirstOrDefault();
                if (currentDevice != null)
                {
                    var newModel = new NorvoLorDeviceStorageModel(deviceModel);
                    // Copying the stored Id makes Update overwrite the existing row. Without it,
                    // the new model's default Id would not point at that row.
                    newModel.Id = currentDevice.Id;
                    conn.Update(newModel);
                }
                else
                {
                    var newModel = new NorvoLorDeviceStorageModel(deviceModel);
                    conn.Insert(newModel);
                }
            }
            catch (Exception ex)
            {
                // When the table is missing it is created and the device is inserted into it.
                if (ex.Message.Contains("no such table"))
                {
                    // The table has only just been created, so the device cannot already be in it
                    // and a plain insert is enough.
                    conn.CreateTable<NorvoLorDeviceStorageModel>();
                    conn.Insert(new NorvoLorDeviceStorageModel(deviceModel));
                }
                else
                {
                    conn.Close();
                    return false;
                }
            }

            conn.Close();
            return true;
        }

        public NorvoLorBaseModel GetCellDevice(string name)
        {
            // The same name filter as AddOrUpdateDevice is applied, so these names give null
            // without touching the database.
            if (String.IsNullOrEmpty(name) || name.Equals("NorvoLor") || name.Equals("2NorvoLor"))
                return null;
            
            var conn = new SQLiteConnection(StorageHelper.GetDbPath(), true);
            // An empty column list from GetTableInfo means no table of that name exists yet, and
            // the model's table is created before it is queried.
            if (conn.GetTableInfo("NorvoLorDevices").Count == 0)
            {
                conn.CreateTable<NorvoLorDeviceStorageModel>();
            }

            var storageModel = conn.Table<NorvoLorDeviceStorageModel>().Where(s => s.Name.Equals(name)).FirstOrDefault();
            conn.Close();
            //if storageModel is null, no record was found for name - return null
            if (storageModel == null)
                return null;

            return convertToView(storageModel);
        }

        /// <summary>
        /// Returns all NorvoLor Devices
        /// </summary>
        /// <returns>The all.</returns>
        public IEnumerable<NorvoLorBaseModel> GetAll()
        {
            var conn = new SQLiteConnection(StorageHelper.GetDbPath(), true);
            List<NorvoLorBaseModel> baseModels = new List<NorvoLorBaseModel>();
            try
            {                
                var values = conn.Table<NorvoLorDeviceStorageModel>();

                // The query in values runs only when the loop enumerates it. Calling CreateTable
                // first means a missing table exists by then and the loop yields no rows.
                conn.CreateTable<NorvoLorDeviceStorageModel>();
                foreach (NorvoLorDeviceStorageModel norvoLorDeviceStorageModel in values)
                {
                    // Both names are tested on every row, so stored rows named "NorvoLor" or
                    // "2NorvoLor" never reach the returned list.
                    if (!norvoLorDeviceStorageModel.Name.Equals("NorvoLor") & !norvoLorDeviceStorageModel.Name.Equals("2NorvoLor"))
                        baseModels.Add(convertToView(norvoLorDeviceStorageModel));
                }
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("no such table"))
                {
                    conn.CreateTable<NorvoLorDeviceStorageModel>();
                }
            }
            conn.Close();
            return baseModels;
        }

        /// <summary>
        /// Deletes the device NorvoLorBaseModel 
        /// </summary>
        /// <param name="view">NorvoLorBaseModel</param>
        public void Delete(NorvoLorBaseModel view)
        {
            var conn = new SQLiteConnection(StorageHelper.GetDbPath(), true);
            // If no row has the view's name, nothing is deleted.
            var norvoLorDeviceStorageModel = conn.Table<NorvoLorDeviceStorageModel>().Where(s => s.Name.Equals(view.Name)).FirstOrDefault();
            if (norvoLorDeviceStorageModel != null)
                conn.Delete(norvoLorDeviceStorageModel);

            conn.Close();
        }

        /// <summary>
        /// Removes all NorvoLor Device records
        /// </summary>
        /// <returns><c>true</c>, if  table was deleted, <c>false</c> otherwise.</returns>
        public bool DeleteNorvoLorDeviceStorageModelTable()
        {
            var conn = new SQLiteConnection(StorageHelper.GetDbPath(), true);
            // All rows are cleared only when the table exists. The method returns true whether or
            // not anything was deleted.
            if (conn.GetTableInfo("NorvoLorDevices").Count != 0)
            {
                conn.DeleteAll<NorvoLorDeviceStorageModel>();
            }
            conn.Close();
            return true;
        }
        

        /// <summary>
        /// convert a NorvoLorDeviceStorageModel to NorvoLorBaseModel
        /// </summary>
        /// <returns>The view.</returns>
        /// <param name="model">Model.</param>
        private NorvoLorBaseModel convertToView(NorvoLorDeviceStorageModel model)
        {

            NorvoLorBaseModel baseModel = new NorvoLorBaseModel(null);
            baseModel.Rssi = model.Rssi;
            baseModel.Name = model.Name;
            baseModel.Model = model.Model;
            baseModel.MajorVersion = model.MajorVersion;
            baseModel.MinorVersion = model.MinorVersion;
            baseModel.Include = model.Include;
            baseModel.Sample = model.Sample;
            baseModel.BleId = model.BleID;
            baseModel.HiveName = model.HiveName;
            baseModel.HiveUUID = model.HiveUUID;
            // LastSeen is stored as an epoch value and is turned back into a UTC time here.
            baseModel.LastSeen = DataConversionHelper.GetUtcTimeFromEpoch(model.LastSeen);
            baseModel.remote_data_last_upload_timestamp = model.remote_data_last_upload_timestamp;
            baseModel.remote_last_received_sample = model.remote_last_received_sample;
            baseModel.remote_last_uploaded_mobile_sample = model.remote_last_uploaded_mobile_sample;
            baseModel.remote_last_uploaded_mobile_sample_timestamp = model.remote_last_uploaded_mobile_sample_timestamp;
            baseModel.remote_last_uploaded_cell_sample = model.remote_last_uploaded_cell_sample;
            baseModel.remote_last_uploaded_cell_sample_timestamp = model.remote_last_uploaded_cell_sample_timestamp;
            baseModel.remote_data_stored = model.remote_data_stored;



            // A stored zero means no local upload was recorded. The base model's value from its
            // constructor is then kept; for example, an epoch of 0 leaves LastLocalUploadTime
            // unset.
            if (model.LastLocalUploadEpoch != 0)
                baseModel.LastLocalUploadTime = DataConversionHelper.GetUtcTimeFromEpoch(model.LastLocalUploadEpoch);
            if (model.LastLocalUploadSample != 0)
                baseModel.LastLocalUploadSample = model.LastLocalUploadSample;

            return baseModel;
        }
    }
}
