/*
 * Runs the client tab end to end against the app's own server on the same simulated phone.
 * Controls are tapped through Xamarin.Forms controller interfaces, and private page fields are
 * read by reflection. Most tests seed the phone's file tree through Phone.Start and start the
 * server from the server tab with StartServer. Disposing the returned handle at the end stops the
 * server and waits until its ports are free, so the next test can start one again. UI reads and
 * writes go through Ui, and results are checked against the phone's directories on the host and
 * against the alert and intent lines in Host.Lines.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AndroidStub;
using LibUtils;
using Qualenix.Controls;
using Qualenix.Models;
using Qualenix.Services;
using SMBLib.Client;
using Xamarin.Forms;
using Xunit;

namespace Qualenix.Tests
{
    /// <summary>
    /// The client tab against the app's own server, started from the server tab on the same phone
    /// (TCP 1445, UDP 1137: ports the client scans besides 445/137).
    /// </summary>
    public class ClientTabTests
    {
        /// <summary>
        /// Resolves a control by its x:Name in the page's name scope; used for controls declared
        /// with a name in the page's markup.
        /// </summary>
        static T Named<T>(Page pPage, string pName) where T : class => pPage.FindByName<T>(pName);

        /// <summary>
        /// Flattens the tree in pre-order: the element itself, then each logical child's subtree in
        /// turn. So Last() over its buttons means the last button in layout order, which is how
        /// overlay confirm buttons are found below.
        /// </summary>
        static IEnumerable<Element> All(Element pElement) => new[] { pElement }.Concat(((IElementController)pElement).LogicalChildren.SelectMany(All));

        /// <summary>
        /// Reads a private instance field by reflection. GetField only sees fields declared on the
        /// runtime type itself, not private fields of base classes. A missing field makes GetValue
        /// fail on null rather than return a default.
        /// </summary>
        internal static T Field<T>(object pObject, string pName) => (T)pObject.GetType().GetField(pName, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pObject);

        /// <summary>
        /// Takes the first ListView in pre-order, so on a page with several lists this is the
        /// outermost one.
        /// </summary>
        static ListView List(Page pPage) => All(pPage).OfType<ListView>().First();

        /// <summary>
        /// Copies the items on the UI thread, so later changes to the source can't disturb the
        /// caller's enumeration.
        /// </summary>
        static Task<List<T>> Items<T>(Phone pPhone, ListView pList) => pPhone.Ui(() => pList.ItemsSource.Cast<T>().ToList());

        /// <summary>
        /// Taps the context-menu entry pText of pItem's cell.
        /// </summary>
        static Task Menu(Phone pPhone, ListView pList, object pItem, string pText) => pPhone.Ui(() =>
        {
            // Maps the item to its cell by its position in ItemsSource, which only matches
            // TemplatedItems for an ungrouped list. An item not in the list gives index -1 and
            // throws. Single throws unless exactly one menu entry has that text.
            var vCell = pList.TemplatedItems[pList.ItemsSource.Cast<object>().ToList().IndexOf(pItem)];
            ((IMenuItemController)vCell.ContextActions.Single(a => a.Text == pText)).Activate();
        });

        /// <summary>
        /// The server asks for names and passwords (user alice, password secret, read and write).
        /// </summary>
        static async Task AddUser(Phone pPhone)
        {
            // The settings change and the store write both run on the UI thread.
            await pPhone.Ui(async () =>
            {
                // Switches the server from guest access to named users, so a wrong password is
                // refused.
                Settings.AuthenticationType = AuthenticationType.UsersWithRights;
                // Gives the user an empty per-folder rights list rather than none.
                await UserDataStore.Current.AddItemAsync(new User("alice", "secret", UserRight.ReadWrite) { Permissions = new List<DirectoryRight>() });
            });
        }

        /// <summary>
        /// Taps pItem in the list, as a finger does.
        /// </summary>
        static Task Tap(Phone pPhone, ListView pList, object pItem) => pPhone.Ui(() =>
        {
            // Uses the same position mapping as Menu. The copy test taps entries this way in
            // selection mode to build up a selection.
            int vIndex = pList.ItemsSource.Cast<object>().ToList().IndexOf(pItem);
            ((IListViewController)pList).NotifyRowTapped(vIndex, pList.TemplatedItems[vIndex]);
        });

        /// <summary>
        /// Serves both to wait until an operation shows up in the listing and to fetch the entry
        /// for the next step. Cast&lt;T&gt; throws if an item isn't a T.
        /// </summary>
        static Task<T> Entry<T>(Phone pPhone, Page pPage, string pName) where T : FileSystemEntry =>
            pPhone.WaitFor(() => List(pPage).ItemsSource.Cast<T>().FirstOrDefault(a => a.Name == pName));

        /// <summary>
        /// Opens (from the main page) a folder of the server as a guest (InternalStorage/...: the phone's sdcard; "": its
        /// shares), and waits for its entries.
        /// </summary>
        static async Task<BrowseNetworkPage> OpenRemote(Phone pPhone, string pPath)
        {
            // Popping to the root first means each call leaves exactly one browse page on the
            // stack, whatever the previous step left open.
            await pPhone.Ui(() => pPhone.MainPage.Navigation.PopToRootAsync());
            // Logs on to the phone's own name with an empty password, using the extra ports that
            // StartServer sets.
            var vCredential = new SMBCredential(Settings.DeviceName, "guest", "", 1445, 1137);
            var vPage = await pPhone.Ui(() => new BrowseNetworkPage(vCredential, pPath, pPath));
            await pPhone.Ui(() => pPhone.MainPage.Navigation.PushAsync(vPage));
            // Returns only once the listing has at least one entry, so this helper suits folders
            // that aren't empty.
            await pPhone.WaitFor(() => List(vPage).ItemsSource.Cast<object>().Any());
            return vPage;
        }

        /// <summary>
        /// Opens (from the main page) the Browse tab's QualeNix share (the app's own folder data/files/QualeNix).
        /// </summary>
        static async Task<BrowsePage> OpenLocal(Phone pPhone)
        {
            await pPhone.Ui(() => pPhone.MainPage.Navigation.PopToRootAsync());
            // Child 2 of the tabbed main page is the Browse tab.
            await pPhone.Ui(() => pPhone.MainPage.CurrentPage = pPhone.MainPage.Children[2]);
            var vShares = List(await pPhone.WaitForPage<ExploreSharesPage>());
            // The Browse tab lists the server library's local shares; selecting this one pushes
            // its BrowsePage.
            var vShare = await pPhone.WaitFor(() => vShares.ItemsSource.Cast<SMBLib.Server.FileSystemShare>().FirstOrDefault(a => a.Name == "QualeNix"));
            await pPhone.Ui(() => vShares.SelectedItem = vShare);
            return await pPhone.WaitForPage<BrowsePage>();
        }

        static async Task<OpenPage> Open(Phone pPhone, BrowseNetworkPage pFolder, string pName)
        {
            // Selecting a file entry in a remote listing pushes an OpenPage for it.
            var vEntry = await Entry<FileSystemEntry>(pPhone, pFolder, pName);
            await pPhone.Ui(() => List(pFolder).SelectedItem = vEntry);
            return await pPhone.WaitForPage<OpenPage>();
        }

        /// <summary>
        /// Taps the page's Open toolbar item and gives the file it hands on to another app, once handed on.
        /// </summary>
        static async Task<string> OpenWith(Phone pPhone, OpenPage pPage, string pName)
        {
            // Only log lines added after the click count, so an earlier hand-on of the same file
            // name can't satisfy the wait.
            int vFrom = Host.Lines.Count;
            await pPhone.Click(pPage.ToolbarItems[0]);
            await pPhone.WaitFor(() => Host.Lines.Skip(vFrom).Any(a => a.Contains(pName) && a.Contains("android.intent.action.VIEW")));
            // This is the path of the handed-on copy in the app's cache; it is returned without
            // checking that it exists, and callers read it.
            return Path.Combine(pPhone.Device, "data", "cache", "QualeNix", pName);
        }

        /// <summary>
        /// Maps a path on the phone's sdcard to the host directory behind it.
        /// </summary>
        static string Sd(Phone pPhone, string pPath) => Path.Combine(pPhone.Device, "sdcard", pPath);

        /// <summary>
        /// Maps a path in the app's own QualeNix folder, the share the Browse tab opens, to the
        /// host directory behind it.
        /// </summary>
        static string Local(Phone pPhone, string pPath) => Path.Combine(pPhone.Device, "data", "files", "QualeNix", pPath);

        /// <summary>
        /// Builds the seeding action for Phone.Start, which passes the phone's root directory d.
        /// Parent directories are created first, so nested paths such as Docs/Sub/In/s.txt work;
        /// existing files are overwritten.
        /// </summary>
        static Action<string> Files(params (string Path, string Text)[] pFiles) => d =>
        {
            foreach (var vFile in pFiles)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(d, vFile.Path)));
                File.WriteAllText(Path.Combine(d, vFile.Path), vFile.Text);
            }
        };

        /// <summary>
        /// Starts the server from the server tab; disposing stops it there and waits until its ports are free (the page
        /// shows it stopped before the service has let them go).
        /// </summary>
        static async Task<IDisposable> StartServer(Phone pPhone)
        {
            var vPage = await pPhone.WaitForPage<SMBPage>();
            await pPhone.Ui(() =>
            {
                // The redirect ports must be set before Start is tapped, because OpenRemote and
                // the discovery test expect the server on 1445 and 1137.
                Settings.PortRedirectTCP445 = 1445;
                Settings.PortRedirectUDP137 = 1137;
                Settings.PortRedirectUDP138 = 1138;
            });
            await pPhone.Click(Named<Button>(vPage, "btnStart"));
            // The Stop button becoming visible is what marks the server as started.
            await pPhone.WaitFor(() => Named<Button>(vPage, "btnStop").IsVisible);
            return new Stopper(async () =>
            {
                await pPhone.Click(Named<Button>(vPage, "btnStop"));
                await pPhone.WaitFor(() => Named<Button>(vPage, "btnStart").IsVisible);
                // Only 1445 and 1137 are probed; the UDP 1138 port is not waited for.
                await pPhone.WaitFor(() => Free(1445) && Free(1137));
            });
        }

        /// <summary>
        /// Probes a port by binding a TCP listener and then a UDP socket on it, releasing both at
        /// once. It returns true only if both binds succeed; a SocketException from either means
        /// the port is still held.
        /// </summary>
        static bool Free(int pPort)
        {
            try
            {
                var vTcp = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Any, pPort);
                vTcp.Start();
                vTcp.Stop();
                new System.Net.Sockets.UdpClient(pPort).Dispose();
                return true;
            }
            catch (System.Net.Sockets.SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Turns the asynchronous stop into IDisposable, so `using var` at the end of a test runs
        /// it.
        /// </summary>
        sealed class Stopper : IDisposable
        {
            readonly Func<Task> mStop;
            public Stopper(Func<Task> pStop) { mStop = pStop; }
            /// <summary>
            /// Dispose blocks on the stop task. A failure there surfaces wrapped in an
            /// AggregateException from Task.Wait.
            /// </summary>
            public void Dispose() => mStop().Wait();
        }

        /// <summary>
        /// Child 1 of the tabbed main page is the client tab.
        /// </summary>
        static async Task<ExploreNetworksPage> ClientTab(Phone pPhone)
        {
            await pPhone.Ui(() => pPhone.MainPage.CurrentPage = pPhone.MainPage.Children[1]);
            return await pPhone.WaitForPage<ExploreNetworksPage>();
        }

        [Fact]
        public async Task Discovery_FindsTheRunningServerOnAnExtraPort_BesideTheFavourites()
        {
            using (var vPhone = await Phone.Start())
            {
                using var vServer = await StartServer(vPhone);
                // The favourite is stored with ports 0/0 before the tab first appears, so the
                // initial refresh lists it from the store.
                await vPhone.Ui(() => CredentialDataStore.Current.AddItemAsync(new SMBCredential("NAS", "bob", "", 0, 0) { IsFavorite = true }));
                // The tab's first appearance runs the Refresh command (a second one while it runs would add the favourites twice).
                var vPage = await ClientTab(vPhone);
                var vList = Named<ListView>(vPage, "ItemsListView");
                // The first non-favourite entry is the one found by scanning, here the running
                // server.
                var vFound = await vPhone.WaitFor(() => vList.ItemsSource.Cast<SMBCredential>().FirstOrDefault(a => !a.IsFavorite));
                // Expects exactly two entries, with the favourite listed before the discovered
                // server.
                Assert.Equal(new[] { "NAS", vFound.DeviceName }, await vPhone.Ui(() => vList.ItemsSource.Cast<SMBCredential>().Select(a => a.DeviceName)));
                Assert.Equal(1445, vFound.TCPPort);
                Assert.Equal(1137, vFound.UDPPort);
                // The third argument makes the name comparison ignore case.
                Assert.Equal(Settings.DeviceName, vFound.DeviceName, true);
            }
        }

        [Fact]
        public async Task Credentials_AddEditDelete_PersistAcrossARestart()
        {
            using (var vPhone = await Phone.Start())
            {
                var vPage = await ClientTab(vPhone);
                var vList = List(vPage);
                // Three rounds of the add form. The empty name is rejected with an alert, and its
                // form is popped by hand before the loop waits for the tab page again.
                foreach (var vName in new[] { "", "NAS", "OLDBOX" })
                {
                    // Toolbar item 1 of the client tab opens the new-credential form.
                    await vPhone.Click(vPage.ToolbarItems[1]);
                    var vNew = await vPhone.WaitForPage<NewCredentialPage>();
                    await vPhone.Ui(() =>
                    {
                        Named<EntryCell>(vNew, "txtDeviceName").Text = vName;
                        Named<EntryCell>(vNew, "txtLogin").Text = @"HOME\alice";
                        Named<EntryCell>(vNew, "txtPassword").Text = "secret";
                        // An empty SMB port field falls back to 445, and the untouched NetBIOS
                        // port to 137.
                        Named<EntryCell>(vNew, "txtPortSMB445").Text = "";
                    });
                    await vPhone.Click(vNew.ToolbarItems[0]);
                    if (vName == "")
                    {
                        await vPhone.WaitFor(() => Host.Lines.Any(a => a.Contains("Enter a device name or an IP address.")));
                        await vPhone.Ui(() => vNew.Navigation.PopAsync());
                    }
                    await vPhone.WaitForPage<ExploreNetworksPage>();
                }
                var vNas = (await Items<SMBCredential>(vPhone, vList)).Single(a => a.DeviceName == "NAS");
                Assert.Equal(("HOME", "alice", 445, 137), (vNas.Domain, vNas.UserName, vNas.TCPPort, vNas.UDPPort));

                await Menu(vPhone, vList, vNas, "Edit");
                var vDetail = await vPhone.WaitForPage<CredentialDetailPage>();
                await vPhone.Ui(() =>
                {
                    // A login without a backslash leaves the domain empty after the edit, as the
                    // final assertion shows.
                    Named<EntryCell>(vDetail, "txtLogin").Text = "bob";
                    Named<EntryCell>(vDetail, "txtPortSMB445").Text = "1445";
                    // Clearing the NetBIOS port falls back to 137, while the SMB port becomes
                    // 1445.
                    Named<EntryCell>(vDetail, "txtPortNetbios137").Text = "";
                });
                await vPhone.Click(vDetail.ToolbarItems[0]);
                await vPhone.WaitForPage<ExploreNetworksPage>();

                var vOld = (await Items<SMBCredential>(vPhone, vList)).Single(a => a.DeviceName == "OLDBOX");
                // The answer is queued before the tap so that the delete confirmation gets Yes.
                Host.EnqueueAnswer("Yes");
                await Menu(vPhone, vList, vOld, "Delete");
                await vPhone.WaitFor(() => !vList.ItemsSource.Cast<SMBCredential>().Contains(vOld));

                vPhone.Shutdown();
                await vPhone.Boot();
                vPage = await ClientTab(vPhone);
                vList = List(vPage);
                // The pattern `is var l` always matches. The expression yields null until the list
                // has entries, which keeps WaitFor waiting after the reboot.
                var vKept = await vPhone.WaitFor(() => vList.ItemsSource.Cast<SMBCredential>().ToList() is var l && l.Count > 0 ? l : null);
                // Only the edited credential survives the restart: the deleted one is gone and the
                // empty-name one was never stored. Its password is kept along with the edited
                // fields.
                Assert.Equal(new[] { ("NAS", "", "bob", 1445, 137, "secret") }, vKept.Select(a => (a.DeviceName, a.Domain, a.UserName, a.TCPPort, a.UDPPort, a.Password)));
            }
        }

        [Fact]
        public async Task Browse_WrongPasswordThenTheRightOne_ListsSharesFolderAndSubfolder()
        {
            // The seeded tree gives the share a Docs folder holding only Sub, which the last
            // assertion relies on.
            using (var vPhone = await Phone.Start(d => Directory.CreateDirectory(Path.Combine(d, "sdcard", "Docs", "Sub"))))
            {
                await AddUser(vPhone);
                using var vServer = await StartServer(vPhone);
                // The favourite starts with a wrong password, so the first connection must fail
                // and show the login overlay.
                var vCredential = new SMBCredential(Settings.DeviceName, "alice", "wrong", 1445, 1137) { IsFavorite = true };
                var vPage = await ClientTab(vPhone);
                // Adds the credential the way the new-credential form does, by sending AddItem
                // through MessagingCenter.
                await vPhone.Ui(() => MessagingCenter.Send(new NewCredentialPage(), "AddItem", vCredential));
                var vList = List(vPage);
                await vPhone.WaitFor(() => vList.ItemsSource.Cast<SMBCredential>().Contains(vCredential));
                await vPhone.Ui(() => vList.SelectedItem = vCredential);
                var vRoot = await vPhone.WaitForPage<BrowseNetworkPage>();
                var vOverlay = Field<Grid>(vRoot, "gridLoginOverlay");
                await vPhone.WaitFor(() => vOverlay.IsVisible);
                // The view model's error message carries the SMB status of the refused logon.
                Assert.Equal("STATUS_LOGON_FAILURE", await vPhone.WaitFor(() => ((BaseViewModel)vRoot.BindingContext).ErrorMessage));
                // A port that isn't a number is reported; the overlay comes back on the next refresh.
                await vPhone.Ui(() => Field<MyEntryCell>(vRoot, "txtPortSMB445").Text = "14x5");
                // The overlay's last button in layout order is the one that retries the logon.
                await vPhone.Click(All(vOverlay).OfType<Button>().Last());
                // A non-numeric port shows an error alert and does not connect.
                await vPhone.WaitFor(() => Host.Lines.Any(a => a.StartsWith("Alert: Error | System.FormatException")));
                await vPhone.Click(Field<ToolbarItem>(vRoot, "tbiRefresh"));
                await vPhone.WaitFor(() => vOverlay.IsVisible);
                await vPhone.Ui(() => Field<PasswordCell>(vRoot, "txtPassword").Text = "secret");
                await vPhone.Click(All(vOverlay).OfType<Button>().Last());

                var vShares = List(vRoot);
                var vShare = await vPhone.WaitFor(() => vShares.ItemsSource.Cast<FileSystemEntry>().FirstOrDefault(a => a.Name == "InternalStorage"));
                // After the successful retry, the single stored credential holds the corrected
                // password.
                Assert.Equal("secret", (await CredentialDataStore.Current.GetItemsAsync(true)).Single().Password);
                await vPhone.Ui(() => vShares.SelectedItem = vShare);
                // Selecting the share pushes a new BrowseNetworkPage; the wait skips the root page
                // still on top until the push happens.
                var vShareListing = List(await vPhone.WaitFor(() => vPhone.CurrentPage != vRoot ? vPhone.CurrentPage as BrowseNetworkPage : null));
                var vDocs = await vPhone.WaitFor(() => vShareListing.ItemsSource.Cast<FileSystemEntry>().FirstOrDefault(a => a.Name == "Docs"));
                await vPhone.Ui(() => vShareListing.SelectedItem = vDocs);
                var vFolder = await vPhone.WaitFor(() => vPhone.CurrentPage is BrowseNetworkPage p && List(p) != vShareListing ? p : null);
                // SingleOrDefault stays null while the listing is empty and would throw if Docs
                // held more than Sub.
                var vSub = await vPhone.WaitFor(() => List(vFolder).ItemsSource.Cast<FileSystemEntry>().SingleOrDefault());
                // FullName is normalised to forward slashes before comparing.
                Assert.Equal(("Sub", true, "InternalStorage/Docs/Sub"), (vSub.Name, vSub.IsDirectory, vSub.FullName.Replace('\\', '/')));
            }
        }

        [Fact]
        public async Task FileOperations_NewFolderRenameDelete_OnTheServer()
        {
            using (var vPhone = await Phone.Start(Files(("sdcard/Docs/a.txt", "hello"))))
            {
                using var vServer = await StartServer(vPhone);
                var vPage = await OpenRemote(vPhone, "InternalStorage/Docs");

                // Answers the add action's choice prompt with the folder option.
                Host.EnqueueAnswer("Create folder");
                await vPhone.Click(Field<ToolbarItem>(vPage, "tbiAdd"));
                var vNewDirectory = Field<Grid>(vPage, "gridNewDirectory");
                await vPhone.WaitFor(() => vNewDirectory.IsVisible);
                await vPhone.Ui(() => Field<MyEntryCell>(vPage, "txtDirectoryName").Text = "New");
                await vPhone.Click(All(vNewDirectory).OfType<Button>().Last());
                await Entry<FileSystemEntry>(vPhone, vPage, "New");
                // The folder created over SMB must appear on the phone's sdcard.
                Assert.True(Directory.Exists(Sd(vPhone, "Docs/New")));

                await Menu(vPhone, List(vPage), await Entry<FileSystemEntry>(vPhone, vPage, "a.txt"), "Rename");
                var vRename = Field<Grid>(vPage, "gridRenameOverlay");
                await vPhone.WaitFor(() => vRename.IsVisible);
                await vPhone.Ui(() => Field<MyEntryCell>(vPage, "txtFileName").Text = "b.txt");
                await vPhone.Click(All(vRename).OfType<Button>().Last());
                await Entry<FileSystemEntry>(vPhone, vPage, "b.txt");
                // The rename keeps the content under the new name and removes the old one.
                Assert.Equal("hello", File.ReadAllText(Sd(vPhone, "Docs/b.txt")));
                Assert.False(File.Exists(Sd(vPhone, "Docs/a.txt")));

                // A file is written straight to disk so the deleted folder is not empty; its
                // removal shows the delete is recursive.
                File.WriteAllText(Sd(vPhone, "Docs/New/x.txt"), "x");
                // Queues Yes for the delete confirmation.
                Host.EnqueueAnswer("Yes");
                await Menu(vPhone, List(vPage), await Entry<FileSystemEntry>(vPhone, vPage, "New"), "Delete");
                await vPhone.WaitFor(() => !Directory.Exists(Sd(vPhone, "Docs/New")));
            }
        }

        [Fact]
        public async Task CopyAndCut_PasteAcrossServerAndPhone_AskingBeforeOverwriting()
        {
            using (var vPhone = await Phone.Start(Files(("sdcard/Docs/a.txt", "remote a"), ("sdcard/Docs/b.txt", "remote b"),
                ("data/files/QualeNix/a.txt", "old a"), ("data/files/QualeNix/b.txt", "old b"), ("data/files/QualeNix/c.txt", "local c"))))
            {
                // A fixed modification time lets the test check that moving the file to the server
                // keeps it.
                File.SetLastWriteTimeUtc(Local(vPhone, "c.txt"), new DateTime(2001, 2, 3, 4, 5, 6, DateTimeKind.Utc));
                using var vServer = await StartServer(vPhone);
                var vRemote = await OpenRemote(vPhone, "InternalStorage/Docs");
                var vRemoteList = (MyListView)List(vRemote);
                // Selection mode makes the taps below select entries rather than open them.
                await vPhone.Click(Field<ToolbarItem>(vRemote, "tbiSelectionMode"));
                foreach (var vName in new[] { "a.txt", "b.txt" })
                {
                    await Tap(vPhone, vRemoteList, await Entry<FileSystemEntry>(vPhone, vRemote, vName));
                }
                await vPhone.Click(Field<Button>(vRemote, "btnCopy"));

                var vLocal = await OpenLocal(vPhone);
                // Both copied names already exist locally, so two conflict prompts come, consumed
                // in order: a.txt is replaced and b.txt is skipped.
                Host.EnqueueAnswer("Replace");
                Host.EnqueueAnswer("Skip");
                await vPhone.Click(Field<Button>(vLocal, "btnPaste"));
                await vPhone.WaitFor(() => File.ReadAllText(Local(vPhone, "a.txt")) == "remote a");
                Assert.Equal("old b", File.ReadAllText(Local(vPhone, "b.txt")));

                // Cut marks the local file; the paste on the server copies it, and the local
                // original must go afterwards.
                await Menu(vPhone, List(vLocal), await Entry<FileSystemEntry>(vPhone, vLocal, "c.txt"), "Cut");
                vRemote = await OpenRemote(vPhone, "InternalStorage/Docs");
                await vPhone.Click(Field<MyButton>(vRemote, "btnPaste"));
                await Entry<FileSystemEntry>(vPhone, vRemote, "c.txt");
                Assert.Equal("local c", File.ReadAllText(Sd(vPhone, "Docs/c.txt")));
                Assert.Equal(new DateTime(2001, 2, 3, 4, 5, 6, DateTimeKind.Utc), File.GetLastWriteTimeUtc(Sd(vPhone, "Docs/c.txt")));
                await vPhone.WaitFor(() => !File.Exists(Local(vPhone, "c.txt")));
            }
        }

        [Fact]
        public async Task Paste_IntoTheSameFolderCopiesTheTreeRenamed_AndAFolderIntoItselfIsRefused()
        {
            using (var vPhone = await Phone.Start(Files(("sdcard/Docs/a.txt", "a"), ("sdcard/Docs/Sub/In/s.txt", "s"))))
            {
                using var vServer = await StartServer(vPhone);
                var vPage = await OpenRemote(vPhone, "InternalStorage/Docs");
                var vList = List(vPage);
                await Menu(vPhone, vList, await Entry<FileSystemEntry>(vPhone, vPage, "a.txt"), "Copy");
                // Pasting into the source folder names the first copy "a - Copy.txt" and the
                // second "a - Copy (2).txt".
                for (int i = 0; i < 2; i++)
                {
                    await vPhone.Click(Field<MyButton>(vPage, "btnPaste"));
                    await Entry<FileSystemEntry>(vPhone, vPage, i == 0 ? "a - Copy.txt" : "a - Copy (2).txt");
                }
                Assert.Equal("a", File.ReadAllText(Sd(vPhone, "Docs/a - Copy (2).txt")));

                await Menu(vPhone, vList, await Entry<FileSystemEntry>(vPhone, vPage, "Sub"), "Copy");
                for (int i = 0; i < 2; i++)
                {
                    await vPhone.Click(Field<MyButton>(vPage, "btnPaste"));
                    await Entry<FileSystemEntry>(vPhone, vPage, i == 0 ? "Sub - Copy" : "Sub - Copy (2)");
                }
                // The folder copy includes the nested In folder and its file.
                Assert.Equal("s", File.ReadAllText(Sd(vPhone, "Docs/Sub - Copy (2)/In/s.txt")));

                // Pasting the copied Sub into Sub itself is refused with an alert.
                await Menu(vPhone, vList, await Entry<FileSystemEntry>(vPhone, vPage, "Sub"), "Paste");
                await vPhone.WaitFor(() => Host.Lines.Any(a => a.Contains("can't be copied or moved into itself")));
                // Sub still holds only In, so the refused paste created nothing inside it.
                Assert.Equal(new[] { "In" }, Directory.GetFileSystemEntries(Sd(vPhone, "Docs/Sub")).Select(Path.GetFileName));
            }
        }

        [Fact]
        public async Task Paste_ShowsTheTransfer_AndCancelRemovesThePartialFile()
        {
            // 2 << 20 is 2,097,152 zero bytes.
            using (var vPhone = await Phone.Start(d => { Directory.CreateDirectory(Path.Combine(d, "sdcard", "Docs")); File.WriteAllBytes(Path.Combine(d, "sdcard", "Docs", "big.bin"), new byte[2 << 20]); }))
            {
                using var vServer = await StartServer(vPhone);
                var vRemote = await OpenRemote(vPhone, "InternalStorage/Docs");
                await Menu(vPhone, List(vRemote), await Entry<FileSystemEntry>(vPhone, vRemote, "big.bin"), "Copy");
                var vLocal = await OpenLocal(vPhone);
                await vPhone.Click(Field<Button>(vLocal, "btnPaste"));
                // The progress view's repeater holds one row per running transfer.
                var vProgress = All(vLocal).OfType<ProgressView>().Single().FindByName<MyRepeaterView>("ItemsListView");
                // A row with bytes already transferred means the copy is under way when cancel is
                // tapped.
                var vRow = await vPhone.WaitFor(() => vProgress.Children.FirstOrDefault(a => ((ProgressEntry)a.BindingContext).BytesTransferred > 0));
                var vEntry = (ProgressEntry)vRow.BindingContext;
                // BytesMaximum is the full file length, 2L << 20.
                Assert.Equal(("big.bin", 2L << 20), (vEntry.Entry.Name, vEntry.BytesMaximum));
                // The row's only button cancels that transfer.
                await vPhone.Click(All(vRow).OfType<MyButton>().Single());
                await vPhone.WaitFor(() => vProgress.Children.Count == 0);
                // The cancelled copy's partial file must be deleted locally.
                await vPhone.WaitFor(() => !File.Exists(Local(vPhone, "big.bin")));
            }
        }

        [Fact]
        public async Task OpenFile_ShowsText_ServesImageAndVideoOverHttp_AndOffersOpenWith()
        {
            // The byte cast wraps at 256, so the 3000 bytes cycle through 0 to 255 and the
            // requested range has known content.
            var vBytes = Enumerable.Range(0, 3000).Select(a => (byte)a).ToArray();
            using (var vPhone = await Phone.Start(d =>
            {
                Files(("sdcard/Docs/read.txt", "some text"), ("sdcard/Docs/data.zip", "zipped"))(d);
                File.WriteAllBytes(Path.Combine(d, "sdcard/Docs/pic.png"), vBytes);
                File.WriteAllBytes(Path.Combine(d, "sdcard/Docs/clip.mp4"), vBytes);
            }))
            {
                using var vServer = await StartServer(vPhone);
                var vFolder = await OpenRemote(vPhone, "InternalStorage/Docs");
                // Back pops the open page and returns to the folder listing.
                async Task Back() => await vPhone.Ui(() => vFolder.Navigation.PopAsync());

                var vText = await Open(vPhone, vFolder, "read.txt");
                Assert.Equal("some text", await vPhone.WaitFor(() => Named<Label>(vText, "ctlText").Text));
                await Back();

                var vImage = await Open(vPhone, vFolder, "pic.png");
                // The image is shown from a URI served by the app, not from a local file.
                var vUri = await vPhone.WaitFor(() => (Named<Image>(vImage, "ctlImage").Source as UriImageSource)?.Uri);
                Assert.Equal("127.0.0.1", vUri.Host);
                using (var vHttp = new System.Net.Http.HttpClient())
                {
                    var vRequest = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, vUri);
                    // Range 1000-1009 is inclusive, so the 206 answer must carry exactly 10 bytes.
                    vRequest.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(1000, 1009);
                    var vResponse = await vHttp.SendAsync(vRequest);
                    Assert.Equal(System.Net.HttpStatusCode.PartialContent, vResponse.StatusCode);
                    Assert.Equal(vBytes.Skip(1000).Take(10), await vResponse.Content.ReadAsByteArrayAsync());
                }
                using (var vTcp = new System.Net.Sockets.TcpClient("127.0.0.1", vUri.Port))
                {
                    // header names in lower case: the body is read before the answer, the range is served
                    var vNet = vTcp.GetStream();
                    // Sends a POST with lower-case header names and a declared two-byte body that
                    // hasn't been sent yet.
                    vNet.Write(System.Text.Encoding.ASCII.GetBytes($"POST {vUri.AbsolutePath} HTTP/1.0\r\ncontent-length: 2\r\nrange: bytes=1000-1009\r\n\r\n"));
                    await Task.Delay(300);
                    // Nothing may come back until the declared body has arrived.
                    Assert.False(vNet.DataAvailable);
                    vNet.Write(System.Text.Encoding.ASCII.GetBytes("{}"));
                    // Latin1 maps each byte to one character, so the tail of the answer can be
                    // compared byte for byte with the file.
                    string vAnswer = await new StreamReader(vNet, System.Text.Encoding.Latin1).ReadToEndAsync();
                    Assert.StartsWith("HTTP/1.0 206", vAnswer);
                    Assert.EndsWith(System.Text.Encoding.Latin1.GetString(vBytes, 1000, 10), vAnswer);
                }
                using (var vEth0 = new System.Net.Sockets.TcpClient())
                {
                    // The same port must refuse a connection at another address of the phone, so
                    // the server answers only at the URI's host.
                    await Assert.ThrowsAnyAsync<System.Net.Sockets.SocketException>(() => vEth0.ConnectAsync("10.0.2.15", vUri.Port));
                }
                // The copy handed on to another app holds the same bytes as the file on the
                // server.
                Assert.Equal(vBytes, File.ReadAllBytes(await OpenWith(vPhone, vImage, "pic.png")));
                await Back();

                var vVideo = await Open(vPhone, vFolder, "clip.mp4");
                var vVideoUri = await vPhone.WaitFor(() => Named<MediaPlayerView>(vVideo, "ctlMediaPlayer").UriSource);
                // The video view logs a 206 video/mp4 answer with all 3000 bytes read from the
                // served URI.
                await vPhone.WaitFor(() => Host.Lines.Contains($"VideoView: {vVideoUri} -> 206 video/mp4, 3000 bytes read"));
                await Back();

                var vOther = await Open(vPhone, vFolder, "data.zip");
                // A file type with no viewer gets a button to hand it on to another app.
                await vPhone.Click(All(vOther).OfType<MyButton>().Single(a => a.Text == "Open with another app"));
                await vPhone.WaitFor(() => Host.Lines.Any(a => a.Contains("data.zip") && a.Contains("android.intent.action.VIEW")));
            }
        }

        [Fact]
        public async Task OpenWith_AfterTheTextIsShown_HandsOnTheWholeFile()
        {
            using (var vPhone = await Phone.Start(Files(("sdcard/Docs/note.txt", "the whole text"))))
            {
                using var vServer = await StartServer(vPhone);
                var vPage = await Open(vPhone, await OpenRemote(vPhone, "InternalStorage/Docs"), "note.txt");
                Assert.Equal("the whole text", await vPhone.WaitFor(() => Named<Label>(vPage, "ctlText").Text));
                // Handing on a file whose text is already shown still passes on the complete file.
                Assert.Equal("the whole text", File.ReadAllText(await OpenWith(vPhone, vPage, "note.txt")));
            }
        }

        [Fact]
        public async Task Browse_AfterTheServerDroppedTheSession_ConnectsAgainOnRefresh()
        {
            using (var vPhone = await Phone.Start())
            {
                using var vServer = await StartServer(vPhone);
                // The empty path opens the server's list of shares.
                var vPage = await OpenRemote(vPhone, "");
                // Main page child 0 is the server tab, which lists the server's sessions.
                var vSessions = Named<ListView>(vPhone.MainPage.Children[0], "ctlListSessions");
                // ItemsSource may still be null before the first session appears, hence the
                // null-conditional.
                var vSession = await vPhone.WaitFor(() => vSessions.ItemsSource?.Cast<object>().FirstOrDefault());
                // Disconnecting from the server side drops the session the browse page is using.
                await Menu(vPhone, vSessions, vSession, "Disconnect");
                await vPhone.WaitFor(() => !vSessions.ItemsSource.Cast<object>().Any());

                await vPhone.Click(Field<ToolbarItem>(vPage, "tbiRefresh"));
                // Waits until the refresh has finished and the shares are listed again over a new
                // connection.
                await vPhone.WaitFor(() => !((BaseViewModel)vPage.BindingContext).IsBusy && List(vPage).ItemsSource.Cast<FileSystemEntry>().Any(a => a.Name == "InternalStorage"));
                // A successful reconnect leaves no error message behind.
                Assert.Null(((BaseViewModel)vPage.BindingContext).ErrorMessage);
            }
        }
    }
}
