using Apiary.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Apiary.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HubLogReadPage : ContentPage
    {
        private HubLogReadViewModel _viewModel;

        public HubLogReadPage(NorvoLorBaseViewModel item)
        {
            InitializeComponent();
            _viewModel = new HubLogReadViewModel(item);
            BindingContext = _viewModel;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The hub read starts once the page is showing, so its progress text has a place to go.
            _viewModel.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            _viewModel.OnDisappearing();
        }
    }
}
