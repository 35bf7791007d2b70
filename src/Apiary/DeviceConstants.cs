namespace Apiary
{
    public static class DeviceConstants
    {
        /// <summary>
        /// Seconds in one logging hour of the 41, 42 and 43 sensors.
        /// </summary>
        public const int True_414243_HourlyRate = 3600;
    }
}
