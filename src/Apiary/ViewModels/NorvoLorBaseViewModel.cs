/*
 * Most properties read straight from the wrapped model on every get, and no PropertyChanged is
 * raised here, so a changed model shows only when the row object is replaced.
 */
using Apiary.Models;
using Apiary.Services;

namespace Apiary.ViewModels
{
    /// <summary>
    /// One device row of the device list: the stored or advertised model, the hive-log info and
    /// the texts shown for it.
    /// </summary>
    public class NorvoLorBaseViewModel : BaseViewModel
    {
        public NorvoLorBaseModel BaseModel { get; set; }
        /// <summary>
        /// Set by the device list after a scan finds the device; stays null for rows built from
        /// storage.
        /// </summary>
        public BIODeviceInfoModel MyNorvolorDeviceInfo { get; set; }

        public NorvoLorBaseViewModel(NorvoLorBaseModel baseModel)
        {
            BaseModel = baseModel;
        }

        public string Name
        {
            get { return BaseModel.Name; }
        }

        public int Model
        {
            get { return BaseModel.Model; }
        }

        public string Firmware
        {
            get { return BaseModel.Firmware; }
        }

        public string Battery
        {
            get { return BaseModel.Battery.ToString(); }
        }

        public string DeviceID
        {
            get { return BaseModel.DeviceID; }
        }

        public string HiveName
        {
            get { return BaseModel.HiveName; }
        }

        public string HiveUUID
        {
            get { return BaseModel.HiveUUID; }
        }

        public int Sample
        {
            get { return BaseModel.Sample; }
        }

        /// <summary>
        /// The first sample not uploaded yet; a log that was cleared since starts again at 0.
        /// </summary>
        public int StartSample
        {
            get
            {
                int uploaded = BaseModel.LastLocalUploadSample ?? 0;
                // With Sample 120 and 100 uploaded, the start is 100 and 20 remain; with 150
                // uploaded but Sample 40, the start is 0 and all 40 remain; null counts as 0.
                return uploaded <= Sample ? uploaded : 0;
            }
        }

        public int SamplesToUpload
        {
            get { return Sample - StartSample; }
        }

        /// <summary>
        /// True once the scan has found the device since the app started.
        /// </summary>
        public bool DiscoveredSinceLoaded
        {
            // Only a model built from a scanned device sets BleDevice; a model loaded from storage
            // leaves it null.
            get { return BaseModel.BleDevice != null; }
        }

        public string SummaryText
        {
            get
            {
                // Seconds back to minutes with integer division, so 900 gives " every 15 minutes";
                // a null period drops the phrase.
                string period = BaseModel.SamplePeriod == null ? "" : " every " + BaseModel.SamplePeriod / 60 + " minutes";
                return "Model " + Model + "  Firmware " + Firmware + "  Battery " + Battery + "%  " + Sample + " readings" + period;
            }
        }

        public string HiveText
        {
            // Only null counts as unassigned; an empty name shows as "Hive: ".
            get { return HiveName == null ? "Hive: not assigned" : "Hive: " + HiveName; }
        }

        public string LastUploadText
        {
            get
            {
                // Checked first, so a relayed device never shows an upload time.
                if (BaseModel.ViaSubHub)
                {
                    return "Readings via SubHub";
                }
                if (BaseModel.LastLocalUploadTime == null)
                {
                    return "Never uploaded";
                }
                // The stored time is shown in local time, in the current culture's short date and
                // time format.
                return "Last upload " + ((System.DateTime)BaseModel.LastLocalUploadTime).ToLocalTime().ToString("g");
            }
        }
    }
}
