// Stands in for a NorvoLor sensor's or hub's firmware: its advertisement, GATT table, log flash and command protocol.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;
using Plugin.BLE.Abstractions.Contracts;

namespace Plugin.BLE
{
    /// <summary>
    /// One logged reading: temperature in degrees C, humidity in %, weights (scale models) in the unit the scale shows.
    /// </summary>
    public class Reading
    {
        public DateTime Time { get; set; }
        public double Temperature { get; set; }
        public int Humidity { get; set; }
        public double WeightL { get; set; }
        public double WeightR { get; set; }
        public double WeightL2 { get; set; }
        public double WeightR2 { get; set; }
    }

    /// <summary>
    /// A reading a hub stored for another sensor, which it heard by its id.
    /// </summary>
    public class HubRecord : Reading
    {
        public string Sensor { get; set; }
        public int Model { get; set; }
        public int Battery { get; set; }
        public int Rssi { get; set; }
    }

    public class Peripheral
    {
        private static readonly Guid DataService = Guid.Parse("55b4ad7e-e800-45ef-b665-c08546759350");
        private static readonly Guid CommandChar = Guid.Parse("5ad64911-2220-4134-aff0-bdeb4e0d44cd");
        private static readonly Guid LogService = Guid.Parse("de9ac80b-d7a7-4a31-8524-47473b381a7e");
        private static readonly Guid LogChar = Guid.Parse("c731f4b3-98d2-4e0a-8882-ac47eee4748b");
        private static readonly Guid OtaService = Guid.Parse("1d14d6ee-fd63-4fa1-bfa4-8f47b42119f0");
        private static readonly Guid OtaControlChar = Guid.Parse("f7bf3564-fb6d-4e53-88a4-5e37e0326063");
        private static readonly Guid OtaDataChar = Guid.Parse("984227f3-34fc-4045-a5d0-2c581f81a153");
        private static readonly Guid SetupService = Guid.Parse("a5aeb605-90ed-4294-b96f-01c34a32b1ba");
        private static readonly Guid SetupInfoChar = Guid.Parse("aaaeb605-90ed-4294-b96f-01c34a32b1ba");
        private static readonly Guid SerialService = Guid.Parse("4880c12c-fdcb-4077-8920-a450d7f9b907");
        private static readonly Guid SerialChar = Guid.Parse("fec26ec4-6d71-4442-9f81-55bc21d658d6");

        // First firmware of each model whose log is circular: its status tells the log's capacity.
        private static readonly Dictionary<int, double> CircularLogFirmware = new Dictionary<int, double>
        {
            { 47, 5.00 }, { 49, 3.00 }, { 52, 1.10 }, { 56, 5.00 }, { 57, 1.00 }, { 58, 1.00 }
        };
        private const int LogCapacity = 16000;

        private List<byte[]> _flash;
        private int _readPointer;
        private bool _otaRequested;
        private List<byte> _image;
        private bool _imageComplete;
        private bool _rebootRequested;

        public string Name { get; set; }
        public string Id { get; set; }
        public int Model { get; set; }
        public string Firmware { get; set; }
        public int Battery { get; set; }
        /// <summary>
        /// Logging period in minutes.
        /// </summary>
        public int Period { get; set; }
        public int Rssi { get; set; } = -60;
        public bool SubHub { get; set; }
        public bool BatterySaver { get; set; }
        /// <summary>
        /// Running its boot loader, waiting for a firmware image.
        /// </summary>
        public bool Ota { get; set; }
        /// <summary>
        /// Ends the link itself when a command reboots it (into its boot loader, or into a received image), as the
        /// hardware does; otherwise it reboots when the phone closes the link.
        /// </summary>
        public bool DropsLinkOnReboot { get; set; }
        public List<Reading> Log { get; set; } = new List<Reading>();
        public List<HubRecord> Records { get; set; } = new List<HubRecord>();

        [JsonIgnore]
        public bool PoweredOn { get; set; } = true;
        [JsonIgnore]
        public bool InRange { get; set; } = true;
        [JsonIgnore]
        public bool Logging { get; private set; } = true;
        [JsonIgnore]
        public int ClockOffset { get; private set; }
        [JsonIgnore]
        public int AdvertisingInterval { get; private set; } = 8000;
        [JsonIgnore]
        public int CellWakes { get; private set; }
        /// <summary>
        /// Number of records in the log flash (readings and the markers between them).
        /// </summary>
        [JsonIgnore]
        public int Sample => IsHub ? Records.Count : _flash.Count;

        internal Android.Device Link { get; set; }

        internal Guid Guid => Guid.Parse("00000000-0000-0000-0000-000000" + Id.Replace(":", ""));

        internal string AdvertisedName => !Ota ? Name : Model == 49 ? "OTAW2" : Model == 52 ? "OTAWH" : "OTA";

        private bool IsHub => Model == 44 || Model == 46 || Model == 50;

        private int Major => int.Parse(Firmware.Split('.')[0]);

        private int Minor => int.Parse(Firmware.Split('.')[1]);

        private double Version => double.Parse(Firmware, CultureInfo.InvariantCulture);

        // Bytes per log record: 41/42/43 keep 8, the 47 and 56 (and early 49) 4, the others 16.
        private int RecordSize => Model < 44 ? 8 : Model == 47 || Model == 56 || (Model == 49 && Version < 0.26) ? 4 : 16;

        /// <summary>
        /// Manufacturer data as the app's NorvoLorBaseModel reads it; a boot loader sends zeros.
        /// </summary>
        internal byte[] Advertisement()
        {
            var data = new byte[12];
            if (Ota)
            {
                return data;
            }
            byte[] id = IdBytes(Id);
            data[0] = (byte)Model;
            data[1] = (byte)Major;
            data[2] = (byte)Minor;
            data[3] = (byte)Battery;
            data[4] = (byte)Sample;
            data[5] = (byte)(Sample >> 8);
            data[6] = (byte)Period;
            data[7] = (byte)(Period >> 8);
            Array.Copy(id, 0, data, 8, 3);
            data[11] = (byte)((SubHub ? 1 : 0) | (BatterySaver ? 2 : 0));
            return data;
        }

        internal Dictionary<Guid, Guid[]> Gatt()
        {
            if (Ota)
            {
                return new Dictionary<Guid, Guid[]> { { OtaService, new[] { OtaControlChar, OtaDataChar } } };
            }
            if (IsHub)
            {
                return new Dictionary<Guid, Guid[]> { { SetupService, new[] { SetupInfoChar } }, { SerialService, new[] { SerialChar } } };
            }
            return new Dictionary<Guid, Guid[]>
            {
                { DataService, new[] { CommandChar } }, { LogService, new[] { LogChar } }, { OtaService, new[] { OtaControlChar } }
            };
        }

        /// <summary>
        /// Writes the readings of the file into the log flash, as the firmware would have logged them.
        /// </summary>
        internal void Format()
        {
            _flash = new List<byte[]>();
            int rate = Period * 60;
            if (RecordSize != 16)
            {
                _flash.Add(Marker(223, rate));
            }
            int? expected = null;
            int sinceMark = 0;
            foreach (Reading reading in Log)
            {
                int time = Unix(reading.Time);
                // A time mark wherever the reading is not where the log's timing puts it.
                if (expected != time)
                {
                    if (RecordSize == 16)
                    {
                        var init = Marker(235, rate);
                        BitConverter.GetBytes(time).CopyTo(init, 4);
                        init[10] = (byte)AdvertisingInterval;
                        init[11] = (byte)(AdvertisingInterval >> 8);
                        _flash.Add(init);
                    }
                    else if (RecordSize == 4)
                    {
                        _flash.Add(new byte[] { 221, 0, (byte)(time >> 16), (byte)(time >> 24) });
                        _flash.Add(new byte[] { 222, 0, (byte)time, (byte)(time >> 8) });
                    }
                    else
                    {
                        _flash.Add(new byte[] { 222, (byte)(time >> 24), (byte)(time >> 16), (byte)(time >> 8), (byte)time, 0, 0, 0 });
                    }
                    sinceMark = 0;
                }
                if (Model == 49 && RecordSize == 4)
                {
                    _flash.Add(Weight(232, reading.WeightR));
                    _flash.Add(Weight(231, reading.WeightL));
                    _flash.Add(Weight(233, reading.WeightL2));
                    _flash.Add(Weight(234, reading.WeightR2));
                }
                _flash.Add(Entry(Model, reading, Battery, RecordSize));
                sinceMark++;
                // After a time mark the 47 family takes a second reading 5 s later, then one per period.
                expected = time + (RecordSize != 8 && sinceMark == 1 ? 5 : rate);
            }
        }

        /// <summary>
        /// One reading as the model stores it: battery, temperature (2 bytes LE), humidity, then the scale's
        /// weights (2 bytes LE each, hundredths offset by 32767).
        /// </summary>
        internal static byte[] Entry(int model, Reading reading, int battery, int size)
        {
            var entry = new byte[size];
            double fahrenheit = reading.Temperature * 9 / 5 + 32;
            int raw = model == 41 ? (int)Math.Round((reading.Temperature + 40) / 165 * 65536)
                : model == 42 || model == 43 ? (int)Math.Round((fahrenheit + 49) / 315 * 65535)
                : (int)Math.Round((reading.Temperature + 50) * 100);
            entry[0] = (byte)battery;
            entry[1] = (byte)raw;
            entry[2] = (byte)(raw >> 8);
            entry[3] = (byte)reading.Humidity;
            if (model == 43)
            {
                PutWeight(entry, 4, reading.WeightL);
                PutWeight(entry, 6, reading.WeightR);
            }
            if (size == 16 && (model == 49 || model == 57 || model == 58))
            {
                PutWeight(entry, 4, reading.WeightR);
                PutWeight(entry, 6, reading.WeightL);
                PutWeight(entry, 8, reading.WeightR2);
                PutWeight(entry, 10, reading.WeightL2);
            }
            return entry;
        }

        /// <summary>
        /// A write from the phone to one of the peripheral's characteristics.
        /// </summary>
        internal void Receive(Guid characteristic, byte[] data)
        {
            if (characteristic == CommandChar)
            {
                Command(data);
            }
            else if (characteristic == OtaControlChar)
            {
                if (data[0] == 0 && !Ota)
                {
                    _otaRequested = true;
                }
                else if (data[0] == 0)
                {
                    _image = new List<byte>();
                    _imageComplete = false;
                }
                else if (data[0] == 3 && _image != null && _image.Count >= 3)
                {
                    _imageComplete = true;
                }
                if (DropsLinkOnReboot && (_otaRequested || _imageComplete))
                {
                    Drop("Device rebooting");
                }
            }
            else if (characteristic == OtaDataChar)
            {
                _image?.AddRange(data);
            }
            else if (characteristic == SetupInfoChar && data[0] == 'q')
            {
                _rebootRequested = true;
            }
            else if (characteristic == SerialChar && data[0] == 162)
            {
                SendHubLog((data[1] << 24) + (data[2] << 16) + (data[3] << 8) + data[4]);
            }
        }

        private void Command(byte[] data)
        {
            switch ((char)data[0])
            {
                case 'V':
                    Link.Notify(LogChar, Status());
                    break;
                case 's':
                    Logging = false;
                    break;
                case 'g':
                    ClockOffset = (data[1] << 24) + (data[2] << 16) + (data[3] << 8) + data[4] - Unix(DateTime.UtcNow);
                    Logging = true;
                    break;
                case 'r':
                    int address = data[1] + (data[2] << 8) + (data[3] << 16);
                    _readPointer = RecordSize == 8 ? address / 8 : address;
                    break;
                case 'R':
                    int count = data[1] + (data[2] << 8);
                    SendLog(_readPointer, RecordSize == 8 ? count * 2 : count);
                    break;
                case 'A':
                    AdvertisingInterval = data[1] + (data[2] << 8);
                    break;
                case 'P':
                    int period = (data[1] + (data[2] << 8)) / 60;
                    if (period != Period)
                    {
                        Period = period;
                        Console.WriteLine("radio: " + Name + " logs every " + Period + " minutes");
                    }
                    break;
                case 'i':
                    Log.Clear();
                    _flash.Clear();
                    Console.WriteLine("radio: " + Name + " log cleared");
                    break;
                case 'X':
                    PoweredOn = false;
                    Console.WriteLine("radio: " + Name + " powered off");
                    Drop("Device powered off");
                    break;
                case (char)0x88:
                    if (data[1] == 0x94)
                    {
                        BatterySaver = data[2] == 2;
                        Console.WriteLine("radio: " + Name + " battery saver " + (BatterySaver ? "on" : "off"));
                    }
                    break;
            }
        }

        /// <summary>
        /// Status packet: 1, log capacity (circular log firmware) or firmware major and minor, the command, the clock
        /// (big-endian), battery (0..255), then the logging period in seconds at 18..19 (17..18 on 41/42 before 2.0).
        /// </summary>
        private byte[] Status()
        {
            var status = new byte[20];
            int clock = Unix(DateTime.UtcNow) + ClockOffset;
            int rate = Period * 60;
            int rateAt = Model < 43 && Major < 2 ? 17 : 18;
            bool circular = CircularLogFirmware.TryGetValue(Model, out double first) && Version >= first;
            status[0] = 1;
            status[1] = (byte)(circular ? LogCapacity : Major);
            status[2] = (byte)(circular ? LogCapacity >> 8 : Minor);
            status[3] = (byte)'V';
            status[5] = (byte)(clock >> 24);
            status[6] = (byte)(clock >> 16);
            status[7] = (byte)(clock >> 8);
            status[8] = (byte)clock;
            status[9] = (byte)(Battery * 255 / 100);
            status[11] = (byte)Major;
            status[rateAt] = (byte)rate;
            status[rateAt + 1] = (byte)(rate >> 8);
            return status;
        }

        /// <summary>
        /// Log packets: 5 (6 for the last), index of the first record (3 bytes LE), then 16 bytes of records;
        /// past the end of the log the flash reads 0xFF.
        /// </summary>
        private void SendLog(int start, int records)
        {
            int perPacket = 16 / RecordSize;
            int end = Math.Min(_flash.Count, start + records);
            int index = Math.Min(start, end);
            do
            {
                int n = Math.Min(perPacket, end - index);
                var packet = Enumerable.Repeat((byte)0xFF, 20).ToArray();
                packet[0] = (byte)(index + n >= end ? 6 : 5);
                packet[1] = (byte)index;
                packet[2] = (byte)(index >> 8);
                packet[3] = (byte)(index >> 16);
                for (int i = 0; i < n; i++)
                {
                    _flash[index + i].CopyTo(packet, 4 + i * RecordSize);
                }
                Link.Notify(LogChar, packet);
                index += n;
            }
            while (index < end);
        }

        /// <summary>
        /// The hub's stored records from the given time on, as 30-byte records: sensor id (3), model, time (4 LE),
        /// the sensor's sample number (2 LE), RSSI, then the reading as the sensor's model stores it (16 bytes).
        /// Sent as a header (64, 0, byte count 4 LE, 0, timeout) and packets of 18 bytes after 79 (128 for the last)
        /// and a sequence number.
        /// </summary>
        private void SendHubLog(int from)
        {
            var log = new List<byte>();
            var samples = new Dictionary<string, int>();
            foreach (HubRecord record in Records.Where(r => Unix(r.Time) >= from))
            {
                samples.TryGetValue(record.Sensor, out int sample);
                samples[record.Sensor] = sample + 1;
                var bytes = new byte[30];
                IdBytes(record.Sensor).CopyTo(bytes, 0);
                bytes[3] = (byte)record.Model;
                BitConverter.GetBytes(Unix(record.Time)).CopyTo(bytes, 4);
                bytes[8] = (byte)sample;
                bytes[9] = (byte)(sample >> 8);
                bytes[10] = (byte)(sbyte)record.Rssi;
                Entry(record.Model, record, record.Battery, 16).CopyTo(bytes, 11);
                log.AddRange(bytes);
            }
            var header = new byte[8];
            header[0] = 64;
            BitConverter.GetBytes(log.Count).CopyTo(header, 2);
            header[7] = 20;
            Link.Notify(SerialChar, header);
            int sequence = 0;
            do
            {
                int n = Math.Min(18, log.Count - sequence * 18);
                var packet = new byte[2 + n];
                packet[0] = (byte)((sequence + 1) * 18 >= log.Count ? 128 : 79);
                packet[1] = (byte)sequence;
                log.CopyTo(sequence * 18, packet, 2, n);
                Link.Notify(SerialChar, packet);
                sequence++;
            }
            while (sequence * 18 < log.Count);
        }

        /// <summary>
        /// The link ended: a requested boot loader starts, a received image runs, a hub reboots (its cell modem
        /// then sends).
        /// </summary>
        internal void LinkClosed()
        {
            if (_otaRequested)
            {
                _otaRequested = false;
                Ota = true;
                Console.WriteLine("radio: " + Name + " in OTA mode");
            }
            else if (Ota && _imageComplete)
            {
                Firmware = _image[1] + "." + _image[2].ToString("00");
                Ota = false;
                _image = null;
                _imageComplete = false;
                Log.Clear();
                _flash.Clear();
                Console.WriteLine("radio: " + Name + " runs firmware " + Firmware);
            }
            if (_rebootRequested)
            {
                _rebootRequested = false;
                CellWakes++;
                Console.WriteLine("radio: " + Name + " rebooted, cell modem woke");
            }
        }

        /// <summary>
        /// The peripheral ends an open link on its side.
        /// </summary>
        internal void Drop(string reason)
        {
            Android.Device device = Link;
            if (device != null)
            {
                Link = null;
                LinkClosed();
                ((Adapter)CrossBluetoothLE.Current.Adapter).RaiseConnectionLost(device, reason);
            }
        }

        /// <summary>
        /// A marker record carrying the logging period: little-endian after the type in 8-byte records, big-endian
        /// at 2..3 in the others.
        /// </summary>
        private byte[] Marker(int type, int rate)
        {
            var marker = new byte[RecordSize];
            marker[0] = (byte)type;
            if (RecordSize == 8)
            {
                marker[1] = (byte)rate;
                marker[2] = (byte)(rate >> 8);
            }
            else
            {
                marker[2] = (byte)(rate >> 8);
                marker[3] = (byte)rate;
            }
            return marker;
        }

        private static byte[] Weight(int type, double weight)
        {
            var marker = new byte[4];
            marker[0] = (byte)type;
            PutWeight(marker, 1, weight);
            return marker;
        }

        private static void PutWeight(byte[] data, int at, double weight)
        {
            int raw = (int)Math.Round(weight * 100) + 32767;
            data[at] = (byte)raw;
            data[at + 1] = (byte)(raw >> 8);
        }

        private static byte[] IdBytes(string id)
        {
            return id.Split(':').Select(b => byte.Parse(b, NumberStyles.HexNumber)).ToArray();
        }

        private static int Unix(DateTime time)
        {
            return (int)(time.ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds;
        }
    }
}
