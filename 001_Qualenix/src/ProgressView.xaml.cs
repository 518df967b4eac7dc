/*
 * A XAML view that builds its markup, then creates its own view model and makes it the binding
 * context.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Qualenix
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProgressView : ContentView
    {
        ProgressViewViewModel viewModel;
        public ProgressView()
        {
            InitializeComponent();
            viewModel = new ProgressViewViewModel();
            // Each instance binds to its own new view model.
            this.BindingContext = viewModel;
        }
    }
}
