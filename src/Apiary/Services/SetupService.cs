/*
 * Gathers fixed values for BLE work with the device: GATT service and characteristic Guids grouped
 * by service, single-character commands for the info, configuration and APN characteristics, and
 * firmware version values. Every member is a public static field rather than a constant. The
 * version strings are built once, during type initialization, from the numeric fields above them.
 */
using System;
using Apiary.Models;
using Xamarin.Essentials;
using Xamarin.Forms;
using Plugin.BLE;
using Newtonsoft.Json;

namespace Apiary.Services
{
    public static class SetupService
    {
        /// <summary>
        /// The characteristic Guids below differ from this service Id only in their first group.
        /// The APN one is the exception, as it also differs in its last group.
        /// </summary>
        public static Guid Id = Guid.Parse("a5aeb605-90ed-4294-b96f-01c34a32b1ba");
        public static Guid InfoCharacteristicId = Guid.Parse("aaaeb605-90ed-4294-b96f-01c34a32b1ba");
        public static Guid ConfigurationCharacteristicId = Guid.Parse("abceb605-90ed-4294-b96f-01c34a32b1ba");
        public static Guid AdvertisementCloneCharacteristicId = Guid.Parse("cccea105-90ed-4294-b96f-01c34a32b1ba");
        public static Guid APNConfigurationCharacteristicId = Guid.Parse("123eb605-90ed-4294-b96f-01c34a32b456");
    }

    /// <summary>
    /// Commands are single characters, and two pairs share a value. NetworkList and Pause are both
    /// 'p', and UnPause and RebootDevice are both 'q', so the character alone cannot tell those
    /// commands apart.
    /// </summary>
    public static class InfoCharacteristicCommandChars
    {
        public static char SignalStrength = 'a';

        public static char IpAddress = 'c';

        public static char ListDevices = 'd';

        public static char Time = 'b';

        public static char Network = 'f';

        public static char NetworkList = 'p';

        public static char TriggerSend = 't';

        public static char Pause = 'p';

        public static char UnPause = 'q';

        public static char Epoch = 'e';

        public static char DeviceDataRows = 'r';

        public static char SimCard = 'g';

        public static char ReadMissedSamples = 'h';

        public static char ClearMissedSamples = 'i';

        public static char ClearDataAndDevices = 'j';

        public static char SetClock = 'k';

        public static char ReadSentSamples = 'l';

        public static char ClearSentSamplesLog = 'm';

        public static char SentSamplesLogFlag = 'n';

        public static char BootInfo = 'o';

        public static char RebootDevice = 'q';

        public static char DeepSleep = 's';
    }

    /// <summary>
    /// These characters are separate from the info commands. 'x' also appears as apnSecond, which
    /// belongs to a different characteristic.
    /// </summary>
    public static class ConfigCharacteristicCommandChars
    {
        public static char NumberSendsPerDay = 'x';

        public static char TimeOfDailySend = 'y';

        public static char ErrorTimeout = 'z';
    }

    public static class APNConfigCharacteristicCommandChars
    {
        public static char apn = 'w';

        public static char apnSecond = 'x';
    }

    public static class MagicNumbers
    {
        public static int CellModelNumber =  44;
        public static int WifiCellModelNumber =  46;

        public static int NewestFirmwareMajor = 1;
        public static int NewestFirmwareMinor = 31;
        /// <summary>
        /// Minors below 10 get a leading zero, so major 1 with minor 31 gives 1.31, and the Wifi
        /// pair 1 and 2 gives 1.02. Static initializers run in text order, so this line must stay
        /// below the two fields it reads. Later changes to those fields do not update the string.
        /// </summary>
        public static string NewestFirmware = ((NewestFirmwareMinor < 10) ? NewestFirmwareMajor.ToString() + ".0" + NewestFirmwareMinor.ToString() : NewestFirmwareMajor.ToString() + "." + NewestFirmwareMinor.ToString());

        public static int SARA_NewestFirmwareMajor = 1;
        public static int SARA_NewestFirmwareMinor = 35;
        /// <summary>
        /// Built the same way from the SARA pair, so major 1 with minor 35 gives 1.35.
        /// </summary>
        public static string SARA_NewestFirmware = ((SARA_NewestFirmwareMinor < 10) ? SARA_NewestFirmwareMajor.ToString() + ".0" + SARA_NewestFirmwareMinor.ToString() : SARA_NewestFirmwareMajor.ToString() + "." + SARA_NewestFirmwareMinor.ToString());

        public static int Wifi_NewestFirmwareMajor = 1;
        public static int Wifi_NewestFirmwareMinor = 2;
        public static string Wifi_NewestFirmware = ((Wifi_NewestFirmwareMinor < 10) ? Wifi_NewestFirmwareMajor.ToString() + ".0" + Wifi_NewestFirmwareMinor.ToString() : Wifi_NewestFirmwareMajor.ToString() + "." + Wifi_NewestFirmwareMinor.ToString());
        public static double Wifi_Firmware_Hardware_cuttoff = .25;

        /// <summary>
        /// Same value as OtaConstants.OtaServiceID in the update code.
        /// </summary>
        public static Guid OTAUpdateService = Guid.Parse("1d14d6ee-fd63-4fa1-bfa4-8f47b42119f0");

        public static bool ShowFakeDemoData = false;
    }

    public static class UART1ListenerService
    {
        /// <summary>
        /// One service Id with two characteristic Guids. Like the other groups here, these are
        /// plain static fields and can be reassigned at runtime.
        /// </summary>
        public static Guid Id = Guid.Parse("69535c48-08ac-40e3-b095-d00577a84aa5");
        public static Guid WrittenCharacteristicId = Guid.Parse("25e72a47-d2c4-4b95-b42c-7265d2f09fd8");
        public static Guid FeedbackCharacteristicId = Guid.Parse("c6fb9cbf-0d20-4c04-8d3d-8a23cdb8d4f4");
    }

    public static class KeyService
    {
        public static Guid Id = Guid.Parse("1245f738-c165-49be-806c-81ec5cbcf73d");
        public static Guid SendBeginCharacteristicId = Guid.Parse("4b400e31-12ad-478c-9f80-02c8883e9bf9");
        public static Guid SendEndCharacteristicId = Guid.Parse("9302861a-ad04-40f7-9b4e-7b4bb1d316ac");
        public static Guid BootTimeCharacteristicId = Guid.Parse("b57db3b9-6237-4f69-9558-4ee2c1c8de7a");
        public static Guid BootCountCharacteristicId = Guid.Parse("870255a9-6a19-4eb2-b732-56e85e6d35e6");
    }

    public static class WifiConfigService
    {
        public static Guid Id = Guid.Parse("3b549da4-500a-4eb7-9d68-3b1f44aa9a6e");
        public static Guid SSIDCharacteristicId = Guid.Parse("5d99c9ee-5425-441d-827e-49a240226921");
        public static Guid PasswordCharacteristicId = Guid.Parse("7c742bb2-d64f-4b48-8640-4cfbaa214762");
        public static Guid SecurityTypeCharacteristicId = Guid.Parse("514e7062-0a3e-445e-938c-4b89709f2154");
        public static Guid AvailableNetworksCharacteristicId = Guid.Parse("39149870-4f65-43ab-9e53-d74bfb1fed65");
        public static Guid ConnectedNetworkCharacteristicId = Guid.Parse("d7210f8f-b640-4a21-8e2f-4513f758ba37");
        public static Guid ModuleStateCharacteristicId = Guid.Parse("91fb8b72-5e30-467a-88c4-35053b6b04ec");
        public static Guid ResetWifiModuleCharacteristicId = Guid.Parse("bdbfd2f3-70bf-4856-834e-d425ec61d177");
    }
}
