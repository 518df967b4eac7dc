/*
 * Declares a generic async store for adding, updating, deleting and fetching items by Guid, plus a
 * contract that verifies signed purchase data.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Qualenix
{
	public interface IDataStore<T>
	{
		Task<bool> AddItemAsync(T item);
		Task<bool> UpdateItemAsync(T item);
		Task<bool> DeleteItemAsync(Guid id);
		Task<T> GetItemAsync(Guid id);
		Task<IEnumerable<T>> GetItemsAsync(bool forceRefresh = false);
	}
	
	public interface IInAppBillingVerifyPurchase
	{
		Task<bool> VerifyPurchase(string signedData, string signature, string productId = null, string transactionId = null);
	}
}
