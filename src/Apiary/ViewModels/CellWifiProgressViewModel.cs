using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.Threading;
using Apiary.Models;
using Apiary.Services;
using System.Timers;

namespace Apiary.ViewModels
{
    /// <summary>
    /// Model for updating displayed progress of updae process and starting the Cellular update
    /// Calls CellWifiService for device communication
    /// </summary>
    public class CellWifiProgressViewModel : BaseViewModel
    {
        /// <summary> Displays initial information before updating and gets the list of devices to update. </summary>
        public CellWifiProgressViewModel(IEnumerable<NorvoLorBaseViewModel> devicesToUpdate)
        {
            // Kept only as a record of when this run began.
            _updateStartTime = DateTime.UtcNow;
            _permenantMessage = "Begining";
            _topMessage = _permenantMessage;
            // Copied into a list so the page can index it by _currentIndex and it cannot change
            // while devices are processed.
            _devicesToUpdate = devicesToUpdate.ToList();
            _retryList = new List<NorvoLorBaseViewModel>();

            _runningTasks = new List<CancellationTokenSource>();
            _deviceCompleteCalled = new List<string>();

            _completedAll = false;
            _onRetryPass = false;
            _cancellingAll = false;

            // One progress row per selected device, in the same order as _devicesToUpdate. Rows
            // are matched back to devices by Name, so two devices with the same Name share a row.
            DeviceProgressList = new ObservableCollection<DeviceProgressViewModel>();
            _devicesToUpdate.ForEach(x =>
            {
                DeviceProgressList.Add(new DeviceProgressViewModel(x)
                {
                    ProgressText = "Waiting",
                });
            });

            TopLabelText = "Update Progress";

            // Keeps the phone awake for the whole run so the Bluetooth work is not cut off
            // partway.
            DependencyService.Get<IInternetConnectionStatus>().AllowSleep(false);
        }


        public ObservableCollection<DeviceProgressViewModel> DeviceProgressList { get; set; }

        private string _topMessage;

        /// <summary> Called when page is loaded. Starts the cell wifi process </summary>
        public async void ViewBound()
        {
            //stop ble device scanning while updating
            await Plugin.BLE.CrossBluetoothLE.Current.Adapter.StopScanningForDevicesAsync();

            // StartUpdates is async void, so this catch only sees exceptions thrown before its
            // first await. Later failures are not caught here.
            try
            {
                StartUpdates();
            }
            catch(Exception e)
            {

            }
        }
        /// <summary> If there are devices in range, start the process for the first one </summary>
        private async void StartUpdates()
        {
            // With no devices, nothing is started and the close button reads "Close" straight
            // away.
            if(_devicesToUpdate == null || _devicesToUpdate.Count() == 0)
            {
                DisplayTopProgress("No in range devices selected.");

                _completedAll = true;
                return;
            }
            _currentIndex = 0;
            var dev = _devicesToUpdate[_currentIndex];
            updateProgressState(_devicesToUpdate[_currentIndex], ProgressState.InProgress);
            DisplayTopProgress("Device " + (_currentIndex + 1).ToString() + " of " + _devicesToUpdate.Count().ToString());

            await StartUpdateForDevice(dev);
        }

        //--------------------------------- starting bleDevice process -------------------------------------///      

        /// <summary> Call the update service for the given device </summary>
        private async Task StartUpdateForDevice(NorvoLorBaseViewModel device)
        {
            // Clears the completed flag from any earlier pass so progress messages for this device
            // show again on a retry.
            _deviceCompleteCalled.Remove(device.Name);

            var dev = DeviceProgressList.Where(x => x.Name == device.Name).FirstOrDefault();
            try
            {
                // Selecting and scrolling the list must run on the UI thread.
                // DeviceProgressListGui is set by the page, so this can fail if it is not bound
                // yet.
                Device.BeginInvokeOnMainThread(() =>
                {
                    DeviceProgressListGui.SelectedItem = dev;
                    DeviceProgressListGui.ScrollTo(dev, ScrollToPosition.Start, true);
                });
            }
            catch(Exception e)
            {
                System.Console.WriteLine(e);
            }
            // On Android the service is started directly. On other platforms it is started from
            // the thread pool.
            if (Device.RuntimePlatform == "Android")
            {
                runUpdateInBleService(device);
            }
            else
            {
                await Task.Run(() =>
                {
                    runUpdateInBleService(device);
                });
            }
        }

        /// <summary> Wakes the device through the cell wifi service </summary>
        private async void runUpdateInBleService(NorvoLorBaseViewModel device)
        {
            
            var dev = new NorvoLorModelView(device.BaseModel.BleDevice, device.BaseModel.Name);
            var service = new CellWifiService(dev, DisplayProgressFromBleService, DeviceCompletedFromCellWifiService);

            // The token source is created and stored on the UI thread, so the close-button
            // handlers that read _runningTasks see it.
            Device.BeginInvokeOnMainThread(async () =>
            {
                CancellationTokenSource tSource = new CancellationTokenSource();
                _runningTasks.Add(tSource);

                // A wake that throws (e.g. the hub does not answer the connect) counts as failed.
                var result = false;
                try
                {
                    result = await service.WakeUpCell(device.BaseModel.BleDevice, tSource, 0);
                }
                catch (Exception)
                {
                }

                // A device already completed (cancelled by the user, or failed through the
                // service's callback) is not completed again.
                if (!result && !_deviceCompleteCalled.Contains(device.Name))
                {
                    // While _currentIndex is still inside the first-pass list, a failure is
                    // reported as one that will be retried. Once past the end, this is the retry
                    // pass.
                    if (_currentIndex < _devicesToUpdate.Count())
                    {
                        DisplayProgress(device, "Problem with device. Will retry at end.");
                        await DeviceCompleted(device, false, new Exception("Device Connection/Initiation unsucessful"));
                    }
                    else
                    {
                        DisplayProgress(device, "Retry not successful.");
                        await DeviceCompleted(device, false, new Exception("Device Connection/Initiation unsucessful"));
                    }
                }
            });
        }
        #region disaply progress actions and properties
        /// <summary> The top message on the screen: States which device this is </summary>
        public string TopMessage
        {
            get
            {
                return _topMessage;
            }
        }

        /// <summary> Called from bleService class, this method passes the message on to the device specific list </summary>
        public void DisplayProgressFromBleService(Apiary.Models.NorvoLorModelView norvoLorModel, string message)
        {
            // Looks up by Name, so it returns null if the service reports a name that was not in
            // the selection.
            var device = _devicesToUpdate.Where(x => x.Name == norvoLorModel.Name).FirstOrDefault();

            //if defice complete called, don't do this (avoid race conditions)
            if (!_deviceCompleteCalled.Contains(norvoLorModel.Name))
            {
                DisplayProgress(device, message);
            }
        }

        /// <summary> Display progress from the cell wifi model (called from service or anywhere with passed device) </summary>
        public void DisplayProgress(NorvoLorBaseViewModel norvoLorModel, string message, string color = null)
        {
            if (color == null)
                color = App.GetColorHex("progressTextNormal");

            var deviceProgress = DeviceProgressList.Where(x => x.Name == norvoLorModel.Name).FirstOrDefault();

            DisplayProgressOnView(deviceProgress, message, color);
        }

        /// <summary> Displays the message in the specified ViewComponent </summary>
        public void DisplayProgressOnView(DeviceProgressViewModel progress, string message, string color = null)
        {
            if (color == null)
                color = App.GetColorHex("progressTextNormal");

            System.Console.WriteLine(message);
            if (progress != null)
            {
                // The row and, when it is re-inserted, the bound collection are changed on the UI
                // thread.
                Device.BeginInvokeOnMainThread(() =>
                {
                    
                    progress.DownloadText = message;
                    progress.DownloadTextColor = color;
                    progress.Redraw();

                    //if error message, re-insert it in place so the list refreshes it
                    if (message.Length > 25)
                    {
                        int index = DeviceProgressList.IndexOf(progress);
                        DeviceProgressList.Remove(progress);
                        DeviceProgressList.Insert(index, progress);
                    }
                });
            }
        }

        /// <summary> Set the top label with a message </summary>
        public void DisplayTopProgress(string message)
        {
            _topMessage = message;
            OnPropertyChanged("TopMessage");
        }
        #endregion
        #region device completed actions

        /// <summary> Gets called by the Cell wifi service when device is complete or error out </summary>
        public async Task DeviceCompletedFromCellWifiService(NorvoLorModelView norvolorModel, bool successful, Exception error)
        {
            //have cell update service report errors
            if (!successful)
            {
                if (error != null)
                {
                    await new BIODataService().PostLogEntryAsync("Error reading data from bleDevice: " + norvolorModel.Name + " for user " + App.BIOUsername + ", Exception: " + error.Message);
                }
                else
                {
                    await new BIODataService().PostLogEntryAsync("Error reading data from bleDevice: " + norvolorModel.Name + " for user " + App.BIOUsername + ".");
                }
            }

            var dev = _devicesToUpdate.Where(x => x.Name == norvolorModel.Name).FirstOrDefault();

            // Each device is completed only once per pass. A second report from the service is
            // only logged. If that device is still the current one, the queue is moved on so it
            // does not stall.
            if (!_deviceCompleteCalled.Contains(norvolorModel.Name))
            {
                await DeviceCompleted(dev, successful, error);
            }
            else
            {
                await new BIODataService().PostLogEntryAsync("Error reading from device, completed already called. HELP");
                try
                {
                    if (_devicesToUpdate[_currentIndex].Name == norvolorModel.Name)
                        await moveToNext();
                }
                catch (Exception e) { }

            }

        }

        /// <summary> Update the device progress, if failed add to retry list. If on retry pass and failed, dont add again </summary>
        public async Task DeviceCompleted(NorvoLorBaseViewModel device, bool successful, Exception error)
        {
            // After "Cancel all", completions are ignored so no further device is started while
            // the page closes.
            if(_cancellingAll)
            {
                return;
            }
            // Recorded before the UI work so that DisplayProgressFromBleService stops showing
            // messages for this device straight away.
            _deviceCompleteCalled.Add(device.Name);

            //send displayProgress to UI
            await Task.Run(async () =>
            {

                if (successful)
                {
                    DisplayProgress(device, "Complete", SUCCESS_TEXT_COLOR);
                    updateProgressState(device, ProgressState.Completed);
                }
                else if (!successful && _onRetryPass == false)
                {
                    _retryList.Add(device);

                    updateProgressState(device, ProgressState.Failed);
                    DisplayProgress(device, "will retry", ERROR_TEXT_COLOR);
                }
                //onRetry and failed
                else if(!successful && _onRetryPass)
                {
                    DisplayProgress(device, "Failed", ERROR_TEXT_COLOR);
                }


                // Each completion starts the next device, so devices run one after another and are
                // never run in parallel.
                await moveToNext();
                
            });
        }

        /// <summary> Move to the next device or a norvoLor in the retry list </summary>
        private async Task<bool> moveToNext()
        {
            // _currentIndex runs past the last first-pass index and stays there during retries.
            // Each retry still increments it, which is harmless because it is only compared
            // against the end of the list. Example: with 3 devices, index 3 or more means retry
            // mode.
            if (_currentIndex < _devicesToUpdate.Count() || _retryList.Count() > 0)
            {
                _currentIndex++;

                //still have devices to work though in the first round
                if (_currentIndex < _devicesToUpdate.Count())
                {
                    updateProgressState(_devicesToUpdate[_currentIndex], ProgressState.InProgress);
                    DisplayTopProgress("Device " + (_currentIndex + 1).ToString() + " of " + _devicesToUpdate.Count().ToString());
                    await StartUpdateForDevice(_devicesToUpdate[_currentIndex]);
                }
                //otherwise go to retry list
                else
                {
                    // The "Begining retries" banner is shown only on the first step into retry
                    // mode.
                    if(!_onRetryPass)
                        DisplayTopProgress("Begining retries: " + _retryList.Count().ToString() + " devices.");

                    _onRetryPass = true;

                    if (_retryList.Count() > 0)
                    {
                        // Retries are taken first in, first out, and each is removed before it
                        // starts, so a failure inside the retry pass is not queued again.
                        var dev = _retryList.First();
                        _retryList.Remove(dev);
                        updateProgressState(dev, ProgressState.Retrying);
                        DisplayTopProgress("Retrying errored device, " + _retryList.Count().ToString() + " more after this.");
                        await StartUpdateForDevice(dev);
                    }

                    //done...
                    else
                    {
                        _completedAll = true;
                        DisplayTopProgress("UPDATES COMPLETE");
                        TopLabelText = "Updates Finished";
                        OnPropertyChanged("TopLabelText");
                        OnPropertyChanged("CloseButtonText");
                        await new BIODataService().PostLogEntryAsync("Firmware updates finished for user " + App.BIOUsername + ",");
                    }
                }
            }
            else
            {
                // Reached once the first pass has finished and the retry list is empty.
                _completedAll = true;
                DisplayTopProgress("Sync COMPLETE");
                TopLabelText = "Sync Finished";
                OnPropertyChanged("TopLabelText");
                OnPropertyChanged("CloseButtonText");

                await new BIODataService().PostLogEntryAsync("Firmware updates finished for user " + App.BIOUsername + ",");
            }
            return true;
        }
        #endregion
        #region close button actions and properties

        public Command CloseButtonClicked
        {
            get
            {
                return new Command(closeProgress);
            }
        }

        private async void closeProgress()
        {
            bool cancel = false;
            //if updates not finished, ask to make sure
            if (!_completedAll)
            {
                // While the run is still going, asks the user what to do. Dismissing the sheet
                // returns null or the cancel text, and both are treated like "Continue".
                var choice = await App.Current.MainPage.DisplayActionSheet("Firmware updates in progress. Would you like to proceed?", "Continue", null, "Cancel current device", "Cancel all");
                switch (choice)
                {
                    case "Continue":
                        //do nothing
                        break;
                    case "Cancel current device":
                        //cancel the current device and move on
                        var device = _devicesToUpdate.ElementAtOrDefault(_currentIndex);

                        // The token list is copied and cleared before completion, because
                        // DeviceCompleted moves on to the next device and can register a new
                        // token. That new token must survive.
                        var toCancel = new List<CancellationTokenSource>();
                        _runningTasks.ForEach(x => toCancel.Add(x));
                        _runningTasks.Clear();
                        
                        if (device != null && !_deviceCompleteCalled.Contains(device.Name))
                            await DeviceCompleted(device, false,new UserCancelledException("Cancelled"));

                        // Cancelling happens only after the device is marked complete, so the
                        // service's own failure report for it is absorbed by the
                        // _deviceCompleteCalled check.
                        toCancel.ForEach(x => x.Cancel());

                        break;

                    case "Cancel all":
                        //cancel all uploads, cancel all retries, close page
                        cancel = true;

                        break;
                    default:
                        break;
                }
            }
            //process finished
            else
            {
                cancel = true;
            }

            if (cancel)
            {
                // Set first so that completions arriving during cancellation are ignored. Moving
                // the index to the end and clearing the retry list stops any further devices.
                _cancellingAll = true;
                _retryList.Clear();
                
                _currentIndex = _devicesToUpdate.Count();
                for(int i=0; i < _runningTasks.Count(); i++)
                {
                    CancellationTokenSource t = _runningTasks.ElementAtOrDefault(i);
                    if(t != null)
                    {
                        t.Cancel();
                    }
                }

               
                try
                {
                    // Tells other listeners the page is closing before the modal is removed.
                    // Navigation errors are ignored.
                    MessagingCenter.Send<App>((App)Application.Current, "OnOTAClose");
                    await Application.Current.MainPage.Navigation.PopModalAsync();
                }
                catch (Exception)
                { }
            }
        }

        private bool _completedAll;
        private bool _onRetryPass;
        private List<NorvoLorBaseViewModel> _retryList;
        public string CloseButtonText
        {
            get
            {
                if (_completedAll)
                    return "Close";
                else
                    return "Cancel";
            }
        }
        #endregion

        #region update progress state from name
        /// <summary>
        /// Finds the row by device Name. Nothing happens if no row has that Name.
        /// </summary>
        private void updateProgressState(NorvoLorBaseViewModel norvolor, ProgressState state)
        {
            var prog = DeviceProgressList.Where(x => x.Name == norvolor.Name).FirstOrDefault();
            if(prog != null)
            {
                prog.State = state;
                prog.Redraw();
            }
        }
        private enum ProgressStateSpecific
        {
            WaitingStart = 0,
            GetDataCalled = 1,
            StartedBle = 2,
            DeviceCompletedCalled = 3,
            MbmUploadCompleted = 4,
            ClearFlashCompleted = 5,
            WaitingRetry = 6,
            Failed = 7,
            Skipped = 8,
        }

        #endregion
        #region Page Properties

        public string TopLabelText { get; set; }
        public ListView DeviceProgressListGui;
        private int _currentIndex;
        private List<NorvoLorBaseViewModel> _devicesToUpdate;
        private const string ERROR_TEXT_COLOR = "red";
        private const string SUCCESS_TEXT_COLOR = "green";
        private BIODeviceInfoModel _deviceInfo;
        private List<CancellationTokenSource> _runningTasks;
        private bool _cancellingAll;
        private DateTime _updateStartTime;
        private List<string> _deviceCompleteCalled;
        private string _permenantMessage;
        #endregion
    }
}
