// Stand-in for Plugin.InAppBilling (billing through the phone's store). The store answers unpaid: the account
// owns nothing, so a purchase is not made and there is nothing to restore. Its API, in the plugin's style:
//   IInAppBilling billing = CrossInAppBilling.Current;
//   Task<bool> billing.ConnectAsync()                      true: the store is reachable
//   Task billing.DisconnectAsync()
//   Task<IEnumerable<InAppBillingProduct>> billing.GetProductInfoAsync(params string[] productIds)
//                                                          the products the store lists (ProductId, Name,
//                                                          LocalizedPrice); an id it does not list is left out
//   Task<InAppBillingPurchase> billing.PurchaseAsync(string productId)
//                                                          the purchase (ProductId, Id), or null: not bought
//   Task<IEnumerable<InAppBillingPurchase>> billing.GetPurchasesAsync()   what the account owns (to restore)
//   InAppBillingImplementation.HandleActivityResult(requestCode, resultCode, data)   from OnActivityResult
// The store's listing is the file store.txt of the device folder, one product a line: "id|price|name".
// Only test code can make the account own products: CrossInAppBilling.OwnedProducts is internal and visible
// to Qualenix.Tests alone.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Android.App;
using Android.Content;

[assembly: InternalsVisibleTo("Qualenix.Tests")]

namespace Plugin.InAppBilling
{
    public class InAppBillingProduct
    {
        public string ProductId { get; internal set; }
        public string Name { get; internal set; }
        public string LocalizedPrice { get; internal set; }
    }

    public class InAppBillingPurchase
    {
        public string Id { get; internal set; }
        public string ProductId { get; internal set; }
    }

    public interface IInAppBilling
    {
        Task<bool> ConnectAsync();

        Task DisconnectAsync();

        Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(params string[] productIds);

        Task<InAppBillingPurchase> PurchaseAsync(string productId);

        Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync();
    }

    public static class CrossInAppBilling
    {
        public static IInAppBilling Current { get; } = new InAppBillingImplementation();

        /// <summary>The products the account owns: none, unless a test adds some.</summary>
        internal static ISet<string> OwnedProducts { get; } = new HashSet<string>();
    }

    public class InAppBillingImplementation : IInAppBilling
    {
        public static void HandleActivityResult(int requestCode, Result resultCode, Intent data)
        {
        }

        public Task<bool> ConnectAsync()
        {
            return Task.FromResult(true);
        }

        public Task DisconnectAsync()
        {
            return Task.CompletedTask;
        }

        public Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(params string[] productIds)
        {
            string vListing = Path.Combine(AndroidStub.Host.DeviceFolder ?? string.Empty, "store.txt");
            IEnumerable<InAppBillingProduct> vProducts = (AndroidStub.Host.DeviceFolder != null && File.Exists(vListing) ? File.ReadAllLines(vListing) : new string[0])
                .Select(l => l.Split('|', 3))
                .Where(p => p.Length == 3 && productIds.Contains(p[0]))
                .Select(p => new InAppBillingProduct { ProductId = p[0], LocalizedPrice = p[1], Name = p[2] })
                .ToList();
            return Task.FromResult(vProducts);
        }

        public Task<InAppBillingPurchase> PurchaseAsync(string productId)
        {
            lock (CrossInAppBilling.OwnedProducts)
            {
                return Task.FromResult(CrossInAppBilling.OwnedProducts.Contains(productId) ? Purchase(productId) : null);
            }
        }

        public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync()
        {
            lock (CrossInAppBilling.OwnedProducts)
            {
                return Task.FromResult<IEnumerable<InAppBillingPurchase>>(CrossInAppBilling.OwnedProducts.Select(Purchase).ToList());
            }
        }

        static InAppBillingPurchase Purchase(string pProductId)
        {
            return new InAppBillingPurchase { ProductId = pProductId, Id = $"GPA.{pProductId}" };
        }
    }
}
