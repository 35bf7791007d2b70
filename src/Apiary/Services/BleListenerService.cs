/*
 * Declares an empty listener service that has only a parameterless constructor.
 */
using Plugin.BLE;
using Xamarin.Essentials;
using Apiary.Models;
using Apiary.Storage;

namespace Apiary.Services
{
	public class BleListenerService : IBleListenerService
	{
		


		public BleListenerService()
		{ }

	}


}
