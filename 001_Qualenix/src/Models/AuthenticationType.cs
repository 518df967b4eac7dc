/*
 * Lists authentication modes with fixed numeric values; Anonymous sits apart at 255.
 */
namespace Qualenix.Models
{
	public enum AuthenticationType
	{
		AnonymousWithConfirm = 0,
		UsersWithRights = 1,
		StrictGuest = 2,
		Anonymous = 255,
	}
}
