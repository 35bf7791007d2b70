/*
 * Holds a response code, message and list of device payloads, stamped with the UTC time the object
 * was constructed.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using SQLite;
using Xamarin.Essentials;

namespace Apiary.Services
{  
    public class BIODeviceInventoryModel
    {
        public BIODeviceInventoryModel()
        {
            DataRetrievedTime = DateTime.UtcNow;
        }


        public DateTime DataRetrievedTime { get; set; } 

        public int code { get; set; }

        public string message { get; set; }

        public List<BIODeviceInfoModel.Payload> payload { get; set; }
    }
}
