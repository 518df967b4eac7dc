/*
 * Carousel page that loads its XAML layout, then creates its own view model and makes it the
 * page's binding context.
 */
using Qualenix.Controls;

namespace Qualenix
{
    public partial class PreparePage : MyCarouselPage
    {
        private PrepareViewModel viewModel;

        public PreparePage()
        {
            this.InitializeComponent();
            this.viewModel = new PrepareViewModel();
            this.BindingContext = this.viewModel;
        }
    }
}
