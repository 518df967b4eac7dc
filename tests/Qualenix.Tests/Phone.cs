using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AndroidStub;
using Xamarin.Forms;

namespace Qualenix.Tests
{
    /// <summary>
    /// The app on the stand-in's phone, started as stubs/Launcher starts it, with what a test needs to
    /// drive its real pages. One per test (the phone is one per process); Dispose shuts it down and
    /// removes its device folder.
    /// </summary>
    public sealed class Phone : IDisposable
    {
        public string Device { get; }

        Phone(string pDevice)
        {
            Device = pDevice;
        }

        /// <summary>
        /// Boots a new device folder (pPrepare may fill it first: wifi.txt, sdcard files...) and waits for MainPage;
        /// without the launcher (as for a boot broadcast or an intent from another app) no activity starts.
        /// </summary>
        public static async Task<Phone> Start(Action<string> pPrepare = null, bool pLauncher = true)
        {
            var vPhone = new Phone(Path.Combine(Path.GetTempPath(), "qualenix-" + Guid.NewGuid().ToString("N")));
            Stored()(vPhone.Device);
            pPrepare?.Invoke(vPhone.Device);
            await vPhone.Boot(pLauncher);
            return vPhone;
        }

        /// <summary>
        /// Stored settings, as the app keeps them (Application.Properties in the device folder). A test phone
        /// lets connections in without asking unless its test chooses another authentication.
        /// </summary>
        public static Action<string> Stored(params (string Key, object Value)[] pValues) => pDevice =>
        {
            string vFile = Path.Combine(pDevice, "data", "files", "PropertyStore.forms");
            Directory.CreateDirectory(Path.GetDirectoryName(vFile));
            var vValues = new Dictionary<string, object> { ["AuthenticationType"] = (int)Models.AuthenticationType.Anonymous };
            foreach (var vValue in pValues)
            {
                vValues[vValue.Key] = vValue.Value;
            }
            using (var vStream = File.Create(vFile))
            {
                new System.Runtime.Serialization.DataContractSerializer(typeof(Dictionary<string, object>)).WriteObject(vStream, vValues);
            }
        };

        /// <summary>
        /// Starts the app again on the same device folder, after Shutdown.
        /// </summary>
        public async Task Boot(bool pLauncher = true)
        {
            Host.Boot(Device, pLauncher);
            if (pLauncher)
            {
                await WaitFor(() => MainPage);
            }
        }

        public MainPage MainPage => (Application.Current?.MainPage as NavigationPage)?.RootPage as MainPage;

        public Page CurrentPage => Host.CurrentPage;

        public Task Ui(Action pAction) => Host.RunOnUiThread(pAction);

        public Task<T> Ui<T>(Func<T> pFunc) => Host.RunOnUiThread(pFunc);

        public Task Ui(Func<Task> pFunc) => Host.RunOnUiThread(pFunc);

        /// <summary>
        /// Evaluates pFunc on the UI thread until it gives a value other than null or false.
        /// </summary>
        public async Task<T> WaitFor<T>(Func<T> pFunc, int pTimeoutMs = 15000)
        {
            var vWatch = Stopwatch.StartNew();
            while (true)
            {
                T vValue = await Ui(pFunc);
                if (vValue != null && !(vValue is bool vBool && !vBool))
                {
                    return vValue;
                }
                if (vWatch.ElapsedMilliseconds > pTimeoutMs)
                {
                    throw new TimeoutException("Waited in vain; last lines:\n" + string.Join("\n", Host.Lines.Reverse().Take(15).Reverse()));
                }
                await Task.Delay(100);
            }
        }

        /// <summary>
        /// Waits for a page of type T on top of the navigation (or as the current tab) and gives it.
        /// </summary>
        public Task<T> WaitForPage<T>() where T : Page => WaitFor(() => CurrentPage as T);

        /// <summary>
        /// An element and all that lies under it (a table's cells too, templated children too), on the UI thread.
        /// </summary>
        public static IEnumerable<Element> Tree(Element pRoot)
        {
            yield return pRoot;
            var vChildren = pRoot is TableView vTable ? vTable.Root.SelectMany(a => a).Cast<Element>() : ((IElementController)pRoot).LogicalChildren.ToList();
            foreach (var vOne in vChildren.SelectMany(Tree))
                yield return vOne;
        }

        public Task Click(Button pButton) => Ui(() => pButton.SendClicked());

        public Task Click(MenuItem pItem) => Ui(() => ((IMenuItemController)pItem).Activate());

        /// <summary>
        /// Runs a program of this machine (smbclient...) and gives its exit code and output.
        /// </summary>
        public static async Task<(int Code, string Output)> Run(string pFile, params string[] pArgs)
        {
            var vInfo = new ProcessStartInfo(pFile) { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var vArg in pArgs)
            {
                vInfo.ArgumentList.Add(vArg);
            }
            using (var vProcess = Process.Start(vInfo))
            {
                var vOut = vProcess.StandardOutput.ReadToEndAsync();
                var vErr = vProcess.StandardError.ReadToEndAsync();
                await vProcess.WaitForExitAsync();
                return (vProcess.ExitCode, await vOut + await vErr);
            }
        }

        /// <summary>
        /// Shuts the phone down. The process outlives it here, so the client tab is closed first, as a
        /// popped page is: its view model leaves MessagingCenter and the next boot's alone gets the messages.
        /// </summary>
        public void Shutdown()
        {
            if (Android.OS.Looper.MainLooper != null)
            {
                Ui(() => (MainPage?.Children[1] as Controls.MyContentPage)?.CallOnPageClosed()).Wait();
                // A server left running is stopped as its user would stop it: this process, unlike a
                // phone's, lives on after Shutdown, and so would the server and its ports.
                Ui(() =>
                {
                    if (MainPage?.Children[0] is SMBPage vPage && vPage.IsServerStarted)
                        vPage.FindByName<Button>("btnStop").SendClicked();
                    else
                        SMBAppService.Current?.StopServer();
                }).Wait();
                WaitFor(() => SMBAppService.Current == null && !(MainPage?.Children[0] is SMBPage vPage && vPage.IsServerStarted)).Wait();
            }
            Host.Shutdown();
        }

        public void Dispose()
        {
            Shutdown();
            try
            {
                Directory.Delete(Device, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
