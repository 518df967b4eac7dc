/*
 * Empty Button subclass that MyButtonRenderer is exported for.
 */
using Xamarin.Forms;

namespace Qualenix.Controls
{
    public class MyButton : Button
    {
        public MyButton()
        {
        }
    }
}
