/*
 * Stages of a firmware update over BLE; unlike enabling, it adds a disconnect before awaiting
 * reconnect.
 */
namespace Apiary.Services
{
    public enum OTAStep
    {
        NotStarted,
        ConnectingBLE, 
        ConnectingService,
        ConnectingCharacteristic,
        WritingCharacteristic,
        DisconnectBeforeReconnect,
        AwaitingReconnect,
        UploadingFirmware,
        SomethingElse,
        AllComplete


    }
}
