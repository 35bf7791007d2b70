// Ids of the app's Android resources (Resources/), as aapt generates them.
namespace Apiary
{
    public partial class Resource
    {
        public partial class Drawable
        {
            public const int icon = 0x7f020000;
        }

        public partial class Id
        {
            public const int sliding_tabs = 0x7f030000;
            public const int toolbar = 0x7f030001;
        }

        public partial class Layout
        {
            public const int Tabbar = 0x7f040000;
            public const int Toolbar = 0x7f040001;
        }

        public partial class Style
        {
            public const int MyTheme = 0x7f050000;
        }
    }
}
