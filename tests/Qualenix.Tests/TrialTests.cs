/*
 * Tests the trial through the phone harness: the purchase panel on the server tab, buying,
 * restoring from Settings, and the resync that runs at launch. Some tests seed the device folder
 * before start, with a store price file or the zero-filled big.bin. They start the server through
 * its button and measure download rates, with smbclient and with the app's own SMBClient, to tell
 * the trial's speed from full speed. Paid() keeps the unlock in OwnedProducts until it is
 * disposed. Resync() completes on the log line that closes a purchase resync, so a test creates it
 * before the event it waits for can happen.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AndroidStub;
using Plugin.InAppBilling;
using Qualenix.Controls;
using Qualenix.Services;
using Qualenix.Strings;
using SMBLib.Client;
using Xamarin.Forms;
using Xunit;

namespace Qualenix.Tests
{
    /// <summary>
    /// The trial (issue 13): the purchase panel on the pages, buying the unlock, restoring purchases from
    /// Settings and at launch. The store stand-in answers unpaid; where a test needs the account to own the
    /// unlock, it says so through Paid() (test code alone can).
    /// </summary>
    public class TrialTests
    {
        const string Address = "10.0.2.15";
        /// <summary>
        /// Serves as the file length to write and to check, and as the copy buffer size in
        /// ClientRate.
        /// </summary>
        const int Size = 512 * 1024; // two seconds at the trial's rate

        /// <summary>Rates in KiB/s: at most the trial's (SMBLib's slow rate, 256) with some slack; at the least four times it.</summary>
        const double SlowRate = 256 * 1.1, FullRate = 256 * 4;

        /// <summary>
        /// Looks up the localized text for a key, so assertions compare against the same strings
        /// the app shows.
        /// </summary>
        static string S(string pKey) => LocalizedStrings.Instance[pKey];

        /// <summary>
        /// Searches only host log lines from index pFrom on. Callers read Host.Lines.Count first,
        /// so output from before the action cannot satisfy the check.
        /// </summary>
        static bool Printed(int pFrom, string pText) => Host.Lines.Skip(pFrom).Any(a => a.Contains(pText));

        /// <summary>
        /// Works like Printed, but over the AppCenter events recorded so far.
        /// </summary>
        static bool Tracked(int pFrom, string pText) => Microsoft.AppCenter.AppCenter.Recorded.Skip(pFrom).Any(a => a.Contains(pText));

        [Fact]
        public async Task Panel_ShowsTheTrialAndTheStorePrice_ThenTheAd()
        {
            // Taken before Phone.Start because the ad load line is written while the app starts
            // and shows the panel.
            int vFrom = Host.Lines.Count;
            // The setup callback gets the device folder before launch and writes one store line:
            // product id, price and title, separated by '|'.
            using (var vPhone = await Phone.Start(a => File.WriteAllText(Path.Combine(a, "store.txt"), PurchaseAdsViewModel.INAPP_PRODUCTID + "|2,49 €|Unlock\n")))
            {
                var vPanel = await Panel(vPhone);
                Assert.True(await vPhone.Ui(() => Settings.IsLairt && vPanel.IsVisible));
                Assert.Equal(S("SLOW_SPEED"), await vPhone.Ui(() => vPanel.FindByName<Label>("txtSlowSpeed").Text));
                // The price reaches the button only after the store lookup answers, so this waits
                // for it instead of asserting at once.
                await vPhone.WaitFor(() => vPanel.FindByName<Button>("btnBuy").Text == "2,49 €");

                // The ad's renderer, which the platform gives the shown panel, loads it.
                Assert.Contains(Host.Lines.Skip(vFrom), a => Regex.IsMatch(a, @"AdView \S+: LoadAd"));

                // The panel gives way to the ad after its rotation time.
                await vPhone.WaitFor(() => !vPanel.FindByName<Grid>("gridSubTRIAL").IsVisible && vPanel.FindByName<Grid>("ctlAdMob").IsVisible && vPanel.FindByName<Grid>("ctlAdMob").Opacity == 1, 20000);
            }
        }

        [Fact]
        public async Task Buy_Unpaid_StaysInTrial_AndTheServerStaysSlow()
        {
            // Big seeds the device with the file whose download rate is measured.
            using (var vPhone = await Phone.Start(Big))
            {
                string vPort = await StartServer(vPhone);
                var vPanel = await Panel(vPhone);
                int vFrom = Microsoft.AppCenter.AppCenter.Recorded.Count;
                await vPhone.Click(await vPhone.Ui(() => vPanel.FindByName<Button>("btnBuy")));
                // With nothing owned, the purchase ends in a recorded "Purchase Cancelled" event,
                // and the test waits for that before checking state.
                await vPhone.WaitFor(() => Tracked(vFrom, "Purchase Cancelled"));
                Assert.True(await vPhone.Ui(() => Settings.IsLairt && vPanel.IsVisible && SMBClient.IsLairt));
                // The rate must stay at or under SlowRate, 256 × 1.1 = 281.6 KiB/s. The rate is
                // used as the failure message.
                double vRate = await SmbRate(vPhone, vPort);
                Assert.True(vRate <= SlowRate, vRate.ToString());
            }
        }

        [Fact]
        public async Task Restore_Unpaid_FromSettingsAndAtLaunch_FindsNothing()
        {
            // Created before Phone.Start so its handler is attached before the launch resync
            // writes its closing line. It is awaited only after the restore.
            var vResync = Resync();
            using (var vPhone = await Phone.Start())
            {
                int vFrom = Host.Lines.Count;
                await RestoreFromSettings(vPhone);
                // The printed result line starts with the count of restored purchases, zero here.
                await vPhone.WaitFor(() => Printed(vFrom, S("RESTORE_PURCHASES")) && Printed(vFrom, "0. " + S("RESTORES_PURCHASES_NOT_FOUND_CLICK_BUY")));
                await vResync;
                Assert.True(await vPhone.Ui(() => Settings.IsLairt));
                Assert.True((await Panel(vPhone)).IsVisible);
            }
        }

        [Fact]
        public async Task Buy_Paid_Unlocks_TheRunningServerAndClient()
        {
            var vResync = Resync();
            using (var vPhone = await Phone.Start(Big))
            {
                string vPort = await StartServer(vPhone);
                var vPanel = await Panel(vPhone);
                // The launch resync has finished while nothing is owned, so the unlock that
                // follows comes from the purchase alone.
                await vResync;
                using (Paid())
                {
                    int vFrom = Host.Lines.Count;
                    await vPhone.Click(await vPhone.Ui(() => vPanel.FindByName<Button>("btnBuy")));
                    await vPhone.WaitFor(() => Printed(vFrom, S("THANK_PURCHASE_TITLE")));
                }
                // These checks run after Paid is disposed and OwnedProducts is cleared, so the
                // unlock must last without the owned product.
                await vPhone.WaitFor(() => !vPanel.IsVisible);
                Assert.False(await vPhone.Ui(() => Settings.IsLairt || SMBClient.IsLairt));
                double vRate = await SmbRate(vPhone, vPort);
                // Full speed means at least FullRate, 256 × 4 = 1024 KiB/s, for smbclient here and
                // for the app's own client below.
                Assert.True(vRate >= FullRate, vRate.ToString());
                vRate = await ClientRate(vPort);
                Assert.True(vRate >= FullRate, vRate.ToString());
            }
        }

        [Fact]
        public async Task Restore_Paid_FromSettings_FindsTheUnlock()
        {
            using (var vPhone = await Phone.Start())
            using (Paid())
            {
                int vFrom = Host.Lines.Count;
                await RestoreFromSettings(vPhone);
                // RESTORES_PURCHASES is formatted with the count "1", the single owned product.
                await vPhone.WaitFor(() => Printed(vFrom, string.Format(S("RESTORES_PURCHASES"), "1")));
                Assert.False(await vPhone.Ui(() => Settings.IsLairt));
            }
        }

        [Fact]
        public async Task Resync_Paid_AtLaunch_Unlocks()
        {
            var vResync = Resync();
            // Paid comes before Phone.Start, so the resync at launch already finds the owned
            // unlock.
            using (Paid())
            using (var vPhone = await Phone.Start())
            {
                var vPanel = await Panel(vPhone);
                await vResync;
                await vPhone.WaitFor(() => !Settings.IsLairt && !vPanel.IsVisible);
            }
        }

        // ---- helpers ----

        /// <summary>The account owns the unlock until disposed (the stand-in's switch that test code alone has).</summary>
        static IDisposable Paid()
        {
            // Adds under the same lock that Undo later clears under, so the two never interleave
            // on the shared set.
            lock (CrossInAppBilling.OwnedProducts)
                CrossInAppBilling.OwnedProducts.Add(PurchaseAdsViewModel.INAPP_PRODUCTID);
            return new Undo(() =>
            {
                lock (CrossInAppBilling.OwnedProducts)
                    CrossInAppBilling.OwnedProducts.Clear();
            });
        }

        /// <summary>
        /// Each Dispose call runs the action again; nothing guards against a second call.
        /// </summary>
        sealed class Undo : IDisposable
        {
            readonly Action mAction;
            public Undo(Action pAction) => mAction = pAction;
            public void Dispose() => mAction();
        }

        /// <summary>The end of the next purchase resync the server tab runs after its first appearance.</summary>
        static Task Resync()
        {
            // RunContinuationsAsynchronously keeps the awaiting test from resuming inside the log
            // handler on the writing thread.
            var vDone = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Declared as null first so that the lambda can name itself when it unsubscribes.
            Action<string> vOnLine = null;
            vOnLine = a =>
            {
                if (a.EndsWith("</ResyncPurchase>"))
                {
                    LibUtils.MyDebug.LineWritten -= vOnLine;
                    vDone.TrySetResult(true);
                }
            };
            LibUtils.MyDebug.LineWritten += vOnLine;
            // If no closing line comes within 20 s, the task faults with a TimeoutException and
            // the handler stays attached.
            return vDone.Task.WaitAsync(TimeSpan.FromSeconds(20));
        }

        /// <summary>The purchase panel of the server tab.</summary>
        static async Task<PurchaseAdsView> Panel(Phone pPhone)
        {
            // The server tab is the first SMBPage among the main page's children; the panel is
            // then searched in its element tree.
            var vPage = await pPhone.WaitFor(() => pPhone.MainPage.Children.OfType<SMBPage>().FirstOrDefault());
            return await pPhone.WaitFor(() => Phone.Tree(vPage).OfType<PurchaseAdsView>().FirstOrDefault());
        }

        static async Task RestoreFromSettings(Phone pPhone)
        {
            var vServer = await pPhone.WaitForPage<SMBPage>();
            // Opens Settings through the server tab's toolbar item whose text matches the
            // localized SETTINGS.
            await pPhone.Click(await pPhone.Ui(() => vServer.ToolbarItems.First(a => a.Text == S("SETTINGS"))));
            var vSettings = await pPhone.WaitForPage<SettingsPage>();
            // A tap on its cell, as the table's renderer passes it on.
            await pPhone.Ui(() => ((ITableViewController)Phone.Tree(vSettings).OfType<TableView>().Single()).Model.RowSelected(
                Phone.Tree(vSettings).OfType<AccessoryCell>().First(a => a.Command == ((SettingsViewModel)vSettings.BindingContext).RestorePurchasesCommand)));
        }

        static void Big(string pDevice)
        {
            // Places the file inside the device folder the phone harness is given, under the app's
            // share directory.
            string vPath = Path.Combine(pDevice, "data/files/QualeNix/big.bin");
            Directory.CreateDirectory(Path.GetDirectoryName(vPath));
            // Size zero bytes, 524288, which SmbRate and ClientRate both check again after the
            // transfer.
            File.WriteAllBytes(vPath, new byte[Size]);
        }

        static async Task<string> StartServer(Phone pPhone)
        {
            var vPage = await pPhone.WaitForPage<SMBPage>();
            await pPhone.Click(await pPhone.Ui(() => vPage.FindByName<Button>("btnStart")));
            // Gives null until the service reports it has started, then the port the server's view
            // model uses.
            int? vPort = await pPhone.WaitFor(() => SMBAppService.IsStarted ? SMBAppService.StaticSMBViewModel.CurrentSMBPort : null);
            return vPort.ToString();
        }

        /// <summary>The rate smbclient tells for getting big.bin from the phone's server (KiB/s).</summary>
        static async Task<double> SmbRate(Phone pPhone, string pPort)
        {
            // The download lands in the device folder, where its length can be checked from the
            // test.
            string vGot = Path.Combine(pPhone.Device, "got.bin");
            var vRun = await Phone.Run("smbclient", "//" + Address + "/QualeNix", "-N", "-p", pPort, "-c", "get big.bin " + vGot);
            // smbclient's output becomes the failure message, so a failed get shows why it failed.
            Assert.True(File.Exists(vGot) && new FileInfo(vGot).Length == Size, vRun.Output);
            // Takes the number from "(N KiloBytes/sec)". The invariant culture parses a decimal
            // point regardless of the machine's locale.
            return double.Parse(Regex.Match(vRun.Output, @"\((\d+(\.\d+)?) KiloBytes/sec\)").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>The rate at which the app's own client reads big.bin from the phone's server (KiB/s).</summary>
        static async Task<double> ClientRate(string pPort)
        {
            // Logs in as guest with an empty password on the server's port.
            var vCredential = new SMBCredential(Address, "guest", "", int.Parse(pPort), 137);
            await vCredential.Client.Connect(IPAddress.Parse(Address), null, "TEST", vCredential);
            var vStore = await vCredential.Client.TreeConnectAsync("QualeNix");
            using (var vStream = await vCredential.Client.OpenFileStream(vCredential.Client, true, vStore, true, "big.bin"))
            {
                var vCopy = new MemoryStream();
                var vWatch = Stopwatch.StartNew();
                await vStream.CopyToAsync(vCopy, Size);
                Assert.Equal(Size, vCopy.Length);
                // Converts bytes to KiB per second; for example, 524288 bytes in 0.5 s gives 512 /
                // 0.5 = 1024, exactly FullRate.
                return Size / 1024d / vWatch.Elapsed.TotalSeconds;
            }
        }
    }
}
