/*
 * Holds one device's row in the update progress list. The name, current sample and hive are read
 * live from the wrapped device view model, while the text, color and state values are kept here.
 * The setters raise no change notification: callers set the values and then call Redraw, which
 * announces every displayed property at once so the bound row refreshes together.
 */
using Apiary.ViewModels;

namespace Apiary.ViewModels
{
    public class DeviceProgressViewModel : BaseViewModel
    {
        private NorvoLorBaseViewModel _norvolor;
        /// <summary>
        /// SamplesToUpload is copied once, so later changes on the device view model are not
        /// reflected here. The row starts in the Waiting state with both text colors taken from the
        /// app's progressTextNormal entry, then raises all notifications so a freshly bound row
        /// shows them.
        /// </summary>
        public DeviceProgressViewModel(NorvoLorBaseViewModel norvolor)
        {
            _norvolor = norvolor;
            SamplesToUpload = norvolor.SamplesToUpload;
            State = ProgressState.Waiting;
            UploadTextColor = DownloadTextColor = App.GetColorHex("progressTextNormal");
            Redraw();
        }

        public string Name
        {
            get
            {
                return _norvolor.Name;
            }
        }

        public int CurrentSample
        {
            get
            {
                return _norvolor.Sample;
            }
        }

        public int SamplesToUpload { get; set; }

        public string ProgressText { get; set; } //the textbox that displays the size

        private string downloadtext;
        public string DownloadText
        {
            get { return downloadtext; }
            set { downloadtext = value; }
        }

        private string uploadtext;
        public string UploadText
        {
            get { return uploadtext; }
            set { uploadtext = value; }
        }

        public string Hive
        {
            get
            {
                return _norvolor.HiveName;
            }
        }

        /// <summary>
        /// Hive and State are not announced here. State shows only through StateColor, which is
        /// raised, so setting State and then calling Redraw recolors the row.
        /// </summary>
        public void Redraw()
        {
            OnPropertyChanged("Name");
            OnPropertyChanged("CurrentSample");
            OnPropertyChanged("StateColor");
            OnPropertyChanged("SamplesToUpload");
            OnPropertyChanged("ProgressText");
            OnPropertyChanged("DownloadText");
            OnPropertyChanged("DownloadTextColor");
            OnPropertyChanged("UploadText");
			OnPropertyChanged("UploadTextColor");
        }

        /// <summary>
        /// Maps State to a color string. Waiting and any value outside the five handled states
        /// return the same value.
        /// </summary>
        public string StateColor
        {
            get
            {
                if(State == ProgressState.Waiting)
                {
                    return "#ECECEC";
                }
                else if(State == ProgressState.InProgress)
                {
                    return "#F7CF5E";
                }
                else if(State == ProgressState.Completed)
                {
                    return "green";
                }
                else if(State == ProgressState.Failed)
                {
                    return "red";
                }
                else if(State == ProgressState.Retrying)
                {
                    return "orange";
                }
                else
                {
                    return "#ECECEC";
                }
            }
        }
        public ProgressState State { get; set; }


        private string downloadtextcolor;
        public string DownloadTextColor
        {
            get { return downloadtextcolor; }
            set { downloadtextcolor = value; }
        }

        private string uploadtextcolor;
        public string UploadTextColor
        {
            get { return uploadtextcolor; }
            set { uploadtextcolor = value; }
        }

    }
}
