/*
 * The tapped list row is wrapped in a new DeviceDetailsViewModel, which the XAML binds to.
 */
using Apiary.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Apiary.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceDetailsPage : ContentPage
    {
        public DeviceDetailsPage(NorvoLorBaseViewModel item)
        {
            InitializeComponent();
            BindingContext = new DeviceDetailsViewModel(item);
        }
    }
}
