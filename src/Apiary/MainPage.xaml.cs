using System.Threading.Tasks;
using Apiary.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Apiary
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPage : FlyoutPage
    {
        private NavigationPage _devicesPage;

        public MainPage()
        {
            InitializeComponent();
            _devicesPage = (NavigationPage)Detail;
            // The update and wake screens close back to the device list.
            MessagingCenter.Subscribe<App>(this, "OnOTAClose", async (sender) => await _devicesPage.PopToRootAsync());
        }

        private void OnDevicesClicked(object sender, System.EventArgs e)
        {
            Detail = _devicesPage;
            IsPresented = false;
        }

        private void OnWhackAMiteClicked(object sender, System.EventArgs e)
        {
            Detail = new NavigationPage(new WhackAMitePage());
            IsPresented = false;
        }

        /// <summary>
        /// Closes every modal page and shows the device list again; it refreshes as it appears.
        /// </summary>
        public async Task ReturnToMain()
        {
            while (Navigation.ModalStack.Count > 0)
            {
                await Navigation.PopModalAsync();
            }
            Detail = _devicesPage;
            await _devicesPage.PopToRootAsync();
        }
    }
}
