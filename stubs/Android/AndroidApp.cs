// Stand-in for Android.App and Android.App.Backup of Mono.Android: the application, activities (with
// Android's life cycle, results and permission requests, all granted), services, the manifest attributes,
// the activity manager, notifications (printed as a line), and the backup service, which keeps one backup
// set in the file backup/backup.dat of the device folder (entities: key, size, data).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using AndroidStub;

namespace Android.App
{
    public enum Result
    {
        Canceled = 0,
        Ok = -1,
        FirstUser = 1,
    }

    [Flags]
    public enum StartCommandFlags
    {
        Redelivery = 1,
        Retry = 2,
    }

    public enum StartCommandResult
    {
        Sticky = 1,
        NotSticky = 2,
        RedeliverIntent = 3,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
        public bool DirectBootAware { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public bool DirectBootAware { get; set; }
        public string Name { get; set; }
        public bool Exported { get; set; }
        public bool NoHistory { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public string Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MetaDataAttribute : Attribute
    {
        public MetaDataAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public string Value { get; set; }
    }

    public class Application : Context
    {
        public Application()
        {
        }

        protected Application(IntPtr javaReference, JniHandleOwnership transfer)
        {
        }

        /// <summary>The application context of the running app.</summary>
        public static Context Context => Phone.App;

        public virtual void OnCreate()
        {
        }

        public virtual void OnTerminate()
        {
        }
    }

    public class Activity : Context
    {
        internal Activity mCaller;
        internal int mRequestCode = -1;
        internal Result mResultCode = Result.Canceled;
        internal Intent mResultData;
        bool mResumed;
        bool mStopped;
        bool mFinishing;
        bool mDestroyed;

        public Activity()
        {
            Window = new Android.Views.Window(this);
        }

        public Intent Intent { get; set; }
        public Application Application => Phone.App;
        public Android.Views.Window Window { get; }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        protected virtual void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
        }

        public virtual void OnTrimMemory([GeneratedEnum] TrimMemory level)
        {
        }

        public virtual void Finish()
        {
            if (!mFinishing)
            {
                mFinishing = true;
                Phone.FinishActivity(this);
            }
        }

        public void RunOnUiThread(Action action)
        {
            if (Looper.MainLooper.IsCurrentThread)
            {
                action();
            }
            else
            {
                Looper.MainLooper.Post(action);
            }
        }

        /// <summary>
        /// This stub ignores the layout, unlike Android, which inflates it and makes it the
        /// activity's content.
        /// </summary>
        public void SetContentView(int layoutResID)
        {
        }

        /// <summary>
        /// This stub always gives null, unlike Android, which searches the content view for the
        /// view with that id.
        /// </summary>
        public virtual Android.Views.View FindViewById(int id)
        {
            return null;
        }

        public void SetResult(Result resultCode, Intent data)
        {
            mResultCode = resultCode;
            mResultData = data;
        }

        public virtual void StartActivityForResult(Intent intent, int requestCode)
        {
            Phone.StartActivity(intent, this, requestCode);
        }

        public override void StartActivity(Intent intent)
        {
            Phone.StartActivity(intent, this, -1);
        }

        /// <summary>Every permission is granted: the answer comes back on the UI thread.</summary>
        public void RequestPermissions(string[] permissions, int requestCode)
        {
            // Unlike Android, no dialog is shown, so the user never gets a chance to deny a
            // permission.
            Phone.Post(() => OnRequestPermissionsResult(requestCode, permissions, permissions.Select(p => Permission.Granted).ToArray()));
        }

        internal void PerformCreate()
        {
            // savedInstanceState is always null in this stub, while Android passes the saved state
            // when it recreates an activity.
            OnCreate(null);
            OnStart();
            OnResume();
            mResumed = true;
        }

        internal void PerformResume()
        {
            if (mDestroyed || mResumed)
            {
                return;
            }
            if (mStopped)
            {
                mStopped = false;
                OnStart();
            }
            OnResume();
            mResumed = true;
        }

        internal void PerformPause()
        {
            if (mResumed)
            {
                mResumed = false;
                OnPause();
            }
        }

        internal void PerformStop()
        {
            PerformPause();
            if (!mStopped && !mDestroyed)
            {
                mStopped = true;
                OnStop();
            }
        }

        internal void PerformFinish()
        {
            mFinishing = true;
            PerformStop();
            if (!mDestroyed)
            {
                mDestroyed = true;
                OnDestroy();
            }
        }

        internal void PerformActivityResult(int pRequestCode, Result pResultCode, Intent pData)
        {
            OnActivityResult(pRequestCode, pResultCode, pData);
        }
    }

    /// <summary>An activity showing one list (android.R.id.list); a click on a row reaches OnListItemClick.</summary>
    public class ListActivity : Activity
    {
        readonly Android.Widget.ListView mListView;

        public ListActivity()
        {
            mListView = new Android.Widget.ListView(this);
            mListView.ItemClick = (v, position, id) => OnListItemClick(mListView, v, position, id);
        }

        public override Android.Views.View FindViewById(int id)
        {
            return id == Android.Resource.Id.List ? mListView : null;
        }

        protected virtual void OnListItemClick(Android.Widget.ListView l, Android.Views.View v, int position, long id)
        {
        }
    }

    public abstract class Service : Context
    {
        int mStartId;

        public virtual void OnCreate()
        {
        }

        public virtual StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId)
        {
            return StartCommandResult.Sticky;
        }

        public abstract IBinder OnBind(Intent intent);

        public virtual void OnTaskRemoved(Intent rootIntent)
        {
        }

        public virtual void OnDestroy()
        {
        }

        public void StartForeground(int id, Notification notification)
        {
            // This stub only prints a line, unlike Android, which shows the notification and keeps
            // the service in the foreground.
            Host.Print($"Notification {id}: {notification}");
        }

        /// <summary>
        /// Empty in this stub, while Android takes the service out of the foreground and can remove
        /// its notification.
        /// </summary>
        public void StopForeground(bool removeNotification)
        {
        }

        public void StopSelf()
        {
            Phone.StopService(new Intent(this, GetType()));
        }

        internal void PerformStartCommand(Intent pIntent)
        {
            // flags is always 0 here, unlike Android, which sets Redelivery or Retry when it
            // delivers an intent again.
            OnStartCommand(pIntent, 0, ++mStartId);
        }

        internal void PerformDestroy()
        {
            OnDestroy();
        }
    }

    public class ActivityManager : Java.Lang.Object
    {
        /// <summary>The app's own task: its activities' intents, most recent first.</summary>
        public IList<RecentTaskInfo> GetRecentTasks(int maxNum, RecentTaskFlags flags)
        {
            return Phone.Activities.AsEnumerable().Reverse().Take(maxNum).Select(a => new RecentTaskInfo { BaseIntent = a.Intent }).ToList();
        }

        public IList<RunningServiceInfo> GetRunningServices(int maxNum)
        {
            return Phone.RunningServices.Take(maxNum)
                .Select(t => new RunningServiceInfo { Service = new ComponentName(Phone.PackageName, Phone.ClassName(t)) }).ToList();
        }

        public class RecentTaskInfo : Java.Lang.Object
        {
            public Intent BaseIntent { get; internal set; }
        }

        public class RunningServiceInfo : Java.Lang.Object
        {
            public ComponentName Service { get; internal set; }
        }
    }

    [Flags]
    public enum RecentTaskFlags
    {
        WithExcluded = 1,
        IgnoreUnavailable = 2,
    }

    public enum NotificationImportance
    {
        Min = 1,
        Low = 2,
        Default = 3,
        High = 4,
    }

    public enum NotificationVisibility
    {
        Secret = -1,
        Private = 0,
        Public = 1,
    }

    public class Notification : Java.Lang.Object
    {
        internal string mChannelId;

        public override string ToString()
        {
            return $"channel {mChannelId}";
        }

        public class Builder : Java.Lang.Object
        {
            readonly Notification mNotification = new Notification();

            public Builder(Context context, string channelId)
            {
                mNotification.mChannelId = channelId;
            }

            public Builder SetChannelId(string channelId)
            {
                mNotification.mChannelId = channelId;
                return this;
            }

            public Notification Build()
            {
                return mNotification;
            }
        }
    }

    public class NotificationChannel : Java.Lang.Object
    {
        /// <summary>
        /// importance is ignored in this stub, unlike Android, which keeps it as the channel's
        /// importance.
        /// </summary>
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
            Name = name;
        }

        internal string Id { get; }
        internal string Name { get; }
        public int LightColor { get; set; }
        public NotificationVisibility LockscreenVisibility { get; set; }

        /// <summary>
        /// Empty here, like SetShowBadge below, while Android records both settings on the channel.
        /// </summary>
        public void EnableLights(bool lights)
        {
        }

        public void SetShowBadge(bool showBadge)
        {
        }
    }

    public class NotificationManager : Java.Lang.Object
    {
        /// <summary>
        /// Empty in this stub, unlike Android, which registers the channel so that notifications
        /// can be posted to it.
        /// </summary>
        public void CreateNotificationChannel(NotificationChannel channel)
        {
        }
    }
}

namespace Android.App.Backup
{
    public class FullBackupDataOutput : Java.Lang.Object
    {
    }

    public class BackupDataOutput : Java.Lang.Object
    {
        readonly BinaryWriter mWriter;

        internal BackupDataOutput(BinaryWriter pWriter)
        {
            mWriter = pWriter;
        }

        /// <summary>
        /// The result is always 0 in this stub, unlike Android, which gives the number of bytes
        /// written.
        /// </summary>
        public int WriteEntityHeader(string key, int dataSize)
        {
            mWriter.Write(key);
            mWriter.Write(dataSize);
            return 0;
        }

        public int WriteEntityData(byte[] data, int size)
        {
            mWriter.Write(data, 0, size);
            return size;
        }
    }

    public class BackupDataInput : Java.Lang.Object
    {
        readonly BinaryReader mReader;

        internal BackupDataInput(BinaryReader pReader)
        {
            mReader = pReader;
        }

        public string Key { get; private set; }
        public int DataSize { get; private set; }

        public bool ReadNextHeader()
        {
            if (mReader.BaseStream.Position >= mReader.BaseStream.Length)
            {
                return false;
            }
            Key = mReader.ReadString();
            DataSize = mReader.ReadInt32();
            return true;
        }

        public int ReadEntityData(byte[] data, int offset, int size)
        {
            return mReader.Read(data, offset, size);
        }
    }

    public abstract class BackupAgent : Context
    {
        public virtual void OnCreate()
        {
        }

        public abstract void OnBackup(ParcelFileDescriptor oldState, BackupDataOutput data, ParcelFileDescriptor newState);

        public abstract void OnRestore(BackupDataInput data, int appVersionCode, ParcelFileDescriptor newState);

        /// <summary>
        /// Empty here, unlike Android, whose default backs up the app's own file trees.
        /// </summary>
        public virtual void OnFullBackup(FullBackupDataOutput data)
        {
        }

        public virtual void OnRestoreFinished()
        {
        }
    }

    /// <summary>No helpers are added here, so its own backup and restore move nothing.</summary>
    public class BackupAgentHelper : BackupAgent
    {
        public override void OnBackup(ParcelFileDescriptor oldState, BackupDataOutput data, ParcelFileDescriptor newState)
        {
        }

        public override void OnRestore(BackupDataInput data, int appVersionCode, ParcelFileDescriptor newState)
        {
        }
    }

    public class RestoreObserver : Java.Lang.Object
    {
        public virtual void OnUpdate(int nowBeingRestored, string currentPackage)
        {
        }

        public virtual void RestoreFinished(int error)
        {
        }

        public virtual void RestoreStarting(int numPackages)
        {
        }
    }

    /// <summary>
    /// Android's backup service over the file backup/backup.dat: DataChanged runs the app's backup agent
    /// (the one its manifest names) on a thread of its own; RequestRestore replays the file into it.
    /// </summary>
    public class BackupManager : Java.Lang.Object
    {
        readonly Context mContext;

        public BackupManager(Context context)
        {
            mContext = context;
        }

        /// <summary>The agent the manifest names (android:backupAgent); without a manifest, the app's one BackupAgent class.</summary>
        static BackupAgent CreateAgent()
        {
            Type vType = Phone.AppTypes.FirstOrDefault(t => typeof(BackupAgent).IsAssignableFrom(t) && !t.IsAbstract
                && (Phone.BackupAgentName == null || t.FullName == Phone.BackupAgentName || $"{Phone.PackageName}.{t.Name}" == Phone.BackupAgentName));
            if (vType == null)
            {
                throw new InvalidOperationException("no backup agent in the manifest");
            }
            var vAgent = (BackupAgent)Activator.CreateInstance(vType);
            vAgent.OnCreate();
            return vAgent;
        }

        public void DataChanged()
        {
            // Unlike Android, which only marks the app for a backup that the system runs later,
            // this stub runs the agent's backup at once on a thread-pool thread.
            Task.Run(RunBackup);
        }

        internal static void RunBackup()
        {
            try
            {
                string vTemp = Phone.BackupFile + ".new";
                using (var vWriter = new BinaryWriter(File.Create(vTemp)))
                {
                    CreateAgent().OnBackup(new ParcelFileDescriptor(), new BackupDataOutput(vWriter), new ParcelFileDescriptor());
                }
                File.Move(vTemp, Phone.BackupFile, true);
                Host.Print("I/BackupManager: backup done");
            }
            catch (Exception ex)
            {
                Host.Print($"E/BackupManager: backup failed: {ex}");
            }
        }

        /// <summary>0 when a restore starts; -1 when there is no backup set to restore.</summary>
        public int RequestRestore(RestoreObserver observer)
        {
            if (!File.Exists(Phone.BackupFile))
            {
                return -1;
            }
            Task.Run(() => RunRestore(observer, mContext));
            return 0;
        }

        internal static void RunRestore(RestoreObserver observer, Context pContext)
        {
            int vError = 0;
            observer.RestoreStarting(1);
            observer.OnUpdate(0, Phone.PackageName);
            try
            {
                BackupAgent vAgent = CreateAgent();
                using (var vReader = new BinaryReader(File.OpenRead(Phone.BackupFile)))
                {
                    vAgent.OnRestore(new BackupDataInput(vReader), pContext.PackageManager.GetPackageInfo(Phone.PackageName, 0).VersionCode, new ParcelFileDescriptor());
                }
                vAgent.OnRestoreFinished();
                Host.Print("I/BackupManager: restore done");
            }
            catch (Exception ex)
            {
                vError = -1;
                Host.Print($"E/BackupManager: restore failed: {ex}");
            }
            observer.RestoreFinished(vError);
        }
    }
}
