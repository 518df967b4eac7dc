// Stand-in for the part of Xamarin.Forms.Platform.Android that runs Xamarin.Forms (what its Forms.Init,
// FormsAppCompatActivity and Platform do), with no screen:
// - Forms.Init sets Device.PlatformServices (the main looper as UI thread, timers, a ticker for animations,
//   named sizes, HTTP streams, the app's files as isolated storage), registers the system resources and a
//   deserializer that keeps Application.Properties in data/files/PropertyStore.forms (a DataContract
//   dictionary), and answers alerts, action sheets and prompts: each is printed as one line and takes its
//   answer from the driver's queue (Host.EnqueueAnswer; an empty queue gives the cancel answer).
// - FormsAppCompatActivity.LoadApplication makes the app current; start, resume and sleep follow the
//   activity's start and stop.
// - The shown page (modal on top, else the main page, down through navigation, tabbed, carousel and flyout
//   pages) is tracked as a platform would: its pages are marked platform-enabled and get Appearing and
//   Disappearing, and Host.PageChanged is raised when it changes. Before a page first appears, each view and
//   cell on it gets the renderer the app exported for its type (Registrar, filled by Forms.Init from the
//   ExportRenderer and ExportCell attributes), as do views and cells added to it later.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using AndroidStub;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;
using AActivity = Android.App.Activity;
using AContext = Android.Content.Context;
using AIntent = Android.Content.Intent;
using Bundle = Android.OS.Bundle;
using Looper = Android.OS.Looper;

namespace Xamarin.Forms
{
    public static class Forms
    {
        static readonly object sSubscriber = new object();

        public static bool IsInitialized { get; private set; }

        public static AContext Context { get; private set; }

        public static void Init(AContext activity, Bundle bundle)
        {
            Context = activity;
            // The idiom is always Phone here, whereas Xamarin.Forms picks Tablet on screens whose
            // smallest width is 600 dp or more.
            Device.SetIdiom(TargetIdiom.Phone);
            Device.PlatformServices = new AndroidPlatformServices(Looper.MainLooper);
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute), typeof(ExportCellAttribute) });
            DependencyService.RegisterSingleton<ISystemResourcesProvider>(new SystemResourcesProvider());
            DependencyService.RegisterSingleton<IDeserializer>(new PropertiesDeserializer());
            MessagingCenter.Unsubscribe<Page, AlertArguments>(sSubscriber, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(sSubscriber, Page.ActionSheetSignalName);
            MessagingCenter.Unsubscribe<Page, PromptArguments>(sSubscriber, Page.PromptSignalName);
            MessagingCenter.Subscribe<Page, AlertArguments>(sSubscriber, Page.AlertSignalName, (page, args) =>
            {
                string vAnswer = Answer($"Alert: {args.Title} | {args.Message} | {args.Accept} | {args.Cancel}", args.Cancel);
                Device.BeginInvokeOnMainThread(() => args.SetResult(args.Accept != null && vAnswer == args.Accept));
            });
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(sSubscriber, Page.ActionSheetSignalName, (page, args) =>
            {
                string vAnswer = Answer($"ActionSheet: {args.Title} | {string.Join(", ", args.Buttons ?? new string[0])} | {args.Destruction} | {args.Cancel}", args.Cancel);
                Device.BeginInvokeOnMainThread(() => args.SetResult(vAnswer));
            });
            MessagingCenter.Subscribe<Page, PromptArguments>(sSubscriber, Page.PromptSignalName, (page, args) =>
            {
                string vAnswer = Answer($"Prompt: {args.Title} | {args.Message} | {args.InitialValue} | {args.Accept} | {args.Cancel}", null);
                Device.BeginInvokeOnMainThread(() => args.SetResult(vAnswer));
            });
            IsInitialized = true;
        }

        /// <summary>Prints the dialog with the answer it gets: the next queued one, else the cancel answer.</summary>
        static string Answer(string pDialog, string pCancel)
        {
            string vAnswer = pCancel;
            lock (Phone.Answers)
            {
                if (Phone.Answers.Count > 0)
                {
                    vAnswer = Phone.Answers.Dequeue();
                }
            }
            Host.Print($"{pDialog} -> {vAnswer}");
            return vAnswer;
        }

        internal static void Shutdown()
        {
            MessagingCenter.Unsubscribe<Page, AlertArguments>(sSubscriber, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(sSubscriber, Page.ActionSheetSignalName);
            MessagingCenter.Unsubscribe<Page, PromptArguments>(sSubscriber, Page.PromptSignalName);
            // The app's process ends here on a phone, and every subscription of its pages and view models with it.
            typeof(MessagingCenter).GetMethod("ClearSubscribers", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, null);
            // So does its animation ticker, which runs on the UI thread that ends here: the next start makes its own.
            typeof(Ticker).GetProperty("Default").GetSetMethod(true).Invoke(null, new object[] { null });
            FormsPlatform.Detach();
            Application.Current = null;
            Context = null;
            IsInitialized = false;
        }

        sealed class SystemResourcesProvider : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources()
            {
                // The dictionary is empty here, so the Device.Styles keys find nothing, unlike
                // Xamarin.Forms, which fills them with Android's text styles.
                return new ResourceDictionary();
            }
        }

        sealed class PropertiesDeserializer : IDeserializer
        {
            static string FilePath => Path.Combine(Phone.FilesDir, "PropertyStore.forms");

            public Task<IDictionary<string, object>> DeserializePropertiesAsync()
            {
                if (!File.Exists(FilePath))
                {
                    return Task.FromResult<IDictionary<string, object>>(null);
                }
                using (FileStream vStream = File.OpenRead(FilePath))
                {
                    var vSerializer = new DataContractSerializer(typeof(Dictionary<string, object>));
                    return Task.FromResult((IDictionary<string, object>)vSerializer.ReadObject(vStream));
                }
            }

            public Task SerializePropertiesAsync(IDictionary<string, object> properties)
            {
                if (!IsInitialized)
                {
                    // Shut down, like a dead process: what the app still runs (a ProcessExit handler, a late
                    // task, with no Application left) writes nothing more.
                    return Task.CompletedTask;
                }
                string vTemp = FilePath + ".tmp";
                using (FileStream vStream = File.Create(vTemp))
                {
                    new DataContractSerializer(typeof(Dictionary<string, object>)).WriteObject(vStream, new Dictionary<string, object>(properties));
                }
                File.Move(vTemp, FilePath, true);
                return Task.CompletedTask;
            }
        }

        sealed class AndroidPlatformServices : IPlatformServices
        {
            static readonly HashSet<Timer> sTimers = new HashSet<Timer>();
            readonly Looper mLooper;

            public AndroidPlatformServices(Looper pLooper)
            {
                mLooper = pLooper;
            }

            public bool IsInvokeRequired => !mLooper.IsCurrentThread;

            /// <summary>
            /// The theme is always Light here, while Xamarin.Forms reads Dark or Light from the
            /// system's night mode.
            /// </summary>
            public OSAppTheme RequestedTheme => OSAppTheme.Light;

            public string RuntimePlatform => Device.Android;

            public void BeginInvokeOnMainThread(Action action)
            {
                mLooper.Post(action);
            }

            public Ticker CreateTicker()
            {
                return new LooperTicker(mLooper);
            }

            public Assembly[] GetAssemblies()
            {
                return AppDomain.CurrentDomain.GetAssemblies();
            }

            public string GetHash(string input)
            {
                return GetMD5Hash(input);
            }

            public string GetMD5Hash(string input)
            {
                return Convert.ToHexString(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
            }

            /// <summary>Android's sizes in sp.</summary>
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
            {
                switch (size)
                {
                    case NamedSize.Micro:
                        return 10;
                    case NamedSize.Medium:
                        return 17;
                    case NamedSize.Large:
                        return 22;
                    case NamedSize.Body:
                    case NamedSize.Subtitle:
                        return 16;
                    case NamedSize.Caption:
                        return 12;
                    case NamedSize.Header:
                        return 96;
                    case NamedSize.Title:
                        return 24;
                    default:
                        return 14;
                }
            }

            public Color GetNamedColor(string name)
            {
                return Color.Default;
            }

            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
            {
                return new HttpClient().GetStreamAsync(uri, cancellationToken);
            }

            public IIsolatedStorageFile GetUserStoreForApplication()
            {
                return new FilesStore();
            }

            /// <summary>As on Android: a VIEW intent for the URI, which another app takes.</summary>
            public void OpenUriAction(Uri uri)
            {
                var vIntent = new AIntent(AIntent.ActionView);
                vIntent.SetData(global::Android.Net.Uri.Parse(uri.ToString()));
                vIntent.SetFlags(global::Android.Content.ActivityFlags.NewTask);
                Context.StartActivity(vIntent);
            }

            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                Timer vTimer = null;
                vTimer = new Timer(_ => mLooper.Post(() =>
                {
                    if (callback())
                    {
                        vTimer.Change(interval, Timeout.InfiniteTimeSpan);
                    }
                    else
                    {
                        lock (sTimers)
                        {
                            sTimers.Remove(vTimer);
                        }
                        vTimer.Dispose();
                    }
                }));
                lock (sTimers)
                {
                    sTimers.Add(vTimer);
                }
                vTimer.Change(interval, Timeout.InfiniteTimeSpan);
            }

            public void QuitApplication()
            {
                (Host.CurrentActivity as AActivity)?.Finish();
            }

            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
            {
                // This always gives an empty SizeRequest, where Xamarin.Forms measures the view's
                // native renderer.
                return new SizeRequest();
            }
        }

        sealed class LooperTicker : Ticker
        {
            readonly Looper mLooper;
            Timer mTimer;

            public LooperTicker(Looper pLooper)
            {
                mLooper = pLooper;
            }

            protected override void EnableTimer()
            {
                mTimer = new Timer(_ => mLooper.Post(() => SendSignals(-1)), null, 16, 16);
            }

            protected override void DisableTimer()
            {
                mTimer?.Dispose();
                mTimer = null;
            }
        }

        /// <summary>Isolated storage: the app's files folder.</summary>
        sealed class FilesStore : IIsolatedStorageFile
        {
            static string Full(string pPath)
            {
                return Path.Combine(Phone.FilesDir, pPath);
            }

            public Task CreateDirectoryAsync(string path)
            {
                Directory.CreateDirectory(Full(path));
                return Task.CompletedTask;
            }

            public Task<bool> GetDirectoryExistsAsync(string path)
            {
                return Task.FromResult(Directory.Exists(Full(path)));
            }

            public Task<bool> GetFileExistsAsync(string path)
            {
                return Task.FromResult(File.Exists(Full(path)));
            }

            public Task<DateTimeOffset> GetLastWriteTimeAsync(string path)
            {
                return Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));
            }

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access)
            {
                return Task.FromResult<Stream>(new FileStream(Full(path), mode, access));
            }

            public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share)
            {
                return Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
            }
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : AActivity
    {
        Application mApplication;
        bool mStartSent;

        public static int TabLayoutResource { get; set; }
        public static int ToolbarResource { get; set; }

        protected void LoadApplication(Application application)
        {
            // A null application is not rejected here, unlike Xamarin.Forms, which throws
            // ArgumentNullException; with nothing attached yet, it only makes Current null.
            mApplication = application;
            Xamarin.Forms.Application.Current = application;
            FormsPlatform.Attach(application);
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (mApplication == null)
            {
                return;
            }
            if (!mStartSent)
            {
                mStartSent = true;
                mApplication.SendStart();
            }
            else
            {
                mApplication.SendResume();
            }
        }

        protected override void OnStop()
        {
            base.OnStop();
            mApplication?.SendSleep();
        }
    }

    static class FormsPlatform
    {
        static Application sApplication;
        static List<Page> sShown = new List<Page>();
        static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Element, object> sRenderers = new System.Runtime.CompilerServices.ConditionalWeakTable<Element, object>();

        internal static Page CurrentPage => sShown.LastOrDefault();

        internal static void Attach(Application pApplication)
        {
            if (sApplication != pApplication)
            {
                Detach();
                sApplication = pApplication;
                pApplication.PropertyChanged += OnPropertyChanged;
                pApplication.ModalPushed += OnModal;
                pApplication.ModalPopped += OnModal;
            }
            Refresh();
        }

        internal static void Detach()
        {
            if (sApplication != null)
            {
                sApplication.PropertyChanged -= OnPropertyChanged;
                sApplication.ModalPushed -= OnModal;
                sApplication.ModalPopped -= OnModal;
            }
            foreach (Page vPage in sShown)
            {
                vPage.PropertyChanged -= OnPropertyChanged;
            }
            sShown = new List<Page>();
            sApplication = null;
        }

        static void OnModal(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(Refresh);
        }

        static void OnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Application.MainPage) || e.PropertyName == nameof(NavigationPage.CurrentPage)
                || e.PropertyName == nameof(FlyoutPage.Detail))
            {
                Device.BeginInvokeOnMainThread(Refresh);
            }
        }

        static Page Inner(Page pPage)
        {
            switch (pPage)
            {
                case FlyoutPage vFlyout:
                    return vFlyout.Detail;
                case IPageContainer<Page> vContainer:
                    return vContainer.CurrentPage;
                default:
                    return null;
            }
        }

        static Page PageOf(Element pElement) => pElement as Page ?? PageOf(pElement.Parent);

        /// <summary>
        /// Gives each view and cell on pPage under pElement, once, the renderer the app exported for its type (none:
        /// nothing draws it). Views added to the page later, and the cells a table section or a list gets later, get
        /// theirs when they come; the pages under pPage get theirs when they show.
        /// </summary>
        static void Render(Page pPage, Element pElement)
        {
            if (!sRenderers.TryGetValue(pElement, out _))
            {
                object vRenderer = pElement is Cell ? Registrar.Registered.GetHandlerForObject<CellRenderer>(pElement)
                    : Registrar.Registered.GetHandlerForObject<IVisualElementRenderer>(pElement, Forms.Context);
                sRenderers.Add(pElement, vRenderer);
                (vRenderer as IVisualElementRenderer)?.SetElement((VisualElement)pElement);
                (vRenderer as CellRenderer)?.GetCell((Cell)pElement, null, null, Forms.Context);
                if (pElement == pPage)
                {
                    pPage.DescendantAdded += (s, e) => { if (PageOf(e.Element) == pPage) Render(pPage, e.Element); };
                }
                foreach (var vCells in pElement is TableView vTable ? vTable.Root.Cast<INotifyCollectionChanged>()
                    : pElement is ListView vList ? new[] { vList.TemplatedItems } : Enumerable.Empty<INotifyCollectionChanged>())
                {
                    vCells.CollectionChanged += (s, e) =>
                    {
                        // Only what was added (all again after a reset): a list filled row by row is walked once.
                        foreach (Element vAdded in e.NewItems?.OfType<Element>() ?? (e.Action == NotifyCollectionChangedAction.Reset ? new[] { pElement } : new Element[0]))
                        {
                            Render(pPage, vAdded);
                        }
                    };
                }
            }
            var vChildren = pElement is TableView vTableView ? vTableView.Root.SelectMany(a => a)
                : pElement is ListView vListView ? vListView.TemplatedItems.Concat(((IElementController)pElement).LogicalChildren)
                : ((IElementController)pElement).LogicalChildren;
            foreach (Element vChild in vChildren.Where(a => !(a is Page)).ToList())
            {
                Render(pPage, vChild);
            }
        }

        static void Refresh()
        {
            if (sApplication == null)
            {
                return;
            }
            var vChain = new List<Page>();
            for (Page vPage = sApplication.NavigationProxy.ModalStack.LastOrDefault() ?? sApplication.MainPage; vPage != null; vPage = Inner(vPage))
            {
                vChain.Add(vPage);
            }
            Page vOldLeaf = CurrentPage;
            foreach (Page vGone in sShown.Except(vChain).Reverse())
            {
                vGone.PropertyChanged -= OnPropertyChanged;
                ((IPageController)vGone).SendDisappearing();
            }
            List<Page> vNew = vChain.Except(sShown).ToList();
            sShown = vChain;
            foreach (Page vPage in vNew)
            {
                vPage.IsPlatformEnabled = true;
                vPage.PropertyChanged += OnPropertyChanged;
                Render(vPage, vPage);
            }
            foreach (Page vPage in vNew)
            {
                ((IPageController)vPage).SendAppearing();
            }
            if (CurrentPage != vOldLeaf)
            {
                Host.OnPageChanged(CurrentPage);
            }
        }
    }
}
