/*
 * Shows a purchase/advertising strip only while Services.Settings.IsLairt is true; otherwise its
 * content is dropped at construction. When shown, it subscribes to two MessagingCenter messages:
 * one toggles its visibility, the other sets the buy button's price text. It also starts a blink
 * timer and an alternation timer, both of which stop once IsLairt turns false. On its first child
 * re-measure it climbs to its enclosing custom page and hooks PageClosed, where it unsubscribes
 * and disposes its binding context.
 */
namespace Qualenix
{
    using System;
    using System.Threading.Tasks;
    using Xamarin.Forms;

    public partial class PurchaseAdsView : ContentView
    {
        private PurchaseAdsViewModel viewModel;
        /// <summary>
        /// Guards CreateOnPageClosedProcedure so the ancestor search and PageClosed hookup run
        /// once, even though OnChildMeasureInvalidated can fire many times.
        /// </summary>
        private bool bIsPagehandlingDone = false;
        /// <summary>
        /// Period of the timer that swaps gridSubTRIAL and ctlAdMob; each swap's fades take about
        /// 1000 ms of it.
        /// </summary>
        private const int ROTATION_TIME_MS = 10000;
        /// <summary>
        /// The ancestor where the search stopped, cast to Page; null if that ancestor is not a
        /// Page.
        /// </summary>
        private Page mPage;

        #region Method

        public PurchaseAdsView()
        {
            try
            {
                this.InitializeComponent();

                this.IsVisible = Services.Settings.IsLairt;
                // With IsLairt false nothing below runs, so no subscriptions, timers or view model
                // are created.
                if (Services.Settings.IsLairt == false)
                {
                    this.Content = null;
                }
                else
                {
                    this.viewModel = new PurchaseAdsViewModel();
                    this.BindingContext = this.viewModel;

                    MessagingCenter.Subscribe<SMBViewModel, bool>(this, "UpdateLAIRTGrid", (obj, pIsTrial) =>
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            this.IsVisible = pIsTrial;
                        });
                    });

                    // Filters on sender type PurchaseAdsView, so a price sent by any instance's
                    // GetAppPrice updates every subscribed instance's button.
                    MessagingCenter.Subscribe<PurchaseAdsView, string>(this, "UpdatePrice", (obj, pPrice) =>
                    {
                        if (string.IsNullOrEmpty(pPrice) == false)
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                this.btnBuy.Text = pPrice;
                            });
                        }
                    });

                    //slowspeeddevice : Make the text blink
                    Device.StartTimer(TimeSpan.FromMilliseconds(650d), () =>
                    {
                        var mContinueTimer = true;
                        // mContinueTimer starts true, so an exception thrown before IsLairt is
                        // read keeps the timer running.
                        try
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                // Flips opacity between 1 and 0 on every 650 ms tick, so the text
                                // is shown for 650 ms and hidden for 650 ms.
                                this.txtSlowSpeed.Opacity = this.txtSlowSpeed.Opacity == 1d ? 0: 1;
                            });

                            mContinueTimer = Services.Settings.IsLairt;
                        }
                        catch (Exception) { }
                        return mContinueTimer;
                    });

                    Device.StartTimer(TimeSpan.FromMilliseconds(ROTATION_TIME_MS), () =>
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            try
                            {
                                // The grid's opacity at the start of the tick decides the
                                // direction. For example, with 1, the grid fades to 0 and is then
                                // hidden, and ctlAdMob fades to 1 and is shown. On the next tick
                                // the grid reads 0, so the swap reverses.
                                var dOpacity = this.gridSubTRIAL.Opacity;
                                var iDurationMs = (uint)1000;
                                Task.Run(() =>
                                {
                                    Device.BeginInvokeOnMainThread(async () =>
                                    {
                                        try
                                        {
                                            // The grid fade is awaited first, so the two views
                                            // fade one after the other rather than cross-fading.
                                            await this.gridSubTRIAL.FadeTo(dOpacity > 0 ? 0 : 1, iDurationMs);
                                            Task vTask1 = this.ctlAdMob.FadeTo(dOpacity > 0 ? 1 : 0, iDurationMs);
                                            // Waiting on both the fade and a 1000 ms delay keeps
                                            // the visibility change from coming before that full
                                            // duration.
                                            Task vTask2 = Task.Delay((int)iDurationMs);
                                            await vTask1;
                                            await vTask2;

                                            // IsVisible is set only after the fades, so each view
                                            // stays laid out while its opacity animates.
                                            this.gridSubTRIAL.IsVisible = (dOpacity > 0 ? 0 : 1) == 1;
                                            this.ctlAdMob.IsVisible = (dOpacity > 0 ? 1 : 0) == 1;
                                        }
                                        catch (Exception exInner)
                                        {
                                            LibUtils.MyDebug.WriteLine(string.Format("EX-345:{0}", exInner));
                                        }
                                    });
                                });

                            }
                            catch (Exception ex)
                            {
                                LibUtils.MyDebug.WriteLine(string.Format("EX-123:{0}", ex));
                            }
                        });

                        // The rotation timer repeats until IsLairt is false.
                        return Services.Settings.IsLairt;
                    });

                    // mInAppPrice is a static value on the view model. When it is already set, the
                    // button is filled at once; otherwise the price is fetched in the background
                    // and delivered through the UpdatePrice message.
                    if (string.IsNullOrEmpty(PurchaseAdsViewModel.mInAppPrice))
                    {
                        Task.Run(() =>
                        {
                            GetAppPrice();
                        });
                    }
                    else
                    {
                        this.btnBuy.Text = PurchaseAdsViewModel.mInAppPrice;
                    }
                }
            }
            catch (Exception ex)
            {
                LibUtils.MyDebug.WriteLine(string.Format("EX-123:{0}", ex));
            }
        }

        /// <summary>
        /// Asks the view model for the price and broadcasts it only when the result is non-empty.
        /// Errors are swallowed, so the button then keeps its existing text.
        /// </summary>
        async private Task GetAppPrice()
        {
            try
            {
                var strPrice = await this.viewModel.GetAppPrice();
                if (string.IsNullOrEmpty(strPrice) == false)
                {
                    MessagingCenter.Send<PurchaseAdsView, string>(this, "UpdatePrice", strPrice);
                }
            }
            catch (Exception) { }
        }
        #endregion
        protected override void OnChildMeasureInvalidated()
        {
            base.OnChildMeasureInvalidated();
            this.CreateOnPageClosedProcedure();
        }
        private void CreateOnPageClosedProcedure()
        {
            try
            {
                if (this.bIsPagehandlingDone == false)
                {
                    this.bIsPagehandlingDone = true;
                    var parent = this.Parent;
                    // Starting from the view's grandparent, the loop tests the ancestors in turn:
                    // the first, third, fifth and so on for MyContentPage, and the second, fourth
                    // and so on for MyCarouselPage. It stops at the first match.
                    while (parent != null)
                    {
                        parent = parent.Parent;
                        if (parent is Qualenix.Controls.MyContentPage)
                        {
                            break;
                        }

                        var parentOfParent = parent.Parent;
                        parent = parentOfParent;
                        if (parentOfParent is Qualenix.Controls.MyCarouselPage)
                        {
                            break;
                        }
                    }

                    this.mPage = parent as Page;
                    // PageClosed is hooked only when the search ended on one of the two custom
                    // page types.
                    if (parent is Qualenix.Controls.MyContentPage)
                    {
                        ((Qualenix.Controls.MyContentPage)parent).PageClosed += this.PurchaseAdsView_PageClosed;
                    }

                    if (parent is Qualenix.Controls.MyCarouselPage)
                    {
                        ((Qualenix.Controls.MyCarouselPage)parent).PageClosed += this.PurchaseAdsView_PageClosed;
                    }
                }
            }
            catch (Exception ex)
            {
                LibUtils.MyDebug.WriteLine(string.Format("EX-1A3:{0}", ex));
            }
        }

        /// <summary>
        /// Runs on page close: it removes both message subscriptions and this handler, then
        /// disposes the binding context if it is disposable. It clears the binding context last, so
        /// bindings stop reading the disposed view model.
        /// </summary>
        private void PurchaseAdsView_PageClosed(object sender, object e)
        {
            MessagingCenter.Unsubscribe<SMBViewModel, bool>(this, "UpdateLAIRTGrid");
            MessagingCenter.Unsubscribe<PurchaseAdsView, string>(this, "UpdatePrice");

            if (sender is Qualenix.Controls.MyContentPage)
            {
                ((Qualenix.Controls.MyContentPage)sender).PageClosed -= this.PurchaseAdsView_PageClosed;
            }
            else if (sender is Qualenix.Controls.MyCarouselPage)
            {
                ((Qualenix.Controls.MyCarouselPage)sender).PageClosed -= this.PurchaseAdsView_PageClosed;
            }

            if (this.BindingContext is IDisposable)
            {
                ((IDisposable)this.BindingContext).Dispose();
            }

            this.BindingContext = null;
        }
    }
}
