/*
 * Carousel page that disposes each replaced binding context that implements IDisposable and
 * reports its closing through CallOnPageClosed. There, setting the context to null fires the
 * change handler once more, which disposes the last context, before the handler is detached and
 * PageClosed is raised. OnAppearing reports a screen view named after the page's type.
 */
using System;
using Xamarin.Forms;

namespace Qualenix.Controls
{
    public class MyCarouselPage : CarouselPage
    {
        public MyCarouselPage() : base()
        {
            this.BindingContextChanged += MyCarouselPage_BindingContextChanged;
        }

        private void MyCarouselPage_BindingContextChanged(object sender, EventArgs e)
        {
            if (mOldBindingContext != null)
            {
                if (mOldBindingContext is IDisposable)
                {
                    ((IDisposable)mOldBindingContext).Dispose();
                }
            }
            mOldBindingContext = base.BindingContext;
        }

        /// <summary>
        /// A public delegate field rather than an event, and it is invoked with a null argument.
        /// </summary>
        public EventHandler<object> PageClosed;
        private object mOldBindingContext = null;

        public void CallOnPageClosed()
        {
            LibUtils.MyDebug.WriteLine(string.Format("Page {0} was popped", this.GetType().Name));
            this.BindingContext = null;
            this.ClearValue(ContentPage.TitleProperty);
            this.BindingContextChanged -= MyCarouselPage_BindingContextChanged;

            if (PageClosed != null)
            {
                PageClosed(this, null);
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            Utils.Analytics.SendScreenView(string.Format("Page {0}", this.GetType().Name));
        }
    }
}
