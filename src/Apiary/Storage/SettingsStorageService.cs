using Apiary.Models;
using Apiary.Storage;
using System;
using System.Linq;
using SQLite;

namespace Apiary.Storage
{
	/// <summary>
	/// The settings live in one row whose key is always 0.
	/// </summary>
	[Table("UserSettings")]
	public class SettingsStorageModel
	{
		[PrimaryKey, Column("_id")]

		public int Id { get; set; }
		public string Email { get; set; }
		public string BIOUsername { get; set; }
		public string BIOPassword { get; set; }
		public string BIOUserID { get; set; }
		public bool BIOValidated { get; set; }
		public bool PremiumValidated { get; set; }
		public bool AutoUpload { get; set; }
		public bool Metric { get; set; }
		public bool AutoClear { get; set; }
		public bool FastAdvertising { get; set; }
		public bool HubUpload { get; set; }
		public bool RemoteSync { get; set; }
		public bool ConnectionTest { get; set; }
		/// <summary>
		/// Zero means the intro message has not been shown yet; any other value is the time it was
		/// shown, as a Unix epoch.
		/// </summary>
		public int IntroMessageShownEpoch { get; set; }
		public int AndroidAutoUploadIncrementMinutes { get; set; }
		public bool AndroidAutoUploadSet { get; set; }
		public bool AndroidCompleteScreenControl { get; set; }
        public string HubIdentifier { get; set; }
		public SettingsStorageModel()
		{}

		/// <summary>
		/// Turns a SettingsModel into a StorageModel
		/// </summary>
		/// <param name="settingsModel"></param>
		public SettingsStorageModel(SettingsModel settingsModel)
		{
			this.Email = settingsModel.Email;
			this.BIOUsername = settingsModel.BIOUsername;
			this.BIOPassword = settingsModel.BIOPassword;
			this.BIOUserID = settingsModel.BIOUserID;
			this.BIOValidated = settingsModel.BIOValidated;
			this.PremiumValidated = settingsModel.PremiumValidated;
			this.AutoUpload = settingsModel.AutoUpload;
			this.Metric = settingsModel.Metric;
			// The stored column AutoClear holds ManuallyClearFlash, and convertToView maps it back
			// the same way.
			this.AutoClear = settingsModel.ManuallyClearFlash;
			this.FastAdvertising = settingsModel.FastAdvertising;
			this.HubUpload = settingsModel.HubUpload;
			this.RemoteSync = settingsModel.RemoteSync;
			this.ConnectionTest = settingsModel.ConnectionTest;
			this.AndroidAutoUploadSet = settingsModel.AndroidAutoUploadSet;
			this.AndroidAutoUploadIncrementMinutes = settingsModel.AndroidAutoUploadIncrementMinutes;
			this.AndroidCompleteScreenControl = settingsModel.AndroidCompleteScreenControl;
            this.HubIdentifier = settingsModel.HubIdentifier;

			// A null IntroMessageShown is stored as 0, which convertToView reads back as not set.
			if (settingsModel.IntroMessageShown != null)
				this.IntroMessageShownEpoch = DataConversionHelper.ConvertDateTime2Unix((DateTime)settingsModel.IntroMessageShown);
			else
				this.IntroMessageShownEpoch = 0;

		}
	}

	public class SettingsStorageService
	{


		public SettingsStorageService()
		{ }

		/// <summary>
		/// Save a SettingsModel
		/// </summary>
		/// <param name="settings"></param>
		/// <returns></returns>
		public bool SaveSettings(SettingsModel settings)
		{
			var conn = new SQLiteConnection(StorageHelper.GetDbPath(), true);

			if (conn.Table<SettingsStorageModel>() == null)
			{
				conn.CreateTable<SettingsStorageModel>();
			}

			// Only the row with Id 0 is read, since that is the single settings row.
			var settingValues = conn.Table<SettingsStorageModel>().Where(d => d.Id.Equals(0));
			SettingsStorageModel currentSetting = null;
			try
			{
				currentSetting = settingValues.FirstOrDefault();
			}
			catch (Exception ex)
			{
				// If reading the row fails, the table is created and currentSetting stays null, so
				// the code below inserts a new row.
				conn.CreateTable<SettingsStorageModel>();
			}


			bool saved = true;
			try
			{
				//If the setting record existed, then update it

				if (currentSetting != null)
				{
					//Converts from a SettingsModel to a SettingsStorageModel before inserting
					var newModel = new SettingsStorageModel(settings);
					// The stored Id, which is always 0, is kept so Update replaces the existing
					// row.
					newModel.Id = currentSetting.Id;
					conn.Update(newModel);
				}
				else
				{
					//If the setting does not exist, then add a new settings row
					var newModel = new SettingsStorageModel(settings);
					newModel.Id = 0;
					conn.Insert(newModel);
				}
			}
			catch (Exception ex)
			{
				// A "no such column" error means the table layout is older than this model. The
				// table is dropped and the save is run again, which builds a new table and inserts
				// the settings as a fresh row 0. Any other saved row data is lost. Any other failure
				// returns false.
				saved = false;
				if (ex.Message.Contains("no such column"))
				{
					if (currentSetting != null)
					{
						conn.DropTable<SettingsStorageModel>();
						// This recursive call opens its own connection and runs to completion
						// before this connection is closed.
						saved = SaveSettings(settings);
					}
				}
			}
			

			conn.Close();
			return saved;
		}

		/// <summary>
		/// Gets the User/App settings (always Id = 0)
		/// </summary>
		/// <returns>The settings.</returns>
		public SettingsModel GetSettings()
		{
			var conn = new SQLiteConnection(StorageHelper.GetDbPath(), true);


			if (conn.Table<SettingsStorageModel>() == null)
			{
				conn.CreateTable<SettingsStorageModel>();
			}
			var settingValues = conn.Table<SettingsStorageModel>().Where(d => d.Id.Equals(0));
			SettingsStorageModel currentSetting = null;
			try
			{
				currentSetting = settingValues.FirstOrDefault();
			}
			catch (Exception ex)
			{
				currentSetting = null;
			}
			conn.Close();

			// If no settings are stored yet, or the read fails, a default SettingsModel is
			// returned instead of null.
			if (currentSetting == null)
				return new SettingsModel();

			return convertToView(currentSetting);

		}

		/// <summary>
		/// Converts from a SettingsStorageModel into a SettingsModel
		/// </summary>
		/// <param name="storageModel"></param>
		/// <returns></returns>
		private SettingsModel convertToView(SettingsStorageModel storageModel)
		{
			var settings = new SettingsModel
			{
				Email = storageModel.Email,
				BIOUsername = storageModel.BIOUsername,
				BIOPassword = storageModel.BIOPassword,
				BIOUserID = storageModel.BIOUserID,
				BIOValidated = storageModel.BIOValidated,
				PremiumValidated = storageModel.PremiumValidated,
				AutoUpload = storageModel.AutoUpload,
				Metric = storageModel.Metric,
				ManuallyClearFlash = storageModel.AutoClear,
				FastAdvertising = storageModel.FastAdvertising,
				HubUpload = storageModel.HubUpload,
				RemoteSync = storageModel.RemoteSync,
				ConnectionTest = storageModel.ConnectionTest,
				AndroidAutoUploadSet = storageModel.AndroidAutoUploadSet,
				AndroidAutoUploadIncrementMinutes = storageModel.AndroidAutoUploadIncrementMinutes,
				AndroidCompleteScreenControl = storageModel.AndroidCompleteScreenControl,
                HubIdentifier = storageModel.HubIdentifier,
			};

			// Only positive epochs are turned back into a date; 0 leaves IntroMessageShown as
			// null.
			if (storageModel.IntroMessageShownEpoch > 0)
				settings.IntroMessageShown = DataConversionHelper.ConvertUnix2DateTime(storageModel.IntroMessageShownEpoch);

			return settings;
		}


	}
}
