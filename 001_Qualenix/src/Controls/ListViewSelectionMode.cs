/*
 * Lists the selection modes a list view can use: none, single or multiple.
 */
namespace Qualenix.Controls
{
	public enum ListViewSelectionMode
	{
		None,
		Single,
		Multiple
	}
}
