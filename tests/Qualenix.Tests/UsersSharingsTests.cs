/*
 * Drives the app's users and sharings pages through their real buttons, toolbar items and list
 * cells, then checks the outcome three ways: in the user and sharing lists, in the stored data,
 * and with smbclient runs against the running server. Each test starts its own Phone, steps
 * through the page helpers at the bottom (open a page, fill cells, save, delete), and waits on the
 * UI rather than sleeping. Dialog answers are queued on Host before the click that asks for them,
 * and dialog texts are found by scanning Host.Lines from a count taken beforehand. Two tests call
 * the access handler and UserCollection directly, to pin the rules for rights, passwords and
 * guests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using AndroidStub;
using Qualenix.Controls;
using Qualenix.Models;
using Qualenix.Services;
using Qualenix.Strings;
using SMBLib.Server;
using Xamarin.Forms;
using Xunit;

namespace Qualenix.Tests
{
    /// <summary>
    /// Users, sharings and the rights the server applies (issue 8), through the server tab's and
    /// Settings' buttons, checked on the pages, in the stored properties and with smbclient.
    /// </summary>
    public class UsersSharingsTests
    {
        /// <summary>
        /// Server host that every smbclient command and held session connects to; all share paths
        /// below are built from it.
        /// </summary>
        const string Address = "10.0.2.15";

        /// <summary>
        /// Localized text for a key, so buttons, menu answers and messages are matched by the
        /// strings the app shows rather than by fixed wording.
        /// </summary>
        static string S(string pKey) => LocalizedStrings.Instance[pKey];

        /// <summary>Whether a dialog printed since line pFrom shows the text of pKey.</summary>
        static bool Shown(int pFrom, string pKey) => Host.Lines.Skip(pFrom).Any(a => a.Contains(S(pKey)));

        // ---- users ----

        [Fact]
        public async Task Users_AddEditDisableDelete_FromServerTab()
        {
            using (var vPhone = await Phone.Start())
            {
                // Picking the mode in the sheet must also store it in Settings, which the next
                // line checks.
                var vUsers = await OpenUsers(vPhone, "AUTHENTICATION_USERS_WITH_RIGHTS");
                Assert.Equal(AuthenticationType.UsersWithRights, await vPhone.Ui(() => Settings.AuthenticationType));

                // Global write off gives the user Read, and the QualeNix sharing is set to read
                // on, write off, so both the global and the sharing right should be stored as
                // Read.
                await AddUser(vPhone, vUsers, "alice", "pw1", pWrite: false, pShare: "QualeNix", pShareRead: true, pShareWrite: false);
                // Stored() reads back from the data store rather than from the page's list, so
                // this proves the save was persisted.
                var vAlice = Stored().Single(a => a.AccountName == "alice");
                Assert.Equal(("pw1", UserRight.Read, UserRight.Read), (vAlice.Password, vAlice.Rights, vAlice.Permissions.Single(a => a.Name == "QualeNix").Rights));

                var vDetail = await OpenUser(vPhone, vUsers, "alice");
                await vPhone.Ui(() => vDetail.FindByName<PasswordCell>("txtPassword").Text = "pw2");
                await Save(vPhone, vDetail);
                Assert.Equal("pw2", Stored().Single(a => a.AccountName == "alice").Password);

                // The detail page closes on save, so it is reopened from the list before each
                // further edit.
                vDetail = await OpenUser(vPhone, vUsers, "alice");
                await vPhone.Ui(() => vDetail.FindByName<MySwitchCell>("switchEnabled").On = false);
                await Save(vPhone, vDetail);
                Assert.False(Stored().Single(a => a.AccountName == "alice").IsActivated);

                // DeleteFromList queues the YES answer itself; the removal is then awaited in
                // storage before the list is checked.
                await DeleteFromList(vPhone, vUsers, (User a) => a.AccountName == "alice");
                await vPhone.WaitFor(() => !Stored().Any(a => a.AccountName == "alice"));
                Assert.DoesNotContain(await vPhone.Ui(() => Listed<User>(vUsers)), a => a.AccountName == "alice");
            }
        }

        [Fact]
        public async Task Users_AndAuthenticationType_PersistAcrossRestart()
        {
            using (var vPhone = await Phone.Start())
            {
                var vUsers = await OpenUsers(vPhone, "AUTHENTICATION_USERS_WITH_RIGHTS");
                await AddUser(vPhone, vUsers, "alice", "pw1");
                // Returns to the root page before the shutdown, so the reboot does not start with
                // the users page still open.
                await vPhone.Ui(() => vUsers.Navigation.PopToRootAsync());

                // Shutdown and Boot simulate a restart, so the mode and the user seen afterwards
                // must come from storage.
                Host.Shutdown();
                await vPhone.Boot();

                // No mode key is passed, so the button text shown after the reboot comes from the
                // stored mode and not from a new choice.
                vUsers = await OpenUsers(vPhone);
                Assert.Equal(S("AUTHENTICATION_USERS_WITH_RIGHTS"), await vPhone.Ui(() => vUsers.FindByName<Button>("btnAuthenticationType").Text));
                await vPhone.WaitFor(() => Listed<User>(vUsers).Any(a => a.AccountName == "alice" && a.Password == "pw1"));
            }
        }

        [Fact]
        public async Task NewUser_RefusesEmptyAndExistingNames()
        {
            using (var vPhone = await Phone.Start())
            {
                var vUsers = await OpenUsers(vPhone, "AUTHENTICATION_USERS_WITH_RIGHTS");
                await vPhone.Click(await vPhone.Ui(() => vUsers.ToolbarItems.First(a => a.Text == S("ADD"))));
                var vNew = await vPhone.WaitForPage<NewUserPage>();
                // Each pair is a login and the message key its save should show: blank text counts
                // as empty, and " GUEST " matches the predefined "guest", so the check trims
                // spaces and ignores case.
                foreach (var (vName, vError) in new[] { ("  ", "ERROR_ACCOUNT_EMPTY"), (" GUEST ", "ERROR_ACCOUNT_ALREADY_EXISTS") })
                {
                    await vPhone.Ui(() => vNew.FindByName<MyEntryCell>("txtLogin").Text = vName);
                    // The count of lines printed so far; Shown looks only past it, so a message
                    // from the previous round cannot pass for this one.
                    int vFrom = Host.Lines.Count;
                    await Save(vPhone, vNew, pExpectClosed: false);
                    await vPhone.WaitFor(() => Shown(vFrom, vError));
                }
                // Neither save may close the page, and afterwards the store still holds only the
                // predefined guest account.
                Assert.Same(vNew, vPhone.CurrentPage);
                Assert.Equal(new[] { "guest" }, Stored().Select(a => a.AccountName));
            }
        }

        [Fact]
        public async Task UserDetail_GuestTakesNoPassword_AndEnablingItNeedsConfirmation()
        {
            using (var vPhone = await Phone.Start())
            {
                var vUsers = await OpenUsers(vPhone, "AUTHENTICATION_USERS_WITH_RIGHTS");
                await AddUser(vPhone, vUsers, "alice", "pw1");
                var vDetail = await OpenUser(vPhone, vUsers, "alice");
                // Typing the guest's name, in any case, should disable the password cell and clear
                // it.
                await vPhone.Ui(() => vDetail.FindByName<MyEntryCell>("txtLogin").Text = "Guest");
                Assert.Equal((false, ""), await vPhone.Ui(() => (vDetail.FindByName<PasswordCell>("txtPassword").IsEnabled, vDetail.FindByName<PasswordCell>("txtPassword").Text)));

                // Pops the detail page first, then opens the real guest entry from the list.
                vDetail = await OpenUser(vPhone, vUsers, "guest", pFromDetail: vDetail);
                int vFrom = Host.Lines.Count;
                // No answer is queued for the warning, so the test expects the switch to end up
                // off again.
                await vPhone.Ui(() => vDetail.FindByName<MySwitchCell>("switchEnabled").On = true);
                await vPhone.WaitFor(() => Shown(vFrom, "SECURITY_WARNING_ALLOW_GUEST"));
                await vPhone.WaitFor(() => !vDetail.FindByName<MySwitchCell>("switchEnabled").On);
            }
        }

        [Fact]
        public async Task AuthenticationType_Chosen_IsSavedAndDropsAllConnections()
        {
            using (var vPhone = await Phone.Start())
            {
                string vPort = await StartServer(vPhone);
                // An anonymous session is opened and held before the mode changes, so the change
                // has a live connection to drop.
                using (var vSession = await HeldSession.Open(vPhone, vPort, "QualeNix", null))
                {
                    await OpenUsers(vPhone, "AUTHENTICATION_ANONYMOUS_WITH_CONFIRM");
                    Assert.True(await vSession.WaitDropped());
                }
                // Reads the persisted application properties directly; the mode is stored under
                // "AuthenticationType" as the enum's int value.
                var vStored = await DependencyService.Get<Xamarin.Forms.Internals.IDeserializer>().DeserializePropertiesAsync();
                Assert.Equal((int)AuthenticationType.AnonymousWithConfirm, vStored["AuthenticationType"]);
            }
        }

        // ---- sharings ----

        [Fact]
        public async Task Sharings_AddInAppAndPickedFolder_EditDelete_FromSettings()
        {
            // The start callback gets the device's root folder and creates sdcard/Music there
            // before the app runs, so the picker has a folder to return.
            using (var vPhone = await Phone.Start(a => Directory.CreateDirectory(Path.Combine(a, "sdcard", "Music"))))
            {
                var vSharings = await OpenSharingsFromSettings(vPhone);
                await AddSharing(vPhone, vSharings, "Box", pInApp: true);
                // The Box sharing lives inside the app; Music is a folder picked through the
                // document picker.
                await AddSharing(vPhone, vSharings, "Music", pPicked: "sdcard/Music");

                // Selecting the list item is what opens the sharing's detail page.
                await vPhone.Ui(() => vSharings.FindByName<ListView>("ItemsListView").SelectedItem = ((IEnumerable<Sharing>)vSharings.FindByName<ListView>("ItemsListView").ItemsSource).First(a => a.Name == "Music"));
                var vDetail = await vPhone.WaitForPage<SharingDetailPage>();
                await vPhone.Ui(() => vDetail.FindByName<MyEntryCell>("txtDescription").Text = "songs");
                await Save(vPhone, vDetail);

                await DeleteFromList(vPhone, vSharings, (Sharing a) => a.Name == "Box");
                int vFrom = Host.Lines.Count;
                // QualeNix is predefined, so no YES is queued: deleting it must be refused with a
                // message instead.
                await DeleteFromList(vPhone, vSharings, (Sharing a) => a.Name == "QualeNix", pConfirm: false);
                await vPhone.WaitFor(() => Shown(vFrom, "CANT_DELETE_PREDEFINED_SHARINGS"));

                await vPhone.Click(await vPhone.Ui(() => vSharings.ToolbarItems.First(a => a.Text == S("REFRESH"))));
                // After a refresh, waits until exactly one deletable sharing is listed; the
                // pattern returns the list only when Count is 1 and null otherwise, which proves
                // Box is gone and Music stayed.
                var vStored = await vPhone.WaitFor(() => Listed<Sharing>(vSharings).Where(a => a.IsCanDelete).ToList() is var v && v.Count == 1 ? v : null);
                Assert.Equal(("Music", "songs", false), (vStored[0].Name, vStored[0].Description, vStored[0].IsSandbox));
                // A picked folder is stored as a content URI, not as a file path, and is not a
                // sandbox sharing.
                Assert.StartsWith("content://", vStored[0].Path);
                Assert.Contains(await vPhone.Ui(() => Listed<Sharing>(vSharings)), a => a.Name == "QualeNix");
            }
        }

        [Fact]
        public async Task Sharings_RunningServerTakesTheNewListAtOnce()
        {
            using (var vPhone = await Phone.Start())
            {
                string vPort = await StartServer(vPhone);
                var vSharings = await OpenSharings(vPhone);
                await AddSharing(vPhone, vSharings, "Box", pInApp: true);
                // The server is already running, so the new sharing must show up in its share list
                // without a restart; Eventually polls until it does.
                await Eventually(async () => (await Smb(vPort, null, "-L", Address)).Contains("Box"));
                // Writes a file through the new sharing and checks it landed under the app's
                // data/files/Box folder on the device.
                Assert.Contains("putting file", await Smb(vPort, null, "//" + Address + "/Box", "-c", "put /etc/hostname h.txt"));
                Assert.True(File.Exists(Path.Combine(vPhone.Device, "data", "files", "Box", "h.txt")));
            }
        }

        [Fact]
        public async Task NewSharing_RefusesEmptyDuplicateAndFolderlessNames()
        {
            using (var vPhone = await Phone.Start())
            {
                var vSharings = await OpenSharings(vPhone);
                await vPhone.Click(await vPhone.Ui(() => vSharings.ToolbarItems.First(a => a.Text == S("ADD"))));
                var vNew = await vPhone.WaitForPage<NewSharingPage>();
                // Name, in-app switch and expected error: a blank name, "qualenix" clashing with
                // the predefined QualeNix regardless of case, and "Box" outside the app with no
                // folder picked.
                foreach (var (vName, vInApp, vError) in new[] { (" ", true, "ERROR_SHARING_EMPTY"), ("qualenix", true, "ERROR_SHARING_ALREADY_EXISTS"), ("Box", false, "PATH_CANT_BE_EMPTY") })
                {
                    await vPhone.Ui(() => { vNew.FindByName<MyEntryCell>("txtName").Text = vName; vNew.FindByName<MySwitchCell>("ctlSwitchInternal").On = vInApp; });
                    int vFrom = Host.Lines.Count;
                    await Save(vPhone, vNew, pExpectClosed: false);
                    await vPhone.WaitFor(() => Shown(vFrom, vError));
                }
                Assert.Same(vNew, vPhone.CurrentPage);
                // None of the three attempts may have added a deletable sharing.
                Assert.DoesNotContain(await vPhone.Ui(() => Listed<Sharing>(vSharings)), a => a.IsCanDelete);
            }
        }

        // ---- rights the running server applies ----

        [Fact]
        public async Task Rights_ReadOnlyUserGetsButCannotPut_AndCannotOpenASharingWithoutRight()
        {
            // Seeds a.txt in the QualeNix sharing's folder before the app starts, so there is a
            // file to get.
            using (var vPhone = await Phone.Start(a => WriteFile(a, "data/files/QualeNix/a.txt", "hello")))
            {
                var vUsers = await OpenUsers(vPhone, "AUTHENTICATION_USERS_WITH_RIGHTS");
                // bob may write globally, but InternalStorage has both its read and write switches
                // off, so bob must not even connect to it.
                await AddUser(vPhone, vUsers, "bob", "pw1", pWrite: true, pShare: "InternalStorage", pShareRead: false, pShareWrite: false);
                // carol gets global read only, with no sharing of her own set.
                await AddUser(vPhone, vUsers, "carol", "pw2", pWrite: false);
                string vPort = await StartServer(vPhone);

                string vGot = Path.Combine(vPhone.Device, "got.txt");
                // One smbclient run does the get and then the put, separated by a semicolon, so a
                // single output shows both results.
                string vCarol = await Smb(vPort, "carol%pw2", "//" + Address + "/QualeNix", "-c", $"get a.txt {vGot}; put /etc/hostname h.txt");
                Assert.Equal("hello", File.ReadAllText(vGot));
                Assert.Contains("NT_STATUS_ACCESS_DENIED opening remote file \\h.txt", vCarol);
                // bob's global write right applies on QualeNix, which has no entry of its own for
                // him.
                Assert.Contains("putting file", await Smb(vPort, "bob%pw1", "//" + Address + "/QualeNix", "-c", "put /etc/hostname h.txt"));
                Assert.Contains("tree connect failed: NT_STATUS_ACCESS_DENIED", await Smb(vPort, "bob%pw1", "//" + Address + "/InternalStorage", "-c", "ls"));
            }
        }

        [Fact]
        public async Task Rights_DisabledOrDeletedUserIsRefusedAndItsSessionDropped()
        {
            using (var vPhone = await Phone.Start())
            {
                string vPort = await StartServer(vPhone);
                var vUsers = await OpenUsers(vPhone, "AUTHENTICATION_USERS_WITH_RIGHTS");
                await AddUser(vPhone, vUsers, "bob", "pw1");
                await AddUser(vPhone, vUsers, "carol", "pw2");

                // Each user holds a live session while being disabled or deleted, and the drop of
                // that session is then awaited.
                using (var vSession = await HeldSession.Open(vPhone, vPort, "QualeNix", "bob%pw1"))
                {
                    var vDetail = await OpenUser(vPhone, vUsers, "bob");
                    await vPhone.Ui(() => vDetail.FindByName<MySwitchCell>("switchEnabled").On = false);
                    await Save(vPhone, vDetail);
                    Assert.True(await vSession.WaitDropped());
                }
                using (var vSession = await HeldSession.Open(vPhone, vPort, "QualeNix", "carol%pw2"))
                {
                    await DeleteFromList(vPhone, vUsers, (User a) => a.AccountName == "carol");
                    Assert.True(await vSession.WaitDropped());
                }
                // Once disabled or deleted, neither user can log on again.
                foreach (string vUser in new[] { "bob%pw1", "carol%pw2" })
                {
                    Assert.Contains("NT_STATUS_LOGON_FAILURE", await Smb(vPort, vUser, "//" + Address + "/QualeNix", "-c", "ls"));
                }
            }
        }

        [Fact]
        public async Task Rights_GuestIsLetInOnlyInTheAnonymousModes()
        {
            using (var vPhone = await Phone.Start())
            {
                string vPort = await StartServer(vPhone);
                var vUsers = await OpenUsers(vPhone);
                // Each mode with whether an anonymous listing should get in; the order switches
                // from a guest mode to the users mode and back.
                foreach (var (vMode, vIn) in new[] { ("AUTHENTICATION_ANONYMOUS_WITH_CONFIRM", true), ("AUTHENTICATION_USERS_WITH_RIGHTS", false), ("AUTHENTICATION_ANONYMOUS", true) })
                {
                    await ChooseAuthentication(vPhone, vUsers, vMode);
                    // In the confirm mode the phone asks before letting the guest in, so ACCEPT is
                    // queued before smbclient connects.
                    if (vMode == "AUTHENTICATION_ANONYMOUS_WITH_CONFIRM")
                        Host.EnqueueAnswer(S("ACCEPT"));
                    string vOut = await Smb(vPort, null, "//" + Address + "/QualeNix", "-c", "ls");
                    // "blocks available" is the summary line a successful ls prints; the mode and
                    // the output go into the failure message.
                    Assert.True(vOut.Contains(vIn ? "blocks available" : "NT_STATUS_LOGON_FAILURE"), vMode + ": " + vOut);
                }
            }
        }

        // ---- the rules the jobs rest on ----

        [Fact]
        public async Task AccessRequested_UserRightsApplyOnlyInUsersWithRightsMode_AndASharingsRightOnlyNarrowsTheGlobalOne()
        {
            using (var vPhone = await Phone.Start())
            {
                await vPhone.Ui(async () =>
                {
                    // rw may read and write globally but QualeNix is narrowed to Read and Root to
                    // None; r reads globally, and its QualeNix ReadWrite entry must not widen
                    // that.
                    await StoreUsers(
                        User("rw", UserRight.ReadWrite, ("QualeNix", UserRight.Read), ("Root", UserRight.None)),
                        User("r", UserRight.Read, ("QualeNix", UserRight.ReadWrite)));
                    // The access handler is private, so it is found by reflection on the assembly
                    // that holds UserDataStore and invoked as a static method.
                    var vHandler = typeof(UserDataStore).Assembly.GetType("Qualenix.SharingDataStore")
                        .GetMethod("ShareFiles_AccessRequested", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                    // Runs the handler once for a user, share name and access, starting Allow at
                    // pAllow, and returns whatever Allow it left.
                    bool Allowed(string pUser, string pShare, FileAccess pAccess, bool pAllow = true)
                    {
                        var vArgs = new AccessRequestArgs(pUser, "\\", pAccess, "pc", null) { Allow = pAllow };
                        vHandler.Invoke(null, new object[] { new FileSystemShare(pShare, "", FileAccess.ReadWrite, (LibUtils.IFileSystem)null), vArgs });
                        return vArgs.Allow;
                    }

                    Settings.AuthenticationType = AuthenticationType.UsersWithRights;
                    // Upper-case user and lower-case share names still match rw's QualeNix entry,
                    // so both lookups ignore case.
                    Assert.True(Allowed("RW", "qualenix", FileAccess.Read));
                    Assert.False(Allowed("rw", "QualeNix", FileAccess.Write));
                    Assert.False(Allowed("rw", "QualeNix", FileAccess.ReadWrite));
                    Assert.False(Allowed("rw", "Root", FileAccess.Read));
                    // InternalStorage has no entry for rw, so the global ReadWrite applies.
                    Assert.True(Allowed("rw", "InternalStorage", FileAccess.ReadWrite));
                    // r's share entry says ReadWrite, but the global Read caps it, so writing is
                    // still refused.
                    Assert.False(Allowed("r", "QualeNix", FileAccess.Write));
                    Assert.True(Allowed("r", "QualeNix", FileAccess.Read));
                    // A request that starts refused stays refused; the handler is expected not to
                    // set Allow back to true.
                    Assert.False(Allowed("nobody", "QualeNix", FileAccess.Read, pAllow: false));

                    Settings.AuthenticationType = AuthenticationType.Anonymous;
                    // Outside UsersWithRights the per-user rights are ignored, so even rw's None
                    // on Root lets the read through.
                    Assert.True(Allowed("rw", "Root", FileAccess.Read));
                });
            }
        }

        [Fact]
        public async Task UserCollection_PasswordAndGuestFollowTheMode()
        {
            using (var vPhone = await Phone.Start())
            {
                await vPhone.Ui(async () =>
                {
                    var vGuest = User("guest", UserRight.Read);
                    vGuest.IsActivated = false;
                    var vOff = User("off", UserRight.Read);
                    vOff.IsActivated = false;
                    var vNoPassword = User("nopw", UserRight.Read);
                    vNoPassword.Password = null;
                    await StoreUsers(vGuest, User("alice", UserRight.Read), vOff, vNoPassword);

                    Settings.AuthenticationType = AuthenticationType.UsersWithRights;
                    // Expected results: ALICE gets "pw" because names ignore case, nopw's null
                    // password becomes "", while the disabled off and the unknown bob get null.
                    Assert.Equal(new[] { "pw", "", null, null }, new[] { "ALICE", "nopw", "off", "bob" }.Select(UserCollection.GetUserPassword));
                    Assert.False(UserCollection.AllowGuestUser());
                    // The guest object is changed after storing, so these checks expect the store
                    // to keep that same instance.
                    vGuest.IsActivated = true;
                    Assert.True(UserCollection.AllowGuestUser());
                    vGuest.IsActivated = false;

                    // In both anonymous modes no user password is handed out and the guest is
                    // always let in.
                    foreach (var vMode in new[] { AuthenticationType.Anonymous, AuthenticationType.AnonymousWithConfirm })
                    {
                        Settings.AuthenticationType = vMode;
                        Assert.Null(UserCollection.GetUserPassword("alice"));
                        Assert.True(UserCollection.AllowGuestUser());
                    }
                });
            }
        }

        // ---- driving the pages ----

        static IEnumerable<Element> Tree(Element pRoot)
        {
            yield return pRoot;
            // A TableView's cells are taken from its sections, flattened into one sequence; other
            // elements give their logical children, copied to a list before the recursion walks
            // them depth first.
            var vChildren = pRoot is TableView vTable ? vTable.Root.SelectMany(a => a).Cast<Element>() : ((IElementController)pRoot).LogicalChildren.ToList();
            foreach (var vOne in vChildren.SelectMany(Tree))
                yield return vOne;
        }

        /// <summary>A tap on a table cell, as the table's renderer passes it on.</summary>
        static void Tap(Cell pCell)
        {
            // Walks up the parents to the enclosing TableView and passes the cell to its model as
            // a selected row; the cell must sit inside a TableView.
            Element vTable = pCell;
            while (!(vTable is TableView))
                vTable = vTable.Parent;
            ((ITableViewController)vTable).Model.RowSelected(pCell);
        }

        /// <summary>
        /// Waits for the server tab among the main page's children and pops its stack to the root,
        /// so its own buttons are the ones on screen.
        /// </summary>
        static async Task<SMBPage> ServerTab(Phone pPhone)
        {
            var vPage = await pPhone.WaitFor(() => pPhone.MainPage.Children.OfType<SMBPage>().FirstOrDefault());
            await pPhone.Ui(() => vPage.Navigation.PopToRootAsync());
            return vPage;
        }

        /// <summary>
        /// Finds the button on the server tab whose Command is the very command the selector takes
        /// from the tab's view model, then clicks it.
        /// </summary>
        static async Task ClickServerTabButton(Phone pPhone, Func<SMBViewModel, System.Windows.Input.ICommand> pCommand)
        {
            var vPage = await ServerTab(pPhone);
            await pPhone.Click(await pPhone.Ui(() => Tree(vPage).OfType<Button>().First(a => a.Command == pCommand((SMBViewModel)vPage.BindingContext))));
        }

        /// <summary>The server tab's users button, then the authentication action sheet answered with pModeKey's text.</summary>
        static async Task<UsersPage> OpenUsers(Phone pPhone, string pModeKey = null)
        {
            await ClickServerTabButton(pPhone, a => a.DisplayUsersCommand);
            var vPage = await pPhone.WaitForPage<UsersPage>();
            if (pModeKey != null)
                await ChooseAuthentication(pPhone, vPage, pModeKey);
            return vPage;
        }

        /// <summary>
        /// The answer is queued before the click that opens the sheet; the wait ends once the
        /// button shows the chosen mode, which proves it was applied.
        /// </summary>
        static async Task ChooseAuthentication(Phone pPhone, UsersPage pPage, string pModeKey)
        {
            Host.EnqueueAnswer(S(pModeKey));
            await pPhone.Click(await pPhone.Ui(() => pPage.FindByName<Button>("btnAuthenticationType")));
            await pPhone.WaitFor(() => pPage.FindByName<Button>("btnAuthenticationType").Text == S(pModeKey));
        }

        /// <summary>
        /// Waits until the list shows at least one sharing, so later reads of the list see loaded
        /// data.
        /// </summary>
        static async Task<SharingPage> OpenSharings(Phone pPhone)
        {
            await ClickServerTabButton(pPhone, a => a.DisplaySharingCommand);
            var vPage = await pPhone.WaitForPage<SharingPage>();
            await pPhone.WaitFor(() => Listed<Sharing>(vPage).Any());
            return vPage;
        }

        /// <summary>Settings from the server tab's toolbar, then its sharings cell.</summary>
        static async Task<SharingPage> OpenSharingsFromSettings(Phone pPhone)
        {
            var vServer = await ServerTab(pPhone);
            await pPhone.Click(await pPhone.Ui(() => vServer.ToolbarItems.First(a => a.Text == S("SETTINGS"))));
            var vSettings = await pPhone.WaitForPage<SettingsPage>();
            // The sharings cell is found by its command and tapped the way the table's renderer
            // would pass it on.
            await pPhone.Ui(() => Tap(Tree(vSettings).OfType<TextCell>().First(a => a.Command == ((SettingsViewModel)vSettings.BindingContext).DisplaySharingCommand)));
            var vPage = await pPhone.WaitForPage<SharingPage>();
            await pPhone.WaitFor(() => Listed<Sharing>(vPage).Any());
            return vPage;
        }

        /// <summary>The items a page's list shows (on the UI thread).</summary>
        static List<T> Listed<T>(Page pPage) => ((IEnumerable<T>)pPage.FindByName<ListView>("ItemsListView").ItemsSource).ToList();

        /// <summary>
        /// Checks at once, then every 200 ms; once 10 seconds have passed without success the
        /// assertion fails with "waited in vain".
        /// </summary>
        static async Task Eventually(Func<Task<bool>> pCheck)
        {
            for (var vWatch = Stopwatch.StartNew(); !await pCheck(); await Task.Delay(200))
                Assert.True(vWatch.ElapsedMilliseconds < 10000, "waited in vain");
        }

        /// <summary>
        /// Adds a user on NewUserPage: name, password, global read (on) and write, and optionally one sharing's own rights.
        /// </summary>
        static async Task AddUser(Phone pPhone, UsersPage pUsers, string pName, string pPassword, bool pWrite = true, string pShare = null, bool pShareRead = true, bool pShareWrite = true)
        {
            await pPhone.Click(await pPhone.Ui(() => pUsers.ToolbarItems.First(a => a.Text == S("ADD"))));
            var vNew = await pPhone.WaitForPage<NewUserPage>();
            // The shares section is filled in later, so it is taken only once it holds a TextCell.
            var vShares = await pPhone.WaitFor(() => vNew.FindByName<TableSection>("ctlShares") is var v && v.OfType<TextCell>().Any() ? v : null);
            await pPhone.Ui(() =>
            {
                vNew.FindByName<MyEntryCell>("txtLogin").Text = pName;
                vNew.FindByName<PasswordCell>("txtPassword").Text = pPassword;
                vNew.FindByName<MySwitchCell>("switchWrite").On = pWrite;
                if (pShare != null)
                {
                    // Each sharing appears as a TextCell with its name followed by its read and
                    // its write switch; for a name cell at index 3, read is index 4 and write is
                    // index 5.
                    int vAt = vShares.IndexOf(vShares.OfType<TextCell>().First(a => a.Text == pShare));
                    ((SwitchCell)vShares[vAt + 1]).On = pShareRead;
                    ((SwitchCell)vShares[vAt + 2]).On = pShareWrite;
                }
            });
            await Save(pPhone, vNew);
            // The save must both close the page and show the new user in the list.
            await pPhone.WaitFor(() => Listed<User>(pUsers).Any(a => a.AccountName == pName));
        }

        static async Task<UserDetailPage> OpenUser(Phone pPhone, UsersPage pUsers, string pName, Page pFromDetail = null)
        {
            // When called from an open detail page, that page is popped first and the users page
            // awaited before an item is selected.
            if (pFromDetail != null)
                await pPhone.Ui(() => pFromDetail.Navigation.PopAsync());
            await pPhone.WaitForPage<UsersPage>();
            // Setting SelectedItem is what opens UserDetailPage for that user.
            await pPhone.Ui(() => pUsers.FindByName<ListView>("ItemsListView").SelectedItem = ((IEnumerable<User>)pUsers.FindByName<ListView>("ItemsListView").ItemsSource).First(a => a.AccountName == pName));
            return await pPhone.WaitForPage<UserDetailPage>();
        }

        /// <summary>Adds a sharing on NewSharingPage: inside the app, or on the folder the document picker gives.</summary>
        static async Task AddSharing(Phone pPhone, SharingPage pSharings, string pName, bool pInApp = false, string pPicked = null)
        {
            await pPhone.Click(await pPhone.Ui(() => pSharings.ToolbarItems.First(a => a.Text == S("ADD"))));
            var vNew = await pPhone.WaitForPage<NewSharingPage>();
            await pPhone.Ui(() => { vNew.FindByName<MyEntryCell>("txtName").Text = pName; vNew.FindByName<MySwitchCell>("ctlSwitchInternal").On = pInApp; });
            if (pPicked != null)
            {
                // With root the page first asks which picker: the Android one.
                Host.EnqueueAnswer(S("FOLDER_PICKER_ANDROID"));
                Host.SetPickerAnswer(pPicked);
                await pPhone.Ui(() => Tap(vNew.FindByName<AccessoryCell>("ctlBrowse")));
                // The browse cell shows the picked URI once the pick is done, and the save waits
                // for it.
                await pPhone.WaitFor(() => vNew.FindByName<AccessoryCell>("ctlBrowse").Text.StartsWith("content://"));
            }
            await Save(pPhone, vNew);
            await pPhone.WaitFor(() => Listed<Sharing>(pSharings).Any(a => a.Name == pName));
        }

        /// <summary>The toolbar's save of a page; by default waits for the page to close.</summary>
        static async Task Save(Phone pPhone, Page pPage, bool pExpectClosed = true)
        {
            // Validation errors keep the page open, so those callers pass pExpectClosed false and
            // wait on the message instead.
            await pPhone.Click(await pPhone.Ui(() => pPage.ToolbarItems.First(a => a.Text == S("SAVE"))));
            if (pExpectClosed)
                await pPhone.WaitFor(() => pPhone.CurrentPage != pPage);
        }

        /// <summary>The Delete context action of a list item, answered Yes when asked.</summary>
        static async Task DeleteFromList<T>(Phone pPhone, Page pPage, Func<T, bool> pWhich, bool pConfirm = true)
        {
            // The row's cell is found through the list's templated items by its BindingContext, so
            // pWhich sees the bound User or Sharing.
            var vCell = await pPhone.Ui(() => (ViewCell)((ITemplatedItemsView<Cell>)pPage.FindByName<ListView>("ItemsListView")).TemplatedItems.First(a => pWhich((T)a.BindingContext)));
            if (pConfirm)
                Host.EnqueueAnswer(S("YES"));
            await pPhone.Click(await pPhone.Ui(() => vCell.ContextActions.First(a => a.Text == S("DELETE"))));
        }

        /// <summary>The server tab's start button; gives the port it listens on.</summary>
        static async Task<string> StartServer(Phone pPhone)
        {
            var vPage = await ServerTab(pPhone);
            await pPhone.Click(await pPhone.Ui(() => vPage.FindByName<Button>("btnStart")));
            // The lambda yields the port only once the service reports it has started, and null
            // until then.
            int? vPort = await pPhone.WaitFor(() => SMBAppService.IsStarted ? SMBAppService.StaticSMBViewModel.CurrentSMBPort : null);
            return vPort.ToString();
        }

        /// <summary>smbclient against the phone's server on pPort, as pUser ("name%password") or anonymous.</summary>
        static async Task<string> Smb(string pPort, string pUser, params string[] pArgs)
        {
            // "-N" connects without a password and "-U" takes "name%password"; only the text
            // output is returned, and callers look for their own markers in it.
            var vArgs = new List<string> { "-p", pPort };
            vArgs.AddRange(pUser == null ? new[] { "-N" } : new[] { "-U", pUser });
            vArgs.AddRange(pArgs);
            return (await Phone.Run("smbclient", vArgs.ToArray())).Output;
        }

        /// <summary>
        /// Loads from the data store on every call, so each read shows what was last saved.
        /// </summary>
        static List<User> Stored() => UserDataStore.Load();

        /// <summary>
        /// Every user built here has the password "pw" and one DirectoryRight per sharing pair
        /// given.
        /// </summary>
        static User User(string pName, UserRight pRights, params (string Share, UserRight Rights)[] pShares) =>
            new User(pName, "pw", pRights) { Permissions = pShares.Select(a => new DirectoryRight { Name = a.Share, Rights = a.Rights }).ToList() };

        static async Task StoreUsers(params User[] pUsers)
        {
            // Resets the store and clears the current list, so only the users given are stored, in
            // the order given.
            await UserDataStore.Reset();
            UserDataStore.Current.Clear();
            foreach (var vUser in pUsers)
                await UserDataStore.Current.AddItemAsync(vUser);
        }

        static void WriteFile(string pDevice, string pPath, string pText)
        {
            string vPath = Path.Combine(pDevice, pPath);
            // Creates the missing parent folders first, so any depth of path under the device root
            // can be seeded.
            Directory.CreateDirectory(Path.GetDirectoryName(vPath));
            File.WriteAllText(vPath, pText);
        }

        /// <summary>
        /// An interactive smbclient holding one session (under a pseudo-terminal, so it reads and
        /// answers line by line).
        /// </summary>
        sealed class HeldSession : IDisposable
        {
            /// <summary>
            /// The script process wrapping smbclient; standard input and output are redirected so
            /// lines can be sent and output read.
            /// </summary>
            readonly Process mProcess;
            /// <summary>
            /// Everything the session has printed, appended by the reader task and read under the
            /// same lock.
            /// </summary>
            readonly StringBuilder mOutput = new StringBuilder();

            HeldSession(Process pProcess)
            {
                mProcess = pProcess;
                // A background task copies standard output into mOutput in chunks of up to 4096
                // chars until the stream ends.
                Task.Run(async () =>
                {
                    var vBuffer = new char[4096];
                    int vRead;
                    while ((vRead = await mProcess.StandardOutput.ReadAsync(vBuffer, 0, vBuffer.Length)) > 0)
                        lock (mOutput)
                            mOutput.Append(vBuffer, 0, vRead);
                });
            }

            string Output
            {
                get { lock (mOutput) return mOutput.ToString(); }
            }

            public static async Task<HeldSession> Open(Phone pPhone, string pPort, string pShare, string pUser)
            {
                // script runs smbclient under a pseudo-terminal: -q quiet, -f flush output at
                // once, -c the command, with /dev/null as the typescript file.
                var vInfo = new ProcessStartInfo("script") { RedirectStandardInput = true, RedirectStandardOutput = true };
                foreach (var vArg in new[] { "-qfc", $"smbclient //{Address}/{pShare} -p {pPort} " + (pUser == null ? "-N" : "-U " + pUser), "/dev/null" })
                    vInfo.ArgumentList.Add(vArg);
                var vSession = new HeldSession(Process.Start(vInfo));
                // A first ls, and the wait for its "blocks available" line, prove the session is
                // connected before the caller acts.
                vSession.Send("ls");
                await pPhone.WaitFor(() => vSession.Output.Contains("blocks available"));
                return vSession;
            }

            void Send(string pLine)
            {
                // Flushing after each line sends it to smbclient at once rather than leaving it
                // buffered.
                mProcess.StandardInput.WriteLine(pLine);
                mProcess.StandardInput.Flush();
            }

            /// <summary>Lists again until the server has closed the connection.</summary>
            public async Task<bool> WaitDropped()
            {
                // Checks for the disconnect status every 200 ms for up to 10 seconds, sending
                // another ls each round so a closed connection shows up in the output; false means
                // the time ran out.
                for (var vWatch = Stopwatch.StartNew(); vWatch.ElapsedMilliseconds < 10000; await Task.Delay(200))
                {
                    if (Output.Contains("NT_STATUS_CONNECTION_DISCONNECTED"))
                        return true;
                    Send("ls");
                }
                return false;
            }

            public void Dispose()
            {
                // Kill(true) ends the whole process tree, so smbclient goes along with script.
                if (!mProcess.HasExited)
                    mProcess.Kill(true);
                mProcess.Dispose();
            }
        }
    }
}
