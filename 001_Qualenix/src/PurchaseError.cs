/*
 * Enumerates the reasons a purchase, restore or product request can fail.
 */
namespace Qualenix
{
	public enum PurchaseError
	{
		BillingUnavailable,
		DeveloperError,
		ItemUnavailable,
		GeneralError,
		UserCancelled,
		AppStoreUnavailable,
		PaymentNotAllowed,
		PaymentInvalid,
		InvalidProduct,
		ProductRequestFailed,
		RestoreFailed,
		ServiceUnavailable,
		AlreadyOwned,
		NotOwned
	}
}
