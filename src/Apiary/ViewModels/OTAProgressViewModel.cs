/*
 * Runs firmware updates over Bluetooth LE on a list of devices one at a time, then one retry pass
 * over those that failed, keeping a progress row per device and a top message for the page. Each
 * update goes to an OtaUpdateService whose progress and completion callbacks return here. Every
 * completion passes through DeviceCompleted, which records the device, updates its row and calls
 * moveToNext to start the next device or a retry, or to finish. Device names link devices, rows
 * and completion records. The close command cancels the current device or everything through the
 * collected cancellation sources.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Apiary.Models;
using Apiary.Pages;
using Apiary.Services;
using Apiary.ViewModels;
using Plugin.BLE;
using Xamarin.Forms;

namespace Apiary.ViewModels
{
    public class OTAProgressViewModel : BaseViewModel
    {
        private enum ProgressStateSpecific
        {
            WaitingStart = 0, //in waiting list
            GetDataCalled = 1, //getData() on BM1 called
            StartedBle = 2, //started task to connect to ble device
            DeviceCompletedCalled = 3, //device completed called on BM1
            MbmUploadCompleted = 4, //MBM upload on webserver completed
            ClearFlashCompleted = 5, //cleared flash command confirmed
            WaitingRetry = 6, //waiting in retry list after unsuccessful attemt
            Failed = 7, //stil unscessful after 2 attempts
            Skipped = 8 //could not attempt becuause error at front end.
        }

        private string _topMessage;

        /// <summary>
        /// The devices in update order. _currentIndex walks this list, and once it reaches the
        /// list's count the retry pass has begun, so later code compares the two to tell the passes
        /// apart.
        /// </summary>
        private List<NorvoLorBaseViewModel> _devicesToUpdate;
        private int _currentIndex;
        /// <summary>
        /// Devices that failed in the first pass; they are taken from the front one at a time once
        /// the main list is exhausted.
        /// </summary>
        private List<NorvoLorBaseViewModel> _retryList;
        private BIODeviceInfoModel _deviceInfo;

        /// <summary>
        /// One source is added for each update started. "Cancel current device" cancels and clears
        /// the sources collected so far, while "Cancel all" cancels every one in the list.
        /// </summary>
        private List<CancellationTokenSource> _runningTasks;

        /// <summary>
        /// _completedAll switches the close button to Close and skips the confirmation.
        /// _onRetryPass makes failures final instead of queued. _cancellingAll makes
        /// DeviceCompleted ignore every later completion.
        /// </summary>
        private bool _completedAll;
        private bool _onRetryPass;
        private bool _cancellingAll;

        /// <summary>
        /// StartUpdateForDevice selects and scrolls to the current device's row in this list on the
        /// UI thread, so it has to be assigned before updates start.
        /// </summary>
        public ListView DeviceProgressListGui;

        private const string ERROR_TEXT_COLOR = "red";
        private const string SUCCESS_TEXT_COLOR = "green";

        private DateTime _updateStartTime;

        /// <summary>
        /// Names of devices whose completion has been handled in their current attempt. It stops a
        /// device being completed twice when both the service callback and the failed TriggerUpdate
        /// result report it. StartUpdateForDevice removes the name again so that a retry can
        /// complete.
        /// </summary>
        private List<string> _deviceCompleteCalled;

        public ObservableCollection<DeviceProgressViewModel> DeviceProgressList { get; set; }
        public string TopLabelText { get; set; }

        private string _deviceType = "";
        private string _permenantMessage;

        /// <summary>
        /// The devices are copied into a list, so later changes to the passed sequence are not
        /// seen, and one row showing Waiting is created per device in the same order.
        /// </summary>
        public OTAProgressViewModel(IEnumerable<NorvoLorBaseViewModel> devicesToUpdate)
        {
            _updateStartTime = DateTime.UtcNow;
            _permenantMessage = "Begining";
            _topMessage = _permenantMessage;
            _devicesToUpdate = devicesToUpdate.ToList();
            _retryList = new List<NorvoLorBaseViewModel>();
            _runningTasks = new List<CancellationTokenSource>();
            _deviceCompleteCalled = new List<string>();
            _completedAll = false;
            _onRetryPass = false;
            _cancellingAll = false;

            DeviceProgressList = new ObservableCollection<DeviceProgressViewModel>();
            _devicesToUpdate.ForEach(x => DeviceProgressList.Add(new DeviceProgressViewModel(x){ProgressText = "Waiting"}));
            TopLabelText = "Update Progress";

            // Asks the platform connection service not to let the device sleep while the updates
            // run.
            DependencyService.Get<IInternetConnectionStatus>().AllowSleep(false);
        }

        /// <summary>
        /// Scanning is stopped before the first device is contacted. Because StartUpdates is async
        /// void, only exceptions raised before its first await reach this catch; they are posted as
        /// a log entry through BIODataService.
        /// </summary>
        public async void ViewBound()
        {
            await CrossBluetoothLE.Current.Adapter.StopScanningForDevicesAsync();
            try{
                StartUpdates();
            }catch(Exception e)
            {
                BIODataService bioData = new BIODataService();
                await bioData.PostLogEntryAsync("Major exception (around StartGet): " + e.Message);
            }

        }

        /// <summary>
        /// With no devices it only sets the top message and marks everything complete, so the close
        /// button skips the confirmation. Otherwise it logs the run and starts device index 0,
        /// shown as "Device 1 of N".
        /// </summary>
        async void StartUpdates()
        {
            if(_devicesToUpdate == null || _devicesToUpdate.Count() == 0)
            {
                DisplayTopProgress("No in range devices selected.");
                _completedAll = true;
                return;
            }

             BIODataService bioData = new BIODataService();
            await bioData.PostLogEntryAsync("Starting ota updates of " + _devicesToUpdate.Count().ToString() + " devices for user " + App.BIOUsername + ",");

            _currentIndex = 0;
            NorvoLorBaseViewModel currentDevice = _devicesToUpdate[_currentIndex];
            updateProgressState(_devicesToUpdate[_currentIndex], ProgressState.InProgress);
            DisplayTopProgress("Device " + (_currentIndex + 1).ToString() + " of " + _devicesToUpdate.Count().ToString());
            Console.WriteLine("StartUpdateForDevice -------------------");
            await StartUpdateForDevice(currentDevice);
        }

        /// <summary>
        /// Clears the device's completion record, brings its row into view and launches the update.
        /// On Android runUpdateInBleService is called directly and returns at its first await;
        /// elsewhere it is called from a thread pool task. The result is always true, because the
        /// outcome arrives later through the completion callbacks.
        /// </summary>
        async Task<bool> StartUpdateForDevice(NorvoLorBaseViewModel device)
        {
            _deviceCompleteCalled.Remove(device.Name);
            Console.WriteLine("_deviceCompleteCalled.Remove");
            DeviceProgressViewModel dev = DeviceProgressList.Where(x => x.Name == device.Name).FirstOrDefault();
            try
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    DeviceProgressListGui.SelectedItem = dev;
                    DeviceProgressListGui.ScrollTo(dev, ScrollToPosition.Center, true);
                });
            }
            catch(Exception me)
            {
                Console.WriteLine(me);
            }

            if (Device.RuntimePlatform == "Android")
            {
                Console.WriteLine("runUpdateInBleServiceAndroid");
                runUpdateInBleService(device);
            }
            else
            {
                await Task.Run(() => {
                    Console.WriteLine("runUpdateInBleServiceiOS");
                    runUpdateInBleService(device);
                });
            }
            return true;
        }

        /// <summary>
        /// The service reports progress through DisplayProgressFromBleService and results through
        /// DeviceCompletedFromOTAService. The update itself is awaited on the UI thread, with a
        /// fresh cancellation source registered in _runningTasks.
        /// </summary>
        async void runUpdateInBleService(NorvoLorBaseViewModel device)
        {  
            Console.WriteLine("runUpdateInBleService");
            NorvoLorModelView norvoLor = new NorvoLorModelView(device.BaseModel.BleDevice, device.BaseModel.Name);
            OtaUpdateService service = new OtaUpdateService(norvoLor, DisplayProgressFromBleService, DeviceCompletedFromOTAService);
            Device.BeginInvokeOnMainThread(async () =>
            {
                CancellationTokenSource tokenSource = new CancellationTokenSource();
                _runningTasks.Add(tokenSource);
                bool isSuccessful = await service.TriggerUpdate(device.BaseModel.BleDevice, tokenSource, 0);
                // A device already completed (cancelled by the user, or failed through the
                // service's callback) is not completed again.
                if (!isSuccessful && !_deviceCompleteCalled.Contains(device.Name))
                {
                    // While _currentIndex is inside the main list this is a first-pass failure; in
                    // the retry pass the index is at or past the count, so the other message is
                    // shown. Both routes hand the failure to DeviceCompleted, which decides
                    // whether to queue it.
                    if(_currentIndex < _devicesToUpdate.Count())
                    {
                        DisplayProgress(device, "Problem with device. Will retry at end.","black");
                        await DeviceCompleted(device, false, new Exception("Device Connection/Initiation unsucessful"));
                    }
                    else
                    {
                        DisplayProgress(device, "Retry not successful.", "black");
                        await DeviceCompleted(device, false, new Exception("Device Connection/Initiation unsucessful"));
                    }
                }
            });
        }

        public string TopMessage
        {
            get { return _topMessage;}
        }

        /// <summary>
        /// Messages for a device that is already completed are dropped, so late service progress
        /// cannot overwrite the row's final text.
        /// </summary>
        public void DisplayProgressFromBleService(NorvoLorModelView norvoLorModel, string message)
        {
            NorvoLorBaseViewModel norvoLor = _devicesToUpdate.Where(x => x.Name == norvoLorModel.Name).FirstOrDefault();
            if(_deviceCompleteCalled.Contains(norvoLorModel.Name))
            {
                return;
            }
            else
            {
                DisplayProgress(norvoLor, message, "black");
            }
        }

        /// <summary>
        /// A device with no matching row shows nothing, though the message is still written to the
        /// console.
        /// </summary>
        public void DisplayProgress(NorvoLorBaseViewModel norvoLorModel, string message, string color = "black")
        {
            DeviceProgressViewModel deviceProgress = DeviceProgressList.Where(x => x.Name == norvoLorModel.Name).FirstOrDefault();
            DisplayProgressOnView(deviceProgress, message, color);           
        }

        public void DisplayProgressOnView(DeviceProgressViewModel progress, string message, string color = "black")
        {
            Console.WriteLine(message);
            if(progress != null)
            {
                // Row update runs on the UI thread.
                Device.BeginInvokeOnMainThread(() => 
                {
                    progress.DownloadText = message;
                    progress.DownloadTextColor = color;
                    progress.Redraw();
                    // Removing and reinserting the row at the same position makes the
                    // ObservableCollection raise remove and add notifications, so the list view
                    // lays that row out again for the longer text.
                    if(message.Length > 25)
                    {
                        int index = DeviceProgressList.IndexOf(progress);
                        DeviceProgressList.Remove(progress);
                        DeviceProgressList.Insert(index, progress);
                    }                    
                });              
            }
        }

        public void DisplayTopProgress(string message)
        {
            _topMessage = message;
            OnPropertyChanged("TopMessage");
        }

        /// <summary>
        /// Failures are logged first, with the exception message when there is one. A first
        /// completion goes to DeviceCompleted. A repeat only logs, and it advances the run if the
        /// device is still the current one.
        /// </summary>
        public async Task DeviceCompletedFromOTAService(NorvoLorModelView norvolorModel, bool successful, Exception error)
        {
            if(!successful)
            {
                if(error != null)
                {
                    BIODataService bioData = new BIODataService();
                    await bioData.PostLogEntryAsync("Error reading data from bleDevice: " + norvolorModel.Name + " for user " + App.BIOUsername + ", " + "Exception: " + error.Message);
                }
                else
                {
                    BIODataService bioData = new BIODataService();
                    await bioData.PostLogEntryAsync("Error reading data from bleDevice: " + norvolorModel.Name + " for user " + App.BIOUsername + ".");
                }
            }

            NorvoLorBaseViewModel norvolor = _devicesToUpdate.Where(x => x.Name == norvolorModel.Name).FirstOrDefault();
            if(!_deviceCompleteCalled.Contains(norvolorModel.Name))
            {
                await DeviceCompleted(norvolor, successful, error);
            }
            else
            {
                BIODataService bioData = new BIODataService();
                await bioData.PostLogEntryAsync("Error reading from device, completed already called. HELP");
                // During the retry pass _currentIndex is past the end of the list, so the indexer
                // throws and the exception is discarded without advancing.
                try{
                    if(_devicesToUpdate[_currentIndex].Name == norvolorModel.Name)
                    {
                        await moveToNext();    
                    }
                }catch(Exception){
                }
            }
        }

        /// <summary>
        /// Does nothing once Cancel all has been chosen. Otherwise the name is recorded before the
        /// background task runs, so later reports for the device are filtered out, and the row is
        /// updated before moveToNext starts the next device.
        /// </summary>
        public async Task DeviceCompleted(NorvoLorBaseViewModel device, bool successful, Exception error)
        {
            if(_cancellingAll)
            {
                return;
            }

            _deviceCompleteCalled.Add(device.Name);
            //triggers next iteration
            await Task.Run(async () => 
            {
                if(successful)
                {
                    DisplayProgress(device, "Complete", SUCCESS_TEXT_COLOR);
                    updateProgressState(device, ProgressState.Completed);

                }
                else if(!successful && !_onRetryPass && !(error is UserCancelledException))
                {                   
                    // Failures in the first pass are queued for retry; a device the user cancelled
                    // and failures during the retry pass are only shown.
                    _retryList.Add(device);
                    updateProgressState(device, ProgressState.Failed);
                    DisplayProgress(device, "will retry", ERROR_TEXT_COLOR);                                      
                }
                else if(!successful)
                {
                    DisplayProgress(device, "Failed", ERROR_TEXT_COLOR);
                }
                await moveToNext();
            });                
        }

        /// <summary>
        /// Take two devices where the first fails and the second succeeds. After index 1, 1 &lt; 2,
        /// so the index becomes 2, which is past the list, and the retry pass starts the failed
        /// device. When that finishes, 2 &lt; 2 is false and the retry list is empty, so the else
        /// branch ends with "Sync COMPLETE". Without failures the run ends in the retry branch with
        /// "UPDATES COMPLETE".
        /// </summary>
        private async Task<bool> moveToNext()
        {
            if (_currentIndex < _devicesToUpdate.Count() || _retryList.Count() > 0)
            {
                _currentIndex++;
                if(_currentIndex < _devicesToUpdate.Count())
                {
                    updateProgressState(_devicesToUpdate[_currentIndex], ProgressState.InProgress);
                    DisplayTopProgress("Device " + (_currentIndex+1).ToString() + " of " + _devicesToUpdate.Count().ToString());
                    await StartUpdateForDevice(_devicesToUpdate[_currentIndex]);
                }
                else
                {
                    // Past the end of the list the devices waiting for retry run one at a time;
                    // this makes their failures final. When none is left, the close button
                    // changes to Close.
                    _onRetryPass = true;
                    if(_retryList.Count() > 0)
                    {
                        var retryDevice = _retryList.First();
                        _retryList.Remove(retryDevice);
                        updateProgressState(retryDevice, ProgressState.Retrying);
                        await StartUpdateForDevice(retryDevice);
                        return true;
                    }
                    // Reached when the main list is exhausted and no retries are pending. Raising
                    // CloseButtonText switches the button from Cancel to Close.
                    _completedAll = true;
                    DisplayTopProgress("UPDATES COMPLETE");
                    TopLabelText = "Update done - Press close";
                    OnPropertyChanged("TopLabelText");
                    OnPropertyChanged("CloseButtonText");
                    BIODataService bioData = new BIODataService();
                    await bioData.PostLogEntryAsync("Firmware updates finished for user " + App.BIOUsername + ",");                 
                }
            }
            else
            {
                //end correct
                _completedAll = true;

                DisplayTopProgress("Sync COMPLETE");
                TopLabelText = "Sync Finished";
                OnPropertyChanged("TopLabelText");
                OnPropertyChanged("CloseButtonText");
                BIODataService bioData = new BIODataService();
                await bioData.PostLogEntryAsync("Firmware updates finished for user " + App.BIOUsername + ",");
            }

            return true;
        }

        public Command CloseButtonClicked
        {
            get
            {
                return new Command(() => closeProgress());
            }
        }

        /// <summary>
        /// While updates run, the user is asked what to do; dismissing the sheet or choosing
        /// Continue leaves everything running. After completion it closes directly.
        /// </summary>
        private async void closeProgress()
        {
            bool cancel = false;
            if(!_completedAll)
            {
                var result = await Application.Current.MainPage.DisplayActionSheet("Firmware updates in progress. Would you like to proceed?", "Continue", null, "Cancel current device", "Cancel all");
                switch(result)
                {
                    case "Continue":
                        break;
                    case "Cancel current device":
                        //remove from Q
                        var currentDevice = _devicesToUpdate.ElementAtOrDefault(_currentIndex);
                        //kill the task..
                        var tasksToCancel = new List<CancellationTokenSource>();
                        // The sources are copied and the shared list cleared before
                        // DeviceCompleted runs. DeviceCompleted goes on to start the next device,
                        // whose new source lands in the cleared list and is not cancelled by this
                        // step.
                        _runningTasks.ForEach(x => tasksToCancel.Add(x));
                        _runningTasks.Clear();
                        //mark device completed if needed (to remove from Q if needed)
                        if(currentDevice != null && !_deviceCompleteCalled.Contains(currentDevice.Name))
                        {
                            // The device is completed with UserCancelledException before its token
                            // is cancelled, so it is shown as Failed rather than queued for retry,
                            // and any later failure report for it finds it already recorded.
                            await DeviceCompleted(currentDevice, false, new UserCancelledException("Cancelled"));
                        }
                        tasksToCancel.ForEach(x => {
                            x.Cancel();
                        });
                        break;
                    case "Cancel all": //cancel all..
                        cancel = true;
                        break;
                    default:
                        break;
                }
            }
            else
            {
                cancel = true;
            }

            if(cancel)
            {
                // Setting _cancellingAll first makes DeviceCompleted ignore completions caused by
                // the cancellations below. The emptied retry list and the index set to the count
                // keep moveToNext from starting anything.
                _cancellingAll = true;
                _retryList.Clear();
                _currentIndex = _devicesToUpdate.Count();
                for(int i = 0; i < _runningTasks.Count(); i++)
                {
                    var task = _runningTasks.ElementAtOrDefault(i);
                    if(task != null)
                    {
                        task.Cancel();
                    }
                }

                try
                {
                    // Other listeners are told through the "OnOTAClose" message, then the user is
                    // alerted and returned to the main page; any exception here is discarded.
                    MessagingCenter.Send<App>((App)Application.Current, "OnOTAClose");
                    await Application.Current.MainPage.DisplayAlert("OTA Complete", "Firmware update is complete. You may need to clear the device list to detect your NorvoLor", "OK");
                    await ((MainPage)Application.Current.MainPage).ReturnToMain();
                }
                catch(Exception)
                {

                }
            }
        }

        public string CloseButtonText
        {
            get 
            {
                if(_completedAll)
                {
                    return "Close";
                }
                else
                {
                    return "Cancel";
                }
            }
        }

        /// <summary>
        /// Sets the state on the first row with the device's name and redraws it so StateColor is
        /// read again. A device without a row is skipped.
        /// </summary>
        private void updateProgressState(NorvoLorBaseViewModel norvolor, ProgressState state)
        {
           var deviceProgress = DeviceProgressList.FirstOrDefault(x => x.Name == norvolor.Name);
           if(deviceProgress != null)
           {
                deviceProgress.State = state;
                deviceProgress.Redraw();
           }
        }
    }
}
