// Stand-in for Android.Bluetooth of the Android OS: the adapter's on/off switch and the GATT client handle.
using System;

namespace Android.Bluetooth
{
    public class BluetoothManager : Java.Lang.Object
    {
        public BluetoothAdapter Adapter
        {
            get { return BluetoothAdapter.DefaultAdapter; }
        }
    }

    /// <summary>
    /// The phone's one radio switch; the simulated radio reads IsEnabled and listens to StateChanged.
    /// </summary>
    public sealed class BluetoothAdapter : Java.Lang.Object
    {
        private static volatile bool s_enabled = true;

        public static BluetoothAdapter DefaultAdapter { get; } = new BluetoothAdapter();

        public static event EventHandler StateChanged;

        public bool IsEnabled
        {
            get { return s_enabled; }
        }

        public bool Enable()
        {
            Switch(true);
            return true;
        }

        public bool Disable()
        {
            Switch(false);
            return true;
        }

        internal static void Switch(bool on)
        {
            if (s_enabled != on)
            {
                s_enabled = on;
                StateChanged?.Invoke(DefaultAdapter, EventArgs.Empty);
            }
        }
    }

    /// <summary>
    /// A GATT client connection. Its hidden "refresh" (reached through Java reflection) asks the
    /// owner to drop its cached services; it fails once the client is closed.
    /// </summary>
    public class BluetoothGatt : Java.Lang.Object
    {
        public bool IsClosed { get; private set; }

        public event EventHandler Refreshed;

        public void Close()
        {
            IsClosed = true;
        }

        private bool Refresh()
        {
            if (IsClosed)
            {
                return false;
            }
            Refreshed?.Invoke(this, EventArgs.Empty);
            return true;
        }
    }
}
