/*
 * Empty Label subclass that MyLabelRenderer is exported for.
 */
namespace Qualenix.Controls
{
    public class MyLabel : Xamarin.Forms.Label
    {
        public MyLabel()
        {
        }
    }
}
