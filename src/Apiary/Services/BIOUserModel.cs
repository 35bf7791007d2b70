/*
 * Holds one user's account details. The flags and the trial timestamp are nullable, so a missing
 * value stays distinct from false or zero.
 */
using System;
using System.Net.Http;
using Xamarin.Essentials;
using Plugin.BLE;
using Newtonsoft.Json;
using Apiary.Models;

namespace Apiary.Services
{
    public class BIOUserModel
    {
        public BIOUserModel()
        {
            // The time is taken in UTC when the object is built, so it records creation rather
            // than the moment its fields were filled.
            DataRetrievedTime = DateTime.UtcNow;
        }

        public DateTime DataRetrievedTime { get; set; }

        public string uuid { get; set; }
        public string username { get; set; }
        public string first_name { get; set; }
        public string last_name { get; set; }
        public bool? is_premium { get; set; }
        public int? apiary_app_trial_end_timestamp { get; set; }
        public bool? is_allowed_to_user_apiary_app { get; set; }
        public string id { get; set; }
    }
}
