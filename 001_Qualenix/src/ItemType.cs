/*
 * Distinguishes one-time in-app purchases from subscriptions.
 */
namespace Qualenix
{
	public enum ItemType
	{
		InAppPurchase,
		Subscription
	}
}
