using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.PM;
using LibUtils;
using Qualenix.Droid;
using Qualenix.Strings;

namespace Qualenix
{
    /// <summary>
    /// The launcher shortcut of the server (Android 7.1 and later): "stop" while it runs, "start" otherwise.
    /// It opens ShortcutsActivity with a URI whose last segment is "startserver" or "stopserver".
    /// </summary>
    public static class Shortcuts
    {
        /// <summary>
        /// Publishes the shortcut for the given state, in the current language; without a state, the
        /// service's. Failures are only logged.
        /// </summary>
        public static void UpdateUIShortcuts(bool? pIsServerStarted = null)
        {
            try
            {
                if ((int)Android.OS.Build.VERSION.SdkInt < 25 || App.AndroidContext == null)
                    return;
                bool vIsStarted = pIsServerStarted ?? SMBAppService.IsStarted;
                var vIntent = new Intent(App.AndroidContext, typeof(ShortcutsActivity));
                vIntent.SetAction(Intent.ActionView);
                vIntent.SetData(Android.Net.Uri.Parse("qualenix://shortcut/" + (vIsStarted ? "stopserver" : "startserver")));
                var vShortcut = new ShortcutInfo.Builder(App.AndroidContext, "server")
                    .SetShortLabel(LocalizedStrings.Instance[vIsStarted ? "STOP_SERVER" : "START_SERVER"])
                    .SetIntent(vIntent)
                    .Build();
                var vShortcutManager = (ShortcutManager)App.AndroidContext.GetSystemService(Context.ShortcutService);
                vShortcutManager?.SetDynamicShortcuts(new List<ShortcutInfo> { vShortcut });
            }
            catch (Exception ex)
            {
                MyDebug.WriteLine("EX-Shortcuts:{0}", ex);
            }
        }
    }
}
