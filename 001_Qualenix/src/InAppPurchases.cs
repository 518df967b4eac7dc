using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LibUtils;
using Plugin.InAppBilling;

namespace Qualenix
{
    /// <summary>
    /// The in-app products through the store's billing. Each call connects to the store and disconnects after;
    /// a store that cannot be reached or fails answers "no" (false, or an empty listing).
    /// </summary>
    public static class InAppPurchases
    {
        /// <summary>
        /// Buys the product: true when the store reports it bought.
        /// </summary>
        public static Task<bool> Buy(string pProductId)
        {
            return WithStore(false, async (b) => await b.PurchaseAsync(pProductId) != null);
        }

        /// <summary>
        /// True when the account already owns the product.
        /// </summary>
        public static Task<bool> Restore(string pProductId)
        {
            return WithStore(false, async (b) => (await b.GetPurchasesAsync()).Any(a => a.ProductId == pProductId));
        }

        /// <summary>
        /// The products the store lists among these: (product id, name, price).
        /// </summary>
        public static Task<List<Tuple<string, string, string>>> GetListingInApp(List<string> pProductIds)
        {
            return WithStore(new List<Tuple<string, string, string>>(), async (b) =>
                (await b.GetProductInfoAsync(pProductIds.ToArray())).Select(a => Tuple.Create(a.ProductId, a.Name, a.LocalizedPrice)).ToList());
        }

        static async Task<T> WithStore<T>(T pFailed, Func<IInAppBilling, Task<T>> pAction)
        {
            IInAppBilling vBilling = CrossInAppBilling.Current;
            try
            {
                if (!await vBilling.ConnectAsync())
                    return pFailed;
                return await pAction(vBilling);
            }
            catch (Exception ex)
            {
                MyDebug.WriteLine("EX-InAppPurchases:{0}", ex);
                return pFailed;
            }
            finally
            {
                await vBilling.DisconnectAsync();
            }
        }
    }
}
