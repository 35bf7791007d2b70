using System.Collections.Generic;
using Apiary.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Apiary.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CellWifiProgressPage : ContentPage
    {
        private CellWifiProgressViewModel _viewModel;

        public CellWifiProgressPage(IEnumerable<NorvoLorBaseViewModel> devices)
        {
            InitializeComponent();
            _viewModel = new CellWifiProgressViewModel(devices);
            // Set before the run starts: each device's turn selects and scrolls this list.
            _viewModel.DeviceProgressListGui = DeviceProgressList;
            BindingContext = _viewModel;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            _viewModel.ViewBound();
        }

        protected override bool OnBackButtonPressed()
        {
            // Back goes through the same prompt as the close button.
            _viewModel.CloseButtonClicked.Execute(null);
            return true;
        }
    }
}
