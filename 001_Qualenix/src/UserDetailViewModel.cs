/*
 * Wraps one User; Title takes its AccountName, or null when no user is passed.
 */
namespace Qualenix
{
    public class UserDetailViewModel : BaseViewModel
	{
		public Models.User User { get; set; }

        public UserDetailViewModel (Models.User user = null)
		{
			Title = user?.AccountName;
			User = user;
		}
    }
}
