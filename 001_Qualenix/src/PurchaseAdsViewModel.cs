/*
 * Runs the in-app purchase and looks up its price. PurchaseCommand buys the product under a
 * per-instance lock, stores the inverse of the result in Settings.IsLairt and sends it as
 * "UpdateLAIRT". On success it shows a thank-you alert and sends analytics that include the price,
 * and on failure it sends a cancellation event. GetAppPrice caches the price in a static field
 * shared by all instances, guarded by a static lock.
 */
using LibUtils.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Qualenix
{
    public class PurchaseAdsViewModel : BaseViewModel
    {
        public const string INAPP_PRODUCTID = "fr.lantadex.qualenix.unlock";
        /// <summary>
        /// A static cache of the store price: it stays null until a listing succeeds and is then
        /// reused by every instance.
        /// </summary>
        public static string mInAppPrice;

        public Command PurchaseCommand { get; set; }
        Page mPage;
        public PurchaseAdsViewModel()
        {
            PurchaseCommand = new Command(async () =>
            {
                // The per-instance lock serializes purchase attempts started from this view model.
                using (await mLockPurchase.LockAsync("PurchaseCommand"))
                {
                    bool bIsOk = await InAppPurchases.Buy(INAPP_PRODUCTID);
                    // The stored flag is the inverse of success, so a failed or cancelled purchase
                    // sets IsLairt to true and a completed one sets it to false.
                    bool bIAPIsLAIRT = !bIsOk;
                    Services.Settings.IsLairt = bIAPIsLAIRT;
                    // Send message to update ads
                    MessagingCenter.Send(this, "UpdateLAIRT", bIAPIsLAIRT);
                    if (bIsOk)
                    {
                        // In UI Thread
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            Page vCurPage = Application.Current.MainPage;
                            if (vCurPage != null)
                            {
                                await vCurPage.DisplayAlert(Qualenix.Strings.LocalizedStrings.Instance["THANK_PURCHASE_TITLE"],
                                             Qualenix.Strings.LocalizedStrings.Instance["THANK_PURCHASE_DESCRIPTION"],
                                             Qualenix.Strings.LocalizedStrings.Instance["OK"]);
                            }
                        });
                    
                        string vPrice = await GetAppPrice(); 
                        Utils.Analytics.SendScreenView("Purchase Ok");
                        Utils.Analytics.SendEvent("PURCHASES", "Purchase Ok", INAPP_PRODUCTID, vPrice);
                    }
                    else
                    {
                        Utils.Analytics.SendScreenView("Purchase Cancelled");
                        Utils.Analytics.SendEvent("PURCHASES", "Purchase Cancelled", INAPP_PRODUCTID, null);
                    }
                }
            });
        }

        AsyncLock mLockPurchase = new AsyncLock(); 
        static AsyncLock mLockGetPrice = new AsyncLock();
        public async Task<string> GetAppPrice()
        {
            string vRet = null;
            // The static lock lets only one caller query the store at a time, so a caller waiting
            // behind a successful query finds the cached value.
            using (await mLockGetPrice.LockAsync())
            {
                vRet = mInAppPrice;
                try
                {
                    if (vRet == null)
                    {
                        var vItems = await InAppPurchases.GetListingInApp(new List<string> { INAPP_PRODUCTID });
                        if (vItems != null && vItems.Count > 0)
                        {
                            // The price is Item3 of the first listing entry.
                            vRet = vItems.FirstOrDefault().Item3;
                            mInAppPrice = vRet; // cache value
                        }
                    }
                }
                catch (Exception) { }
            }
            return vRet;
        }

       
    }
}
