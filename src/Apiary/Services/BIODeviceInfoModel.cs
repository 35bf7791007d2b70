using System;

namespace Apiary.Services
{
    /// <summary>
    /// Device info response from the server; DataRetrievedTime is stamped in UTC at
    /// construction, so deserialized copies carry the time they were fetched.
    /// </summary>
    public class BIODeviceInfoModel
    {
        public BIODeviceInfoModel()
        {
            DataRetrievedTime = DateTime.UtcNow;
        }

        public DateTime DataRetrievedTime { get; set; }

        public int code { get; set; }

        public string message { get; set; }

        public Payload payload { get; set; }

        /// <summary>
        /// The device as the service knows it. The snake case names match the JSON keys.
        /// </summary>
        public class Payload
        {
            public string uuid { get; set; }
            public string hive_uuid { get; set; }
            public string hive_name { get; set; }
        }
    }
}
