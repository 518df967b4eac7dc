/*
 * Bare view model carrying one settable User; the constructor sets nothing.
 */
namespace Qualenix
{
	public class NewUserViewModel : BaseViewModel
	{
		public Models.User User { get; set; }

		public NewUserViewModel ()
		{
		}
	}
}
