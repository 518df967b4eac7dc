/*
 * Observer passed to restore requests; it only logs each progress stage and defers to the base
 * class. It does not complete the restore task, which OnRestore in the backup agent does.
 */
using Android.App.Backup;
using Android.Util;

namespace Qualenix.Droid
{
	public class MyRestoreObserver : RestoreObserver
	{
		private const string TAG = "fr.lantadex.qualenix.MyRestoreObserver";

		public MyRestoreObserver()
		{
			Log.Debug (TAG, "MyRestoreObserver");
		}

		public override void RestoreStarting(int numPackages)
		{
			Log.Debug (TAG, "RestoreStarting");
			base.RestoreStarting(numPackages);
		}

		public override void RestoreFinished(int error)
		{
			Log.Debug (TAG, "RestoreFinished");
			base.RestoreFinished(error);
		}

		public override void OnUpdate(int nowBeingRestored, string currentPackage)
		{
			Log.Debug (TAG, "OnUpdate");
			base.OnUpdate (nowBeingRestored, currentPackage);
		}
	}
}
