using Apiary.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Apiary.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WhackAMitePage : ContentPage
    {
        private WhackAMiteViewModel _viewModel;

        public WhackAMitePage()
        {
            InitializeComponent();
            _viewModel = new WhackAMiteViewModel();
            BindingContext = _viewModel;
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // The view model turns the page size into the margins and mite sizes the grid binds to.
            _viewModel.ImageSizeUpdated(height, width);
        }

        protected override async void OnDisappearing()
        {
            base.OnDisappearing();
            await _viewModel.LeaveWhackAMite();
        }
    }
}
