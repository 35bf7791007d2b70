/*
 * Backs a device detail page whose button captions and actions depend on the device item passed
 * in. The constructor sets nine label fields once, from discovery state, SubHub origin, model
 * number and parsed firmware version, using "-" for an undiscovered device and "--" for a button
 * that does not apply. Each command property then reads its label back and builds a fresh Command,
 * so the label text is what routes a button to its action. Most actions push a modal progress page
 * holding a one-item list of the device and an operation name; the rest show alerts or open the
 * hive website in the browser.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Apiary.Pages;
using Apiary.Storage;
using Plugin.BLE.Abstractions.Contracts;
using Xamarin.Essentials;
using Xamarin.Forms;
using Point = Xamarin.Forms.Point;

namespace Apiary.ViewModels
{
    public class DeviceDetailsViewModel : BaseViewModel

    {

        /// <summary>
        /// The device item shown; Button2Command reads its Model, UpdateFirmware its Battery, Name,
        /// Model and Firmware, and showHive its hive fields.
        /// </summary>
        public NorvoLorBaseViewModel localItem;
        /// <summary>
        /// Holds only the constructor's item; the progress, update and cell pages take a list, so
        /// the single device is passed in this wrapper.
        /// </summary>
        private List<NorvoLorBaseViewModel> sortedSamplesToSendSingle;
        private SettingsStorageService _storageService;

        private IAdapter _adapter;
        /// <summary>
        /// Label fields keep "-" unless the constructor sets them. The command getters read "-" as
        /// an undiscovered device and "--" as a button with no use for this model; any other text
        /// selects the real action.
        /// </summary>
        public string label1 = "-";
        public string label2 = "-";
        public string label3 = "-";
        public string label4 = "-";
        public string label5 = "-";
        public string label6 = "-";
        public string label7 = "-";
        public string label8 = "-";
        public string label9 = "-";

        public string infoText = "-";
        public string deviceID = "-";
        public string hiveName = "-";
        /// <summary>
        /// Empty rather than null when the item has no hive, so the constructor's != "" tests
        /// decide whether label7 gets the view-hive text.
        /// </summary>
        public string hiveUUID = "";
        private bool goneToLoadFirmware;
        /// <summary>
        /// Set when the item's last upload text mentions SubHub; a discovered item with this flag
        /// gets only label1.
        /// </summary>
        bool isSubHub = false;
        /// <summary>
        /// Checks run in order with early returns, and a later check may overwrite an earlier
        /// label, as the model 52 block does. Example: a discovered model 47, not from a SubHub,
        /// without the OTA name prefix, with firmware at or above its latest and above 5.13, ends
        /// with the sync caption, Power Off, Clear Device Log, Battery Saver Mode, Test Connection
        /// and both rate labels, label4 at "-", and label7 set only if a hive UUID exists.
        /// </summary>
        public DeviceDetailsViewModel(NorvoLorBaseViewModel item)
        {
            localItem = item;
            goneToLoadFirmware = false;
            sortedSamplesToSendSingle = new List<NorvoLorBaseViewModel>();
            _storageService = new SettingsStorageService();
            deviceID = item.DeviceID;
            // A null hive name becomes a not-assigned caption instead of "Hive: " with nothing
            // after it.
            if (item.HiveName == null)
            {
                hiveName = "Hive: not assigned";
            }
            else { hiveName = "Hive: " + item.HiveName; }
            if (item.HiveUUID == null)
            {
                hiveUUID = "";
            }
            else { hiveUUID = item.HiveUUID; }
            infoText = item.SummaryText;
            sortedSamplesToSendSingle.Clear();
            sortedSamplesToSendSingle.Add(item);
            if (item.LastUploadText.Contains("SubHub"))
            {
                isSubHub = true;
            }

            // An item not seen in the current scan skips all model logic and goes to the else
            // branch at the end.
            if (item.DiscoveredSinceLoaded)
            {
                // Returning here leaves every other label at "-", so those buttons show the
                // not-found alert.
                if (isSubHub)
                {
                    label1 = "Readings via SubHub";
                    return;
                }
                // A name starting with OTA, an all-zero device ID or firmware "1.00" puts the
                // device in update-only mode: label1 leads to UpdateFirmware, label7 "--" blocks
                // the hive button, and the rest stay "-".
                if (item.Name.Substring(0, 3) == "OTA" | item.DeviceID == "00:00:00" | item.Firmware == "1.00")
                {
                    label1 = "Update Firmware";
                    label7 = "--";
                    return;
                }
                // Models 44, 46 and 50 get a wake caption that Button1Command matches exactly to
                // open CellWifiProgressPage; other models get a sync caption.
                if (item.Model == 44 || item.Model == 46 || item.Model == 50)
                {
                    label1 = "Wake CELL";
                }
                else
                {
                    label1 = "Sync Device to hivelog.example";
                }
                // Only models 41 and 47 get Power Off; every other model's label2 is "--".
                if (item.Model == 49 || item.Model == 52)
                {
                    label2 = "--";
                }
                else if (item.Model == 41 || item.Model == 47)
                {
                    label2 = "Power Off";
                }
                else
                {
                    label2 = "--";
                }
                // The same three models that use the wake caption get no log-clear or rate
                // buttons.
                if (item.Model != 44 && item.Model != 46 && item.Model != 50)
                {
                    label3 = "Clear Device Log";
                    label8 = "Rate 15 minutes";
                    label9 = "Rate 60 minutes";
                }
                else
                {
                    label3 = "--";
                    label8 = "--";
                    label9 = "--";
                }
                // Model 52 overwrites every label set above with "--" except a temperature sync
                // caption on label1, which Button1Command sends to GrabData because it matches no
                // other case; it also hits the later return for 44, 46, 50 and 52, so nothing
                // restores these labels.
                if (item.Model == 52)
                {
                    label1 = "Sync Temperature Data";
                    label2 = "--";
                    label3 = "--";
                    label4 = "--";
                    label5 = "--";
                    label6 = "--";
                    label7 = "--";
                    label8 = "--";
                    label9 = "--";
                }
                // Only these models can get an update or battery-saver caption on label5. Firmware
                // text is parsed with the invariant culture, so "5.20" reads as 5.2 whatever the
                // phone's locale, and that number is compared with the latest version for the
                // model.
                if (item.Model == 41 || item.Model == 47 || item.Model == 49
                    || item.Model == 56 || item.Model == 57 || item.Model == 58)
                {
                    // A model 41 at 2.7 or below fails this test and falls to the final else, so
                    // label5 becomes "--"; e.g. firmware "2.50" gives 2.5, not above 2.7. Above
                    // 2.7, label5 offers an update only below the latest version and otherwise
                    // stays "-".
                    if (item.Model == 41 & Convert.ToDouble(item.Firmware, System.Globalization.CultureInfo.InvariantCulture)> 2.7)
                    {
                        if (Convert.ToDouble(item.Firmware, System.Globalization.CultureInfo.InvariantCulture) < FirmwareVersions.Latest_41_Version)
                        {
                            label5 = "Update Firmware";
                        }
                    }
                    else if (item.Model == 47)
                    {
                        // Below the latest version offers an update; otherwise firmware above 5.13
                        // offers Battery Saver Mode, and anything between leaves label5 at "-".
                        if (Convert.ToDouble(item.Firmware, System.Globalization.CultureInfo.InvariantCulture) < FirmwareVersions.Latest_47_Version)
                        {
                            label5 = "Update Firmware";
                        }
                        else if (Convert.ToDouble(item.Firmware, System.Globalization.CultureInfo.InvariantCulture) > 5.13)
                        {
                            label5 = "Battery Saver Mode";
                        }

                    }
                    else if (item.Model == 49)
                    {
                        if (Convert.ToDouble(item.Firmware, System.Globalization.CultureInfo.InvariantCulture) < FirmwareVersions.Latest_49_Version)
                        {
                            label5 = "Update Firmware";
                        }
                    }
                    else if (item.Model == 52)
                    {
                        if (Convert.ToDouble(item.Firmware, System.Globalization.CultureInfo.InvariantCulture) < FirmwareVersions.Latest_52_Version)
                        {
                            label5 = "Update Firmware";
                        }
                    }
                    else if (item.Model == 56)
                    {
                        // Same rule as model 47: update first, then Battery Saver Mode above 5.13.
                        if (Convert.ToDouble(item.Firmware, System.Globalization.CultureInfo.InvariantCulture) < FirmwareVersions.Latest_56_Version)
                        {
                            label5 = "Update Firmware";
                        }
                        else if (Convert.ToDouble(item.Firmware, System.Globalization.CultureInfo.InvariantCulture) > 5.13)
                        {
                            label5 = "Battery Saver Mode";
                        }
                    }
                    else if (item.Model == 57)
                    {
                        // Models 57 and 58 only ever offer an update here; label5 stays "-" when
                        // the firmware is current.
                        if (Convert.ToDouble(item.Firmware, System.Globalization.CultureInfo.InvariantCulture) < FirmwareVersions.Latest_57_Version)
                        {
                            label5 = "Update Firmware";
                        }
                    }
                    else if (item.Model == 58)
                    {
                        if (Convert.ToDouble(item.Firmware, System.Globalization.CultureInfo.InvariantCulture) < FirmwareVersions.Latest_58_Version)
                        {
                            label5 = "Update Firmware";
                        }
                    }
                    else if (item.Model == 59)
                    {
                        if (Convert.ToDouble(item.Firmware, System.Globalization.CultureInfo.InvariantCulture) < FirmwareVersions.Latest_58_Version)
                        {
                            label5 = "Update Firmware";
                        }
                    }
                    else
                    {
                        label5 = "--";
                    }
                }
                else
                {
                    label5 = "--";
                }
                // These four models get neither Test Connection nor a hive link and stop here.
                if (item.Model == 44 || item.Model == 46 || item.Model == 50 || item.Model == 52)
                {
                    label6 = "--";
                    label7 = "--";
                    return;
                }
                label6 = "Test Connection";
                // With no hive UUID, label7 stays "-"; ShowHiveCommand blocks only text containing
                // "--", so that button still opens the website's main page.
                if (hiveUUID != "")
                {
                    label7 = "View Hive on hivelog.example";
                }
                return;
            }
            else
            {
                // Undiscovered: label1 leads to the not-found alert, and every other label except
                // a possible hive link stays "-", which routes those buttons to the same alert.
                label1 = "Device not discovered";
                if (hiveUUID != "")
                {
                    label7 = "View Hive on hivelog.example";
                }
                return;
            }
        }

        public void ViewBound()
        {

        }


        /// <summary>
        /// These getters only return the fields and raise no change notice, so the view sees the
        /// values the constructor left.
        /// </summary>
        public string Label1
        {
            get { return label1; }
        }

        public string Label2
        {
            get { return label2; }
        }

        public string Label3
        {
            get { return label3; }
        }
        public string Label4
        {
            get { return label4; }
        }
        public string Label5
        {
            get { return label5; }
        }
        public string Label6
        {
            get { return label6; }
        }
        public string Label7
        {
            get { return label7; }
        }
        public string Label8
        {
            get { return label8; }
        }
        public string Label9
        {
            get { return label9; }
        }




        public string InfoText
        {
            get { return infoText; }
        }
        public string DeviceID
        {
            get { return deviceID; }
        }
        public string HiveName
        {
            get { return hiveName; }
        }

        /// <summary>
        /// A new Command is built on each read. Order matters: any label1 containing "Update" goes
        /// to UpdateFirmware before the other tests; "-" and the not-discovered caption show the
        /// not-found alert, the SubHub caption explains relayed data, "Wake CELL" must match
        /// exactly, and any other caption, such as either sync text, runs GrabData.
        /// </summary>
        public Command Button1Command
        {
            get
            {
                if (Label1.Contains("Update"))
                {
                    return new Command(async () => await UpdateFirmware());

                }
                else if (Label1 == "-")
                {
                    return new Command(async () => await NoAdvertising());
                }
                else if (Label1.Contains("not discovered"))
                {
                    return new Command(async () => await NoAdvertising());
                }
                else if (Label1.Contains("SubHub"))
                {
                    return new Command(async () => await MockAdvertising());
                }
                else if (Label1 == "Wake CELL")
                {
                    return new Command(async () => await Application.Current.MainPage.Navigation.PushModalAsync(new CellWifiProgressPage(sortedSamplesToSendSingle)));
                }
                else
                {
                    return new Command(async () => await GrabData());
                }
            }
        }
        /// <summary>
        /// After the "-" and "--" checks, models 41 and 47 power off and any other model opens the
        /// hub log reader.
        /// </summary>
        public Command Button2Command
        {
            get
            {
                if (Label2 == "-")
                {
                    return new Command(async () => await NoAdvertising());
                }
                else if (Label2 == "--")
                {
                    return new Command(async () => await NotAppropriate());
                }
                else if (localItem.Model == 41 | localItem.Model == 47)
                {
                    return new Command(async () => await PowerOff());
                }
                else
                {
                    return new Command(async () => await GrabHub());
                }
            }
        }


        /// <summary>
        /// Any caption other than "-" or "--" asks for confirmation and then clears the device log.
        /// </summary>
        public Command Button3Command
        {
            get
            {
                if (Label3 == "-")
                {
                    return new Command(async () => await NoAdvertising());
                }
                else if (Label3 == "--")
                {
                    return new Command(async () => await NotAppropriate());
                }
                else
                {
                    return new Command(async () => await InitDeviceLog());
                }
            }
        }
        /// <summary>
        /// "Battery Saver Mode" must match the constructor's text exactly; any other caption
        /// besides "-" and "--" starts the firmware update.
        /// </summary>
        public Command Button5Command
        {
            get
            {
                if (Label5 == "-")
                {
                    return new Command(async () => await NoAdvertising());
                }
                else if (Label5 == "--")
                {
                    return new Command(async () => await NotAppropriate());
                }
                else if (Label5 == "Battery Saver Mode")
                {
                    return new Command(async () => await BatterySaverMode());
                }
                else
                {
                    return new Command(async () => await UpdateFirmware());
                }
            }
        }
        /// <summary>
        /// Runs the connection test when label6 holds a real caption.
        /// </summary>
        public Command Button6Command
        {
            get
            {
                if (Label6 == "-")
                {
                    return new Command(async () => await NoAdvertising());
                }
                else if (Label6 == "--")
                {
                    return new Command(async () => await NotAppropriate());
                }
                else
                {
                    return new Command(async () => await TestConnection());
                }
            }
        }

        public Command Button8Command
        {
            get
            {
                if (Label6 == "-")
                {
                    return new Command(async () => await NoAdvertising());
                }
                else if (Label6 == "--")
                {
                    return new Command(async () => await NotAppropriate());
                }
                else
                {
                    return new Command(async () => await Rate15());
                }
            }
        }

        public Command Button9Command
        {
            get
            {
                if (Label6 == "-")
                {
                    return new Command(async () => await NoAdvertising());
                }
                else if (Label6 == "--")
                {
                    return new Command(async () => await NotAppropriate());
                }
                else
                {
                    return new Command(async () => await Rate60());
                }
            }
        }

        /// <summary>
        /// Only a label containing "--" is blocked; "-" and the hive caption both run showHive.
        /// </summary>
        public Command ShowHiveCommand
        {
            get
            {
                if (Label7.Contains("--"))
                {
                    return new Command(async () => await NotAppropriate());
                }
                else
                {
                    return new Command(async () => await showHive());
                }
            }
        }

        public Command CancelPageCommand
        {
            get
            {
                return new Command(async () => await CancelPage());
            }
        }





        /// <summary>
        /// Pushes a progress page for the one-item list with operation "GRAB_DATA". The bool
        /// argument is false here and in the clear-log, rate, battery-saver and test actions, while
        /// PowerOff passes true. Push errors are only logged.
        /// </summary>
        private async Task GrabData()
        {

            try
            {
                ProgressPage popPage = new ProgressPage(sortedSamplesToSendSingle, false, "GRAB_DATA");
                await Application.Current.MainPage.Navigation.PushModalAsync(popPage);
                Console.WriteLine("Back to DeviceListViewModel");
            }
            catch (Exception)
            {
                Console.WriteLine("Error GrabData");
            }
        }

        /// <summary>
        /// Wraps the hub log reader in a NavigationPage so the modal has its own navigation stack,
        /// and hands it the item itself rather than the list.
        /// </summary>
        private async Task GrabHub()
        {

            try
            {
                NavigationPage popPage = new NavigationPage(new HubLogReadPage(localItem));
                await Application.Current.MainPage.Navigation.PushModalAsync(popPage);
            }
            catch (Exception)
            {
                Console.WriteLine("Error GrabData");
            }
        }


        /// <summary>
        /// DisplayAlert returns true only for the accept button, so the log clear runs only on
        /// "Yes, clear now"; declining does nothing.
        /// </summary>
        private async Task InitDeviceLog()
        {
            if (await Application.Current.MainPage.DisplayAlert("Clear Device Log", "Are you sure?\n\nTHIS WILL CLEAR YOUR DATA LOG STORED IN THE DEVICE. Be sure to Sync first.\n\nQuestions? Visit hivelog.example.", "Yes, clear now", "NO, STOP"))
            {
                try
                {
                    ProgressPage popPage = new ProgressPage(sortedSamplesToSendSingle, false, "INIT_DEVICE_LOG");
                    await Application.Current.MainPage.Navigation.PushModalAsync(popPage);
                    Console.WriteLine("Back to DeviceListViewModel");
                }
                catch (Exception)
                {
                    Console.WriteLine("Error GrabData");
                }
            }
        }
        private async Task InitHubLog()
        {
            try
            {
                ProgressPage popPage = new ProgressPage(sortedSamplesToSendSingle, true, "INIT_HUB_LOG");
                await Application.Current.MainPage.Navigation.PushModalAsync(popPage);
                Console.WriteLine("Back to DeviceListViewModel");
            }
            catch (Exception)
            {
                Console.WriteLine("Error InitHub");
            }
        }


        /// <summary>
        /// Parses the battery text, picks the version and warning for the model, asks for
        /// confirmation, may warn again on low battery, then pushes the OTA progress page.
        /// </summary>
        private async Task UpdateFirmware()
        {
            string firmwareVersion = "";
            string alertText = "";

            // Defaults to 100, so a battery text that fails to parse never triggers the
            // low-battery warning.
            int batteryLevel = 100;
            try
            {
                // Text starting with B and longer than two characters is read from index 2, e.g.
                // "B:80" gives 80; otherwise the whole text is parsed, e.g. "75". An empty, null
                // or non-numeric value throws into the empty catch and leaves 100.
                if (localItem.Battery.Substring(0, 1) == "B" && localItem.Battery.Length > 2)
                {

                    batteryLevel = Convert.ToInt16(localItem.Battery.Substring(2));
                }
                else
                {
                    batteryLevel = Convert.ToInt16(localItem.Battery);
                }
            }
            catch
            {
            }
            // The checks up to 52 are not exclusive; when several match, the last one sets the
            // version and text shown. From 52 on only the first match counts, so OTAWH keeps 52.
            if (localItem.Model == 41 || localItem.Name == "OTA")
            {
                // Format "0.00" gives two decimals for the alert title, e.g. 5.2 shown as "5.20".
                firmwareVersion = FirmwareVersions.Latest_41_Version.ToString("0.00");
                alertText = "Are you sure?\n\nMake certain to have a fresh battery before updating\n\nTHIS WILL CLEAR YOUR DATA LOG STORED IN THE DEVICE. \nBe sure to Sync before updating.\n\nQuestions? Visit hivelog.example.";
            }
            if (localItem.Model == 47)
            {
                firmwareVersion = FirmwareVersions.Latest_47_Version.ToString("0.00");
                alertText = "Are you sure?\n\nThis optional update adds the Battery Saver feature for use with a NorvoLor hub device\n\nMake certain to have a fresh battery before updating\n\nTHIS WILL CLEAR YOUR DATA LOG STORED IN THE DEVICE. \nBe sure to Sync before updating.\n\nQuestions? Visit hivelog.example.";
            }
            if (localItem.Model == 49 || localItem.Name == "OTAW2")
            {
                firmwareVersion = FirmwareVersions.Latest_49_Version.ToString("0.00");
                alertText = "Are you sure?\n\nTHIS WILL CLEAR YOUR DATA LOG STORED IN THE DEVICE. \nBe sure to Sync before updating.\n\nQuestions? Visit hivelog.example.";
            }
            if (localItem.Model == 52 || localItem.Name == "OTAWH")
            {
                firmwareVersion = FirmwareVersions.Latest_52_Version.ToString("0.00");
                alertText = "Are you sure?\n\nTHIS WILL CLEAR YOUR DATA LOG STORED IN THE DEVICE. \nBe sure to Sync before updating.\n\nQuestions? Visit hivelog.example.";
            }
            else if (localItem.Model == 56 || localItem.Name == "OTAWH")
            {
                firmwareVersion = FirmwareVersions.Latest_56_Version.ToString("0.00");
                alertText = "Are you sure?\n\nThis optional update adds the Battery Saver feature for use with a NorvoLor hub device\n\nTHIS WILL CLEAR YOUR DATA LOG STORED IN THE DEVICE. \nBe sure to Sync before updating.\n\nQuestions? Visit hivelog.example.";
            }

            else if (localItem.Model == 57 || localItem.Name == "OTAWH")
            {
                firmwareVersion = FirmwareVersions.Latest_57_Version.ToString("0.00");
                alertText = "Are you sure?\n\nTHIS WILL CLEAR YOUR DATA LOG STORED IN THE DEVICE. \nBe sure to Sync before updating.\n\nQuestions? Visit hivelog.example.";
            }
            else if (localItem.Model == 58 || localItem.Name == "OTAWH")
            {
                firmwareVersion = FirmwareVersions.Latest_58_Version.ToString("0.00");
                alertText = "Are you sure?\n\nTHIS WILL CLEAR YOUR DATA LOG STORED IN THE DEVICE. \nBe sure to Sync before updating.\n\nQuestions? Visit hivelog.example.";
            }




            // Declining returns without changes; accepting leads to the battery check.
            if (await Application.Current.MainPage.DisplayAlert("Update to Ver " + firmwareVersion,  alertText, "Yes, update now.", "NO. STOP."))
            {

                // Any exception from the second prompt or the push ends the method silently.
                try
                {
                    // Under 25 percent asks again, except for items named OTA, OTAW2 or OTAWH or
                    // on firmware 1.00; e.g. a model 49 at 20 gets the second prompt, and
                    // declining returns before the OTA page.
                    if (batteryLevel < 25 && !(localItem.Name == "OTA" || localItem.Name == "OTAW2" || localItem.Name == "OTAWH" || localItem.Firmware == "1.00"))
                    {
                        if (!await Application.Current.MainPage.DisplayAlert("Battery Low", "The device battery level is low. We recommend replacment before updating.", "Yes, update now.", "NO. STOP."))
                        {
                            return;
                        }

                    }
                    Console.WriteLine("going to OTA update");

                    goneToLoadFirmware = true;
                    OTAProgressPage popPage = new OTAProgressPage(sortedSamplesToSendSingle);
                    await Application.Current.MainPage.Navigation.PushModalAsync(popPage);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Unlike clearing the log, power off has no confirmation and pushes "POWER_OFF" with the
        /// bool argument true.
        /// </summary>
        private async Task PowerOff()
        {

            try
            {
                ProgressPage popPage = new ProgressPage(sortedSamplesToSendSingle, true, "POWER_OFF");
                await Application.Current.MainPage.Navigation.PushModalAsync(popPage);
                Console.WriteLine("Back to DeviceListViewModel");
            }
            catch (Exception)
            {
                Console.WriteLine("Error GrabData");
            }
        }

        /// <summary>
        /// Pushes the progress page with operation "RATE_15"; Rate60 differs only in passing
        /// "RATE_60".
        /// </summary>
        private async Task Rate15()
        {
            try
            {
                ProgressPage popPage = new ProgressPage(sortedSamplesToSendSingle, false, "RATE_15");
                await Application.Current.MainPage.Navigation.PushModalAsync(popPage);
                Console.WriteLine("Back to DeviceListViewModel");
            }
            catch (Exception)
            {
                Console.WriteLine("Error GrabData");
            }
        }

        private async Task Rate60()
        {
            try
            {
                ProgressPage popPage = new ProgressPage(sortedSamplesToSendSingle, false, "RATE_60");
                await Application.Current.MainPage.Navigation.PushModalAsync(popPage);
                Console.WriteLine("Back to DeviceListViewModel");
            }
            catch (Exception)
            {
                Console.WriteLine("Error GrabData");
            }
        }

        /// <summary>
        /// Pushes "BATTERY_SAVER_MODE" only after the user accepts the warning about reduced
        /// advertising.
        /// </summary>
        private async Task BatterySaverMode()
        {
            if (await Application.Current.MainPage.DisplayAlert("Enable Long Battery Life", "Are you sure?" +
            "\n\nWe only recommend this mode if you have a Hub or SubHub. We save battery power by not advertising for 50 minutes." +
            "\nIMPORTANT, until you reset your device, you will only be able to connect for 10 minutes after it samples data." +
                                                                       "\n\nQuestions? Visit hivelog.example.", "Yes, enable battery saver mode", "NO, STOP"))
            {
                try
                {
                    ProgressPage popPage = new ProgressPage(sortedSamplesToSendSingle, false, "BATTERY_SAVER_MODE");
                    await Application.Current.MainPage.Navigation.PushModalAsync(popPage);
                    Console.WriteLine("Back to DeviceListViewModel");
                }
                catch (Exception)
                {
                    Console.WriteLine("Error GrabData");
                }
            }
        }




        /// <summary>
        /// Pushes "TEST_CONNECTION" with no prompt.
        /// </summary>
        private async Task TestConnection()
        {

            try
            {
                ProgressPage popPage = new ProgressPage(sortedSamplesToSendSingle, false, "TEST_CONNECTION");
                await Application.Current.MainPage.Navigation.PushModalAsync(popPage);
                Console.WriteLine("Back to DeviceListViewModel");
            }
            catch (Exception)
            {
                Console.WriteLine("Error GrabData");
            }
        }


        /// <summary>
        /// A single-button alert, so there is no answer to check; exceptions are only logged.
        /// </summary>
        private async Task NoAdvertising()
        {
            try
            {
                await Application.Current.MainPage.DisplayAlert("Not found", "Device not discovered in area. Wait in main list until device is found and turns green.", "Cancel");
            }
            catch (Exception)
            {
                Console.WriteLine("Error NoAdvertising");
            }
        }

        /// <summary>
        /// Shown for readings relayed by a SubHub, which need the device nearby before its full log
        /// can be read.
        /// </summary>
        private async Task MockAdvertising()
        {
            try
            {
                await Application.Current.MainPage.DisplayAlert("SubHub Value", "This data came via a SubHub. You must be close to the device to read the data log.", "Cancel");
            }
            catch (Exception)
            {
                Console.WriteLine("Error NoAdvertising");
            }
        }
        /// <summary>
        /// Fallback for every button whose label is "--".
        /// </summary>
        private async Task NotAppropriate()
        {
            try
            {
                await Application.Current.MainPage.DisplayAlert("Not appropriate", "This button has no function for this model NorvoLor", "Cancel");
            }
            catch (Exception)
            {
                Console.WriteLine("Error NA");
            }
        }

        /// <summary>
        /// Starts from the website's main page and adds the hive path only when the item has a hive
        /// name. The device info payload's hive_uuid wins over the item's HiveUUID; e.g. a hive
        /// name, no device info and HiveUUID "abc" opens the base plus "/app/hive/abc". Errors such
        /// as a malformed URI are only logged.
        /// </summary>
        private async Task showHive()
        {

            try
            {
                string fullURL = "https://hivelog.example";

                if (localItem.HiveName != null)
                {
                    if (localItem.MyNorvolorDeviceInfo != null && localItem.MyNorvolorDeviceInfo.payload != null)
                    {
                        if (localItem.MyNorvolorDeviceInfo.payload.hive_uuid != null)
                        {
                            fullURL = fullURL + "/app/hive/" + localItem.MyNorvolorDeviceInfo.payload.hive_uuid;
                            Launcher.OpenAsync(new Uri(fullURL));
                        }
                        else
                        {
                            Launcher.OpenAsync(new Uri(fullURL));
                        }
                    }
                    else
                    {
                        if (localItem.HiveUUID != null)
                        {
                            fullURL = fullURL + "/app/hive/" + localItem.HiveUUID;
                            Launcher.OpenAsync(new Uri(fullURL));
                            return;
                        }
                        else
                        {
                            Launcher.OpenAsync(new Uri(fullURL));
                            return;
                        }
                    }
                }
                else
                {
                    Launcher.OpenAsync(new Uri(fullURL));
                    return;
                }
            }
            catch
            {
                Console.WriteLine("crash during show hive");
            }
        }

        /// <summary>
        /// Reaches the device list page by casting the main page to MainPage, its Detail to
        /// NavigationPage and that page's root to DeviceListPage; any other page layout throws
        /// InvalidCastException.
        /// </summary>
        private async Task CancelPage()
        {

            DeviceListPage existingDeviceList = (DeviceListPage)((NavigationPage)((MainPage)Application.Current.MainPage).Detail).RootPage;
            Console.WriteLine("Device list page retrieved");
        }
    }
}
