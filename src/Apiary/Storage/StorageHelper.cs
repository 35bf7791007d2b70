using System;
using System.IO;
using Xamarin.Forms;

namespace Apiary.Storage
{
	public static class StorageHelper
	{
		/// <summary>
		/// All storage services open their connections on this one file.
		/// </summary>
		public static string DBFileName = "database.db3";
		
		/// <summary>
		/// Gets the sqlite database filename for each platform
		/// </summary>
		/// <returns>The db path.</returns>
		public static string GetDbPath()
		{

			string dbPath = "";

			// On iOS the file goes in the Library folder next to the Personal folder.
			if (Device.RuntimePlatform == Device.iOS)
			{
				dbPath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "..", "Library"), DBFileName);
			}

			if (Device.RuntimePlatform == Device.Android)
			{
				// Just use whatever directory SpecialFolder.Personal returns
				dbPath = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), DBFileName);
			}
			// On any platform other than iOS or Android the path stays empty.
			return dbPath;
		}
	}
}
