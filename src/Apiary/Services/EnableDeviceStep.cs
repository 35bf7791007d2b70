/*
 * Stages of enabling a device, from BLE connection through reconnect and firmware upload.
 */
namespace Apiary.Services
{
    public enum EnableDeviceStep
    {
        NotStarted,
        ConnectingBLE, 
        ConnectingService,
        ConnectingCharacteristic,
        WritingCharacteristic,
        AwaitingReconnect,
        UploadingFirmware,
        SomethingElse,
        AllComplete


    }
}
