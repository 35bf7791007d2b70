/*
 * Steps reported during a data retrieval run; the hub-log page replaces its text on DownloadingLog
 * and appends it otherwise.
 */
namespace Apiary.Services
{
    public enum DataRetrevialSendStep
    {

        BeforeStart,
        GettingDeviceInfo,
        ConnectingToDevice,
        DownloadingLog,
        DownloadingLogComplete,
        CompletingLog,
        ClearingFlash,
        ClearingFlashComplete,
        UploadingLastData,
        UploadingBulkData,
        DeviceCompleted,
        CancellingProgress,
        AllComplete
    }
}
