/*
 * OnAppearing hooks the Bluetooth discovery event, rebuilds the list from storage and starts a
 * scan; OnDisappearing unhooks the event, so a hidden page gets no discoveries. Each discovered
 * device is parsed and looked up on the hive-log service, then, on the main thread, either
 * replaces the row with the same name or is appended.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Apiary.Models;
using Apiary.Services;
using Apiary.Storage;
using Apiary.ViewModels;
using Plugin.BLE;
using Plugin.BLE.Abstractions.EventArgs;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Apiary.Pages
{
    /// <summary>
    /// The stored devices and the ones the scan finds; a tap opens the device, the button syncs
    /// every device in range.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceListPage : ContentPage
    {
        public ObservableCollection<NorvoLorBaseViewModel> Devices { get; set; }

        public DeviceListPage()
        {
            InitializeComponent();
            Devices = new ObservableCollection<NorvoLorBaseViewModel>();
            // The page is its own binding context, so the XAML binds Devices directly.
            BindingContext = this;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Subscribed on each appearance and removed on disappearing, so only one handler is
            // attached at a time.
            CrossBluetoothLE.Current.Adapter.DeviceDiscovered += Adapter_DeviceDiscovered;
            Refresh();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            CrossBluetoothLE.Current.Adapter.DeviceDiscovered -= Adapter_DeviceDiscovered;
        }

        /// <summary>
        /// Lists the stored devices, sends the pending uploads when online and scans again.
        /// </summary>
        private async void Refresh()
        {
            // Cleared first: rows found by earlier scans come back only if the new scan finds them
            // again.
            Devices.Clear();
            foreach (NorvoLorBaseModel stored in new NorvoLorDeviceStorageService().GetAll())
            {
                Devices.Add(new NorvoLorBaseViewModel(stored));
            }
            // The upload is awaited, so the scan starts only after pending uploads finish.
            if (DependencyService.Get<IInternetConnectionStatus>().IsConnected())
            {
                await new BIOUploadStorageService().UploadToMBM();
            }
            await CrossBluetoothLE.Current.Adapter.StartScanningForDevicesAsync();
        }

        private async void Adapter_DeviceDiscovered(object sender, DeviceEventArgs e)
        {
            var found = new NorvoLorBaseModel(e.Device);
            // A missing or short advertisement leaves Model 0 and DeviceID null, and null differs
            // from "00:00:00", so such devices are skipped; only a model-0 device advertising id
            // 00:00:00 is kept.
            if (found.Model == 0 && found.DeviceID != "00:00:00")
            {
                return;
            }
            var device = new NorvoLorBaseViewModel(found);
            // The service lookup runs before switching to the main thread, so the list waits for
            // its answer.
            device.MyNorvolorDeviceInfo = await new BIODataService().GetBIODeviceAsync(found.Name);
            Device.BeginInvokeOnMainThread(() =>
            {
                // Rows are matched by Name only, taking the first match.
                var stored = Devices.FirstOrDefault(x => x.Name == found.Name);
                if (stored != null)
                {
                    // The fresh parse has no hive or upload marks, so they are carried over from
                    // the stored row.
                    found.HiveName = stored.HiveName;
                    found.HiveUUID = stored.HiveUUID;
                    found.LastLocalUploadSample = stored.BaseModel.LastLocalUploadSample;
                    found.LastLocalUploadTime = stored.BaseModel.LastLocalUploadTime;
                }
                // A registered answer with a payload overrides the hive copied from storage.
                if (device.MyNorvolorDeviceInfo != null && device.MyNorvolorDeviceInfo.code == 200 && device.MyNorvolorDeviceInfo.payload != null)
                {
                    found.HiveName = device.MyNorvolorDeviceInfo.payload.hive_name;
                    found.HiveUUID = device.MyNorvolorDeviceInfo.payload.hive_uuid;
                }
                if (stored != null)
                {
                    // Replacing in place keeps the row's position; the new row holds a BLE device,
                    // so it now counts as in range.
                    Devices[Devices.IndexOf(stored)] = device;
                }
                else
                {
                    Devices.Add(device);
                }
            });
        }

        private async void OnDeviceTapped(object sender, ItemTappedEventArgs e)
        {
            await Navigation.PushAsync(new DeviceDetailsPage((NorvoLorBaseViewModel)e.Item));
        }

        private async void OnSyncAllClicked(object sender, EventArgs e)
        {
            // Only rows the scan has found carry a BLE device; rows rebuilt from storage are left
            // out.
            var inRange = Devices.Where(x => x.DiscoveredSinceLoaded).ToList();
            await Navigation.PushModalAsync(new ProgressPage(inRange, false, "MULTIPLE_GRAB_DATA"));
        }
    }
}
