// Stands in for the air around the phone: the NorvoLor sensors and hubs in Bluetooth range, read from a JSON file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Plugin.BLE
{
    /// <summary>
    /// The simulated peripherals. They load on first use from APIARY_RADIO, else stubs/Plugin.BLE/peripherals.json
    /// (copied beside the program); tests and the Phone program change the world through here.
    /// </summary>
    public static class Radio
    {
        private static List<Peripheral> s_peripherals;

        static Radio()
        {
            global::Android.Bluetooth.BluetoothAdapter.StateChanged += (sender, e) =>
            {
                if (!BluetoothOn)
                {
                    foreach (Peripheral peripheral in Peripherals)
                    {
                        peripheral.Drop("Bluetooth turned off");
                    }
                }
            };
        }

        public static IReadOnlyList<Peripheral> Peripherals
        {
            get
            {
                if (s_peripherals == null)
                {
                    Load(Environment.GetEnvironmentVariable("APIARY_RADIO") ?? DefaultPath());
                }
                return s_peripherals;
            }
        }

        internal static bool BluetoothOn => global::Android.Bluetooth.BluetoothAdapter.DefaultAdapter.IsEnabled;

        /// <summary>
        /// Replaces every peripheral by the ones in the file, all powered on and in range.
        /// </summary>
        public static void Load(string path)
        {
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var peripherals = JsonSerializer.Deserialize<List<Peripheral>>(File.ReadAllText(path), options);
            peripherals.ForEach(p => p.Format());
            s_peripherals = peripherals;
        }

        /// <summary>
        /// The peripheral by its own name (also while it advertises as "OTA..."); null when there is none.
        /// </summary>
        public static Peripheral Find(string name)
        {
            return Peripherals.FirstOrDefault(p => p.Name == name);
        }

        /// <summary>
        /// Takes the peripheral out of range: it is no longer heard and an open link is lost.
        /// </summary>
        public static void Remove(string name)
        {
            Peripheral peripheral = Find(name);
            peripheral.InRange = false;
            peripheral.Drop("Device out of range");
        }

        internal static bool Reachable(Peripheral peripheral)
        {
            return BluetoothOn && peripheral.PoweredOn && peripheral.InRange;
        }

        // stubs/Plugin.BLE/peripherals.json, copied beside the program by the build.
        private static string DefaultPath()
        {
            return Path.Combine(AppContext.BaseDirectory, "peripherals.json");
        }
    }
}
