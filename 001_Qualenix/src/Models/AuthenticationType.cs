namespace Qualenix.Models
{
	public enum AuthenticationType
	{
		AnonymousWithConfirm = 0,
		UsersWithRights = 1,
		Anonymous = 255,
	}
}
