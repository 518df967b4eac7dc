using Xamarin.Forms;

namespace Qualenix.Controls
{
    /// <summary>
    /// The app's NavigationPage, styled in App.xaml.
    /// </summary>
    public class MyNavigationPage : NavigationPage
    {
        public MyNavigationPage(Page pRoot) : base(pRoot)
        {
        }
    }
}
