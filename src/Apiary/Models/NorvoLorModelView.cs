/*
 * The constructor parses the advertisement through NorvoLorBaseModel and copies its fields,
 * casting the model byte to ModelType and folding major and minor into one double.
 */
using Plugin.BLE.Abstractions.Contracts;

namespace Apiary.Models
{
    /// <summary>
    /// The sensor a Bluetooth service talks to; read from its advertisement and updated from its
    /// status packet.
    /// </summary>
    public class NorvoLorModelView
    {
        /// <summary>
        /// Values are the advertised model bytes; casting a byte not listed keeps the number with
        /// no name.
        /// </summary>
        public enum ModelType
        {
            Temp = 41,
            Temp_And_Humidity = 42,
            Scale = 43,
            T2_SM = 47,
            W2 = 49,
            WH = 52,
            TH2_SM = 56,
            WPLUS = 57,
            DIY = 58
        }

        public IDevice BleDevice { get; set; }
        public string Name { get; set; }
        public ModelType Model { get; set; }
        public string DeviceModel { get; set; }
        public int MajorVersion { get; set; }
        public double FirmwareVersion { get; set; }
        public int Sample { get; set; }
        /// <summary>
        /// Logging period in seconds.
        /// </summary>
        public int? SamplePeriod { get; set; }

        public NorvoLorModelView(IDevice bleDevice, string name)
        {
            BleDevice = bleDevice;
            Name = name;
            // With a null device or a short advertisement the parse leaves zeros, so Model becomes
            // 0 and SamplePeriod stays null.
            var advertised = new NorvoLorBaseModel(bleDevice);
            Model = (ModelType)advertised.Model;
            DeviceModel = advertised.Model.ToString();
            MajorVersion = advertised.MajorVersion;
            // Major 5 and minor 14 give 5 + 14 / 100.0 = 5.14, the form of the FirmwareVersions
            // constants.
            FirmwareVersion = advertised.MajorVersion + advertised.MinorVersion / 100.0;
            Sample = advertised.Sample;
            SamplePeriod = advertised.SamplePeriod;
        }
    }
}
