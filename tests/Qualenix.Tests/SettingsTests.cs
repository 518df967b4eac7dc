/*
 * Tests the settings page and the pages it opens (scan, about, help, how to connect), the launch
 * prompts and the rules of Settings, on a phone driven by the harness. A dialog answer is queued
 * on Host before the tap that shows it. Each check of printed lines starts from a count of
 * Host.Lines taken before the action, so earlier alerts do not satisfy it. Wi-Fi state is faked by
 * rewriting a wifi.txt file in the device directory and calling NotifyWifiChanged. Restarts use
 * Shutdown then Boot on the same phone, so stored settings carry over.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using AndroidStub;
using Qualenix.Models;
using Xamarin.Forms;
using Xunit;
using Settings = Qualenix.Services.Settings;

namespace Qualenix.Tests
{
    /// <summary>
    /// The settings page and what it opens: the settings, backup and reset, the Wi-Fi whitelist, the help
    /// pages; the prompts at launch; the rules of Services.Settings.
    /// </summary>
    public class SettingsTests
    {
        /// <summary>
        /// A connected state as key=value lines: SSID, BSSID and signal.
        /// </summary>
        const string WIFI_HOME = "ssid=Home\nbssid=02:00:00:00:00:01\nrssi=-50\n";
        /// <summary>
        /// The same network with state=DISCONNECTED appended, read as having left it.
        /// </summary>
        const string WIFI_LEFT = WIFI_HOME + "state=DISCONNECTED\n";
        /// <summary>
        /// Scan results, one per line: signal, BSSID, SSID. The second network is not whitelisted
        /// by the tests.
        /// </summary>
        const string WIFI_SCAN = "scan=-50 02:00:00:00:00:01 Home\nscan=-70 02:00:00:00:00:02 Neighbour\n";

        static T Named<T>(Page pPage, string pName) where T : class => pPage.FindByName<T>(pName);

        /// <summary>
        /// The SMB page has exactly one toolbar item, and it opens the settings page. Single throws
        /// otherwise.
        /// </summary>
        static async Task<SettingsPage> OpenSettings(Phone pPhone)
        {
            var vSMBPage = await pPhone.WaitForPage<SMBPage>();
            await pPhone.Click(vSMBPage.ToolbarItems.Single());
            return await pPhone.WaitForPage<SettingsPage>();
        }

        /// <summary>Taps the cell of the settings page named pCell, or else showing pCell.</summary>
        static Task Tap(Phone pPhone, Page pPage, string pCell) => pPhone.Ui(() => (Named<TextCell>(pPage, pCell)
            ?? Named<TableRoot>(pPage, "tbRoot").SelectMany(a => a).OfType<TextCell>().Single(a => a.Text == pCell)).Command.Execute(null));

        /// <summary>Waits for a printed line starting with pStart, among those from line pFrom on.</summary>
        static Task<string> WaitForLine(Phone pPhone, string pStart, int pFrom) => pPhone.WaitFor(() => Host.Lines.Skip(pFrom).LastOrDefault(a => a.StartsWith(pStart)));

        static Task<bool> IsServerListening(int pPort) => Task.Run(() =>
        {
            try
            {
                using (var vClient = new TcpClient("10.0.2.15", pPort))
                {
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        });

        /// <summary>
        /// The queued answer chooses the folder picker, and SetPickerAnswer gives the picked target
        /// ("sdcard" by default, or a file path). The success alert has an empty title, hence the
        /// double space after "Alert:".
        /// </summary>
        static async Task SaveBackup(Phone pPhone, Page pPage, string pTarget = "sdcard")
        {
            Host.EnqueueAnswer("Android folder picker");
            Host.SetPickerAnswer(pTarget);
            int vMark = Host.Lines.Count;
            await Tap(pPhone, pPage, "Save settings to a file");
            await WaitForLine(pPhone, "Alert:  | The settings were saved", vMark);
        }

        /// <summary>
        /// Same sequence as SaveBackup, with pFile as the picked file to restore from.
        /// </summary>
        static async Task LoadBackup(Phone pPhone, Page pPage, string pFile)
        {
            Host.EnqueueAnswer("Android folder picker");
            Host.SetPickerAnswer(pFile);
            int vMark = Host.Lines.Count;
            await Tap(pPhone, pPage, "Load settings from a file");
            await WaitForLine(pPhone, "Alert:  | The settings were restored", vMark);
        }

        [Fact]
        public async Task Settings_SavedFromThePage_SurviveARestart()
        {
            using (var vPhone = await Phone.Start())
            {
                var vPage = await OpenSettings(vPhone);
                // Each list cell shows a choice sheet, so its answer is queued just before its
                // tap.
                Host.EnqueueAnswer("English");
                await Tap(vPhone, vPage, "txtLanguage");
                Host.EnqueueAnswer("Users with permissions");
                await Tap(vPhone, vPage, "txtAuthentication");
                Host.EnqueueAnswer("5min");
                await Tap(vPhone, vPage, "txtAutoStopServer");
                // The auto-stop label must show the new choice before the fields are edited, so
                // the choices are stored before the page is saved.
                await vPhone.WaitFor(() => Named<TextCell>(vPage, "txtAutoStopServer").Text == "Auto-stop server 5min");
                await vPhone.Ui(() =>
                {
                    Named<EntryCell>(vPage, "txtDeviceName").Text = "MyPhone";
                    Named<EntryCell>(vPage, "txtWorkgroupName").Text = "home";
                    Named<SwitchCell>(vPage, "chkSMB1").On = false;
                    Named<SwitchCell>(vPage, "chkAuthorizePublicIP").On = true;
                    Named<SwitchCell>(vPage, "chkServiceAndroid").On = false;
                    Named<SwitchCell>(vPage, "chkAutoStartAtBoot").On = true;
                    Named<SwitchCell>(vPage, "chkAlwaysStartUIAtBoot").On = true;
                    Named<SwitchCell>(vPage, "chkAutoStart").On = true;
                    Named<EntryCell>(vPage, "txtPortSMB445").Text = "4445";
                    // "abc" is not a port and "x" is not one either. After the restart they must
                    // come back as an empty field and as "5445,6445", with spaces and bad entries
                    // dropped.
                    Named<EntryCell>(vPage, "txtPortNetBios137").Text = "abc";
                    Named<EntryCell>(vPage, "txtPortNetBios138").Text = "4138";
                    Named<EntryCell>(vPage, "txtPortSMB445Client").Text = "5445, x, 6445";
                    Named<EntryCell>(vPage, "txtPortNetBios137Client").Text = "5137";
                    Named<SwitchCell>(vPage, "chkIsBatchWriting").On = false;
                    Named<EntryCell>(vPage, "txtFilesPerDirectory").Text = "50";
                    Named<SwitchCell>(vPage, "chkDarkTheme").On = false;
                });
                await vPhone.Click(vPage.ToolbarItems.Single());
                await vPhone.WaitForPage<SMBPage>();

                vPhone.Shutdown();
                await vPhone.Boot();
                // Start at launch started the server, in the page (not as a service), on the port saved.
                var vSMBPage = await vPhone.WaitForPage<SMBPage>();
                // Start at launch is on and the service switch off, so after boot the server runs
                // in the page on the saved port 4445, and the service must not be started.
                await vPhone.WaitFor(() => vSMBPage.IsServerStarted && Named<Label>(vSMBPage, "lblInfoServerSMBPort").Text == "TCP 4445");
                Assert.False(SMBAppService.IsStarted);
                vPage = await OpenSettings(vPhone);
                // The expected values show the workgroup uppercased to "HOME" and chkSMB2 still
                // on, since the test never touched it.
                Assert.Equal(new object[] { "MyPhone", "HOME", false, true, true, false, true, true, true, "4445", "", "4138", "5445,6445", "5137", false, "50", false,
                    "English", "Users with permissions", "Auto-stop server 5min" }, await vPhone.Ui(() => new object[] {
                    Named<EntryCell>(vPage, "txtDeviceName").Text, Named<EntryCell>(vPage, "txtWorkgroupName").Text,
                    Named<SwitchCell>(vPage, "chkSMB1").On, Named<SwitchCell>(vPage, "chkSMB2").On, Named<SwitchCell>(vPage, "chkAuthorizePublicIP").On,
                    Named<SwitchCell>(vPage, "chkServiceAndroid").On, Named<SwitchCell>(vPage, "chkAutoStartAtBoot").On,
                    Named<SwitchCell>(vPage, "chkAlwaysStartUIAtBoot").On, Named<SwitchCell>(vPage, "chkAutoStart").On,
                    Named<EntryCell>(vPage, "txtPortSMB445").Text, Named<EntryCell>(vPage, "txtPortNetBios137").Text, Named<EntryCell>(vPage, "txtPortNetBios138").Text,
                    Named<EntryCell>(vPage, "txtPortSMB445Client").Text, Named<EntryCell>(vPage, "txtPortNetBios137Client").Text,
                    Named<SwitchCell>(vPage, "chkIsBatchWriting").On, Named<EntryCell>(vPage, "txtFilesPerDirectory").Text, Named<SwitchCell>(vPage, "chkDarkTheme").On,
                    Named<TextCell>(vPage, "txtLanguage").Text, Named<TextCell>(vPage, "txtAuthentication").Text, Named<TextCell>(vPage, "txtAutoStopServer").Text }));
                Assert.Equal("en", Settings.LanguageCodeISO);
                // "5min" is stored in milliseconds: 5 × 60 × 1000 = 300000.
                Assert.Equal(300000, Settings.AutoStopServerTimeout);
            }
        }

        [Fact]
        public async Task Save_WithTheServerRunning_AsksAndRestartsIt()
        {
            using (var vPhone = await Phone.Start())
            {
                var vSMBPage = await vPhone.WaitForPage<SMBPage>();
                // Starts the server the default way, as a service, so the restart below goes
                // through the service's view model.
                await vPhone.Click(Named<Button>(vSMBPage, "btnStart"));
                await vPhone.WaitFor(() => SMBAppService.IsStarted && vSMBPage.IsServerStarted);
                var vPage = await OpenSettings(vPhone);
                await vPhone.Ui(() =>
                {
                    Named<EntryCell>(vPage, "txtDeviceName").Text = "Restarted";
                    // A new name and port both need the running server restarted to take effect.
                    Named<EntryCell>(vPage, "txtPortSMB445").Text = "4445";
                });
                Host.EnqueueAnswer("Restart");
                int vMark = Host.Lines.Count;
                await vPhone.Click(vPage.ToolbarItems.Single());
                await WaitForLine(vPhone, "Alert: Restart the server |", vMark);
                // The restart is complete once the service's view model reports 4445 and the tab
                // shows the new name.
                await vPhone.WaitFor(() => SMBAppService.StaticSMBViewModel?.CurrentSMBPort == 4445 && Named<Label>(vSMBPage, "lblInfoServerSMB").Text == @"\\Restarted");
                Assert.True(await IsServerListening(4445));
                // The old service's stop ended before the new server started: the tab stays on Stop.
                await Task.Delay(1000);
                Assert.True(await vPhone.Ui(() => vSMBPage.IsServerStarted && Named<Button>(vSMBPage, "btnStop").IsVisible));
            }
        }

        [Fact]
        public async Task Save_OfLaunchOptionsOnly_DoesNotAskToRestart()
        {
            using (var vPhone = await Phone.Start())
            {
                var vSMBPage = await vPhone.WaitForPage<SMBPage>();
                await vPhone.Click(Named<Button>(vSMBPage, "btnStart"));
                await vPhone.WaitFor(() => SMBAppService.IsStarted && vSMBPage.IsServerStarted);
                var vPage = await OpenSettings(vPhone);
                // Only a boot option changes, so saving must not print the restart alert, but the
                // setting must still be stored.
                await vPhone.Ui(() => Named<SwitchCell>(vPage, "chkAutoStartAtBoot").On = true);
                int vMark = Host.Lines.Count;
                await vPhone.Click(vPage.ToolbarItems.Single());
                await vPhone.WaitForPage<SMBPage>();
                Assert.True(Settings.IsStartAfterBoot);
                Assert.DoesNotContain(Host.Lines.Skip(vMark), a => a.StartsWith("Alert: Restart the server"));
            }
        }

        [Fact]
        public async Task Save_OfANameNetBiosRefuses_ShowsTheErrorAndKeepsTheName()
        {
            using (var vPhone = await Phone.Start())
            {
                string vName = Settings.DeviceName;
                var vPage = await OpenSettings(vPhone);
                // "My Phone" contains a space, which the name rules refuse. The page shows the
                // error, returns to the SMB page and keeps the old name.
                await vPhone.Ui(() => Named<EntryCell>(vPage, "txtDeviceName").Text = "My Phone");
                int vMark = Host.Lines.Count;
                await vPhone.Click(vPage.ToolbarItems.Single());
                await WaitForLine(vPhone, "Alert: Error | The device name can contain only letters, digits, dots and hyphens.", vMark);
                await vPhone.WaitForPage<SMBPage>();
                Assert.Equal(vName, Settings.DeviceName);
            }
        }

        [Fact]
        public async Task Backup_SavedThroughThePicker_LoadsBackIntoAResetApp()
        {
            using (var vPhone = await Phone.Start())
            {
                var vPage = await OpenSettings(vPhone);
                await vPhone.Ui(() => Settings.WorkgroupName = "SAVED");
                await SaveBackup(vPhone, vPage);
                // The backup is named with the prefix qualenix_backup_ in the picked folder.
                // Single also checks that exactly one was written.
                string vFile = Directory.GetFiles(Path.Combine(vPhone.Device, "sdcard"), "qualenix_backup_*").Single();

                // Reset sets the workgroup back to its default, WORKGROUP, before the backup is
                // loaded again.
                Host.EnqueueAnswer("Yes");
                await Tap(vPhone, vPage, "Reset settings");
                await vPhone.WaitFor(() => Named<EntryCell>(vPage, "txtWorkgroupName").Text == "WORKGROUP");

                await LoadBackup(vPhone, vPage, vFile);
                Assert.Equal("SAVED", await vPhone.Ui(() => Named<EntryCell>(vPage, "txtWorkgroupName").Text));
            }
        }

        [Fact]
        public async Task Backup_SavedOverALargerFile_LoadsBack()
        {
            using (var vPhone = await Phone.Start())
            {
                var vPage = await OpenSettings(vPhone);
                string vFile = Path.Combine(vPhone.Device, "sdcard", "old.bkp");
                // The file is first filled with a JSON value of 20000 characters, far longer than
                // the new backup. If the save left that tail behind, loading would not give back
                // "SAVED".
                File.WriteAllText(vFile, "{\"WorkgroupName\":\"" + new string('X', 20000) + "\"}");
                await vPhone.Ui(() => Settings.WorkgroupName = "SAVED");
                await SaveBackup(vPhone, vPage, vFile);
                await vPhone.Ui(() => Settings.WorkgroupName = "OTHER");
                await LoadBackup(vPhone, vPage, vFile);
                Assert.Equal("SAVED", await vPhone.Ui(() => Settings.WorkgroupName));
            }
        }

        [Fact]
        public async Task Restore_OfABackupFromAPaidPhone_KeepsTheTrial()
        {
            // The file is kept outside the phone's device directory so it outlives the first phone
            // and can be loaded into the second.
            string vFile = Path.Combine(Path.GetTempPath(), "qualenix-backup-" + Guid.NewGuid().ToString("N"));
            try
            {
                using (var vPhone = await Phone.Start())
                {
                    // The backup is taken with IsLairt set to false. After restoring it into a new
                    // phone the flag must still be true, so this value is not applied from a
                    // backup.
                    await vPhone.Ui(() => Settings.IsLairt = false);
                    var vPage = await OpenSettings(vPhone);
                    await SaveBackup(vPhone, vPage);
                    File.Copy(Directory.GetFiles(Path.Combine(vPhone.Device, "sdcard"), "qualenix_backup_*").Single(), vFile);
                    await vPhone.Ui(() => vPage.Navigation.PopAsync());
                }
                using (var vPhone = await Phone.Start())
                {
                    await LoadBackup(vPhone, await OpenSettings(vPhone), vFile);
                    Assert.True(Settings.IsLairt);
                }
            }
            finally
            {
                File.Delete(vFile);
            }
        }

        [Fact]
        public async Task Resets_EachAskFirst_AndClearTheirOwnPart()
        {
            using (var vPhone = await Phone.Start())
            {
                var vPage = await OpenSettings(vPhone);
                await vPhone.Ui(async () =>
                {
                    Settings.WorkgroupName = "MINE";
                    // Adds a second user to the default guest, so the user count starts at 2.
                    await UserDataStore.Current.AddItemAsync(new User("bob", "secret", UserRight.Read));
                    Application.Current.Properties["USERS_SHARINGS"] = new SharingCollection { new Sharing("Extra", "Extra", true, true) }.XmlSerializeToString();
                });
                // Declined: nothing changes.
                int vMark = Host.Lines.Count;
                // With no answers queued, each of the three reset alerts is answered No. The wait
                // counts the three lines ending in "-> No" before checking that nothing changed.
                await Tap(vPhone, vPage, "Reset settings");
                await Tap(vPhone, vPage, "Reset users");
                await Tap(vPhone, vPage, "Reset sharings");
                await vPhone.WaitFor(() => Host.Lines.Skip(vMark).Count(a => a.StartsWith("Alert: Reset |") && a.EndsWith("-> No")) == 3);
                Assert.Equal("MINE", Settings.WorkgroupName);
                Assert.Equal(2, await vPhone.Ui(() => UserDataStore.Current.GetItemsAsync(true).Result.Count()));
                Assert.True(await vPhone.Ui(() => Application.Current.Properties.ContainsKey("USERS_SHARINGS")));

                Host.EnqueueAnswer("Yes");
                // Each reset clears only its own part. Resetting settings leaves the two users,
                // resetting users leaves a single guest and keeps the sharings, and resetting
                // sharings removes the stored USERS_SHARINGS key.
                await Tap(vPhone, vPage, "Reset settings");
                await vPhone.WaitFor(() => Settings.WorkgroupName == "WORKGROUP");
                Assert.Equal(2, await vPhone.Ui(() => UserDataStore.Current.GetItemsAsync(true).Result.Count()));
                Host.EnqueueAnswer("Yes");
                await Tap(vPhone, vPage, "Reset users");
                Assert.Equal("guest", (await vPhone.WaitFor(() => UserDataStore.Current.GetItemsAsync(true).Result.Count() == 1 ? UserDataStore.Current.GetItemsAsync().Result : null)).Single().AccountName);
                Assert.True(await vPhone.Ui(() => Application.Current.Properties.ContainsKey("USERS_SHARINGS")));
                Host.EnqueueAnswer("Yes");
                await Tap(vPhone, vPage, "Reset sharings");
                await vPhone.WaitFor(() => !Application.Current.Properties.ContainsKey("USERS_SHARINGS"));
            }
        }

        [Fact]
        public async Task WifiWhitelist_StartsTheServerOnItsNetwork_AndStopsItOnLeaving()
        {
            string vWifi = null;
            // The callback gets the device directory before boot and writes the initial state,
            // disconnected with two scan results. It also keeps the file path for later rewrites.
            using (var vPhone = await Phone.Start(d => File.WriteAllText(vWifi = Path.Combine(d, "wifi.txt"), WIFI_LEFT + WIFI_SCAN)))
            {
                var vPage = await OpenSettings(vPhone);
                await Tap(vPhone, vPage, "txtWifiWhiteListAutoStart");
                var vScan = await vPhone.WaitForPage<ScanWifiPage>();
                var vList = Named<ListView>(vScan, "ItemsListView");
                Assert.Equal(new[] { "Home 02:00:00:00:00:01", "Neighbour 02:00:00:00:00:02" },
                    await vPhone.WaitFor(() => vList.ItemsSource.Cast<Utils.WifiBox>().Select(a => a.SSID + " " + a.BSSID).ToArray() is var a && a.Length == 2 ? a : null));
                // Turns on the switch in the first row, which is Home, to whitelist it. The first
                // toolbar item saves and returns to settings.
                await vPhone.Ui(() => ((ViewCell)vList.TemplatedItems[0]).View.LogicalChildren.OfType<Grid>().Single().Children.OfType<Switch>().Single().IsToggled = true);
                await vPhone.Click(vScan.ToolbarItems[0]);
                await vPhone.WaitForPage<SettingsPage>();
                await vPhone.Ui(() => vPage.Navigation.PopAsync());
                var vSMBPage = await vPhone.WaitForPage<SMBPage>();

                // Joining Home must start the server as a service, and leaving it must stop it and
                // bring Start back.
                File.WriteAllText(vWifi, WIFI_HOME + WIFI_SCAN);
                Host.NotifyWifiChanged();
                await vPhone.WaitFor(() => SMBAppService.IsStarted && vSMBPage.IsServerStarted);
                File.WriteAllText(vWifi, WIFI_LEFT + WIFI_SCAN);
                Host.NotifyWifiChanged();
                await vPhone.WaitFor(() => !SMBAppService.IsStarted && Named<Button>(vSMBPage, "btnStart").IsVisible);

                // Already on the network at launch.
                File.WriteAllText(vWifi, WIFI_HOME + WIFI_SCAN);
                vPhone.Shutdown();
                await vPhone.Boot();
                vSMBPage = await vPhone.WaitForPage<SMBPage>();
                await vPhone.WaitFor(() => SMBAppService.IsStarted && vSMBPage.IsServerStarted);
            }
        }

        [Fact]
        public async Task WifiWhitelist_LeavingTheNetwork_KeepsAServerStartedByHand()
        {
            string vWifi = null;
            using (var vPhone = await Phone.Start(d => File.WriteAllText(vWifi = Path.Combine(d, "wifi.txt"), WIFI_HOME + WIFI_SCAN)))
            {
                var vSMBPage = await vPhone.WaitForPage<SMBPage>();
                // Home is whitelisted directly in Settings, but the server is started by the Start
                // button, not by the whitelist.
                await vPhone.Ui(() => Settings.WifiWhiteListAutoStart = new[] { new Utils.WifiBox("Home", "02:00:00:00:00:01", -50) { IsWhiteListed = true } }.ToList());
                await vPhone.Click(Named<Button>(vSMBPage, "btnStart"));
                await vPhone.WaitFor(() => SMBAppService.IsStarted && vSMBPage.IsServerStarted);
                File.WriteAllText(vWifi, WIFI_LEFT + WIFI_SCAN);
                int vMark = Host.Lines.Count;
                Host.NotifyWifiChanged();
                // The log line shows the change was handled. The 500 ms wait lets any stop take
                // effect before checking that the service is still running.
                await WaitForLine(vPhone, "I/fr.lantadex.qualenix.ServiceWhiteListAutoStart: NO WIFI FOUND", vMark);
                await Task.Delay(500);
                Assert.True(SMBAppService.IsStarted);
            }
        }

        [Fact]
        public async Task HelpPages_ShowTheAppTheUrlsBuiltAndTheServerToConnectTo()
        {
            using (var vPhone = await Phone.Start())
            {
                await vPhone.Ui(() =>
                {
                    Settings.LanguageCodeISO = "en";
                    // English keeps the help URLs untranslated, and 4445 is the port the Linux
                    // hint must show.
                    Settings.PortRedirectTCP445 = 4445;
                });
                var vPage = await OpenSettings(vPhone);
                await Tap(vPhone, vPage, "About");
                var vAbout = await vPhone.WaitForPage<AboutPage>();
                Assert.Equal(new[] { "Qualenix", "1.0.0" }, await vPhone.Ui(() => new[] { Named<Span>(vAbout, "txtAppName").Text, Named<Span>(vAbout, "txtVersion").Text }));
                await vPhone.Ui(() => vAbout.Navigation.PopAsync());

                // Each tuple is a cell (by name or by text), the expected page title and the URL
                // prefix. The URL is checked with StartsWith because a value follows "_t=".
                foreach (var (vCell, vTitle, vUrl) in new[] { ("FAQ", "FAQ", "https://help.example/qualenix/faq.html?_t="),
                    ("What's new", "What's new", "https://help.example/qualenix/changelog.html?_t="),
                    ("txtPreventRootPorts", "Port forwarding help", "https://help.example/qualenix/portmapping2.html?_t=") })
                {
                    await vPhone.WaitForPage<SettingsPage>();
                    await Tap(vPhone, vPage, vCell);
                    var vWeb = await vPhone.WaitForPage<WebviewPage>();
                    Assert.Equal(vTitle, await vPhone.Ui(() => vWeb.Title));
                    Assert.StartsWith(vUrl, await vPhone.Ui(() => ((UrlWebViewSource)((WebView)vWeb.Content).Source).Url));
                    await vPhone.Ui(() => vWeb.Navigation.PopAsync());
                }

                // In another language the page goes through the translator.
                await vPhone.WaitForPage<SettingsPage>();
                // In German the FAQ URL goes through the translator, with sl=en, tl=de and the
                // original address percent-encoded in the u parameter.
                await vPhone.Ui(() => Settings.LanguageCodeISO = "de");
                await Tap(vPhone, vPage, "FAQ");
                var vTranslated = await vPhone.WaitForPage<WebviewPage>();
                Assert.StartsWith("https://translate.google.fr/translate?sl=en&tl=de&u=https%3A%2F%2Fhelp.example%2Fqualenix%2Ffaq.html&_t=",
                    await vPhone.Ui(() => ((UrlWebViewSource)((WebView)vTranslated.Content).Source).Url));
                await vPhone.Ui(() => vTranslated.Navigation.PopAsync());

                await vPhone.WaitForPage<SettingsPage>();
                await Tap(vPhone, vPage, "How to connect");
                // The shown page is the carousel's current one.
                var vPrepare = await vPhone.WaitFor(() => vPage.Navigation.NavigationStack.Last() as PreparePage);
                // Each carousel child holds a StackLayout whose first label is the system name and
                // second the instructions, giving a dictionary keyed by name.
                var vTexts = await vPhone.Ui(() => vPrepare.Children.Select(a => ((Grid)((ContentPage)a).Content).Children.OfType<StackLayout>().Single()
                    .Children.OfType<Label>().ToList()).ToDictionary(a => a[0].Text, a => a[1].Text));
                string vName = Settings.DeviceName;
                // The Windows text names no port, since that system uses 445 only. The Linux text
                // carries the configured 4445.
                Assert.Equal($@"In the file manager, open \\{vName} or \\10.0.2.15. Windows connects on port 445 only: use the default ports, or forward port 445 to the server's port.", vTexts["Windows"]);
                Assert.Equal($"In the file manager, open smb://{vName}:4445 or smb://10.0.2.15:4445.", vTexts["Linux"]);
            }
        }

        [Fact]
        public async Task Launch_AfterAVersionChange_OffersTheChangelog_AndEveryThirdTrialLaunch_AsksForARating()
        {
            int vMark = Host.Lines.Count;
            // The first launch after a version change shows the new-version alert, and the queued
            // OK opens the changelog page.
            Host.EnqueueAnswer("OK");
            using (var vPhone = await Phone.Start())
            {
                await WaitForLine(vPhone, "Alert: New version | Qualenix was updated to version 1.0.0.", vMark);
                Assert.StartsWith("https://help.example/changelog.html?_t=", ((UrlWebViewSource)((WebView)(await vPhone.WaitForPage<WebviewPage>()).Content).Source).Url);

                // Two more boots, each with OK queued, bring the launch count to 3. The wait on
                // LaunchCount makes sure each boot has counted.
                for (int i = 2; i <= 3; i++)
                {
                    vPhone.Shutdown();
                    Host.EnqueueAnswer("OK");
                    await vPhone.Boot();
                    await vPhone.WaitFor(() => Settings.LaunchCount == i);
                }
                // The third launch asks for a rating, and OK opens the store page through a VIEW
                // intent. The checks then confirm each alert appeared only once since the mark and
                // that the app is marked as rated.
                await WaitForLine(vPhone, "Alert: Rate the app |", vMark);
                await WaitForLine(vPhone, "StartActivity: Intent { act=android.intent.action.VIEW dat=market://details/?id=fr.lantadex.qualenix ", vMark);
                Assert.Single(Host.Lines.Skip(vMark), a => a.StartsWith("Alert: New version"));
                Assert.Single(Host.Lines.Skip(vMark), a => a.StartsWith("Alert: Rate the app"));
                Assert.True(Settings.IsAlreadyRatedApp);
            }
        }

        [Fact]
        public async Task SettingsGetters_GiveTheirDefaults_AndCleanWhatIsStored()
        {
            using (var vPhone = await Phone.Start())
            {
                await vPhone.Ui(() =>
                {
                    // Removing the stored value makes the getter fall back to its default,
                    // AnonymousWithConfirm.
                    Settings.DicoSettings.Remove("AuthenticationType");
                    Assert.Equal("Googlesdk_gphon", Settings.DeviceName);
                    Assert.Equal("WORKGROUP", Settings.WorkgroupName);
                    Assert.Equal(new[] { 1445, 2445, 3445 }, Settings.PortExtraScanningClientTCP445);
                    Assert.Equal(new[] { 1137, 2137, 3137 }, Settings.PortExtraScanningClientUDP137);
                    Assert.Null(Settings.PortRedirectTCP445);
                    Assert.Equal(100, Settings.FilesPerDirectory);
                    Assert.Equal(1800000, Settings.AutoStopServerTimeout);
                    Assert.Equal(AuthenticationType.AnonymousWithConfirm, Settings.AuthenticationType);
                    Assert.True(Settings.IsLairt);

                    // The setter normalises names. "Téléphone" loses its accents to "Telephone",
                    // "--PHONE.." is trimmed of leading and trailing hyphens and dots to "PHONE",
                    // and blank text gives the default back.
                    Settings.DeviceName = "Téléphone";
                    Assert.Equal("Telephone", Settings.DeviceName);
                    Settings.DeviceName = "--PHONE..";
                    Assert.Equal("PHONE", Settings.DeviceName);
                    Settings.DeviceName = "  ";
                    Assert.Equal("Googlesdk_gphon", Settings.DeviceName);
                    // An underscore or a space is refused with an exception carrying the message
                    // the settings page shows.
                    Assert.Equal("The device name can contain only letters, digits, dots and hyphens.", Assert.ThrowsAny<Exception>(() => Settings.DeviceName = "a_b").Message);
                    Assert.Equal("The workgroup name can contain only letters, digits, dots and hyphens.", Assert.ThrowsAny<Exception>(() => Settings.WorkgroupName = "a b").Message);
                    // Workgroup names are uppercased and cut to 15 characters:
                    // "a-very-long-workgroup" becomes "A-VERY-LONG-WOR".
                    Settings.WorkgroupName = "a-very-long-workgroup";
                    Assert.Equal("A-VERY-LONG-WOR", Settings.WorkgroupName);

                    // An empty scan list and no files per directory give the defaults back.
                    Settings.PortExtraScanningClientTCP445 = new System.Collections.Generic.List<int>();
                    Assert.Equal(new[] { 1445, 2445, 3445 }, Settings.PortExtraScanningClientTCP445);
                    Settings.FilesPerDirectory = 0;
                    Assert.Equal(100, Settings.FilesPerDirectory);
                });
            }
        }

        [Fact]
        public async Task AutoStop_TurnedOff_ShowsOffAndStoresNoDelay()
        {
            using (var vPhone = await Phone.Start())
            {
                var vPage = await OpenSettings(vPhone);
                // Off is stored as -1 and labelled ":Off". "2h" is stored as 2 × 3600 × 1000 =
                // 7200000 ms.
                Host.EnqueueAnswer("Off");
                await Tap(vPhone, vPage, "txtAutoStopServer");
                await vPhone.WaitFor(() => Named<TextCell>(vPage, "txtAutoStopServer").Text == "Auto-stop server :Off");
                Assert.Equal(-1, Settings.AutoStopServerTimeout);
                Host.EnqueueAnswer("2h");
                await Tap(vPhone, vPage, "txtAutoStopServer");
                await vPhone.WaitFor(() => Named<TextCell>(vPage, "txtAutoStopServer").Text == "Auto-stop server 2h");
                Assert.Equal(7200000, Settings.AutoStopServerTimeout);
            }
        }
    }
}
