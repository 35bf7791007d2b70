/*
 * Hosts the progress screen for a multi-device command: it builds or receives a ProgressViewModel,
 * hands it the XAML device list, binds it and starts the run through ViewBound whenever the page
 * appears. The back button goes through the view model's close command, and a touch makes the
 * device vibrate.
 */
using System.Collections.Generic;
using Apiary.Services;
using Apiary.Storage;
using Apiary.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Apiary.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProgressPage : ContentPage, ITouchListener
    {
        private ProgressViewModel _viewModel;

        public ProgressPage(IEnumerable<NorvoLorBaseViewModel> devices, bool allowClearFlash, string deviceCommand)
            : this(new ProgressViewModel(devices, allowClearFlash, deviceCommand))
        {
        }

        public ProgressPage(ProgressViewModel viewModel)
        {
            InitializeComponent();
            // Set before binding and before OnAppearing, because the run selects this list and
            // scrolls it to each device.
            viewModel.DeviceProgressListGui = DeviceProgressList;
            BindingContext = viewModel;
            _viewModel = viewModel;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            _viewModel.ViewBound();
        }

        public void TouchEvent()
        {
            MessageTouched();
        }

        protected override bool OnBackButtonPressed()
        {
            _viewModel.CloseButtonClicked.Execute(null);
            // Returning true stops the platform from popping the page, so the page is left only
            // through the close command.
            return true;
        }
        public void MessageTouched()
        {
            DependencyService.Get<IAudioService>().Vibrate(500);
        }
    }
}
