/*
 * Content page that disposes each replaced IDisposable binding context, records its own closing
 * and reports a screen view each time it appears. CallOnPageClosed sets IsPageClosed and nulls the
 * context, which lets the handler dispose the last one. It then clears the title, detaches the
 * handler and raises PageClosed.
 */
using System;
using Xamarin.Forms;

namespace Qualenix.Controls
{
    public class MyContentPage : ContentPage
    {
        private object mOldBindingContext = null;

        public MyContentPage() : base()
        {
            this.BindingContextChanged += MyContentPage_BindingContextChanged;
        }

        /// <summary>
        /// Example: when context A is replaced by B, A is disposed and B is remembered; a later
        /// null disposes B and remembers null.
        /// </summary>
        private void MyContentPage_BindingContextChanged(object sender, EventArgs e)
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

        public event EventHandler<object> PageClosed;

        public bool IsPageClosed = false;

        /// <summary>
        /// Exposes the protected OnBackButtonPressed so other code can run the default back
        /// handling.
        /// </summary>
        public bool CallOnBackButtonPressed()
        {
            return base.OnBackButtonPressed();
        }

        public void CallOnPageClosed()
        {
            LibUtils.MyDebug.WriteLine(string.Format("Page {0} was popped", this.GetType().Name));

            this.IsPageClosed = true;
            this.BindingContext = null;
            this.ClearValue(ContentPage.TitleProperty);
            this.BindingContextChanged -= MyContentPage_BindingContextChanged;

            if (PageClosed != null)
            {
                PageClosed(this, null);
            }
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            base.LayoutChildren(x, y, width, height);            
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            Utils.Analytics.SendScreenView(string.Format("Page {0}", this.GetType().Name));
        }
    }
}
