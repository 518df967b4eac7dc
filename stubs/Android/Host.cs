// The driver surface of the Android stand-in, for the launcher and the tests. It does what Android does
// around an app, no more:
//   Boot(deviceFolder, startLauncher)   makes the device folder (default ./device), points HOME at the app's
//                                       private folder, creates the [Application] class and calls OnCreate,
//                                       then starts the activity marked MainLauncher = true (if asked)
//   Shutdown()                          stops activities (pause, stop, destroy: Xamarin.Forms sleeps and saves
//                                       its properties), stops services, quits the UI thread; Boot may follow
//   RunOnUiThread(...)                  runs code on the UI thread and returns a task of its end
//   EnqueueAnswer(answer)               the next alert (answered true when equal to its accept text), action
//                                       sheet (the button) or prompt (the text) takes it; none queued: cancel
//   SetPickerAnswer(paths)              what the next document picker returns (a path, relative to the device
//                                       folder or absolute); none set: the picker is cancelled
//   SendBroadcast(action, extras)       delivers a broadcast; the task gives the final result code
//   StartActivity(name, data, extras)   starts an activity by name (its [Activity] Name or class name) or by
//                                       an action of its [IntentFilter], with data (a URI) and extras
//   NotifyWifiChanged()                 sends the Wi-Fi and connectivity broadcasts after wifi.txt changed
//   RemoveTask()                        the user swipes the app away from the recent apps: its activities
//                                       end and its started services get OnTaskRemoved; the process goes on
//   Backup(), Restore()                 what `bmgr backupnow` and `bmgr restore` do: the backup agent the
//                                       manifest names writes backup/backup.dat, or has it read back
//   Lines, LinePrinted                  the printed lines (log, toasts, notifications, alerts, intents that
//                                       leave the app, activity results), also written to the console
//   CurrentActivity, CurrentPage, PageChanged   the activity on top and the Xamarin.Forms page it shows
// Device folder: data/files (HOME and Personal: the app's files, PropertyStore.forms), data/cache,
// data/shared_prefs/NAME.xml, sdcard (external storage, with DCIM), wifi.txt, backup/backup.dat, store.txt.
// Call Boot and Shutdown from outside the UI thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;

namespace AndroidStub
{
    public static class Host
    {
        static readonly List<string> sLines = new List<string>();

        public static event Action<string> LinePrinted;
        public static event Action<Xamarin.Forms.Page> PageChanged;

        public static string DeviceFolder => Phone.Root;

        public static IReadOnlyList<string> Lines
        {
            get
            {
                lock (sLines)
                {
                    return sLines.ToList();
                }
            }
        }

        public static Activity CurrentActivity => Phone.Top;

        public static Xamarin.Forms.Page CurrentPage => Xamarin.Forms.Platform.Android.FormsPlatform.CurrentPage;

        public static void Boot(string deviceFolder = null, bool startLauncher = true)
        {
            Phone.Boot(Path.GetFullPath(deviceFolder ?? "device"));
            if (startLauncher)
            {
                Type vLauncher = Phone.AppTypes.FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
                var vIntent = new Intent(Intent.ActionMain).AddCategory(Intent.CategoryLauncher);
                vIntent.mComponent = vLauncher;
                Phone.StartActivity(vIntent, null, -1);
            }
        }

        public static void Shutdown()
        {
            Phone.Shutdown();
        }

        public static Task RunOnUiThread(Action action)
        {
            return RunOnUiThread(() =>
            {
                action();
                return true;
            });
        }

        public static Task<T> RunOnUiThread<T>(Func<T> func)
        {
            var vResult = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Looper.MainLooper.Post(() =>
            {
                try
                {
                    vResult.SetResult(func());
                }
                catch (Exception ex)
                {
                    vResult.SetException(ex);
                }
            });
            return vResult.Task;
        }

        public static async Task RunOnUiThread(Func<Task> func)
        {
            await await RunOnUiThread<Task>(func);
        }

        public static async Task<T> RunOnUiThread<T>(Func<Task<T>> func)
        {
            return await await RunOnUiThread<Task<T>>(func);
        }

        public static void EnqueueAnswer(string answer)
        {
            lock (Phone.Answers)
            {
                Phone.Answers.Enqueue(answer);
            }
        }

        public static void SetPickerAnswer(params string[] paths)
        {
            Phone.PickerAnswer = paths.Select(p => Path.GetFullPath(p, Phone.Root)).ToArray();
        }

        public static Task<Result> SendBroadcast(string action, IDictionary<string, string> extras = null)
        {
            var vIntent = new Intent(action);
            PutExtras(vIntent, extras);
            return Phone.SendBroadcast(vIntent, false);
        }

        public static void StartActivity(string name, string data = null, IDictionary<string, string> extras = null)
        {
            Type vType = Phone.AppTypes.FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t)
                && (t.GetCustomAttribute<ActivityAttribute>()?.Name == name || t.FullName == name || t.Name == name));
            var vIntent = vType == null ? new Intent(name) : new Intent();
            vIntent.mComponent = vType;
            if (data != null)
            {
                vIntent.SetData(Android.Net.Uri.Parse(data));
            }
            PutExtras(vIntent, extras);
            vIntent.AddFlags(ActivityFlags.NewTask);
            Phone.StartActivity(vIntent, null, 0);
        }

        public static void NotifyWifiChanged()
        {
            Android.Net.Wifi.WifiManager.SendStateChanged();
        }

        public static Task RemoveTask()
        {
            return RunOnUiThread(Phone.RemoveTask);
        }

        public static Task Backup()
        {
            return Task.Run(Android.App.Backup.BackupManager.RunBackup);
        }

        public static Task Restore()
        {
            return Task.Run(() => Android.App.Backup.BackupManager.RunRestore(new Android.App.Backup.RestoreObserver(), Phone.App));
        }

        static void PutExtras(Intent pIntent, IDictionary<string, string> pExtras)
        {
            foreach (var vPair in pExtras ?? new Dictionary<string, string>())
            {
                pIntent.PutExtra(vPair.Key, vPair.Value);
            }
        }

        internal static void Print(string pLine)
        {
            lock (sLines)
            {
                sLines.Add(pLine);
            }
            Console.WriteLine(pLine);
            LinePrinted?.Invoke(pLine);
        }

        internal static void OnPageChanged(Xamarin.Forms.Page pPage)
        {
            PageChanged?.Invoke(pPage);
        }
    }

    /// <summary>The phone's state: its folders, the app's components and their dispatch.</summary>
    static class Phone
    {
        internal static string Root;
        internal static string FilesDir => Path.Combine(Root, "data", "files");
        internal static string CacheDir => Path.Combine(Root, "data", "cache");
        internal static string PrefsDir => Path.Combine(Root, "data", "shared_prefs");
        internal static string ExternalDir => Path.Combine(Root, "sdcard");
        internal static string WifiFile => Path.Combine(Root, "wifi.txt");
        internal static string BackupFile => Path.Combine(Root, "backup", "backup.dat");

        internal static Android.App.Application App;
        internal static List<Type> AppTypes = new List<Type>();
        internal static string PackageName;
        internal static string BackupAgentName;
        internal static readonly Queue<string> Answers = new Queue<string>();
        internal static string[] PickerAnswer;

        static readonly object sLock = new object();
        static readonly List<Activity> sActivities = new List<Activity>();
        static readonly Dictionary<Type, Service> sServices = new Dictionary<Type, Service>();
        static readonly HashSet<Type> sStartedServices = new HashSet<Type>();
        static readonly List<(BroadcastReceiver Receiver, IntentFilter Filter, Context Context, bool Local)> sReceivers =
            new List<(BroadcastReceiver, IntentFilter, Context, bool)>();

        internal static Activity Top
        {
            get
            {
                lock (sLock)
                {
                    return sActivities.LastOrDefault();
                }
            }
        }

        internal static List<Activity> Activities
        {
            get
            {
                lock (sLock)
                {
                    return sActivities.ToList();
                }
            }
        }

        internal static void Boot(string pRoot)
        {
            Root = pRoot;
            foreach (string vDir in new[] { Path.Combine(FilesDir, ".local", "share"), Path.Combine(FilesDir, ".config"), CacheDir, PrefsDir,
                Path.Combine(ExternalDir, Android.OS.Environment.DirectoryDcim), Path.GetDirectoryName(BackupFile) })
            {
                Directory.CreateDirectory(vDir);
            }
            // As on Xamarin.Android: Personal and MyDocuments are the app's files folder, LocalApplicationData
            // its .local/share, ApplicationData its .config.
            System.Environment.SetEnvironmentVariable("HOME", FilesDir);
            System.Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", FilesDir);
            LoadAppAssemblies();
            Looper.MainLooper = new Looper();
            Type vAppType = AppTypes.FirstOrDefault(t => t.GetCustomAttribute<ApplicationAttribute>() != null && typeof(Android.App.Application).IsAssignableFrom(t));
            Host.RunOnUiThread(() =>
            {
                App = vAppType == null ? new Android.App.Application()
                    : (Android.App.Application)Activator.CreateInstance(vAppType, IntPtr.Zero, Android.Runtime.JniHandleOwnership.DoNotTransfer);
                App.OnCreate();
            }).Wait();
        }

        /// <summary>
        /// The app is the assembly beside this one that uses it and has the launcher activity; its package
        /// name is the manifest's when an AndroidManifest.xml lies beside it, else its assembly name.
        /// </summary>
        static void LoadAppAssemblies()
        {
            string vSelf = typeof(Phone).Assembly.GetName().Name;
            foreach (string vDll in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                try
                {
                    Assembly.Load(AssemblyName.GetAssemblyName(vDll));
                }
                catch (Exception)
                {
                    try
                    {
                        Assembly.LoadFrom(vDll);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            AppTypes = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == vSelf))
                .SelectMany(a =>
                {
                    try
                    {
                        return a.GetTypes();
                    }
                    catch (ReflectionTypeLoadException ex)
                    {
                        return ex.Types.Where(t => t != null).ToArray();
                    }
                }).ToList();
            Assembly vApp = AppTypes.FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true)?.Assembly;
            string vManifest = Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml");
            var vRoot = File.Exists(vManifest) ? System.Xml.Linq.XDocument.Load(vManifest).Root : null;
            PackageName = vRoot != null ? vRoot.Attribute("package")?.Value : vApp?.GetName().Name.ToLowerInvariant();
            BackupAgentName = vRoot == null ? null
                : vRoot.Element("application")?.Attribute((System.Xml.Linq.XNamespace)"http://schemas.android.com/apk/res/android" + "backupAgent")?.Value ?? string.Empty;
        }

        internal static void Post(Action pAction)
        {
            Looper.MainLooper.Post(pAction);
        }

        internal static void Shutdown()
        {
            if (Looper.MainLooper == null)
            {
                return;
            }
            Host.RunOnUiThread(() =>
            {
                foreach (Activity vActivity in Activities.AsEnumerable().Reverse())
                {
                    vActivity.PerformFinish();
                }
                lock (sLock)
                {
                    sActivities.Clear();
                    foreach (Service vService in sServices.Values)
                    {
                        vService.PerformDestroy();
                    }
                    sServices.Clear();
                    sStartedServices.Clear();
                    sReceivers.Clear();
                }
                Xamarin.Forms.Forms.Shutdown();
            }).Wait();
            Looper.MainLooper.Quit();
            Looper.MainLooper = null;
            App = null;
            Answers.Clear();
            PickerAnswer = null;
        }

        /// <summary>The class an intent names ([Activity] Name or .NET type), or the activity whose filter has its action.</summary>
        internal static Type ResolveActivity(Intent pIntent)
        {
            if (pIntent.mComponent != null)
            {
                return pIntent.mComponent;
            }
            return AppTypes.FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t) && t.GetCustomAttribute<ActivityAttribute>() != null
                && t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(pIntent.Action)));
        }

        internal static string ClassName(Type pType)
        {
            string vName = pType.GetCustomAttribute<ActivityAttribute>()?.Name ?? pType.GetCustomAttribute<ServiceAttribute>()?.Name
                ?? pType.GetCustomAttribute<BroadcastReceiverAttribute>()?.Name;
            return vName ?? $"{pType.Namespace?.ToLowerInvariant()}.{pType.Name}";
        }

        internal static void StartActivity(Intent pIntent, Activity pCaller, int pRequestCode)
        {
            Post(() =>
            {
                Type vType = ResolveActivity(pIntent);
                if (vType == null)
                {
                    AnswerOutside(pIntent, pCaller, pRequestCode);
                    return;
                }
                Activity vPrevious = Top;
                vPrevious?.PerformPause();
                var vActivity = (Activity)Activator.CreateInstance(vType);
                vActivity.Intent = pIntent;
                vActivity.mCaller = pCaller;
                vActivity.mRequestCode = pRequestCode;
                lock (sLock)
                {
                    sActivities.Add(vActivity);
                }
                vActivity.PerformCreate();
                if (vPrevious != null)
                {
                    vPrevious.PerformStop();
                    if (vPrevious.GetType().GetCustomAttribute<ActivityAttribute>()?.NoHistory == true)
                    {
                        vPrevious.Finish();
                    }
                }
            });
        }

        /// <summary>As Android on a swipe in the recent apps: the task's activities end, then each started service hears of it.</summary>
        internal static void RemoveTask()
        {
            Intent vRoot = Activities.FirstOrDefault()?.Intent;
            foreach (Activity vActivity in Activities.AsEnumerable().Reverse())
            {
                vActivity.PerformFinish();
            }
            List<Service> vServices;
            lock (sLock)
            {
                sActivities.Clear();
                vServices = sServices.Where(s => sStartedServices.Contains(s.Key)).Select(s => s.Value).ToList();
            }
            foreach (Service vService in vServices)
            {
                vService.OnTaskRemoved(vRoot);
            }
        }

        internal static void FinishActivity(Activity pActivity)
        {
            Post(() =>
            {
                bool vWasTop = Top == pActivity;
                pActivity.PerformFinish();
                lock (sLock)
                {
                    sActivities.Remove(pActivity);
                }
                if (pActivity.mCaller != null && pActivity.mRequestCode >= 0)
                {
                    pActivity.mCaller.PerformActivityResult(pActivity.mRequestCode, pActivity.mResultCode, pActivity.mResultData);
                }
                else if (pActivity.mRequestCode >= 0)
                {
                    Host.Print($"Result: {pActivity.mResultCode} {pActivity.mResultData}");
                }
                if (vWasTop)
                {
                    Top?.PerformResume();
                }
            });
        }

        /// <summary>
        /// An intent no activity of the app takes: the system's document picker answers with the path a
        /// driver set, the home screen shows, and any other goes to another app (a printed line).
        /// </summary>
        static void AnswerOutside(Intent pIntent, Activity pCaller, int pRequestCode)
        {
            var vResult = Result.Canceled;
            Intent vData = null;
            string[] vPaths = PickerAnswer;
            bool vPicker = pIntent.Action == Intent.ActionOpenDocument || pIntent.Action == Intent.ActionOpenDocumentTree
                || pIntent.Action == Intent.ActionCreateDocument;
            if (vPicker && vPaths != null && vPaths.Length > 0)
            {
                PickerAnswer = null;
                vResult = Result.Ok;
                vData = new Intent();
                vData.Flags = pIntent.Flags & (ActivityFlags.GrantReadUriPermission | ActivityFlags.GrantWriteUriPermission | ActivityFlags.GrantPersistableUriPermission);
                if (pIntent.Action == Intent.ActionOpenDocumentTree)
                {
                    vData.SetData(Documents.TreeUri(vPaths[0]));
                }
                else if (pIntent.Action == Intent.ActionCreateDocument)
                {
                    vData.SetData(Documents.DocumentUri(Documents.CreateFile(vPaths[0], pIntent.GetStringExtra(Intent.ExtraTitle))));
                }
                else if (vPaths.Length == 1)
                {
                    vData.SetData(Documents.DocumentUri(vPaths[0]));
                }
                else
                {
                    vData.ClipData = new ClipData(vPaths.Select(Documents.DocumentUri));
                }
                Host.Print($"Picker: {pIntent.Action} -> {vData.Data?.ToString() ?? string.Join(" ", vPaths)}");
            }
            else if (vPicker)
            {
                Host.Print($"Picker: {pIntent.Action} -> cancelled");
            }
            else if (pIntent.Categories?.Contains(Intent.CategoryHome) == true)
            {
                Host.Print("Home screen");
            }
            else
            {
                Host.Print($"StartActivity: {pIntent}");
            }
            if (pCaller != null && pRequestCode >= 0)
            {
                pCaller.PerformActivityResult(pRequestCode, vResult, vData);
            }
        }

        static Type ResolveService(Intent pIntent)
        {
            return pIntent.mComponent ?? AppTypes.FirstOrDefault(t => typeof(Service).IsAssignableFrom(t)
                && t.GetCustomAttribute<ServiceAttribute>()?.Name == pIntent.Action);
        }

        internal static ComponentName StartService(Intent pIntent)
        {
            Type vType = ResolveService(pIntent);
            if (vType == null)
            {
                return null;
            }
            lock (sLock)
            {
                sStartedServices.Add(vType);
            }
            Post(() =>
            {
                Service vService;
                lock (sLock)
                {
                    if (!sStartedServices.Contains(vType))
                    {
                        return;
                    }
                    sServices.TryGetValue(vType, out vService);
                }
                if (vService == null)
                {
                    vService = (Service)Activator.CreateInstance(vType);
                    lock (sLock)
                    {
                        sServices[vType] = vService;
                    }
                    vService.OnCreate();
                }
                vService.PerformStartCommand(pIntent);
            });
            return new ComponentName(PackageName, ClassName(vType));
        }

        internal static bool StopService(Intent pIntent)
        {
            Type vType = ResolveService(pIntent);
            lock (sLock)
            {
                if (vType == null || !sStartedServices.Remove(vType))
                {
                    return false;
                }
            }
            Post(() =>
            {
                Service vService;
                lock (sLock)
                {
                    if (!sServices.Remove(vType, out vService))
                    {
                        return;
                    }
                }
                vService.PerformDestroy();
            });
            return true;
        }

        internal static List<Type> RunningServices
        {
            get
            {
                lock (sLock)
                {
                    return sStartedServices.ToList();
                }
            }
        }

        internal static void RegisterReceiver(BroadcastReceiver pReceiver, IntentFilter pFilter, Context pContext, bool pLocal)
        {
            lock (sLock)
            {
                sReceivers.Add((pReceiver, pFilter, pContext, pLocal));
            }
        }

        internal static void UnregisterReceiver(BroadcastReceiver pReceiver, bool pLocal)
        {
            lock (sLock)
            {
                if (sReceivers.RemoveAll(r => r.Receiver == pReceiver && r.Local == pLocal) == 0 && !pLocal)
                {
                    throw new Java.Lang.RuntimeException($"Receiver not registered: {pReceiver}");
                }
            }
        }

        /// <summary>
        /// Delivers on the UI thread, in order, to the receivers registered for the action, then (not for
        /// local broadcasts) to new instances of the [BroadcastReceiver] classes whose [IntentFilter] has it.
        /// </summary>
        internal static Task<Result> SendBroadcast(Intent pIntent, bool pLocal)
        {
            var vDone = new TaskCompletionSource<Result>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(() =>
            {
                List<(BroadcastReceiver Receiver, Context Context)> vTargets;
                lock (sLock)
                {
                    vTargets = sReceivers.Where(r => r.Local == pLocal && r.Filter.Actions.Contains(pIntent.Action))
                        .Select(r => (r.Receiver, r.Context)).ToList();
                }
                if (!pLocal)
                {
                    foreach (Type vType in AppTypes.Where(t => typeof(BroadcastReceiver).IsAssignableFrom(t)
                        && t.GetCustomAttribute<BroadcastReceiverAttribute>() != null
                        && (pIntent.mComponent == t || t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(pIntent.Action)))))
                    {
                        vTargets.Add(((BroadcastReceiver)Activator.CreateInstance(vType), App));
                    }
                }
                var vCode = Result.Canceled;
                foreach (var vTarget in vTargets)
                {
                    vTarget.Receiver.ResultCode = vCode;
                    try
                    {
                        vTarget.Receiver.OnReceive(vTarget.Context, pIntent);
                    }
                    catch (Exception ex)
                    {
                        Host.Print($"E/AndroidRuntime: receiver {vTarget.Receiver.GetType().Name}: {ex}");
                    }
                    vCode = vTarget.Receiver.ResultCode;
                }
                vDone.SetResult(vCode);
            });
            return vDone.Task;
        }
    }
}
