using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AndroidStub;
using Qualenix.Droid;
using Qualenix.Models;
using Qualenix.Services;
using Xamarin.Forms;
using Xunit;

namespace Qualenix.Tests
{
    /// <summary>
    /// The ways in that do not go through the launcher icon, delivered as Android or another app delivers
    /// them: shortcuts, boot, Tasker, the task swiped away, the backup service; and what they rest on (root
    /// port redirection, address discovery, analytics, the debug server).
    /// </summary>
    public class EntryPointTests
    {
        const string SHORTCUTS = "fr.lantadex.qualenix.ShortcutsActivity";
        const string TASKER = "com.twofortyfouram.locale.intent.";
        const string BLURB = TASKER + "extra.BLURB";

        static Task<(int Code, string Output)> ListShares(int pPort) => Phone.Run("smbclient", "-L", "//10.0.2.15", "-p", pPort.ToString(), "-N");

        /// <summary>The port the NAT rule for pPort redirects to, or null without such a rule.</summary>
        static async Task<int?> RoutedPort(string pProtocol, int pPort)
        {
            var vMatch = Regex.Match((await Phone.Run("iptables", "-t", "nat", "-S", "PREROUTING")).Output, $@"-p {pProtocol} .*--dport {pPort} -j REDIRECT --to-ports (\d+)");
            return vMatch.Success ? int.Parse(vMatch.Groups[1].Value) : (int?)null;
        }

        static IEnumerable<string> LinesSince(int pMark) => Host.Lines.Skip(pMark);

        /// <summary>Tasker's side of REQUEST_QUERY: the edit activities named by the requests it got.</summary>
        class TaskerRequests : Android.Content.BroadcastReceiver
        {
            public readonly List<string> Activities = new List<string>();

            public override void OnReceive(Android.Content.Context context, Android.Content.Intent intent)
            {
                Activities.Add(intent.GetStringExtra(TASKER + "extra.ACTIVITY_CLASS_NAME"));
            }
        }

        [Fact]
        public async Task Shortcut_StartsAndStopsTheServer_AsServiceAndInProcess()
        {
            using (var vPhone = await Phone.Start(pLauncher: false))
            {
                Host.StartActivity(SHORTCUTS, "qualenix://shortcut/startserver");
                int vPort = (await vPhone.WaitFor(() => SMBAppService.IsStarted ? SMBAppService.StaticSMBViewModel.CurrentSMBPort : null)).Value;
                Assert.Contains("QualeNix", (await ListShares(vPort)).Output);
                Host.StartActivity(SHORTCUTS, "qualenix://shortcut/stopserver");
                await vPhone.WaitFor(() => SMBAppService.Current == null);
                Assert.NotEqual(0, (await ListShares(vPort)).Code);

                await vPhone.Ui(() => Services.Settings.IsStartAsService = false);
                Host.StartActivity(SHORTCUTS, "qualenix://shortcut/startserver");
                var vPage = await vPhone.WaitFor(() => vPhone.MainPage.Children.OfType<SMBPage>().FirstOrDefault(a => a.IsServerStarted));
                vPort = (await RoutedPort("tcp", 445)).Value;
                Assert.Contains("QualeNix", (await ListShares(vPort)).Output);
                Assert.Null(SMBAppService.Current);
                Host.StartActivity(SHORTCUTS, "qualenix://shortcut/stopserver");
                await vPhone.WaitFor(() => !vPage.IsServerStarted);
                Assert.NotEqual(0, (await ListShares(vPort)).Code);
            }
        }

        [Fact]
        public async Task Shortcut_WithTheAppOpen_AsksOnTheShownTab_AndAcceptLetsIn()
        {
            using (var vPhone = await Phone.Start(Phone.Stored(("AuthenticationType", (int)AuthenticationType.AnonymousWithConfirm))))
            {
                var vPage = await vPhone.WaitForPage<SMBPage>();
                Host.StartActivity(SHORTCUTS, "qualenix://shortcut/startserver");
                int vPort = (await vPhone.WaitFor(() => SMBAppService.IsStarted && vPage.IsServerStarted && Host.CurrentActivity is MainActivity
                    ? SMBAppService.StaticSMBViewModel.CurrentSMBPort : null)).Value;
                int vMark = Host.Lines.Count;
                Host.EnqueueAnswer("Accept");
                // A question asked on a page that is not shown would wait forever: smbclient gives up after 10 s.
                Assert.Contains("QualeNix", (await Phone.Run("timeout", "10", "smbclient", "-L", "//10.0.2.15", "-p", vPort.ToString(), "-N")).Output);
                Assert.Contains(LinesSince(vMark), a => a.StartsWith("Alert: Incoming connection |") && a.EndsWith("-> Accept"));
            }
        }

        [Fact]
        public async Task Boot_WithStartAfterBoot_StartsTheServerAsAServiceWithoutUI()
        {
            using (var vPhone = await Phone.Start(Phone.Stored(("IsStartAfterBoot", true), ("IsStartServerAtLaunch", true)), false))
            {
                await Host.SendBroadcast("android.intent.action.BOOT_COMPLETED");
                int vPort = (await vPhone.WaitFor(() => SMBAppService.IsStarted ? SMBAppService.StaticSMBViewModel.CurrentSMBPort : null)).Value;
                Assert.Contains("QualeNix", (await ListShares(vPort)).Output);
                Assert.Null(Host.CurrentActivity);
                await vPhone.Ui(() => SMBAppService.Current.StopServer());
                await vPhone.WaitFor(() => SMBAppService.Current == null);
            }
        }

        [Fact]
        public async Task Boot_WithStartAfterBoot_InProcess_OpensTheUIWhichStartsTheServer()
        {
            using (var vPhone = await Phone.Start(Phone.Stored(("IsStartAfterBoot", true), ("IsStartServerAtLaunch", true), ("IsStartAsService", false)), false))
            {
                await Host.SendBroadcast("android.intent.action.BOOT_COMPLETED");
                var vPage = await vPhone.WaitFor(() => vPhone.CurrentPage as SMBPage);
                await vPhone.WaitFor(() => vPage.IsServerStarted);
                Assert.Contains("QualeNix", (await ListShares((await RoutedPort("tcp", 445)).Value)).Output);
                await vPhone.Click(vPage.FindByName<Button>("btnStop"));
                await vPhone.WaitFor(() => !vPage.IsServerStarted);
            }
        }

        [Fact]
        public async Task Boot_WithoutStartAfterBoot_DoesNothing()
        {
            using (var vPhone = await Phone.Start(Phone.Stored(("IsStartServerAtLaunch", true)), false))
            {
                await Host.SendBroadcast("android.intent.action.BOOT_COMPLETED");
                // What the receiver started would have been posted to the UI thread before this.
                await vPhone.Ui(() => { });
                Assert.Null(Host.CurrentActivity);
                Assert.False(SMBAppService.IsStarted);
                Assert.Null(SMBAppService.Current);
            }
        }

        [Fact]
        public async Task TaskerEditActivities_ListTheirChoices_AndReturnTheBlurbAndBundle()
        {
            using (var vPhone = await Phone.Start(pLauncher: false))
            {
                int vMark = Host.Lines.Count;
                Host.StartActivity(TASKER + "action.EDIT_SETTING");
                Assert.Equal("List: 0) Start the SMB server | 1) Stop the SMB server | 2) Start or stop the SMB server",
                    await vPhone.WaitFor(() => LinesSince(vMark).FirstOrDefault(a => a.StartsWith("List:"))));
                await vPhone.Ui(() => ((Android.Widget.ListView)Host.CurrentActivity.FindViewById(Android.Resource.Id.List)).PerformItemClick(null, 1, 1));
                string vResult = await vPhone.WaitFor(() => LinesSince(vMark).FirstOrDefault(a => a.StartsWith("Result:")));
                Assert.StartsWith("Result: Ok ", vResult);
                Assert.Contains(BLURB + "=STOP_QUALENIX_SERVICE", vResult);
                Assert.Contains(TASKER + "extra.BUNDLE=Bundle[{fr.lantadex.qualenix.extra.INT_VERSION_CODE=", vResult);

                vMark = Host.Lines.Count;
                Host.StartActivity(TASKER + "action.EDIT_CONDITION");
                Assert.Equal("List: 0) The SMB server is running", await vPhone.WaitFor(() => LinesSince(vMark).FirstOrDefault(a => a.StartsWith("List:"))));
                // Back, with no row chosen: the one condition.
                await vPhone.Ui(() => Host.CurrentActivity.Finish());
                Assert.Contains(BLURB + "=IS_SERVER_RUNNING", await vPhone.WaitFor(() => LinesSince(vMark).FirstOrDefault(a => a.StartsWith("Result: Ok "))));
            }
        }

        [Fact]
        public async Task TaskerReceiver_StartsStopsTogglesTheServer_AndAnswersTheCondition()
        {
            using (var vPhone = await Phone.Start(pLauncher: false))
            {
                async Task<Android.App.Result> Send(string pAction, string pBlurb) =>
                    await Host.SendBroadcast(TASKER + "action." + pAction, new Dictionary<string, string> { [BLURB] = pBlurb });

                var vRequests = new TaskerRequests();
                await vPhone.Ui(() => App.AndroidContext.RegisterReceiver(vRequests, new Android.Content.IntentFilter(TASKER + "action.REQUEST_QUERY")));
                Assert.Equal(17, (int)await Send("QUERY_CONDITION", "IS_SERVER_RUNNING"));
                await Send("FIRE_SETTING", "START_QUALENIX_SERVICE");
                int vPort = (await vPhone.WaitFor(() => SMBAppService.IsStarted ? SMBAppService.StaticSMBViewModel.CurrentSMBPort : null)).Value;
                Assert.Contains("QualeNix", (await ListShares(vPort)).Output);
                // Tasker is asked to query again, for the condition of the edit activity the manifest declares.
                Assert.Equal("fr.lantadex.qualenix.TaskerEditConditionActivity", await vPhone.WaitFor(() => vRequests.Activities.FirstOrDefault()));
                Assert.Equal(16, (int)await Send("QUERY_CONDITION", "IS_SERVER_RUNNING"));

                await Send("FIRE_SETTING", "TOGGLE_QUALENIX_SERVICE");
                await vPhone.WaitFor(() => SMBAppService.Current == null);
                Assert.Equal(17, (int)await Send("QUERY_CONDITION", "IS_SERVER_RUNNING"));
                await Send("FIRE_SETTING", "TOGGLE_QUALENIX_SERVICE");
                await vPhone.WaitFor(() => SMBAppService.IsStarted);
                await Send("FIRE_SETTING", "STOP_QUALENIX_SERVICE");
                await vPhone.WaitFor(() => SMBAppService.Current == null);
            }
        }

        [Fact]
        public async Task TaskRemoved_UndoesThePortRedirection_AndResetsTheShortcut()
        {
            using (var vPhone = await Phone.Start(Phone.Stored(("IsStartAsService", false))))
            {
                var vPage = await vPhone.WaitForPage<SMBPage>();
                await vPhone.Click(vPage.FindByName<Button>("btnStart"));
                await vPhone.WaitFor(() => vPage.IsServerStarted);
                Assert.NotNull(await RoutedPort("tcp", 445));
                int vMark = Host.Lines.Count;
                await Host.RemoveTask();
                Assert.Null(await RoutedPort("tcp", 445));
                Assert.Null(await RoutedPort("udp", 137));
                Assert.EndsWith("-> qualenix://shortcut/startserver", LinesSince(vMark).Last(a => a.StartsWith("Shortcut server:")));
                await vPhone.Click(vPage.FindByName<Button>("btnStop"));
                await vPhone.WaitFor(() => !vPage.IsServerStarted);
            }
        }

        [Fact]
        public async Task TaskRemoved_AsAService_LeavesTheServerAndItsRedirection()
        {
            using (var vPhone = await Phone.Start())
            {
                Host.StartActivity(SHORTCUTS, "qualenix://shortcut/startserver");
                await vPhone.WaitFor(() => SMBAppService.IsStarted);
                await Host.RemoveTask();
                Assert.Equal(SMBAppService.StaticSMBViewModel.CurrentSMBPort, await RoutedPort("tcp", 445));
                await vPhone.Ui(() => SMBAppService.Current.StopServer());
                await vPhone.WaitFor(() => SMBAppService.Current == null);
            }
        }

        [Fact]
        public async Task Backup_WritesTheSettings_AndRestoreWritesThemBack()
        {
            using (var vPhone = await Phone.Start())
            {
                await vPhone.Ui(() =>
                {
                    Services.Settings.DeviceName = "BACKEDUP";
                    Services.Settings.IsStartAfterBoot = true;
                });
                int vMark = Host.Lines.Count;
                await vPhone.Ui(() => MyBackupAgent.SaveCloudBackup(App.AndroidContext));
                await vPhone.WaitFor(() => LinesSince(vMark).Contains("I/BackupManager: backup done"));
                Assert.Contains("BACKEDUP", File.ReadAllText(Path.Combine(vPhone.Device, "backup", "backup.dat")));

                await vPhone.Ui(() =>
                {
                    Services.Settings.DeviceName = "CHANGED";
                    Services.Settings.IsStartAfterBoot = false;
                });
                await vPhone.Ui(() => MyBackupAgent.RestoreCloudBackup(App.AndroidContext));
                Assert.Equal(("BACKEDUP", true), await vPhone.Ui(() => (Services.Settings.DeviceName, Services.Settings.IsStartAfterBoot)));
                Host.Shutdown();
                await vPhone.Boot();
                Assert.Equal(("BACKEDUP", true), await vPhone.Ui(() => (Services.Settings.DeviceName, Services.Settings.IsStartAfterBoot)));
            }
        }

        [Fact]
        public async Task BackupAndRestore_RunByTheSystemWithNoPageUp_MoveTheSettingsToANewPhone()
        {
            byte[] vBackup;
            using (var vPhone = await Phone.Start(Phone.Stored(("DeviceName", "BACKEDUP")), false))
            {
                await Host.Backup();
                vBackup = File.ReadAllBytes(Path.Combine(vPhone.Device, "backup", "backup.dat"));
            }
            using (var vPhone = await Phone.Start(pDevice => Directory.CreateDirectory(Path.Combine(pDevice, "backup")), false))
            {
                File.WriteAllBytes(Path.Combine(vPhone.Device, "backup", "backup.dat"), vBackup);
                await Host.Restore();
                Host.Shutdown();
                await vPhone.Boot();
                Assert.Equal("BACKEDUP", await vPhone.Ui(() => Services.Settings.DeviceName));
            }
        }

        [Fact]
        public async Task Restore_ByTheAgent_OfABackupFromAPaidPhone_KeepsTheTrial()
        {
            byte[] vBackup;
            using (var vPhone = await Phone.Start())
            {
                await vPhone.Ui(() => Services.Settings.IsLairt = false);
                await Host.Backup();
                vBackup = File.ReadAllBytes(Path.Combine(vPhone.Device, "backup", "backup.dat"));
            }
            using (var vPhone = await Phone.Start(pDevice => Directory.CreateDirectory(Path.Combine(pDevice, "backup"))))
            {
                File.WriteAllBytes(Path.Combine(vPhone.Device, "backup", "backup.dat"), vBackup);
                await Host.Restore();
                Host.Shutdown();
                await vPhone.Boot();
                Assert.True(await vPhone.Ui(() => Services.Settings.IsLairt));
            }
        }

        [Fact]
        public async Task Root_RoutesTheChosenPrivilegedPortsToTheServer_AndRemovesTheRoutesOnStop()
        {
            using (var vPhone = await Phone.Start(Phone.Stored(("IsStartAsService", false), ("RedirectTCP445", 139))))
            {
                // Another rule on a port that begins like the routed one stays.
                await Phone.Run("iptables", "-t", "nat", "-A", "PREROUTING", "-p", "tcp", "--dport", "1390", "-j", "REDIRECT", "--to-ports", "1445");
                var vPage = await vPhone.WaitForPage<SMBPage>();
                await vPhone.Click(vPage.FindByName<Button>("btnStart"));
                await vPhone.WaitFor(() => vPage.IsServerStarted);
                int vPort = (await RoutedPort("tcp", 139)).Value;
                Assert.Contains("QualeNix", (await ListShares(vPort)).Output);
                Assert.NotNull(await RoutedPort("udp", 137));
                Assert.NotNull(await RoutedPort("udp", 138));

                await vPhone.Click(vPage.FindByName<Button>("btnStop"));
                await vPhone.WaitFor(() => !vPage.IsServerStarted);
                Assert.Equal(new int?[] { null, null, null, 1445 }, new[] { await RoutedPort("tcp", 139), await RoutedPort("udp", 137), await RoutedPort("udp", 138), await RoutedPort("tcp", 1390) });
                await Phone.Run("iptables", "-t", "nat", "-D", "PREROUTING", "-p", "tcp", "--dport", "1390", "-j", "REDIRECT", "--to-ports", "1445");
            }
        }

        [Fact]
        public async Task NetworkInterfaceHelper_FindsEth0ThroughIfconfig()
        {
            using (var vPhone = await Phone.Start(pLauncher: false))
            {
                // The fixed physical address is the mark of the ifconfig path (the interface list gives eth0's own).
                var vIP = await Task.Run(NetworkInterfaceHelper.GetPreferredIP);
                Assert.Equal(("10.0.2.15", "010203040506"), (vIP.IPAddressV4.ToString(), vIP.PhysicalAddress.ToString()));
            }
        }

        [Fact]
        public async Task Analytics_RecordsTheStart_AScreenView_AndAServerStart()
        {
            int vMark = Microsoft.AppCenter.AppCenter.Recorded.Count;
            using (var vPhone = await Phone.Start())
            {
                var vPage = await vPhone.WaitForPage<SMBPage>();
                await vPhone.WaitFor(() => Microsoft.AppCenter.AppCenter.Recorded.Skip(vMark).Contains("AppCenter.Start: Analytics, Crashes"));
                await vPhone.WaitFor(() => Microsoft.AppCenter.AppCenter.Recorded.Skip(vMark).Contains("Analytics.TrackEvent: Page {Pagename=Page SMBPage}"));
                await vPhone.Click(vPage.FindByName<Button>("btnStart"));
                await vPhone.WaitFor(() => Microsoft.AppCenter.AppCenter.Recorded.Skip(vMark).Contains("Analytics.TrackEvent: Event {ec=SMB, ea=Server Started}"));
                await vPhone.Click(vPage.FindByName<Button>("btnStop"));
                await vPhone.WaitFor(() => !vPage.IsServerStarted);
            }
        }

#if DEBUG
        [Fact]
        public async Task DebugServer_SendsTheDebugLinesToWhoConnects()
        {
            using (var vPhone = await Phone.Start())
            using (var vClient = new TcpClient())
            {
                await vClient.ConnectAsync("10.0.2.15", 13000);
                var vReader = new StreamReader(vClient.GetStream());
                var vRead = Task.Run(async () =>
                {
                    string vLine;
                    while ((vLine = await vReader.ReadLineAsync()) != null && !vLine.EndsWith(" OnSleep"))
                    {
                    }
                    return vLine;
                });
                // The app goes to sleep (a line of its own) until the server, which takes the connection
                // in the background, has sent it.
                for (int i = 0; i < 50 && !vRead.IsCompleted; i++)
                {
                    await vPhone.Ui(() => Xamarin.Forms.Application.Current.SendSleep());
                    await Task.WhenAny(vRead, Task.Delay(300));
                }
                Assert.EndsWith(" OnSleep", await vRead);
            }
        }
#endif
    }
}
