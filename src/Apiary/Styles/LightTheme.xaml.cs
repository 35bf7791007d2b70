/*
 * Code-behind that lets a compiled XAML resource dictionary be created from code.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Apiary.Styles
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LightTheme : ResourceDictionary
    {
        public LightTheme ()
		{
			// Fills the dictionary with the resources declared in its XAML.
			InitializeComponent ();
		}
	}
}
