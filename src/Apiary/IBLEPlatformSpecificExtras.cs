using System.Threading.Tasks;
using Plugin.BLE.Abstractions.Contracts;

namespace Apiary
{
    /// <summary>
    /// Bluetooth actions the BLE plugin does not cover, implemented per platform.
    /// </summary>
    public interface IBLEPlatformSpecificExtras
    {
        void ClearServices(IDevice device);
        void CloseConnection(IDevice device);
        void TurnOnBluetooth();
        void TurnOffBluetooth();
        Task<bool> TryServicesRefresh(IDevice device);
        /// <summary>
        /// The GATT handle is typed as object so shared code needs no platform types; the
        /// implementation casts it back.
        /// </summary>
        object GetGatt(IDevice device); //using object as a way to pass type and allow for platform specific casting later
        bool TryGattRefresh(object gatt); //using object as a way to pass type and allow for platform specific casting later
    }
}
