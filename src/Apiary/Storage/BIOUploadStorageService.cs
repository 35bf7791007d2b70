using System;
using System.Collections.Generic;
using System.Linq;
using SQLite;
using Apiary.Models;
using Newtonsoft.Json;
using System.Threading.Tasks;
using Apiary.Services;

namespace Apiary.Storage
{
    /// <summary>
    /// Each row is one queued upload whose body is already JSON.
    /// </summary>
    [Table("BIOPendingUpload")]
    public class BIOUploadStorageModel
    {
        /// <summary>
        /// The key is auto-incremented, and the copy constructor leaves Id unset so that each
        /// insert gets a new key.
        /// </summary>
        [PrimaryKey, AutoIncrement, Column("_id")]
        public int Id { get; set; }

        public string Name { get; set; }

        public int RetrievalTime { get; set; }

        public string UploadJSON { get; set; }

        public BIOUploadStorageModel() { }

        public BIOUploadStorageModel(BIOUploadStorageModel log)
        {
            this.Name = log.Name;
            this.RetrievalTime = log.RetrievalTime;
            this.UploadJSON = log.UploadJSON;
        }

    }

    public class BIOUploadStorageService
    {


        public BIOUploadStorageService()
        { }

        public bool AddDataLog(BIOUploadStorageModel dataLog)
        {
            // Logs without a name are refused and nothing is queued for them.
            if (String.IsNullOrEmpty(dataLog.Name))
                return false;
            var conn = new SQLiteConnection(StorageHelper.GetDbPath(), true);

            if (conn.Table<BIOUploadStorageModel>() == null)
            {
                conn.CreateTable<BIOUploadStorageModel>();
            }
            try
            {
                var newModel = new BIOUploadStorageModel(dataLog);
                conn.Insert(newModel);
            }
            catch (Exception ex)
            {
                // When the table is missing it is created and this log is inserted into it; any
                // other failure returns false.
                if (ex.Message.Contains("no such table"))
                {
                    conn.CreateTable<BIOUploadStorageModel>();
                    conn.Insert(new BIOUploadStorageModel(dataLog));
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

        /// <summary>
        /// Returns all pending upload logs
        /// </summary>
        /// <returns>The all.</returns>
        public IEnumerable<BIOUploadStorageModel> GetAllLogs()
        {
            var conn = new SQLiteConnection(StorageHelper.GetDbPath(), true);
            List<BIOUploadStorageModel> logs = new List<BIOUploadStorageModel>();
            try
            {
                var values = conn.Table<BIOUploadStorageModel>();

                // The table is created before enumeration, so a fresh database gives an empty list
                // instead of an exception.
                conn.CreateTable<BIOUploadStorageModel>();
                foreach (BIOUploadStorageModel log in values)
                {
                    logs.Add(log);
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
            return logs;
        }

        /// <summary>
        /// Removes all pending upload records
        /// </summary>
        /// <returns><c>true</c>, if  table was deleted, <c>false</c> otherwise.</returns>
        public bool DeleteBIOUploadTable()
        {
            var conn = new SQLiteConnection(StorageHelper.GetDbPath(), true);
            if (conn.Table<BIOUploadStorageModel>() != null)
            {
                conn.DeleteAll<BIOUploadStorageModel>();
            }
            conn.Close();
            return true;
        }

        public async Task<bool> UploadToMBM()
        {
            BIODataService bioDataService = new BIODataService();

            // The queue is read once here, so logs added while the upload is running are not sent,
            // and are kept by the delete below.
            IEnumerable<BIOUploadStorageModel> pendingLogs = GetAllLogs();

            //Set a return value that can be used if any of the uploads fail
            bool allSentOK = true;

            await Task.Run(async () =>
            {


                //Post each log in the local database
                foreach (BIOUploadStorageModel log in pendingLogs)
                {
                    string json = log.UploadJSON;


                    Tuple<BIOResponseModel<object>, string> result =  await bioDataService.PostBIOAsyncRemote(json);

                    // Only 200 and 201 count as success; any other code keeps the whole queue.
                    if (result.Item1.code == 200 || result.Item1.code == 201)
                    {
                        Console.WriteLine("Sent JSON OK - " + log.Name + "  " + log.Id.ToString());
                    }
                    else
                        allSentOK = false; //Set Return Flag so DB is not deleted.


                }
            });

     

            //if all sent, delete local database.
            if (allSentOK)
            { 
                // The logs read above are deleted only when every post succeeded; an empty queue
                // also counts as all sent.
                var conn = new SQLiteConnection(StorageHelper.GetDbPath(), true);
                foreach (BIOUploadStorageModel log in pendingLogs)
                {
                    conn.Delete(log);
                }
                conn.Close();

                Console.WriteLine("all sent OK, json database deleted.");


            }

            return allSentOK;

        }

        public async Task<bool> UploadOneRecordToMBM (string jsonToSend)
        {
            BIODataService bioDataService = new BIODataService();

            //Set a return value that can be used if any of the uploads fail
            bool allSentOK = true;

            await Task.Run(async () =>
            {


                    // The JSON is posted directly and is never queued, so if it fails it is only
                    // written to the console.
                    Tuple<BIOResponseModel<object>, string> result = await bioDataService.PostBIOAsyncRemote(jsonToSend);

                    // As with the queued upload, only 200 and 201 count as success.
                    if ((result.Item1.code == 200 || result.Item1.code == 201))
                    {
                        Console.WriteLine("Sent JSON OK - ");
                    }
                    else
                    {
                        Console.WriteLine(jsonToSend);

                        allSentOK = false; //Set Return Flag
                    }


            });



            return allSentOK;

        }
    }
}
