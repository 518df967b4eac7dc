/*
 * Turns the window flag that keeps the display awake on or off for the current Android activity.
 * It does nothing when no activity is available, and it logs failures instead of throwing.
 */
using Android.App;
using Android.Views;
using LibUtils;

namespace Qualenix.Utils
{
    class KeepScreenOn
    {
        public static void SetKeepScreenOn(bool bIsEnable)
        {
            try
            {
                Activity vActivity = App.AndroidActivity;
                if (vActivity != null)
                {
                    if (bIsEnable)
                    {
                        // Passing KeepScreenOn as both value and mask sets only that bit and
                        // leaves the other window flags unchanged.
                        vActivity.Window.SetFlags(WindowManagerFlags.KeepScreenOn,
                            WindowManagerFlags.KeepScreenOn);
                    }
                    else
                    {
                        vActivity.Window.ClearFlags(WindowManagerFlags.KeepScreenOn);
                    }
                }
            }
            catch (System.Exception ex)
            {
                MyDebug.WriteLine("EX-vfd4vdf4v5df6:{0}", ex);
            }

        }
    }
}
