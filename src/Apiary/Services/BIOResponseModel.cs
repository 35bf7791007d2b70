using System;

namespace Apiary.Services
{
    /// <summary>
    /// Generic response of the service. The lower case names match the JSON keys.
    /// </summary>
    public class BIOResponseModel<T>
    {
        public int code { get; set; }

        public string message { get; set; }

        public T payload { get; set; }
    }
}
