/*
 * Backs up and restores the shared roaming settings through Android's key-value backup. OnBackup
 * writes all settings as one JSON entity. OnRestore reads every entity, applies the settings one
 * by one and completes the task that RestoreCloudBackup left in mTcs. SaveCloudBackup only tells
 * the backup manager that the data changed.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.App.Backup;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Newtonsoft.Json;
using Android.Util;

namespace Qualenix.Droid
{
	public class MyBackupAgent : BackupAgentHelper
	{
		private const string TAG = "fr.lantadex.qualenix.MyBackupAgent";

		private const string MY_PREFS_BACKUP_KEY = "myprefs";

		/// <summary>
		/// Shared by RestoreCloudBackup and OnRestore; it holds only the most recent request's
		/// source and is cleared once that source completes.
		/// </summary>
		public static TaskCompletionSource<bool> mTcs;

		public MyBackupAgent ()
		{
		}

		public override void OnCreate()
		{
			Android.Util.Log.Debug (TAG, "OnCreate");
			base.OnCreate();
		}

		public override void OnBackup(ParcelFileDescriptor oldState, BackupDataOutput data, ParcelFileDescriptor newState)
		{
			Android.Util.Log.Debug (TAG, "OnBackup");
			// The whole settings collection goes into a single entity under MY_PREFS_BACKUP_KEY,
			// written as UTF-8 JSON with its byte length in the header.
			var pref = JsonConvert.SerializeObject(RoamingData.Current.All);
			byte[] buffer = System.Text.Encoding.UTF8.GetBytes(pref);

			data.WriteEntityHeader(MY_PREFS_BACKUP_KEY, buffer.Length);
			data.WriteEntityData(buffer, buffer.Length);
		}

		public override void OnRestore(BackupDataInput data, int appVersionCode, ParcelFileDescriptor newState)
		{
			Android.Util.Log.Debug (TAG, "OnRestore");
			while (data.ReadNextHeader ()) {
				// A failing entity is skipped, and the loop goes on with the next header.
				try {
					var key  = data.Key;
					var size = data.DataSize;

					// read data
					byte[] buffer = new byte[size];
					// Each entity's data is read in full before the key check, so entities with
					// other keys are consumed and then skipped.
					data.ReadEntityData(buffer, 0, size);

					if (key == MY_PREFS_BACKUP_KEY) {
						// The JSON is read back as a string-to-string dictionary, and each pair is
						// written through SetString.
						var preferences = JsonConvert.DeserializeObject<System.Collections.Generic.IDictionary<string,string>>(System.Text.Encoding.UTF8.GetString(buffer, 0, size));
						foreach (var pref in preferences) {
							RoamingData.Current.SetString (pref.Key, pref.Value);
						}
					}
				}
				catch (Exception) {
				}

			}

			if (mTcs != null) {
				mTcs.TrySetResult (true);
				mTcs = null;
			}
		}

		public override void OnFullBackup(FullBackupDataOutput data)
		{
			Android.Util.Log.Debug (TAG, "OnFullBackup");
			// technically you can leave this method unimplemented and it will back
			// up all files in your data directory. We'll print a log message to
			// illustrate when you're getting full backup requests.
			base.OnFullBackup (data);
		}





		public override void OnRestoreFinished()
		{
			Android.Util.Log.Debug (TAG, "OnRestoreFinished");
			base.OnRestoreFinished();
		}

		public static void SaveCloudBackup(Context pContext) {
			BackupManager vBackupManager = new BackupManager (pContext);
			vBackupManager.DataChanged();
		}

		public static Task RestoreCloudBackup(Context pContext) {
			TaskCompletionSource<bool> vResult = new TaskCompletionSource<bool> ();
			mTcs = vResult;
			BackupManager vBackupManager = new BackupManager (pContext);
			// A nonzero return from RequestRestore means the request was not accepted, so the task
			// resolves false at once; otherwise it waits for OnRestore to resolve it true.
			if (vBackupManager.RequestRestore (new MyRestoreObserver ()) != 0) {
				vResult.TrySetResult (false);
			}

			return vResult.Task;
		}
	}
}
