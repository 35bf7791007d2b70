using System;

namespace Apiary.Models
{
    /// <summary>
    /// One logged reading of a sensor. Temperature is in degrees F; weights are the scale's, per load cell.
    /// </summary>
    public class NorvoLorLogReading
    {
        public string UUID { get; set; }
        public string Model { get; set; }
        public int Unix_Time { get; set; }
        public int loggingPeriod { get; set; }
        public int Sample { get; set; }
        public int Signal { get; set; }
        public int Battery { get; set; }
        public bool Metric { get; set; }
        public double Temperature { get; set; }
        public int Humidity { get; set; }
        public double Weight { get; set; }
        public double WeightL { get; set; }
        public double WeightLRaw { get; set; }
        public double WeightR { get; set; }
        public double WeightRRaw { get; set; }
        public double WeightL2 { get; set; }
        public double WeightR2 { get; set; }

        public NorvoLorLogReading()
        {
        }

        /// <summary>
        /// Reads one 30-byte hub record: sensor id (3 bytes), model, Unix time (4 LE), sample (2 LE), RSSI,
        /// then the sensor's own reading: battery, temperature (2 LE), humidity and the scale's weights
        /// (2 LE each, hundredths offset by 32767). A short record reads as if zero-filled.
        /// </summary>
        public NorvoLorLogReading(byte[] record)
        {
            byte[] data = new byte[30];
            Array.Copy(record, data, Math.Min(record.Length, data.Length));
            int model = data[3];
            int temperature = data[12] + (data[13] << 8);

            UUID = string.Format("{0:X2}:{1:X2}:{2:X2}", data[0], data[1], data[2]);
            Model = model.ToString();
            Unix_Time = BitConverter.ToInt32(data, 4);
            Sample = data[8] + (data[9] << 8);
            Signal = (sbyte)data[10];
            Battery = data[11];
            Humidity = data[14];
            if (model == 41)
            {
                Temperature = (temperature / Math.Pow(2, 16) * 165 - 40) * 9 / 5 + 32;
            }
            else if (model == 42 || model == 43)
            {
                Temperature = -49.0 + 315.0 * (temperature / (Math.Pow(2, 16) - 1.0));
            }
            else
            {
                Temperature = (temperature / 100.0 - 50) * 9 / 5 + 32;
            }
            if (model == 43)
            {
                WeightL = HubWeight(data, 15);
                WeightR = HubWeight(data, 17);
            }
            else if (model == 49 || model == 57 || model == 58)
            {
                WeightR = HubWeight(data, 15);
                WeightL = HubWeight(data, 17);
                WeightR2 = HubWeight(data, 19);
                WeightL2 = HubWeight(data, 21);
            }
            WeightLRaw = WeightL;
            WeightRRaw = WeightR;
            Weight = model == 57 ? WeightL + WeightR : WeightL + WeightR + WeightL2 + WeightR2;
        }

        private static double HubWeight(byte[] data, int at)
        {
            return (data[at] + (data[at + 1] << 8) - 32767) / 100.0;
        }
    }
}
