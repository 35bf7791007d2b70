/*
 * Runs one command over a list of BLE devices, one device at a time, and reports each step in a
 * per-device progress list and a top message. StartGet starts the first device. Each device
 * attempt ends in DeviceCompleted, called from this class or from the BleDataService callbacks.
 * DeviceCompleted uploads any readings, runs clear-flash cleanup after a success and calls
 * moveToNext. After the last device, the queued devices get one retry pass, which resends stored
 * readings where only the upload failed. _currentIndex, _deviceInfo and _deviceCompleteCalled
 * carry state between these steps, and closeProgress can cancel one device or the whole run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Apiary.Models;
using Apiary.Pages;
using Apiary.Services;
using Apiary.Storage;
using Plugin.BLE;
using Xamarin.Forms;

namespace Apiary.ViewModels
{
    public class ProgressViewModel : BaseViewModel
    {
        private enum ProgressStateSpecific
        {
            WaitingStart,
            GetDataCalled,
            StartedBle,
            DeviceCompletedCalled,
            Completed,
            WaitingRetry,
            Failed,
            Skipped
        }
        private string _topMessage;
        /// <summary>
        /// Devices in the order they are processed; _currentIndex points into this list on the main
        /// pass and moves past its end on the retry pass.
        /// </summary>
        private List<NorvoLorBaseViewModel> _devicesToSend;
        /// <summary>
        /// Position of the device being processed on the main pass. moveToNext raises it once per
        /// completed device and keeps raising it past the count while retries remain; closeProgress
        /// sets it to the count to stop the run.
        /// </summary>
        private int _currentIndex;
        /// <summary>
        /// Readings whose upload failed on the main pass, keyed by device name. moveToNext looks
        /// each retried device up here: if an entry exists, only the upload is repeated; otherwise
        /// the device is read again over BLE.
        /// </summary>
        private Dictionary<String, List<NorvoLorLogReading>> _logsToRetry;
        /// <summary>
        /// Devices queued for the retry pass, taken from the front one at a time; failed reads and
        /// failed uploads both add to it.
        /// </summary>
        private List<NorvoLorBaseViewModel> _retryList;
        /// <summary>
        /// Remote info for the device being handled now. runGetDataFromBleService sets it,
        /// getDataConnection and the clear-flash cleanup pass it to BleDataService, and the upload
        /// takes its uuid from it. Each device overwrites it.
        /// </summary>
        private BIODeviceInfoModel _deviceInfo;
        /// <summary>
        /// Cancellation sources for BLE reads and uploads; closeProgress cancels the sources
        /// registered here.
        /// </summary>
        private List<CancellationTokenSource> _runningTasks;
        /// <summary>
        /// Set when the run has ended or could not start; closeProgress then leaves without asking,
        /// and CloseButtonText reads it.
        /// </summary>
        private bool _completedAll;
        /// <summary>
        /// False during the main pass; moveToNext sets it once the index passes the list. On the
        /// retry pass, failures are shown as final instead of being queued again.
        /// </summary>
        private bool _onRetryPass;
        /// <summary>
        /// Set by "Cancel all" or by closing after completion; DeviceCompleted then returns at
        /// once, so no further device is started.
        /// </summary>
        private bool _cancellingAll;
        /// <summary>
        /// Holds the name of a device the user cancelled, or "ALL" after "Cancel all". While it is
        /// non-empty, a failed read in getDataConnection reports nothing. The handling for the
        /// named device sets it back to "".
        /// </summary>
        private string Canceling = "";
        private bool _allowClearFlash;
        private bool _remoteSync;
        private string _deviceCommand;
        /// <summary>
        /// Assigned by the page from its XAML list; GetDataForDevice uses it on the main thread to
        /// select and scroll to the current row.
        /// </summary>
        public ListView DeviceProgressListGui;
        private const string ERROR_TEXT_COLOR = "red";
        private const string SUCCESS_TEXT_COLOR = "green";
        /// <summary>
        /// UTC start of this run; cached device info is reused only if it was fetched less than ten
        /// minutes before this moment.
        /// </summary>
        private DateTime _syncStartTime;
        /// <summary>
        /// Names of devices whose completion has already been handled in the current attempt. It
        /// keeps DeviceCompleted from running twice for one device and hides late progress messages
        /// from BleDataService. GetDataForDevice clears one entry per device, and the start of the
        /// retry pass clears them all.
        /// </summary>
        private List<String> _deviceCompleteCalled;
        /// <summary>
        /// One row per device, in the same order as _devicesToSend. Rows are found by Name using
        /// the first match, so two devices with the same name would share one row.
        /// </summary>
        public ObservableCollection<DeviceProgressViewModel> DeviceProgressList { get; set; }
        /// <summary>
        /// Uploads that still failed on the last try; moveToNext writes them to local storage at
        /// the end, and only when remote sync is on.
        /// </summary>
        private List<BIOUploadStorageModel> _jsonLogs;
        /// <summary>
        /// History of the top message with the newest line first. Each status prepends a line.
        /// Download percentages appear above the history but are not stored in it.
        /// </summary>
        private String _permenantMessage;
        /// <summary>
        /// The device most recently taken from _retryList; on the retry pass _currentIndex no
        /// longer points into _devicesToSend, so closeProgress cancels this device instead.
        /// </summary>
        private NorvoLorBaseViewModel _currentlyRetryingDevice;

        /// <summary>
        /// Copies the device list and adds one "Waiting" row per device. RemoteSync is read from
        /// settings once here; it decides whether the missing-internet alert appears, whether a
        /// device without usable info is still contacted and whether failed uploads are stored
        /// locally. Nothing runs until the page calls ViewBound.
        /// </summary>
        public ProgressViewModel(IEnumerable<NorvoLorBaseViewModel> devicesToSend, bool AllowClearFlash, String deviceCommand)
        {
            _syncStartTime = DateTime.UtcNow;
            _permenantMessage = "Begining";
            _topMessage = _permenantMessage;
            _devicesToSend = devicesToSend.ToList();
            _retryList = new List<NorvoLorBaseViewModel>();
            _runningTasks = new List<CancellationTokenSource>();
            _logsToRetry = new Dictionary<string, List<NorvoLorLogReading>>();
            _deviceCompleteCalled = new List<string>();
            _completedAll = false;
            _onRetryPass = false;
            _cancellingAll = false;
            _allowClearFlash = AllowClearFlash;
            _remoteSync = new SettingsStorageService().GetSettings().RemoteSync;
            _deviceCommand = deviceCommand;
            _jsonLogs = new List<BIOUploadStorageModel>();
            DeviceProgressList = new ObservableCollection<DeviceProgressViewModel>();

            // Initial Setup
            _devicesToSend.ForEach(x =>
            {
                DeviceProgressList.Add(new DeviceProgressViewModel(x) { ProgressText = "Waiting" });
            });

            // The header first shows the raw command string; moveToNext replaces it with a finish
            // text.
            TopLabelText = _deviceCommand;
            DependencyService.Get<IInternetConnectionStatus>().AllowSleep(false);
        }
        public string TopLabelText { get; set; }


        /// <summary>
        /// Called by the page on every OnAppearing. It only warns when there is no internet and
        /// remote sync is off; the run goes on either way. BLE scanning is stopped before any
        /// device is contacted. StartGet is async void, so this catch only sees exceptions thrown
        /// before StartGet reaches its first await.
        /// </summary>
        public async void ViewBound()
        {
            if (!DependencyService.Get<IInternetConnectionStatus>().IsConnected() & !_remoteSync)
            {
                await Xamarin.Forms.Application.Current.MainPage.DisplayAlert("No Internet Connection Detected", "This app needs an internet connection to upload data.", "OK");
            }

            await CrossBluetoothLE.Current.Adapter.StopScanningForDevicesAsync();
            try
            {
                StartGet();
            }
            catch (Exception threadException)
            {
                await new BIODataService().PostLogEntryAsync("Major exception (around StartGet): " + threadException.Message);
            }

        }

        /// <summary>
        /// Picks how the run starts from the command string. Each device command here logs the
        /// start remotely, marks the first device in progress and hands it to GetDataForDevice;
        /// later devices are reached through DeviceCompleted and moveToNext. An empty list,
        /// INIT_HUB_LOG, UPDATE_FIRMWARE and any unknown string end the run at once with
        /// _completedAll set. Example: three devices with RATE_15 show "Device 1 of 3" and start
        /// device 0.
        /// </summary>
        private async void StartGet()
        {
            if (_devicesToSend == null || _devicesToSend.Count() == 0)
            {
                DisplayProgress(DataRetrevialSendStep.BeforeStart, "No in range devices selected.");
                _completedAll = true;
            }
            else
            {
                if (_deviceCommand == "MULTIPLE_GRAB_DATA")
                {
                    await new BIODataService().PostLogEntryAsync("Starting multiple upload of " + _devicesToSend.Count().ToString() + " devices for user " + App.BIOUsername + ",");
                    _currentIndex = 0;
                    NorvoLorBaseViewModel device = _devicesToSend[_currentIndex];
                    updateProgressState(_devicesToSend[_currentIndex], ProgressState.InProgress);
                    DisplayProgress(DataRetrevialSendStep.BeforeStart,
                                    "Device " + (_currentIndex + 1) + " of " + _devicesToSend.Count());
                    await GetDataForDevice(device);
                }
                else if (_deviceCommand == "GRAB_DATA")
                {
                    await new BIODataService().PostLogEntryAsync("Starting single upload of " + _devicesToSend.Count().ToString() + " devices for user " + App.BIOUsername + ",");
                    _currentIndex = 0;
                    NorvoLorBaseViewModel device = _devicesToSend[_currentIndex];
                    updateProgressState(_devicesToSend[_currentIndex], ProgressState.InProgress);
                    DisplayProgress(DataRetrevialSendStep.BeforeStart,
                                    "Device " + (_currentIndex + 1) + " of " + _devicesToSend.Count());
                    await GetDataForDevice(device);
                }
                else if (_deviceCommand == "INIT_DEVICE_LOG")
                {
                    await new BIODataService().PostLogEntryAsync("Clearing Device Log of " + _devicesToSend.Count().ToString() + " devices for user " + App.BIOUsername + ",");
                    _currentIndex = 0;
                    NorvoLorBaseViewModel device = _devicesToSend[_currentIndex];
                    updateProgressState(_devicesToSend[_currentIndex], ProgressState.InProgress);
                    DisplayProgress(DataRetrevialSendStep.BeforeStart,
                                    "Device " + (_currentIndex + 1) + " of " + _devicesToSend.Count());
                    await GetDataForDevice(device);
                }
                else if (_deviceCommand == "INIT_HUB_LOG")
                {
                    DisplayProgress(DataRetrevialSendStep.BeforeStart, "No valid command");
                    _completedAll = true;
                }
                else if (_deviceCommand == "POWER_OFF")
                {
                    await new BIODataService().PostLogEntryAsync("Turning off " + _devicesToSend.Count().ToString() + " devices for user " + App.BIOUsername + ",");
                    _currentIndex = 0;
                    NorvoLorBaseViewModel device = _devicesToSend[_currentIndex];
                    updateProgressState(_devicesToSend[_currentIndex], ProgressState.InProgress);
                    DisplayProgress(DataRetrevialSendStep.BeforeStart,
                                    "Device " + (_currentIndex + 1) + " of " + _devicesToSend.Count());
                    await GetDataForDevice(device);
                }
                else if (_deviceCommand == "UPDATE_FIRMWARE")
                {
                    DisplayProgress(DataRetrevialSendStep.BeforeStart, "No valid command");
                    _completedAll = true;
                }
                else if (_deviceCommand == "RATE_15")
                {
                    await new BIODataService().PostLogEntryAsync("Changing to Rate 15 of " + _devicesToSend.Count().ToString() + " devices for user " + App.BIOUsername + ",");
                    _currentIndex = 0;
                    NorvoLorBaseViewModel device = _devicesToSend[_currentIndex];
                    updateProgressState(_devicesToSend[_currentIndex], ProgressState.InProgress);
                    DisplayProgress(DataRetrevialSendStep.BeforeStart,
                                    "Device " + (_currentIndex + 1) + " of " + _devicesToSend.Count());
                    await GetDataForDevice(device);
                }
                else if (_deviceCommand == "RATE_60")
                {
                    await new BIODataService().PostLogEntryAsync("Changing to Rate 60 of " + _devicesToSend.Count().ToString() + " devices for user " + App.BIOUsername + ",");
                    _currentIndex = 0;
                    NorvoLorBaseViewModel device = _devicesToSend[_currentIndex];
                    updateProgressState(_devicesToSend[_currentIndex], ProgressState.InProgress);
                    DisplayProgress(DataRetrevialSendStep.BeforeStart,
                                    "Device " + (_currentIndex + 1) + " of " + _devicesToSend.Count());
                    await GetDataForDevice(device);
                }
                else if (_deviceCommand == "BATTERY_SAVER_MODE")
                {
                    await new BIODataService().PostLogEntryAsync("Changing to Battery Saver Mode of " + _devicesToSend.Count().ToString() + " devices for user " + App.BIOUsername + ",");
                    _currentIndex = 0;
                    NorvoLorBaseViewModel device = _devicesToSend[_currentIndex];
                    updateProgressState(_devicesToSend[_currentIndex], ProgressState.InProgress);
                    DisplayProgress(DataRetrevialSendStep.BeforeStart,
                                    "Device " + (_currentIndex + 1) + " of " + _devicesToSend.Count());
                    await GetDataForDevice(device);
                }
                else if (_deviceCommand == "TEST_CONNECTION")
                {
                    await new BIODataService().PostLogEntryAsync("Testing connection of " + _devicesToSend.Count().ToString() + " devices for user " + App.BIOUsername + ",");
                    _currentIndex = 0;
                    NorvoLorBaseViewModel device = _devicesToSend[_currentIndex];
                    updateProgressState(_devicesToSend[_currentIndex], ProgressState.InProgress);
                    DisplayProgress(DataRetrevialSendStep.BeforeStart,
                                    "Device " + (_currentIndex + 1) + " of " + _devicesToSend.Count());
                    await GetDataForDevice(device);
                }
                else
                {
                    DisplayProgress(DataRetrevialSendStep.BeforeStart, "No valid command");
                    _completedAll = true;
                }
            }

        }
        /// <summary>
        /// Starts one attempt for a device. Removing its name from _deviceCompleteCalled lets a
        /// device that already completed once complete again on its retry. runGetDataFromBleService
        /// is async void, so neither branch waits for the device to finish. On non-Android
        /// platforms, the await covers only the part before that method's first await, which runs
        /// on a pool thread.
        /// </summary>
        private async Task GetDataForDevice(NorvoLorBaseViewModel device)
        {
            _deviceCompleteCalled.Remove(device.Name);
            var dev = DeviceProgressList.Where(x => x.Name == device.Name).FirstOrDefault();
            try
            {
                // The list control is only touched on the main thread, because this method can be
                // reached from pool threads through DeviceCompleted.
                Device.BeginInvokeOnMainThread(() =>
                {
                    DeviceProgressListGui.SelectedItem = dev;
                    DeviceProgressListGui.ScrollTo(dev, ScrollToPosition.Center, true);
                });
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }

            if (Device.RuntimePlatform == Device.Android)
            {
                runGetDataFromBleService(device);
            }
            else
            {
                await Task.Run(() =>
                {
                    runGetDataFromBleService(device);
                });
            }
        }

        /// <summary>
        /// Decides whether the device can be contacted, then starts the BLE read. A device without
        /// a BLE handle is completed as failed at once, which queues it for retry on the main pass.
        /// Without internet, the device's own info is kept as it is. Any exception completes the
        /// device as failed, unless its completion was already handled.
        /// </summary>
        private async void runGetDataFromBleService(NorvoLorBaseViewModel device)
        {
            if (device.BaseModel.BleDevice != null)
            {
                try
                {
                    _deviceInfo = device.MyNorvolorDeviceInfo;
                    if (DependencyService.Get<IInternetConnectionStatus>().IsConnected())
                    {
                        var bioDataService = new BIODataService();
                        // Cached info is reused when it is a 200 result fetched less than ten
                        // minutes before the sync start. Example: fetched 6 minutes earlier, it is
                        // reused; fetched 15 minutes earlier, a fresh request is made by device
                        // name. Info fetched after the sync start gives a negative span and is
                        // also reused.
                        if (device.MyNorvolorDeviceInfo != null && device.MyNorvolorDeviceInfo.code == 200 && _syncStartTime.Subtract(device.MyNorvolorDeviceInfo.DataRetrievedTime) < TimeSpan.FromMinutes(10))
                        {
                            _deviceInfo = device.MyNorvolorDeviceInfo;
                        }
                        else
                        {
                            DisplayProgress(device, DataRetrevialSendStep.GettingDeviceInfo, "Retrieving device info");
                            _deviceInfo = await bioDataService.GetBIODeviceAsync(device.Name);
                            DisplayProgress(device, DataRetrevialSendStep.GettingDeviceInfo, "Device info retrieved");
                        }


                        // A 203 result, or a 200 result with an empty uuid, is treated as a new
                        // device. A placeholder with code 200 and a non-null uuid lets the check
                        // below pass, and the upload later finds no uuid to send.
                        if (_deviceInfo.code == 203 || (_deviceInfo.code == 200 && _deviceInfo.payload != null && string.IsNullOrEmpty(_deviceInfo.payload.uuid)))
                        {
                            _deviceInfo = new BIODeviceInfoModel();
                            _deviceInfo.code = 200;
                            _deviceInfo.payload = new BIODeviceInfoModel.Payload();
                            _deviceInfo.payload.uuid = "";

                            DisplayProgress(device, DataRetrevialSendStep.GettingDeviceInfo, "New Device");
                        }
                    }

                    // The device is contacted when usable info is present, or whenever remote sync
                    // is on, even without info. Otherwise a 500 code is shown as a network error
                    // and any other code as an unknown device, and the device is completed as
                    // failed.
                    if ((_deviceInfo != null && _deviceInfo.code == 200 && _deviceInfo.payload.uuid != null) || _remoteSync)
                    {
                        // Try to download.
                        // Yes, we should be able to talk to this device
                        Console.WriteLine("-------- inside runGetDataFromBleService");
                        DisplayProgress(device, DataRetrevialSendStep.ConnectingToDevice, "Connecting");

                        // On Android the connection starts on the main thread. getDataConnection
                        // is async void, so this method does not wait for the read on either path.
                        if (Device.RuntimePlatform == Device.Android)
                        {
                            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                            {
                                getDataConnection(device);
                            });
                        }
                        else
                        {
                            getDataConnection(device);
                        }
                    }
                    else
                    {
                        if (_deviceInfo.code == 500)
                        {
                            DisplayProgress(device, DataRetrevialSendStep.GettingDeviceInfo, "Network error",
                                            ERROR_TEXT_COLOR);
                        }
                        else
                        {
                            DisplayProgress(device, DataRetrevialSendStep.BeforeStart, "Device not known to MyNorvolor",
                                        ERROR_TEXT_COLOR);
                        }

                        await DeviceCompleted(device, false, null, false, null);
                    }
                }
                catch (Exception subEx)
                {
                    if (!_deviceCompleteCalled.Contains(device.Name))
                    {
                        DisplayProgress(device, DataRetrevialSendStep.BeforeStart, subEx.Message, ERROR_TEXT_COLOR);
                        await DeviceCompleted(device, false, null, false, subEx);
                    }
                }
            }
            else
            {
                await DeviceCompleted(device, false, null, false, new Exception("Device " + device.Name + " not in range."));
            }
        }
        /// <summary>
        /// Runs the BLE read for one device through a new BleDataService, whose progress and
        /// completion callbacks lead back into this view model. The start is moved back by two and
        /// capped at 8000, and Sample minus that start is passed as the amount to read. Example:
        /// StartSample 100 and Sample 150 read from 98 with 52; StartSample 9000 becomes 8000;
        /// StartSample 1 stays 1.
        /// </summary>
        private async void getDataConnection(NorvoLorBaseViewModel device)
        {
            var bleDataService = new BleDataService(new NorvoLorModelView(device.BaseModel.BleDevice, device.BaseModel.Name), _deviceInfo, DisplayProgressFromBleService, DeviceCompletedFromBleDataService);

            int startSample = device.StartSample;
            if (startSample > 1)
            {
                startSample = startSample - 2;  // overlap samples a bit to have some time tollerance with local times
            }
            int sample = device.Sample;
            if (startSample > 8000)
            {
                startSample = 8000;
            }
            // Registered so closeProgress can cancel this read.
            CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
            _runningTasks.Add(cancellationTokenSource);
            // With the connection-test setting on, clear-flash is switched off for this device and
            // all later ones, because the field is never set back.
            if ((new SettingsStorageService().GetSettings()).ConnectionTest)
            {
                _allowClearFlash = false;
            }
            var downloadResult = await bleDataService.ReadData(device.BaseModel.BleDevice, startSample, sample - startSample, _allowClearFlash, _deviceCommand, cancellationTokenSource, 0);
            // A false result with no cancel pending completes the device as failed. While
            // _currentIndex is below the count, this is the main pass and the device will be
            // retried; otherwise it is the retry pass. For a device cancelled by name, only
            // Canceling is reset here, because closeProgress completes that device itself.
            if (!downloadResult)
            {
                if (string.IsNullOrEmpty(Canceling))
                {
                    if (_currentIndex < _devicesToSend.Count())
                    {
                        DisplayProgress(DataRetrevialSendStep.ConnectingToDevice, "Problem with device. Will retry at end.");
                        await DeviceCompleted(device, false, null, false, new Exception("Device Connection/Initiation unsucessful"));
                    }
                    else
                    {
                        DisplayProgress(DataRetrevialSendStep.ConnectingToDevice, "Retry not successful.");
                        await DeviceCompleted(device, false, null, false, new Exception("Device Connection/Initiation unsucessful"));
                    }
                }
                else if (Canceling != "ALL" && Canceling == device.Name)
                {
                    Canceling = "";
                }
            }
            Console.WriteLine("Going out of getDataConnection");
        }

        /// <summary>
        /// Text of the top status area; DisplayProgress(step, message) raises its change
        /// notification.
        /// </summary>
        public String TopMessage
        {
            get
            {
                return _topMessage;
            }
        }

        /// <summary>
        /// Progress callback passed to BleDataService. Messages for a device whose completion was
        /// already handled are dropped, so a late message does not overwrite the final status. With
        /// clear-flash allowed, the message is shown anyway. When both conditions hold, the same
        /// update is applied twice.
        /// </summary>
        public void DisplayProgressFromBleService(NorvoLorModelView norvoLorModel, DataRetrevialSendStep step, string message)
        {
            if (!_deviceCompleteCalled.Contains(norvoLorModel.Name))
            {
                var deviceProgress = DeviceProgressList.Where(x => x.Name == norvoLorModel.Name).FirstOrDefault();
                DisplayProgressOnView(deviceProgress, step, message);
            }

            if (_allowClearFlash)
            {
                var deviceProgress = DeviceProgressList.Where(x => x.Name == norvoLorModel.Name).FirstOrDefault();
                DisplayProgressOnView(deviceProgress, step, message);
            }
        }

        /// <summary>
        /// Sends a message to the given device's row; a device without a row is ignored in
        /// DisplayProgressOnView.
        /// </summary>
        public void DisplayProgress(NorvoLorBaseViewModel norvoLorModel, DataRetrevialSendStep step, string message, string color = "black")
        {
            var deviceProgress = DeviceProgressList.Where(x => x.Name == norvoLorModel.Name).FirstOrDefault();
            DisplayProgressOnView(deviceProgress, step, message, color);
        }


        /// <summary>
        /// Writes a message into the upload or download column of a row, chosen by step.
        /// Device-info and upload steps go to the upload text; connection, download and clear-flash
        /// steps go to the download text. CompletingLog and ClearingFlashComplete always use the
        /// success color, whatever color is passed. Steps not listed change no text but still reach
        /// the length check at the end.
        /// </summary>
        public void DisplayProgressOnView(DeviceProgressViewModel progress, DataRetrevialSendStep step, string message, string color = "black")
        {
            if (progress != null)
            {
                if (step == DataRetrevialSendStep.GettingDeviceInfo)
                {
                    progress.UploadText = message;
                    progress.UploadTextColor = color;
                    progress.Redraw();
                }
                else if (step == DataRetrevialSendStep.ConnectingToDevice || step == DataRetrevialSendStep.DownloadingLogComplete)
                {
                    progress.DownloadText = message;
                    progress.DownloadTextColor = color;
                    progress.Redraw();
                }
                else if (step == DataRetrevialSendStep.DownloadingLog)
                {
                    // For DownloadingLog the message must be a fraction that Double.Parse accepts
                    // in the current culture, or it throws. Example: "0.42" becomes 42 and shows
                    // "42% of N", where N is the row's SamplesToUpload; "1.3" is capped at 100 and
                    // negative values at 0. Other commands show only a working text.
                    double percent = Double.Parse(message);
                    if (_deviceCommand == "MULTIPLE_GRAB_DATA" || _deviceCommand == "GRAB_DATA")
                    {
                        int wholePercent = (int)(percent * 100);
                        if (wholePercent < 0)
                        {
                            wholePercent = 0;
                        }
                        if (wholePercent > 100)
                        {
                            wholePercent = 100;
                        }
                        progress.DownloadText = wholePercent.ToString() + "% of " + progress.SamplesToUpload.ToString();
                    }
                    else
                    {
                        progress.DownloadText = " Working on it";
                    }
                    progress.DownloadTextColor = color;
                    progress.Redraw();
                }
                else if (step == DataRetrevialSendStep.CompletingLog)
                {
                    if (_deviceCommand == "MULTIPLE_GRAB_DATA" || _deviceCommand == "GRAB_DATA")
                    {
                        progress.DownloadText = "100% of " + progress.SamplesToUpload.ToString();
                    }
                    else
                    {
                        progress.DownloadText = "PROCESS SUCCESSFUL";
                    }
                    progress.DownloadTextColor = SUCCESS_TEXT_COLOR;
                    progress.Redraw();
                }
                else if (step == DataRetrevialSendStep.UploadingBulkData || step == DataRetrevialSendStep.UploadingLastData)
                {
                    progress.UploadText = message;
                    progress.UploadTextColor = color;
                    progress.Redraw();
                }
                else if (step == DataRetrevialSendStep.ClearingFlash)
                {
                    progress.DownloadText = message;
                    progress.DownloadTextColor = color;
                    progress.Redraw();
                }
                else if (step == DataRetrevialSendStep.ClearingFlashComplete)
                {
                    progress.DownloadText = message;
                    progress.DownloadTextColor = SUCCESS_TEXT_COLOR;
                    progress.Redraw();
                }
                // A message longer than 25 characters makes the row be removed and reinserted at
                // the same index on the main thread. The collection-change events this raises make
                // the bound list rebuild that row.
                if (message.Length > 25)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        int removePosition = DeviceProgressList.IndexOf(progress);
                        DeviceProgressList.Remove(progress);
                        DeviceProgressList.Insert(removePosition, progress);
                    });

                }
            }
        }

        /// <summary>
        /// Updates the top message. Every step except DownloadingLog prepends its line to
        /// _permenantMessage. DownloadingLog shows its percentage above the history without storing
        /// it, so the next percentage replaces it. Example: with history "Device 1 of 3" and
        /// message "0.5", the top reads "50% downloaded" above "Device 1 of 3"; CompletingLog then
        /// stores "100% downloaded" for good. The percentage here is not capped.
        /// </summary>
        public void DisplayProgress(DataRetrevialSendStep step, string message)
        {
            if (step == DataRetrevialSendStep.DownloadingLog)
            {
                double percent = Double.Parse(message);
                _topMessage = (((int)(percent * 100)).ToString()) + "% downloaded" + "\r\n" +
                    _permenantMessage;

            }
            else if (step == DataRetrevialSendStep.CompletingLog)
            {
                _permenantMessage = "100% downloaded" + "\r\n" +
                    _permenantMessage;
                _topMessage = _permenantMessage;
            }
            else
            {
                _permenantMessage = message + "\r\n" + _permenantMessage;
                _topMessage = _permenantMessage;
            }
            OnPropertyChanged("TopMessage");
        }

        /// <summary>
        /// Completion callback passed to BleDataService. Failures are logged remotely, with the
        /// exception message when there is one. The device is found in _devicesToSend by name and
        /// passed to DeviceCompleted, unless its completion was already handled. In that case, the
        /// run is advanced directly if the device is still the one at _currentIndex. On the retry
        /// pass the index is past the list, so the indexer throws and the empty catch ends the call
        /// without advancing.
        /// </summary>
        public async Task DeviceCompletedFromBleDataService(NorvoLorModelView norvolorModel, bool successful, List<NorvoLorLogReading> logsToSend, Exception error)
        {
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
            var device = _devicesToSend.Where(x => x.Name == norvolorModel.Name).FirstOrDefault();
            if (!_deviceCompleteCalled.Contains(norvolorModel.Name))
            {
                await DeviceCompleted(device, successful, logsToSend, false, error);
            }
            else
            {
                await new BIODataService().PostLogEntryAsync("Error reading from device, completed already called. HELP");
                try
                {
                    if (_devicesToSend[_currentIndex].Name == norvolorModel.Name)
                    {
                        await moveToNext();
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Finishes one device attempt once, guarded by _deviceCompleteCalled, and then calls
        /// moveToNext, which keeps the sequential run going. Successful results with readings are
        /// uploaded. Failures are queued for retry on the main pass or shown as failed on the retry
        /// pass. A UserCancelledException is shown as a manual skip. lastTryToUpload is true only
        /// when moveToNext resends stored readings.
        /// </summary>
        public async Task DeviceCompleted(NorvoLorBaseViewModel device, bool successful, List<NorvoLorLogReading> logsToSend, bool lastTryToUpload, Exception error)
        {
            // With the connection-test setting on, the readings are replaced by an empty list, so
            // a successful test reaches the Completed state below without uploading. & binds
            // tighter than &&, so settings are read only when logsToSend is not null.
            if (logsToSend != null && logsToSend.Count() > 0 & (new SettingsStorageService().GetSettings()).ConnectionTest)
            {
                // This is just a device connection test, don't send it anywhere
                logsToSend = new List<NorvoLorLogReading>();
            }

            // After a cancel-all, nothing is recorded and moveToNext is not called, so the run
            // stops here.
            if (_cancellingAll)
            {
                return;
            }
            // The name is recorded before the work starts, so a second completion that arrives
            // meanwhile is only logged remotely.
            if (!_deviceCompleteCalled.Contains(device.Name))
            {
                _deviceCompleteCalled.Add(device.Name);
                // The upload, the cleanup with its five-second pause and the start of the next
                // device all run on the thread pool, and the caller awaits them.
                await Task.Run(async () =>
                {
                    if (successful && logsToSend.Count() > 0)
                    {
                        try
                        {
                            DisplayProgress(device, DataRetrevialSendStep.UploadingLastData, "Sending");
                            DisplayProgress(DataRetrevialSendStep.UploadingLastData, "Sending data to MyNorvoLor.com.");
                            var bioDataService = new BIODataService();

                            CancellationTokenSource cts = new CancellationTokenSource();
                            // Registered so that cancelling in closeProgress also cancels the
                            // pending uploads.
                            _runningTasks.Add(cts);
                            // Taken before the list is split. It is the last item in the original
                            // list and is recorded as the upload point once every batch has
                            // succeeded.
                            int mostRecentSample = logsToSend.Last().Sample;

                            // Batches that still fail after one resend are collected here; any
                            // entry keeps LastLocalUploadSample from moving.
                            var logsToRetry = new List<NorvoLorLogReading>();

                            var totalLogs = logsToSend.Count();

                            String bioUuid = "";
                            if (_deviceInfo != null && _deviceInfo.payload != null && !String.IsNullOrEmpty(_deviceInfo.payload.uuid))
                            {
                                bioUuid = _deviceInfo.payload.uuid;
                            }

                            device.BaseModel.remote_data_stored = false;
                            // With more than three readings, the last three in the list are sent
                            // first as their own batch and then removed, whatever the result; the
                            // rest go out from the front. Example: with 2503 readings, indices
                            // 2500 to 2502 are sent and shown as "0 - 3 of 2503", and 2500
                            // readings remain for the loop.
                            if (logsToSend.Count() > 3)
                            {
                                DisplayProgress(device, DataRetrevialSendStep.UploadingLastData,
                                                "Sending 0 - 3 of " + totalLogs.ToString());
                                Console.WriteLine("Sending 0 - 3 of " + totalLogs.ToString());
                                int startOfLastThreeEntries = logsToSend.Count() - 3;
                                List<NorvoLorLogReading> toSend = logsToSend.GetRange(startOfLastThreeEntries, 3);
                                var results = await bioDataService.PostBIOAsync(toSend, bioUuid, device.Name, cts);
                                if (results.Item1.code == 200 || results.Item1.code == 201)
                                {
                                    DisplayProgress(device, DataRetrevialSendStep.UploadingLastData,
                                                    "Sending 0 - 3 of " + totalLogs.ToString());
                                    Console.WriteLine("Sending 0 - 3 of " + totalLogs.ToString());
                                }
                                else
                                {
                                    DisplayProgress(device, DataRetrevialSendStep.UploadingLastData, "Retrying");
                                    results = await bioDataService.PostBIOAsync(toSend, bioUuid, device.Name, cts);
                                    // On the last try, if the resend's response text contains
                                    // "error", the response message is kept for local storage and
                                    // the device is marked as having remote data stored. This
                                    // happens before the resend's code is checked, so it can
                                    // happen even when that code is a success.
                                    if (results.Item2.Contains("error") && lastTryToUpload)
                                    {
                                        var jsonToSend = new BIOUploadStorageModel();
                                        jsonToSend.Name = device.Name;
                                        jsonToSend.RetrievalTime = DataConversionHelper.ConvertDateTime2Unix(System.DateTime.UtcNow);
                                        jsonToSend.UploadJSON = results.Item1.message;
                                        _jsonLogs.Add(jsonToSend);
                                        device.BaseModel.remote_data_stored = true;
                                    }
                                    if (results.Item1.code == 200 || results.Item1.code == 201)
                                    {
                                        DisplayProgress(device, DataRetrevialSendStep.UploadingLastData,
                                                        "Retry 0 - 3 of " + totalLogs.ToString());
                                    }
                                    else
                                    {
                                        DisplayProgress(device, DataRetrevialSendStep.UploadingLastData, "Failed");
                                        DisplayProgress(DataRetrevialSendStep.UploadingLastData, "Error sending latest data: \r\n" + results.Item2);
                                        logsToRetry.AddRange(toSend);
                                    }
                                }

                                logsToSend = logsToSend.GetRange(0, logsToSend.Count() - 3);

                            }
                            // Sends the remaining readings from the front in batches of at most
                            // 1000, and resends each failed batch once. Example continuing from
                            // 2503: displayStartIndex is 2503 - 2500 + 1 = 4, so the batches show
                            // 4 - 1003, 1004 - 2003 and 2004 - 2503, the last with 500 readings.
                            // With three or fewer readings the block above is skipped, and they
                            // all go out here as one batch.
                            while (logsToSend.Count() > 0)
                            {
                                int length = logsToSend.Count();
                                if (length > 1000)
                                {
                                    length = 1000;
                                }

                                int displayStartIndex = totalLogs - logsToSend.Count() + 1;
                                DisplayProgress(device, DataRetrevialSendStep.UploadingLastData,
                                                "Sending " + displayStartIndex + " - " +
                                                (displayStartIndex + length - 1) + " of " + totalLogs.ToString());
                                Console.WriteLine("Sending " + displayStartIndex + " - " +
                                                (displayStartIndex + length - 1) + " of " + totalLogs.ToString());
                                List<NorvoLorLogReading> toSend = logsToSend.GetRange(0, length);
                                logsToSend = logsToSend.GetRange(length, logsToSend.Count() - length);

                                bool success = false;

                                var results = await bioDataService.PostBIOAsync(toSend, bioUuid, device.Name, cts);
                                if (results.Item1.code == 200 || results.Item1.code == 201)
                                {
                                    success = true;
                                }
                                else
                                {
                                    success = false;
                                    DisplayProgress(device, DataRetrevialSendStep.UploadingLastData,
                                                    "Retrying " + displayStartIndex + " - " +
                                                    (displayStartIndex + length - 1) + " of " +
                                                    totalLogs.ToString());

                                    DisplayProgress(DataRetrevialSendStep.UploadingLastData,
                                                    "Error sending bulk data \r\n" + results.Item2);
                                    DisplayProgress(DataRetrevialSendStep.UploadingLastData, "Retrying");

                                    results = await bioDataService.PostBIOAsync(toSend, bioUuid, device.Name, cts);

                                    // The single | evaluates both text checks; on the last try, a
                                    // second failure whose text contains "error" or "Exception" is
                                    // kept for local storage as above.
                                    if ((results.Item2.Contains("error") | results.Item2.Contains("Exception")) && lastTryToUpload)
                                    {
                                        var jsonToSend = new BIOUploadStorageModel();
                                        jsonToSend.Name = device.Name;
                                        jsonToSend.RetrievalTime = DataConversionHelper.ConvertDateTime2Unix(System.DateTime.UtcNow);
                                        jsonToSend.UploadJSON = results.Item1.message;
                                        _jsonLogs.Add(jsonToSend);
                                        device.BaseModel.remote_data_stored = true;
                                    }

                                    if (results.Item1.code == 200 || results.Item1.code == 201)
                                    {
                                        success = true;
                                        DisplayProgress(DataRetrevialSendStep.UploadingLastData, "Sending");
                                    }
                                    else
                                    {
                                        DisplayProgress(device, DataRetrevialSendStep.UploadingLastData,
                                                        "Error sending bulk data");

                                        DisplayProgress(DataRetrevialSendStep.UploadingLastData,
                                            "Error sending bulk data \r\n" + results.Item2);
                                        logsToRetry.AddRange(toSend);
                                    }
                                }

                                if (success)
                                {

                                    DisplayProgress(device, DataRetrevialSendStep.UploadingLastData, "Successful", SUCCESS_TEXT_COLOR);
                                    DisplayProgress(DataRetrevialSendStep.UploadingLastData,
                                                    "Sent data successfully.");
                                    // The newest sample is recorded once the last batch is sent and no
                                    // batch failed, so the upload point never passes unsent readings.
                                    if (logsToSend.Count() == 0 && logsToRetry.Count() == 0)
                                    {
                                        device.BaseModel.LastLocalUploadSample = mostRecentSample;
                                    }
                                    // LastLocalUploadTime moves after every successful batch,
                                    // unlike LastLocalUploadSample.
                                    device.BaseModel.LastLocalUploadTime = DateTime.UtcNow;
                                }

                                // Saves the device after every batch; the upload point in it moves
                                // only once the whole upload has gone through.
                                new NorvoLorDeviceStorageService().AddOrUpdateDevice(device.BaseModel);

                            }

                            // On the main pass, failed batches are kept per device for one retry,
                            // unless everything was cancelled meanwhile.
                            // Adding to the dictionary throws if the name is already present,
                            // which the catch below shows as an upload error.
                            if (!_onRetryPass && logsToRetry.Count() > 0 && !_cancellingAll)
                            {
                                DisplayProgress(device, DataRetrevialSendStep.UploadingBulkData, "Will retry upload",
                                                ERROR_TEXT_COLOR);

                                _logsToRetry.Add(device.Name, logsToRetry);
                                _retryList.Add(device);
                            }
                            else if (_onRetryPass && logsToRetry.Count() > 0)
                            {

                                // On the retry pass, a device with failed batches is not queued
                                // again; its row reads "Finish upload later" when remote sync is
                                // on and "Failed" otherwise.
                                if (_remoteSync)
                                {
                                    DisplayProgress(device, DataRetrevialSendStep.UploadingBulkData, "Finish upload later",
                                                ERROR_TEXT_COLOR);
                                }
                                else
                                {
                                    DisplayProgress(device, DataRetrevialSendStep.UploadingBulkData, "Failed",
                                                ERROR_TEXT_COLOR);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // An exception during the upload shows its message on the row, or a
                            // fallback when the message is empty, and marks the row failed; the
                            // device is not queued for retry, and moveToNext still runs.
                            Console.WriteLine(e);
                            String newMessage = "Error uploading data";
                            if (!String.IsNullOrEmpty(e.Message))
                            {
                                newMessage = e.Message;
                            }
                            DisplayProgress(device, DataRetrevialSendStep.UploadingLastData, newMessage,
                                            ERROR_TEXT_COLOR);
                            DisplayProgress(DataRetrevialSendStep.UploadingLastData, "Error uploading data:");
                            updateProgressState(device, ProgressState.Failed);
                        }
                    }
                    else
                    {
                        // No upload is needed on this branch. A success with no readings marks the
                        // row completed. A user cancel shows a skip and clears Canceling if it
                        // named this device. Any other failure is queued for retry on the main
                        // pass or shown as failed on the retry pass.
                        if (successful && logsToSend.Count() == 0)
                        {
                            updateProgressState(device, ProgressState.Completed);
                        }
                        else if (!successful && error != null && error.GetType() == typeof(UserCancelledException))
                        {
                            if (Canceling != "ALL" && Canceling == device.Name)
                            {
                                Canceling = "";
                            }
                            DisplayProgress(device, DataRetrevialSendStep.ConnectingToDevice, "Device manually skipped", ERROR_TEXT_COLOR);
                            DisplayProgress(device, DataRetrevialSendStep.UploadingBulkData, "Not sending", ERROR_TEXT_COLOR);
                        }
                        else if (!successful)
                        {
                            if (!_onRetryPass)
                            {
                                _retryList.Add(device);
                                updateProgressState(device, ProgressState.Failed);
                                DisplayProgress(device, DataRetrevialSendStep.ConnectingToDevice, "will retry", ERROR_TEXT_COLOR);
                                DisplayProgress(DataRetrevialSendStep.UploadingLastData, "Error retrieving data.");
                            }
                            else if (_onRetryPass)
                            {
                                DisplayProgress(device, DataRetrevialSendStep.ConnectingToDevice, "Failed", ERROR_TEXT_COLOR);
                            }
                        }
                    }

                    // Every successful result runs clear-flash cleanup through a fresh
                    // BleDataService, whether or not its upload worked. This includes resends from
                    // moveToNext, which pass true. The second argument is true only for
                    // INIT_DEVICE_LOG. The pool thread then blocks for five seconds before the
                    // next device starts.
                    if (successful)
                    {
                        var bleDataService = new BleDataService(new NorvoLorModelView(device.BaseModel.BleDevice, device.BaseModel.Name), _deviceInfo, DisplayProgressFromBleService, DeviceCompletedFromBleDataService);
                        if (_deviceCommand == "INIT_DEVICE_LOG")
                        {
                            bleDataService.clearFlashCleanup(_allowClearFlash, true);
                            Thread.Sleep(5000);
                        }
                        else
                        {
                            bleDataService.clearFlashCleanup(_allowClearFlash, false);
                            Thread.Sleep(5000);
                        }
                    }


                    await moveToNext();
                });
            }
            else
            {
                await new BIODataService().PostLogEntryAsync("Device Completed called twice for device " + device.Name);
            }
        }

        /// <summary>
        /// Advances the run. While _currentIndex is inside the list or retries remain, it raises
        /// the index and starts the next listed device; past the end it runs the retry pass from
        /// the front of _retryList. Example with three devices and one failure: completions move
        /// the index 0, 1, 2, 3. At 3 the retry pass takes the failed device. When that device
        /// completes, the index is still 3 and the queue is empty, so the outer else ends the run
        /// and stores any kept uploads. Returns true on every path.
        /// </summary>
        private async Task<Boolean> moveToNext()
        {
            // if there are still more devices to do...
            if (_currentIndex < _devicesToSend.Count() || _retryList.Count() > 0)
            {
                _currentIndex++;
                if (_currentIndex < _devicesToSend.Count())
                {
                    updateProgressState(_devicesToSend[_currentIndex], ProgressState.InProgress);
                    DisplayProgress(DataRetrevialSendStep.BeforeStart, "Device " + (_currentIndex + 1) + " of " + (_devicesToSend.Count()));
                    await GetDataForDevice(_devicesToSend[_currentIndex]);
                }
                else
                {
                    // so, this is the retry phase _devicesToSend._currentIndex is outside the list (past the last device)
                    if (!_onRetryPass)
                    {
                        DisplayProgress(DataRetrevialSendStep.BeforeStart, "Begining retries: " + _retryList.Count() + " devices.");
                        // Clearing here lets devices that completed on the main pass complete
                        // again on their retry.
                        _deviceCompleteCalled.Clear();
                    }
                    _onRetryPass = true;
                    if (_retryList.Count() > 0)
                    {
                        NorvoLorBaseViewModel deviceToGrab = _retryList.First();
                        _retryList.Remove(deviceToGrab);
                        updateProgressState(deviceToGrab, ProgressState.Retrying);
                        _currentlyRetryingDevice = deviceToGrab;
                        DisplayProgress(DataRetrevialSendStep.BeforeStart,
                                        "Retrying errored device, " + _retryList.Count() + " more after this.");
                        List<NorvoLorLogReading> logsToResend;
                        // Stored readings mean only the upload failed, so they are resent with
                        // lastTryToUpload true and with _deviceInfo taken from the device itself;
                        // otherwise the device is read again.
                        if (_logsToRetry.TryGetValue(deviceToGrab.Name, out logsToResend))
                        {
                            _deviceInfo = deviceToGrab.MyNorvolorDeviceInfo;
                            await DeviceCompleted(deviceToGrab, true, logsToResend, true, null);
                        }
                        else
                        {
                            await GetDataForDevice(deviceToGrab);
                        }
                    }
                    else
                    {
                        // Reached when the main pass ends with an empty retry queue, meaning no
                        // device needed a retry.
                        _completedAll = true;
                        DisplayProgress(DataRetrevialSendStep.DeviceCompleted, "SYNC COMPLETE");
                        TopLabelText = "Finished - Press CONTINUE";
                        OnPropertyChanged("TopLabelText");
                        OnPropertyChanged("CloseButtonText");
                        await new BIODataService().PostLogEntryAsync("Upload finished for user " + App.BIOUsername + ",");
                    }
                }
            }
            else
            {
                _completedAll = true;
                DisplayProgress(DataRetrevialSendStep.DeviceCompleted, "Sync COMPLETE");

                // Save JSON if any exisit
                if (_jsonLogs.Count > 0 && _remoteSync)
                {
                    var storage = new BIOUploadStorageService();
                    foreach (BIOUploadStorageModel storageItem in _jsonLogs)
                    {
                        storage.AddDataLog(storageItem);
                    }
                    TopLabelText = "Logs Stored Locally";
                }
                else
                {
                    TopLabelText = "Sync Finished";
                }
                OnPropertyChanged("TopLabelText");

                OnPropertyChanged("CloseButtonText");
                await new BIODataService().PostLogEntryAsync("Upload finished for user " + App.BIOUsername + ",");
            }

            return true;
        }


        /// <summary>
        /// Each read builds a new Command around closeProgress; the page's back-button handler runs
        /// it.
        /// </summary>
        public Xamarin.Forms.Command CloseButtonClicked =>
            new Xamarin.Forms.Command(closeProgress);

        /// <summary>
        /// While the run is active it asks the user what to do: "Continue" does nothing, "Cancel
        /// current device" skips the current device and lets the run go on, and "Cancel all" ends
        /// the run. Once the run has finished, it closes without asking.
        /// </summary>
        private async void closeProgress()
        {

            Boolean cancel = false;

            if (!_completedAll)
            {
                var action = await Xamarin.Forms.Application.Current.MainPage.DisplayActionSheet("Sync in progress. Would you like to proceed?", "Continue", null, "Cancel current device", "Cancel all");
                switch (action)
                {
                    case "Continue":
                        break;
                    // The current device is the one at _currentIndex on the main pass, or the last
                    // device taken from the retry queue on the retry pass. The token list is
                    // copied and emptied, then every copied source is cancelled, including those
                    // of earlier devices. If the device's completion was not yet handled, it is
                    // completed with UserCancelledException, which shows it as skipped and starts
                    // the next device.
                    case "Cancel current device":
                        var deviceToCancel = _devicesToSend.ElementAtOrDefault(_currentIndex);
                        if (deviceToCancel == null && _onRetryPass)
                        {
                            deviceToCancel = _currentlyRetryingDevice;
                        }
                        if (deviceToCancel != null)
                        {
                            Canceling = deviceToCancel.Name;
                        }
                        List<CancellationTokenSource> tasksToCancel = new List<CancellationTokenSource>();
                        _runningTasks.ForEach((x) => { tasksToCancel.Add(x); });
                        _runningTasks.Clear();
                        tasksToCancel.ForEach((x) =>
                        {
                            x.Cancel();
                        });
                        if (deviceToCancel != null &&
                           !_deviceCompleteCalled.Contains(deviceToCancel.Name))
                        {
                            await DeviceCompleted(deviceToCancel, false, null, false,
                                 new UserCancelledException("Cancelled"));
                        }
                        break;
                    case "Cancel all":
                        cancel = true;
                        Canceling = "ALL";
                        break;
                    default:
                        break;
                }
            }
            else
            {
                cancel = true;
            }

            // Stops the run: _cancellingAll makes later completions return early, the retry queue
            // is emptied, the index is moved past the list and the remaining tokens are cancelled.
            // For INIT_DEVICE_LOG, INIT_HUB_LOG, POWER_OFF and GRAB_DATA the page is left through
            // ReturnToMain on the main page; other commands pop the modal page. Navigation
            // exceptions are swallowed.
            if (cancel)
            {
                _cancellingAll = true;
                _retryList.Clear();
                _currentIndex = _devicesToSend.Count();
                for (int i = 0; i < _runningTasks.Count(); i++)
                {
                    CancellationTokenSource cts = _runningTasks.ElementAtOrDefault(i);
                    if (cts != null)
                    {
                        cts.Cancel();
                    }
                }
                try
                {
                    if (_deviceCommand == "INIT_DEVICE_LOG" ||
                       _deviceCommand == "INIT_HUB_LOG" ||
                       _deviceCommand == "POWER_OFF" ||
                       _deviceCommand == "GRAB_DATA")
                    {
                        await ((MainPage)App.Current.MainPage).ReturnToMain();
                    }
                    else
                    {
                        await App.Current.MainPage.Navigation.PopModalAsync();
                    }

                }
                catch (Exception)
                {
                }
            }

        }

        /// <summary>
        /// Label for the close button; moveToNext raises its change notification when the run
        /// finishes.
        /// </summary>
        public String CloseButtonText
        {
            get
            {
                if (_completedAll)
                {
                    return "CONTINUE";
                }
                else
                {
                    return "Cancel Process";
                }
            }
        }

        /// <summary>
        /// Sets the state of the device's row, found by name, and redraws it; a device without a
        /// row is ignored.
        /// </summary>
        private void updateProgressState(NorvoLorBaseViewModel norvolor, ProgressState state)
        {
            var deviceViewModel
                = DeviceProgressList.Where(x => x.Name == norvolor.Name).FirstOrDefault();
            if (deviceViewModel != null)
            {
                deviceViewModel.State = state;
                deviceViewModel.Redraw();
            }
        }


    }
}
