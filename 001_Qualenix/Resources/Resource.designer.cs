// The ids of the app's Android resources (Resources/layout), as aapt gives them to a Xamarin.Android build.
namespace Qualenix.Droid
{
    public partial class Resource
    {
        public partial class Id
        {
            public const int sliding_tabs = 0x7f080000;
            public const int toolbar = 0x7f080001;
        }

        public partial class Layout
        {
            public const int Tabbar = 0x7f0b0000;
            public const int Toolbar = 0x7f0b0001;
            public const int list_view = 0x7f0b0002;
        }
    }
}
