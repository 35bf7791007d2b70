/*
 * Adds Android-only Bluetooth operations for Plugin.BLE devices, registered for DependencyService.
 * Each method casts IDevice to the Android Device type and swallows failures, returning false,
 * null or nothing. The refresh helpers read the Device's private _gatt field through .NET
 * reflection, then call BluetoothGatt's non-public refresh method through Java reflection. GetGatt
 * and TryGattRefresh split TryServicesRefresh into two steps, so a caller can keep the gatt object
 * and refresh it later.
 */
using System;
using System.Threading.Tasks;
using Android.Bluetooth;
using Java.Lang.Reflect;
using Plugin.BLE.Android;
using Plugin.BLE.Abstractions.Contracts;
using Apiary;
using System.Reflection;

[assembly: Xamarin.Forms.Dependency(typeof(UsingDependencyService.Droid.BLEPlatformSpecificExtras_Android))]
namespace UsingDependencyService.Droid
{
	public class BLEPlatformSpecificExtras_Android : IBLEPlatformSpecificExtras
	{
		public BLEPlatformSpecificExtras_Android()
		{
		}

		public void ClearServices(IDevice device)
		{
			try
			{
				((Device)device).ClearServices();
			}
			catch (Exception)
			{
			}
		}
		/// <summary>
		/// Disconnect runs before CloseGatt. If Disconnect throws, CloseGatt is skipped.
		/// </summary>
		public void CloseConnection(IDevice device)
		{
			try
			{
				((Device)device).Disconnect();
				((Device)device).CloseGatt();
			}
			catch (Exception)
			{
			}
		}
		/// <summary>
		/// Turning the adapter off or on happens asynchronously in Android. Failures such as a
		/// missing adapter are swallowed, so the caller gets no signal.
		/// </summary>
		public void TurnOffBluetooth()
		{
			try
			{
				var systemService = Android.App.Application.Context.GetSystemService(Android.App.Application.BluetoothService);
				BluetoothManager bluetooth = (BluetoothManager)systemService;
				bluetooth.Adapter.Disable();
			}
			catch (Exception)
			{
			}
		}
		public void TurnOnBluetooth()
		{
			try
			{
				var systemService = Android.App.Application.Context.GetSystemService(Android.App.Application.BluetoothService);
				BluetoothManager bluetooth = (BluetoothManager)systemService;
				bluetooth.Adapter.Enable();
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// There is no await here, so the task is already complete when it is returned.
		/// </summary>
		public async Task<bool> TryServicesRefresh(IDevice device)
		{
			try
			{
				var androidDevice = (Device)device;
				// If the field does not exist, GetField returns null and GetValue throws. The
				// catch then returns false.
				var gattSpecifics = typeof(Device).GetField("_gatt", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(androidDevice);
				if (gattSpecifics != null)
				{
					var BTGatt = (BluetoothGatt)gattSpecifics;
					var bluetoothGattClass = Java.Lang.Class.FromType(typeof(BluetoothGatt));
					// A missing Java method throws rather than returning null, so that case also
					// ends in the catch and returns false.
					var method = bluetoothGattClass.GetMethod("refresh");
					if (method != null)
					{
						var didRefresh = method.Invoke(BTGatt);
						// A Java Boolean result is unwrapped into its value. A null or non-Boolean
						// result still counts as success and gives true.
						if (didRefresh != null && didRefresh is Java.Lang.Boolean)
							return (bool)didRefresh;
						return true;
					}
					return false;
				}
			}
			catch (Exception ex)
			{
				System.Console.WriteLine("Exception while attempting to refresh device services " + ex.Message);
			}
			return false;
		}

		public object GetGatt(IDevice device)
		{
			try
			{
				var androidDevice = (Device)device;
				var gattSpecifics = typeof(Device).GetField("_gatt", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(androidDevice);
				if (gattSpecifics != null)
				{
					return (BluetoothGatt)gattSpecifics;
				}
			}
			catch (Exception ex)
			{
				System.Console.WriteLine("Exception while attempting to get gatt " + ex.Message);
			}
			return null;
		}
		/// <summary>
		/// The argument must be a BluetoothGatt, usually one obtained from GetGatt. Anything else
		/// fails the cast and returns false.
		/// </summary>
		public bool TryGattRefresh(object uncastedGatt)
		{

			try
			{

				var gatt = (BluetoothGatt)uncastedGatt;

				var bluetoothGattClass = Java.Lang.Class.FromType(typeof(BluetoothGatt));
				var method = bluetoothGattClass.GetMethod("refresh");
				if (method != null)
				{
					var didRefresh = method.Invoke(gatt);
					if (didRefresh != null && didRefresh is Java.Lang.Boolean)
						return (bool)didRefresh;
					return true;
				}
				return false;
			}
			catch (Exception ex)
			{
				System.Console.WriteLine("Exception while attempting to refresh device services " + ex.Message);
			}
			return false;
		}
	}
}
