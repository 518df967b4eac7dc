/*
 * Xamarin.Forms page that builds its compiled XAML layout, then binds it to a new
 * MemoryLeakViewModel.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Qualenix
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MemoryLeak : ContentPage
    {
        private MemoryLeakViewModel viewModel;

        public MemoryLeak()
        {
            InitializeComponent();

            viewModel = new MemoryLeakViewModel();
            // XAML bindings on this page resolve against this view model.
            BindingContext = viewModel;
        }
    }
}
