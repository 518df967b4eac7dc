using Xamarin.Forms;

namespace Qualenix.Controls
{
    /// <summary>
    /// Adds nothing to TextCell.
    /// </summary>
    public class MyTextCell : TextCell
    {
    }
}
