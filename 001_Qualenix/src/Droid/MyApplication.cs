/*
 * Process-wide Android application class, marked as direct-boot aware and carrying backup
 * metadata; its lifecycle overrides only call the base methods.
 */
using System;
using Android.App;
using Android.Runtime;
using Android.Util;

namespace Qualenix.Droid
{
    [Application(DirectBootAware = true)]
    [MetaData("com.google.android.backup.api_key", Value = "YOUR_BACKUP_API_KEY")]
    public class MyApplication : Application
	{
		static string TAG = "fr.lantadex.qualenix";

		public MyApplication(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer ) {
		}

		public override void OnCreate ()
		{
			base.OnCreate ();
		}

		public override void OnTerminate ()
		{
			base.OnTerminate ();
		}
	}
}
