/*
 * A plain property bag with no defaults, so the bools read false and the strings and
 * IntroMessageShown read null until the storage service fills them.
 */
using System;

namespace Apiary.Models
{
    /// <summary>
    /// The user's settings as the app uses them; SettingsStorageService keeps them in one row.
    /// </summary>
    public class SettingsModel
    {
        public string Email { get; set; }
        /// <summary>
        /// App's constructor copies this value into App.BIOUsername when the app starts.
        /// </summary>
        public string BIOUsername { get; set; }
        public string BIOPassword { get; set; }
        public string BIOUserID { get; set; }
        public bool BIOValidated { get; set; }
        public bool PremiumValidated { get; set; }
        public bool AutoUpload { get; set; }
        public bool Metric { get; set; }
        public bool ManuallyClearFlash { get; set; }
        public bool FastAdvertising { get; set; }
        public bool HubUpload { get; set; }
        public bool RemoteSync { get; set; }
        public bool ConnectionTest { get; set; }
        public DateTime? IntroMessageShown { get; set; }
        public int AndroidAutoUploadIncrementMinutes { get; set; }
        public bool AndroidAutoUploadSet { get; set; }
        public bool AndroidCompleteScreenControl { get; set; }
        public string HubIdentifier { get; set; }
    }
}
