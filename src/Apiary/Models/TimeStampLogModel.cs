namespace Apiary.Models
{
    /// <summary>
    /// A time marker found in a device log, as Unix seconds.
    /// </summary>
    public class TimeStampLogModel
    {
        public int epoch { get; set; }
        public int sample { get; set; }
        public int previousSample { get; set; }
    }
}
