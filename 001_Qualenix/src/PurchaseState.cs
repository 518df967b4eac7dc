/*
 * Enumerates every state a purchase can report.
 */
namespace Qualenix
{
	public enum PurchaseState
	{
		Purchased,
		Canceled,
		Refunded,
		Purchasing,
		Failed,
		Restored,
		Deferred,
		FreeTrial,
		PaymentPending,
		Unknown
	}
}
