// Stand-in for Android.Content, Android.Content.PM and Android.Content.Res of Mono.Android: contexts (whose
// calls go to the phone's dispatcher in Host.cs), intents and filters, receivers, shared preferences in
// data/shared_prefs/NAME.xml of the device folder (Android's own XML form), the package manager (version from
// the app's assembly, every permission granted) and the app's assets (the folder Assets beside the app).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.Content.PM;
using Android.OS;
using AndroidStub;

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 0x1,
        GrantWriteUriPermission = 0x2,
        GrantPersistableUriPermission = 0x40,
        NoHistory = 0x40000000,
        NewTask = 0x10000000,
        ReorderToFront = 0x20000,
    }

    public enum FileCreationMode
    {
        Private = 0,
    }

    public enum TrimMemory
    {
        RunningModerate = 5,
        RunningLow = 10,
        RunningCritical = 15,
        UiHidden = 20,
        Background = 40,
        Moderate = 60,
        Complete = 80,
    }

    public class Context : Java.Lang.Object
    {
        public const string ActivityService = "activity";
        public const string LocationService = "location";
        public const string NotificationService = "notification";
        public const string PowerService = "power";
        public const string WifiService = "wifi";
        public const string ShortcutService = "shortcut";

        public Context ApplicationContext => Phone.App;
        public Android.Content.Res.AssetManager Assets => new Android.Content.Res.AssetManager();
        public Java.IO.File CacheDir => new Java.IO.File(Phone.CacheDir);
        public ContentResolver ContentResolver => new ContentResolver();
        public PackageManager PackageManager => new PackageManager();
        public string PackageName => Phone.PackageName;

        public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode)
        {
            return new SharedPreferences(Path.Combine(Phone.PrefsDir, name + ".xml"));
        }

        public Java.Lang.Object GetSystemService(string name)
        {
            switch (name)
            {
                case ActivityService:
                    return new ActivityManager();
                case LocationService:
                    return new Android.Locations.LocationManager();
                case NotificationService:
                    return new NotificationManager();
                case PowerService:
                    return new PowerManager();
                case WifiService:
                    return new Android.Net.Wifi.WifiManager();
                case ShortcutService:
                    return new ShortcutManager();
                default:
                    // Any other name gives null in this stub, while Android returns a manager for
                    // each system service it knows, such as the connectivity service.
                    return null;
            }
        }

        /// <summary>
        /// Empty in this stub, unlike Android, which lets toPackage open the URI with the access
        /// given in modeFlags.
        /// </summary>
        public void GrantUriPermission(string toPackage, Android.Net.Uri uri, ActivityFlags modeFlags)
        {
        }

        public Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            Phone.RegisterReceiver(receiver, filter, this, false);
            // Always null in this stub, unlike Android, which returns the current sticky broadcast
            // matching the filter, if there is one.
            return null;
        }

        public void UnregisterReceiver(BroadcastReceiver receiver)
        {
            Phone.UnregisterReceiver(receiver, false);
        }

        public void SendBroadcast(Intent intent)
        {
            Phone.SendBroadcast(intent, false);
        }

        public virtual void StartActivity(Intent intent)
        {
            Phone.StartActivity(intent, null, -1);
        }

        /// <summary>
        /// options is ignored here, unlike Android, which applies the launch options it holds.
        /// </summary>
        public void StartActivity(Intent intent, Bundle options)
        {
            StartActivity(intent);
        }

        public void StartActivity(Type type)
        {
            StartActivity(new Intent(this, type));
        }

        public ComponentName StartService(Intent service)
        {
            return Phone.StartService(service);
        }

        public ComponentName StartForegroundService(Intent service)
        {
            // Same as StartService in this stub, while Android also expects the service to call
            // StartForeground within a few seconds and fails the app if it does not.
            return Phone.StartService(service);
        }

        public bool StopService(Intent name)
        {
            return Phone.StopService(name);
        }
    }

    public class Intent : Java.Lang.Object, IParcelable
    {
        public const string ActionBootCompleted = "android.intent.action.BOOT_COMPLETED";
        public const string ActionLockedBootCompleted = "android.intent.action.LOCKED_BOOT_COMPLETED";
        public const string ActionCreateDocument = "android.intent.action.CREATE_DOCUMENT";
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionOpenDocument = "android.intent.action.OPEN_DOCUMENT";
        public const string ActionOpenDocumentTree = "android.intent.action.OPEN_DOCUMENT_TREE";
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string CategoryHome = "android.intent.category.HOME";
        public const string CategoryLauncher = "android.intent.category.LAUNCHER";
        public const string ExtraAllowMultiple = "android.intent.extra.ALLOW_MULTIPLE";
        public const string ExtraIntent = "android.intent.extra.INTENT";
        public const string ExtraTitle = "android.intent.extra.TITLE";

        internal System.Type mComponent;
        Bundle mExtras;
        List<string> mCategories;

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(Context packageContext, System.Type type)
        {
            mComponent = type;
        }

        public string Action { get; set; }
        public Android.Net.Uri Data { get; set; }
        public string Type { get; private set; }
        public ActivityFlags Flags { get; set; }
        public ClipData ClipData { get; set; }
        public ICollection<string> Categories => mCategories;
        public Bundle Extras => mExtras == null ? null : new Bundle(mExtras);

        public static Intent CreateChooser(Intent target, string title)
        {
            var vChooser = new Intent(ActionChooser);
            vChooser.PutExtra(ExtraIntent, target);
            vChooser.PutExtra(ExtraTitle, title);
            return vChooser;
        }

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        public Intent AddCategory(string category)
        {
            (mCategories ??= new List<string>()).Add(category);
            return this;
        }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent SetFlags(ActivityFlags flags)
        {
            Flags = flags;
            return this;
        }

        public Intent SetData(Android.Net.Uri data)
        {
            Data = data;
            Type = null;
            return this;
        }

        public Intent SetType(string type)
        {
            Type = type;
            Data = null;
            return this;
        }

        public Intent SetDataAndType(Android.Net.Uri data, string type)
        {
            Data = data;
            Type = type;
            return this;
        }

        Intent Put(string pName, object pValue)
        {
            (mExtras ??= new Bundle()).mValues[pName] = pValue;
            return this;
        }

        public Intent PutExtra(string name, string value)
        {
            return Put(name, value);
        }

        public Intent PutExtra(string name, bool value)
        {
            return Put(name, value);
        }

        public Intent PutExtra(string name, Bundle value)
        {
            return Put(name, value);
        }

        public Intent PutExtra(string name, IParcelable value)
        {
            return Put(name, value);
        }

        public void RemoveExtra(string name)
        {
            mExtras?.mValues.Remove(name);
        }

        public string GetStringExtra(string name)
        {
            return mExtras?.GetString(name);
        }

        /// <summary>A boolean extra; one given as text ("true") by a driver counts too.</summary>
        public bool GetBooleanExtra(string name, bool defaultValue)
        {
            object vValue = mExtras?.Get(name);
            // Unlike Android, which gives defaultValue when the extra is a string, any string that
            // bool.TryParse reads is accepted here, in any case: "True" gives true, while "yes"
            // gives defaultValue.
            return vValue is bool b ? b : vValue is string s && bool.TryParse(s, out b) ? b : defaultValue;
        }

        public Java.Lang.Object GetParcelableExtra(string name)
        {
            return mExtras?.GetParcelable(name);
        }

        /// <summary>The app's activity that would take this intent, or null (it would go to another app).</summary>
        public ComponentName ResolveActivity(PackageManager pm)
        {
            System.Type vType = Phone.ResolveActivity(this);
            return vType == null ? null : new ComponentName(Phone.PackageName, Phone.ClassName(vType));
        }

        public override string ToString()
        {
            var vParts = new List<string>();
            if (Action != null)
            {
                vParts.Add($"act={Action}");
            }
            if (mCategories != null)
            {
                vParts.Add($"cat=[{string.Join(",", mCategories)}]");
            }
            if (Data != null)
            {
                vParts.Add($"dat={Data}");
            }
            if (Type != null)
            {
                vParts.Add($"typ={Type}");
            }
            if (Flags != 0)
            {
                vParts.Add($"flg=0x{(int)Flags:x}");
            }
            if (mComponent != null)
            {
                vParts.Add($"cmp={Phone.PackageName}/{Phone.ClassName(mComponent)}");
            }
            if (mExtras != null)
            {
                vParts.Add($"extras={mExtras}");
            }
            return "Intent { " + string.Join(" ", vParts) + " }";
        }
    }

    public class IntentFilter : Java.Lang.Object
    {
        public IntentFilter(string action)
        {
            Actions.Add(action);
        }

        internal List<string> Actions { get; } = new List<string>();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool DirectBootAware { get; set; }
        public bool Enabled { get; set; }
        public bool Exported { get; set; }
        public string Name { get; set; }
        public string Process { get; set; }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public Result ResultCode { get; set; }

        public abstract void OnReceive(Context context, Intent intent);
    }

    public class ComponentName : Java.Lang.Object, IParcelable
    {
        public ComponentName(string pkg, string cls)
        {
            PackageName = pkg;
            ClassName = cls;
        }

        public string PackageName { get; }
        public string ClassName { get; }

        public override string ToString()
        {
            return $"{PackageName}/{ClassName}";
        }
    }

    public class ClipData : Java.Lang.Object, IParcelable
    {
        readonly List<Item> mItems;

        internal ClipData(IEnumerable<Android.Net.Uri> pUris)
        {
            mItems = pUris.Select(u => new Item(u)).ToList();
        }

        public int ItemCount => mItems.Count;

        public Item GetItemAt(int index)
        {
            return mItems[index];
        }

        public class Item : Java.Lang.Object
        {
            internal Item(Android.Net.Uri pUri)
            {
                Uri = pUri;
            }

            public Android.Net.Uri Uri { get; }
        }
    }

    public class ContentValues : Java.Lang.Object
    {
        internal readonly Dictionary<string, object> mValues = new Dictionary<string, object>();

        public void Put(string key, double value)
        {
            mValues[key] = value;
        }
    }

    public interface ISharedPreferences
    {
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor Clear();

        bool Commit();

        ISharedPreferencesEditor PutString(string key, string value);
    }

    /// <summary>A preferences file: &lt;map&gt;&lt;string name="key"&gt;value&lt;/string&gt;...&lt;/map&gt;.</summary>
    sealed class SharedPreferences : Java.Lang.Object, ISharedPreferences
    {
        static readonly object sLock = new object();
        readonly string mFile;

        public SharedPreferences(string pFile)
        {
            mFile = pFile;
        }

        public ISharedPreferencesEditor Edit()
        {
            return new Editor(this);
        }

        sealed class Editor : Java.Lang.Object, ISharedPreferencesEditor
        {
            readonly SharedPreferences mOwner;
            readonly Dictionary<string, string> mPuts = new Dictionary<string, string>();
            bool mClear;

            public Editor(SharedPreferences pOwner)
            {
                mOwner = pOwner;
            }

            public ISharedPreferencesEditor Clear()
            {
                mClear = true;
                return this;
            }

            public ISharedPreferencesEditor PutString(string key, string value)
            {
                mPuts[key] = value;
                return this;
            }

            public bool Commit()
            {
                lock (sLock)
                {
                    XDocument vDoc = File.Exists(mOwner.mFile) ? XDocument.Load(mOwner.mFile) : new XDocument(new XElement("map"));
                    if (mClear)
                    {
                        vDoc.Root.RemoveNodes();
                    }
                    foreach (var vPut in mPuts)
                    {
                        vDoc.Root.Elements().Where(e => (string)e.Attribute("name") == vPut.Key).Remove();
                        vDoc.Root.Add(new XElement("string", new XAttribute("name", vPut.Key), vPut.Value));
                    }
                    vDoc.Save(mOwner.mFile);
                }
                // Always true here, because a failed load or save throws instead, unlike Android,
                // whose Commit gives false when the write fails.
                return true;
            }
        }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenSize = 0x400,
    }

    [Flags]
    public enum PackageInfoFlags
    {
        MetaData = 0x80,
    }

    public enum Permission
    {
        Denied = -1,
        Granted = 0,
    }

    public class PackageInfo : Java.Lang.Object
    {
        public int VersionCode { get; internal set; }
        public string VersionName { get; internal set; }
    }

    /// <summary>
    /// The launcher's dynamic shortcuts: published ones are printed.
    /// </summary>
    public class ShortcutManager : Java.Lang.Object
    {
        public bool SetDynamicShortcuts(IList<ShortcutInfo> shortcutInfoList)
        {
            foreach (var vInfo in shortcutInfoList)
            {
                AndroidStub.Host.Print(string.Format("Shortcut {0}: {1} -> {2}", vInfo.Id, vInfo.ShortLabel, vInfo.Intent?.Data));
            }
            return true;
        }
    }

    public class ShortcutInfo : Java.Lang.Object
    {
        public string Id { get; private set; }
        public string ShortLabel { get; private set; }
        public Intent Intent { get; private set; }

        public class Builder : Java.Lang.Object
        {
            readonly ShortcutInfo mInfo = new ShortcutInfo();

            public Builder(Context context, string id)
            {
                mInfo.Id = id;
            }

            public Builder SetShortLabel(string shortLabel)
            {
                mInfo.ShortLabel = shortLabel;
                return this;
            }

            public Builder SetIntent(Intent intent)
            {
                mInfo.Intent = intent;
                return this;
            }

            public ShortcutInfo Build()
            {
                return mInfo;
            }
        }
    }

    public class PackageManager : Java.Lang.Object
    {
        public Permission CheckPermission(string permName, string packageName)
        {
            // Every permission is granted in this stub, unlike Android, which gives Denied for a
            // permission the package does not hold.
            return Permission.Granted;
        }

        /// <summary>
        /// The app's version: its assembly's informational version as the name, and
        /// major * 10000 + minor * 100 + build of its version as the code.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            Assembly vApp = Phone.AppTypes.FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true)?.Assembly;
            // Unlike Android, any other package name throws, even the name of an installed app,
            // and flags is ignored.
            if (packageName != Phone.PackageName || vApp == null)
            {
                throw new NameNotFoundException(packageName);
            }
            // Android reads both values from the manifest, but this stub takes them from the
            // launcher activity's assembly: version 1.2.3 gives code 10203, and the informational
            // version "1.2.3+abc" gives the name "1.2.3".
            Version vVersion = vApp.GetName().Version;
            string vName = vApp.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0];
            return new PackageInfo
            {
                VersionName = vName ?? vVersion.ToString(3),
                VersionCode = vVersion.Major * 10000 + vVersion.Minor * 100 + vVersion.Build,
            };
        }

        public class NameNotFoundException : Java.Lang.Exception
        {
            public NameNotFoundException(string name) : base(name)
            {
            }
        }
    }
}

namespace Android.Content.Res
{
    public class AssetManager : Java.Lang.Object
    {
        public Stream Open(string fileName)
        {
            string vPath = Path.Combine(AppContext.BaseDirectory, "Assets", fileName);
            if (!File.Exists(vPath))
            {
                throw new Java.IO.FileNotFoundException(fileName);
            }
            return File.OpenRead(vPath);
        }
    }
}
