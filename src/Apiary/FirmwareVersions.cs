/*
 * Constants only: a version is the major number plus the minor over 100 as a double, so 5.14 means
 * major 5, minor 14. NorvoLorModelView builds FirmwareVersion the same way, so a device's version
 * can be compared with these numbers directly.
 */
namespace Apiary
{
    /// <summary>
    /// Latest firmware per model, the embedded OTA image for each, and the first versions that
    /// keep a circular log.
    /// </summary>
    public static class FirmwareVersions
    {
        /// <summary>
        /// Model 41 has a latest version but no OTA image or circular-log entry in this class.
        /// </summary>
        public const double Latest_41_Version = 2.85;
        public const double Latest_47_Version = 5.14;
        public const double Latest_49_Version = 3.10;
        public const double Latest_52_Version = 1.20;
        public const double Latest_56_Version = 5.14;
        public const double Latest_57_Version = 1.10;
        public const double Latest_58_Version = 1.05;

        /// <summary>
        /// Each image name spells the same version as its Latest_ constant, so change both
        /// together.
        /// </summary>
        public const string Latest_47_OTA_Filename = "fw47_v5_14.gbl";
        public const string Latest_49_OTA_Filename = "fw49_v3_10.gbl";
        public const string Latest_52_OTA_Filename = "fw52_v1_20.gbl";
        public const string Latest_56_OTA_Filename = "fw56_v5_14.gbl";
        public const string Latest_57_OTA_Filename = "fw57_v1_10.gbl";
        public const string Latest_58_OTA_Filename = "fw58_v1_05.gbl";

        /// <summary>
        /// A device at or above these versions keeps a circular log.
        /// </summary>
        public const double Circular_Log_47_Version = 5.00;
        public const double Circular_Log_49_Version = 3.00;
        public const double Circular_Log_52_Version = 1.10;
        public const double Circular_Log_56_Version = 5.00;
        public const double Circular_Log_57_Version = 1.00;
        public const double Circular_Log_58_Version = 1.00;
    }
}
