/*
 * Drives a page that reads a hub's log over BLE and shows progress text. OnAppearing builds a
 * HubLogBleService with two callbacks and starts a read a day back under a new cancellation
 * source. The progress callback rewrites or appends HubText and raises the change notice, and the
 * completion callback either shows an error line or reports the count and closes the modal.
 * OnDisappearing cancels the source, so a late completion shows nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Apiary.Models;
using Apiary.Pages;
using Apiary.Services;
using Apiary.Storage;
using Newtonsoft.Json;
using Plugin.BLE.Abstractions.Contracts;
using Plugin.BLE.Abstractions.Exceptions;
using Plugin.SimpleAudioPlayer;
using Xamarin.Essentials;
using Xamarin.Forms;
using Point = Xamarin.Forms.Point;

namespace Apiary.ViewModels
{
    public class HubLogReadViewModel: BaseViewModel

    {

        private NorvoLorBaseViewModel _norvolor;
        /// <summary>
        /// Bound text; changes reach the view only through the OnPropertyChanged call in
        /// DisplayProgressFromBleService.
        /// </summary>
        public string HubText { get; set; }
        
        private CancellationTokenSource cancellationTokenSource;

        public HubLogReadViewModel(NorvoLorBaseViewModel norvolor)
        {
            _norvolor = norvolor;
            HubText = "Starting hub read\n";
            HubText += "This function does not work correctly (yet). Use the 'Sync Device Data' button instead.\n";


        }

        public void ViewBound()
        {

        }






        public void OnAppearing()
        {
            HubLogBleService readHubLog = new HubLogBleService(_norvolor.BaseModel, DisplayProgressFromBleService, DeviceCompletedFromBleService);

            // Subtracting 86400, one day in seconds, starts the read a day before the current UTC
            // time.
            int startUnixTS = DataConversionHelper.ConvertDateTime2Unix(DateTime.UtcNow) - 86400;
            cancellationTokenSource = new CancellationTokenSource();
                readHubLog.ReadData(_norvolor.BaseModel.BleDevice, startUnixTS, cancellationTokenSource, 0);

        }
        /// <summary>
        /// OnAppearing must run first, or the token source is still null.
        /// </summary>
        public void OnDisappearing()
        {
            // The page is closed, so a read still going must not report to it.
            cancellationTokenSource.Cancel();
        }

        public Command CloseButtonClicked
        {
            get
            {
                return new Command(closeProgress);
            }
        }


        public async Task DeviceCompletedFromBleService(NorvoLorBaseModel norvolorModel, bool successful, Dictionary<string, IList<NorvoLorLogReading>> logsToSendByMac, Exception error)
        {
            Console.WriteLine("returned with data");
            // A failed read stays on the page with its error; a read of a closed page shows nothing.
            if (!successful || cancellationTokenSource.IsCancellationRequested)
            {
                DisplayProgressFromBleService(norvolorModel, DataRetrevialSendStep.CancellingProgress, "\n" + error?.Message);
                return;
            }
            foreach (KeyValuePair<string, IList<NorvoLorLogReading>> entry in logsToSendByMac)
            {
                Console.WriteLine(entry.Key + "  entries : " + entry.Value.Count.ToString());
            }
            // The count is the number of dictionary entries, each logged above with its reading
            // count.
            await Application.Current.MainPage.DisplayAlert("Hub Sync Complete", "The hub retrieved data from " + logsToSendByMac.Count.ToString() + " NorvoLor devices", "OK");
            await Application.Current.MainPage.Navigation.PopModalAsync();

        }

        /// <summary>
        /// async void because Command takes an Action; a failed pop, such as when no modal is open,
        /// is swallowed.
        /// </summary>
        private async void closeProgress()
        {

            try
            {
                await Application.Current.MainPage.Navigation.PopModalAsync();
            }
            catch (Exception)
            {
                ;
            }
        }

        public void DisplayProgressFromBleService(NorvoLorBaseModel norvoLorModel, DataRetrevialSendStep step, string message)
        {
            // The download step replaces the text with a percentage, e.g. message "40" shows "In
            // progress 40%"; every other step appends its message.
            if (step == DataRetrevialSendStep.DownloadingLog)
            {
                HubText = "In progress " + message + "%";
            }
            else
            {
                HubText += message;
            }
            OnPropertyChanged(nameof(HubText));
        }

    }
}
