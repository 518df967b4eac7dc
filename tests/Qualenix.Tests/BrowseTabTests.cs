using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LibUtils;
using Qualenix.Models;
using SMBLib.Server;
using Xamarin.Forms;
using Xunit;

namespace Qualenix.Tests
{
    /// <summary>
    /// The Browse tab: the sharings of the phone listed and browsed, local file operations, import through the
    /// document picker, and the folder and file choosers.
    /// </summary>
    public class BrowseTabTests
    {
        /// <summary>
        /// Builds a path under the device folder's "sdcard" directory; with no pRelative, it gives
        /// the sdcard folder itself.
        /// </summary>
        static string Sdcard(string pDevice, string pRelative = "") => Path.Combine(pDevice, "sdcard", pRelative);

        /// <summary>
        /// Seeds a file before or during a test.
        /// </summary>
        static void Write(string pPath, string pText)
        {
            // Creating the parent folders first lets a test seed nested paths such as
            // "Docs/Sub/c.txt" in one call.
            Directory.CreateDirectory(Path.GetDirectoryName(pPath));
            File.WriteAllText(pPath, pText);
        }

        /// <summary>Stores user sharings as the sharings page saves them.</summary>
        static Task AddSharings(Phone pPhone, params Sharing[] pSharings)
        {
            // Runs on the UI thread because it writes Application.Current.Properties. Each call
            // replaces the whole stored collection, so every sharing a test needs goes into one
            // call.
            return pPhone.Ui(() =>
            {
                var vCollection = new SharingCollection();
                vCollection.AddRange(pSharings);
                Xamarin.Forms.Application.Current.Properties["USERS_SHARINGS"] = vCollection.XmlSerializeToString();
            });
        }

        /// <summary>
        /// The third tab is ExploreSharesPage, as AppStartTests shows. Making it current is how the
        /// tab is opened, and the method then waits for that page to be on top.
        /// </summary>
        static async Task<ExploreSharesPage> OpenBrowseTab(Phone pPhone)
        {
            await pPhone.Ui(() => pPhone.MainPage.CurrentPage = pPhone.MainPage.Children[2]);
            return await pPhone.WaitForPage<ExploreSharesPage>();
        }

        /// <summary>
        /// The list every page used here names "ItemsListView": the sharings list, a folder's
        /// entries, and the choosers' lists.
        /// </summary>
        static ListView List(Page pPage) => pPage.FindByName<ListView>("ItemsListView");

        /// <summary>Waits for the page's list to show pName and taps it.</summary>
        static async Task Tap<T>(Phone pPhone, Page pPage, string pName, Func<T, string> pNameOf) where T : class
        {
            // The list is captured once; WaitFor below re-reads its ItemsSource on each poll,
            // since it loads asynchronously.
            var vList = List(pPage);
            // Returns the first item whose name matches. While the list is empty or lacks the
            // name, the lambda gives null and WaitFor keeps waiting.
            var vItem = await pPhone.WaitFor(() => vList.ItemsSource?.Cast<T>().FirstOrDefault(a => pNameOf(a) == pName));
            // A tap is played by selecting the item; the page reacts to the selection, for example
            // by pushing the next page.
            await pPhone.Ui(() => vList.SelectedItem = vItem);
        }

        static Task TapShare(Phone pPhone, Page pPage, string pName) => Tap<FileSystemShare>(pPhone, pPage, pName, a => a.Name);

        static Task TapEntry(Phone pPhone, Page pPage, string pName) => Tap<FileSystemEntry>(pPhone, pPage, pName, a => a.Name);

        /// <summary>The names a BrowsePage lists once loaded (or its error message).</summary>
        static async Task<string[]> Names(Phone pPhone, BrowsePage pPage)
        {
            // The page's view model is read directly, to know when loading has ended.
            var vModel = (BrowseViewModel)pPage.BindingContext;
            // A listing is done once the model is idle and has either items or an error. An empty
            // folder with no error would never satisfy this.
            await pPhone.WaitFor(() => !vModel.IsBusy && (vModel.Items.Count > 0 || !string.IsNullOrEmpty(vModel.ErrorMessage)));
            // Names come back sorted, so assertions don't depend on listing order. A failed
            // listing returns its error message as the only element, so it shows up in the
            // assertion's diff.
            return await pPhone.Ui(() => vModel.Items.Count > 0 ? vModel.Items.Select(a => a.Name).OrderBy(a => a).ToArray() : new[] { vModel.ErrorMessage });
        }

        /// <summary>Waits for a BrowsePage other than pPrevious on top.</summary>
        static Task<BrowsePage> NextBrowsePage(Phone pPhone, Page pPrevious) => pPhone.WaitFor(() => pPhone.CurrentPage is BrowsePage p && p != pPrevious ? p : null);

        /// <summary>Opens a sharing of the Browse tab and the folders given, one page each.</summary>
        static async Task<BrowsePage> Open(Phone pPhone, string pShare, params string[] pFolders)
        {
            // Open always starts from the sharings list; tests that navigated away pop to root
            // first.
            var vShares = await OpenBrowseTab(pPhone);
            // The page on top before the tap is remembered, so NextBrowsePage waits for a page
            // that differs from it.
            Page vPrevious = pPhone.CurrentPage;
            await TapShare(pPhone, vShares, pShare);
            var vPage = await NextBrowsePage(pPhone, vPrevious);
            // Each folder name opens one more BrowsePage. Waiting for the new page before the next
            // tap keeps each tap on the page that lists that folder.
            foreach (var vFolder in pFolders)
            {
                await TapEntry(pPhone, vPage, vFolder);
                vPage = await NextBrowsePage(pPhone, vPage);
            }
            return vPage;
        }

        /// <summary>Waits for a line containing pText among the lines printed from pFrom on (earlier tests' lines stay).</summary>
        static Task WaitLine(Phone pPhone, int pFrom, string pText) => pPhone.WaitFor(() => AndroidStub.Host.Lines.Skip(pFrom).Any(a => a.Contains(pText)));

        /// <summary>
        /// Flattens the logical tree depth-first, each element before its children, so overlay
        /// buttons nested in layouts inside a grid are found.
        /// </summary>
        static IEnumerable<Element> All(Element pElement) => new[] { pElement }.Concat(((IElementController)pElement).LogicalChildren.SelectMany(All));

        /// <summary>Clicks the button showing pText in the page's overlay pGrid.</summary>
        static Task ClickIn(Phone pPhone, Page pPage, string pGrid, string pText) =>
            pPhone.Ui(() => All(pPage.FindByName<Grid>(pGrid)).OfType<Button>().Single(a => a.Text == pText).SendClicked());

        /// <summary>Runs the row's context menu item pAction for the entry pName.</summary>
        static async Task Menu(Phone pPhone, BrowsePage pPage, string pName, string pAction)
        {
            // The list's templated cells are searched, not its items, because context actions hang
            // on the cell.
            var vList = List(pPage);
            // Polls until the row bound to the entry named pName exists, since the folder may
            // still be loading or refreshing.
            var vCell = await pPhone.WaitFor(() => vList.TemplatedItems.FirstOrDefault(a => (a.BindingContext as FileSystemEntry)?.Name == pName));
            // Single fails the test if the row has no such action, or has it twice.
            await pPhone.Click(vCell.ContextActions.Single(a => a.Text == pAction));
        }

        /// <summary>Clicks the page's paste button and waits for the paste to end.</summary>
        static async Task Paste(Phone pPhone, BrowsePage pPage)
        {
            // The paste button only becomes visible once something has been copied or cut, so
            // waiting for it also confirms that the copy or cut was registered.
            var vPaste = pPage.FindByName<Button>("btnPaste");
            await pPhone.WaitFor(() => vPaste.IsVisible);
            // The paste reports its end by sending "RemoveProgressEntry" from CopyCutPasteService,
            // so the helper waits for that message rather than for files.
            var vEnd = new TaskCompletionSource<bool>();
            // A fresh subscriber object lets Unsubscribe remove just this helper's handler.
            var vSubscriber = new object();
            // Subscribing before the click means a quick paste cannot send its end message before
            // anyone is listening. TrySetResult tolerates the message arriving more than once.
            MessagingCenter.Subscribe<Services.CopyCutPasteService, ProgressEntry>(vSubscriber, "RemoveProgressEntry", (a, b) => vEnd.TrySetResult(true));
            await pPhone.Click(vPaste);
            // WaitAsync throws a TimeoutException after 15 seconds without the message, failing
            // the test.
            await vEnd.Task.WaitAsync(TimeSpan.FromSeconds(15));
            MessagingCenter.Unsubscribe<Services.CopyCutPasteService, ProgressEntry>(vSubscriber, "RemoveProgressEntry");
        }

        /// <summary>Runs pAction on a chooser and waits for the chooser to show pPath.</summary>
        static async Task ChooserGo(Phone pPhone, Page pPage, Func<Task> pAction, string pPath)
        {
            // The action is awaited first; it only starts navigation, so the chooser's state is
            // polled afterwards.
            await pAction();
            // The directory chooser and the file chooser use different view models, so the model
            // is typed as BaseViewModel and TitlePath is read by reflection.
            var vModel = (BaseViewModel)pPage.BindingContext;
            // Waits until the chooser is idle and shows exactly pPath. Callers pass the exact form
            // expected, including a trailing "/" after moving to a parent.
            await pPhone.WaitFor(() => !vModel.IsBusy && (string)vModel.GetType().GetProperty("TitlePath").GetValue(vModel) == pPath);
        }

        /// <summary>
        /// Seeds Docs/a.txt and b.txt, adds a user sharing on Docs, then walks InternalStorage into
        /// Docs and opens a.txt.
        /// </summary>
        [Fact]
        public async Task Browse_ListsTheSharings_OpensFolders_HandsAFileToOpenPage()
        {
            using (var vPhone = await Phone.Start(d => { Write(Sdcard(d, "Docs/a.txt"), "A"); Write(Sdcard(d, "b.txt"), "B"); }))
            {
                // The sharing is named "Off" only so it can be found in the list; its path is the
                // seeded Docs folder.
                await AddSharings(vPhone, new Sharing("Off", "", true, false) { IsSandbox = false, Path = Sdcard(vPhone.Device, "Docs") });
                var vShares = await OpenBrowseTab(vPhone);
                // `is var a` always matches. The lambda returns the names only once "Off" is among
                // them, so the user sharing has loaded before asserting the built-in
                // "InternalStorage" sits beside it.
                var vNames = await vPhone.WaitFor(() => List(vShares).ItemsSource?.Cast<FileSystemShare>().Select(a => a.Name).ToArray() is var a && a.Contains("Off") ? a : null);
                Assert.Contains("InternalStorage", vNames);

                await TapShare(vPhone, vShares, "InternalStorage");
                var vRoot = await NextBrowsePage(vPhone, vShares);
                await TapEntry(vPhone, vRoot, "Docs");
                var vDocs = await NextBrowsePage(vPhone, vRoot);
                // A folder page is titled with the folder's name.
                Assert.Equal("Docs", await vPhone.Ui(() => vDocs.Title));
                // Tapping a file, rather than a folder, pushes an OpenPage for that entry instead
                // of a BrowsePage.
                await TapEntry(vPhone, vDocs, "a.txt");
                var vOpen = await vPhone.WaitForPage<OpenPage>();
                Assert.Equal("a.txt", await vPhone.Ui(() => ((OpenViewModel)vOpen.BindingContext).FileSystemEntry.Name));
            }
        }

        [Fact]
        public async Task Browse_AContentSharing_GoesThroughItsTree()
        {
            using (var vPhone = await Phone.Start(d => Write(Sdcard(d, "Docs/Sub/c.txt"), "C")))
            {
                await AddSharings(vPhone, new Sharing("Tree", "", true, true) { IsSandbox = false, Path = "content://com.android.externalstorage.documents/tree/primary%3ADocs" });
                // The test expects the tree to be listed from sdcard/Docs: opening its Sub folder
                // lists the seeded c.txt.
                Assert.Equal(new[] { "c.txt" }, await Names(vPhone, await Open(vPhone, "Tree", "Sub")));
            }
        }

        /// <summary>
        /// The seeded folder's permission bits are changed after Phone.Start, before the sharing on
        /// it is added, and the test expects the folder still to be browsable.
        /// </summary>
        [Fact]
        public async Task Browse_AReadOnlyFolderSharing_GoesThroughTheRootShell()
        {
            using (var vPhone = await Phone.Start(d => Write(Sdcard(d, "Locked/Sub/d.txt"), "D")))
            {
                // Done after Start, on the already seeded folder, so seeding Locked/Sub/d.txt is
                // not affected by the changed mode.
                File.SetUnixFileMode(Sdcard(vPhone.Device, "Locked"), (UnixFileMode)0x16D);
                await AddSharings(vPhone, new Sharing("Locked", "", true, true) { IsSandbox = false, Path = Sdcard(vPhone.Device, "Locked") });
                Assert.Equal(new[] { "d.txt" }, await Names(vPhone, await Open(vPhone, "Locked", "Sub")));
            }
        }

        /// <summary>
        /// The Add toolbar item opens a choice answered from the queue; "Create folder" shows the
        /// gridNewDirectory overlay.
        /// </summary>
        [Fact]
        public async Task FileOperations_NewFolder_Rename_Delete()
        {
            using (var vPhone = await Phone.Start(d => Write(Sdcard(d, "a.txt"), "A")))
            {
                var vPage = await Open(vPhone, "InternalStorage");
                // Queued before the click, because the dialog takes the next queued answer as soon
                // as it shows.
                AndroidStub.Host.EnqueueAnswer("Create folder");
                await vPhone.Click(vPage.ToolbarItems.Single(a => a.Text == "Add"));
                await vPhone.WaitFor(() => vPage.FindByName<Grid>("gridNewDirectory").IsVisible);
                // Sets the EntryCell's text directly, as typing would, before OK is clicked in the
                // overlay.
                await vPhone.Ui(() => vPage.FindByName<EntryCell>("txtDirectoryName").Text = "New");
                await ClickIn(vPhone, vPage, "gridNewDirectory", "OK");
                // Success is judged on disk: the folder named "New" exists under sdcard.
                await vPhone.WaitFor(() => Directory.Exists(Sdcard(vPhone.Device, "New")));

                // Rename goes through the row's context action and the gridRenameOverlay; both the
                // new name's presence and the old name's absence are awaited.
                await Menu(vPhone, vPage, "New", "Rename");
                await vPhone.Ui(() => vPage.FindByName<EntryCell>("txtFileName").Text = "Dst");
                await ClickIn(vPhone, vPage, "gridRenameOverlay", "Rename");
                await vPhone.WaitFor(() => Directory.Exists(Sdcard(vPhone.Device, "Dst")) && !Directory.Exists(Sdcard(vPhone.Device, "New")));

                // "Yes" answers the deletion's confirmation. The list is then awaited too, since
                // the file can vanish before the page refreshes.
                AndroidStub.Host.EnqueueAnswer("Yes");
                await Menu(vPhone, vPage, "a.txt", "Delete");
                await vPhone.WaitFor(() => !File.Exists(Sdcard(vPhone.Device, "a.txt")));
                await vPhone.WaitFor(() => List(vPage).ItemsSource.Cast<FileSystemEntry>().All(a => a.Name != "a.txt"));
            }
        }

        /// <summary>
        /// A folder copy leaves the source; a file cut into another sharing removes the source.
        /// </summary>
        [Fact]
        public async Task CopyCutPaste_BetweenFoldersAndSharings()
        {
            using (var vPhone = await Phone.Start(d => { Write(Sdcard(d, "Src/Dir/c.txt"), "C"); Write(Sdcard(d, "Src/b.txt"), "B"); Directory.CreateDirectory(Sdcard(d, "Dst")); }))
            {
                var vSrc = await Open(vPhone, "InternalStorage", "Src");
                await Menu(vPhone, vSrc, "Dir", "Copy");
                // Popping to root returns to the sharings list, which is where Open starts.
                await vPhone.Ui(() => vSrc.Navigation.PopToRootAsync());
                var vDst = await Open(vPhone, "InternalStorage", "Dst");
                await Paste(vPhone, vDst);
                // Both checks sit in one tuple so a failure shows both values: the copied text,
                // and that the source still exists.
                Assert.Equal(("C", true), (File.ReadAllText(Sdcard(vPhone.Device, "Dst/Dir/c.txt")), File.Exists(Sdcard(vPhone.Device, "Src/Dir/c.txt"))));
                // The destination list must refresh to show the pasted folder.
                await vPhone.WaitFor(() => List(vDst).ItemsSource.Cast<FileSystemEntry>().Any(a => a.Name == "Dir"));
                await vPhone.Ui(() => vDst.Navigation.PopToRootAsync());

                vSrc = await Open(vPhone, "InternalStorage", "Src");
                await Menu(vPhone, vSrc, "b.txt", "Cut");
                await vPhone.Ui(() => vSrc.Navigation.PopToRootAsync());
                // "QualeNix" is a sharing that the assertion shows maps to data/files/QualeNix in
                // the device folder.
                var vApp = await Open(vPhone, "QualeNix");
                await Paste(vPhone, vApp);
                Assert.Equal(("B", false), (File.ReadAllText(Path.Combine(vPhone.Device, "data/files/QualeNix/b.txt")), File.Exists(Sdcard(vPhone.Device, "Src/b.txt"))));
            }
        }

        /// <summary>
        /// The picker's answer is set and the "Import files" choice queued, both before clicking
        /// Add.
        /// </summary>
        [Fact]
        public async Task ImportFiles_CopiesThePickedFilesIntoTheFolder()
        {
            using (var vPhone = await Phone.Start(d => { Write(Sdcard(d, "Download/i1.txt"), "one"); Write(Sdcard(d, "Download/i2.txt"), "two"); }))
            {
                var vPage = await Open(vPhone, "QualeNix");
                // Picker paths are given relative to the device folder, as the seeded files lie.
                AndroidStub.Host.SetPickerAnswer("sdcard/Download/i1.txt", "sdcard/Download/i2.txt");
                AndroidStub.Host.EnqueueAnswer("Import files");
                await vPhone.Click(vPage.ToolbarItems.Single(a => a.Text == "Add"));
                string vFolder = Path.Combine(vPhone.Device, "data/files/QualeNix");
                // Waits for the list to hold both imported files before reading them from disk.
                await vPhone.WaitFor(() => List(vPage).ItemsSource.Cast<FileSystemEntry>().Count() == 2);
                Assert.Equal("one", File.ReadAllText(Path.Combine(vFolder, "i1.txt")));
                Assert.Equal("two", File.ReadAllText(Path.Combine(vFolder, "i2.txt")));
            }
        }

        /// <summary>
        /// Builds and pushes a SharingDetailPage for a sharing on Docs, then browses to a different
        /// folder with the built-in chooser.
        /// </summary>
        [Fact]
        public async Task DirectoryChooser_IntoFoldersAndUp_SaveGivesTheSharingThePath()
        {
            using (var vPhone = await Phone.Start(d => { Directory.CreateDirectory(Sdcard(d, "Docs/Sub/Deep")); Directory.CreateDirectory(Sdcard(d, "Other")); }))
            {
                string vDocs = Sdcard(vPhone.Device, "Docs");
                var vSharing = new Sharing("Docs", "", true, true) { IsSandbox = false, Path = vDocs, DisplayPath = vDocs };
                // Pages are created on the UI thread, like every other Xamarin.Forms object in
                // these tests.
                var vDetail = await vPhone.Ui(() => new SharingDetailPage(new SharingDetailViewModel(vPhone.MainPage, vSharing)));
                await vPhone.Ui(() => vPhone.MainPage.Navigation.PushAsync(vDetail));
                await vPhone.WaitForPage<SharingDetailPage>();
                AndroidStub.Host.EnqueueAnswer("Built-in folder picker");
                var vBrowse = vDetail.FindByName<Cell>("ctlBrowse");
                // Selecting the cell through its table's model plays a tap on the "ctlBrowse" row.
                await vPhone.Ui(() => ((ITableViewController)vBrowse.Parent).Model.RowSelected(vBrowse));
                var vChooser = await vPhone.WaitForPage<UCDirectoryChooser>();
                var vModel = (UCDirectoryChooserViewModel)vChooser.BindingContext;
                // Into Sub, TitlePath shows the path with no trailing slash; each step below up to
                // a parent shows one.
                await ChooserGo(vPhone, vChooser, () => Tap<FileSystemEntry>(vPhone, vChooser, "Sub", a => a.Name), vDocs + "/Sub");
                await ChooserGo(vPhone, vChooser, () => vPhone.Ui(() => vModel.ParentItemsCommand.Execute(null)), vDocs + "/");
                // A second step up reaches the sdcard folder itself.
                await ChooserGo(vPhone, vChooser, () => vPhone.Ui(() => vModel.ParentItemsCommand.Execute(null)), Sdcard(vPhone.Device) + "/");
                // Into Other from sdcard gives the path with no trailing slash again.
                await ChooserGo(vPhone, vChooser, () => Tap<FileSystemEntry>(vPhone, vChooser, "Other", a => a.Name), Sdcard(vPhone.Device, "Other"));
                await vPhone.Click(vChooser.ToolbarItems.Single(a => a.Text == "Save"));
                await vPhone.WaitForPage<SharingDetailPage>();
                // Save pops the chooser back to the detail page. The sharing object is polled
                // until its Path changes, so the assertion sees the saved value.
                Assert.Equal(Sdcard(vPhone.Device, "Other"), await vPhone.WaitFor(() => vSharing.Path != vDocs ? vSharing.Path : null));
            }
        }

        /// <summary>
        /// A backup file whose JSON holds one key is restored through the file chooser opened from
        /// the settings page.
        /// </summary>
        [Fact]
        public async Task FileChooser_RestorePicksAFile_SelectWithNoNameDoesNothing()
        {
            using (var vPhone = await Phone.Start(d => Write(Path.Combine(d, "data/files/Backups/my.bkp"), "{\"TESTKEY\":\"restored\"}")))
            {
                var vSMBPage = await vPhone.WaitForPage<SMBPage>();
                // SMBPage's only toolbar item opens SettingsPage; Single fails if there are more.
                await vPhone.Click(vSMBPage.ToolbarItems.Single());
                var vSettings = await vPhone.WaitForPage<SettingsPage>();
                // The load cell is found by its bound command, not by its text, inside the
                // "tsBackup" section.
                var vLoad = await vPhone.Ui(() => vSettings.FindByName<TableSection>("tsBackup").OfType<TextCell>().Single(a => a.Command == ((SettingsViewModel)vSettings.BindingContext).LoadSettingsCommand));
                AndroidStub.Host.EnqueueAnswer("Built-in folder picker");
                await vPhone.Ui(() => ((ITableViewController)vLoad.Parent).Model.RowSelected(vLoad));
                var vChooser = await vPhone.WaitForPage<UCFileChooser>();
                string vBackups = Path.Combine(vPhone.Device, "data/files/Backups");
                // Opening the Backups folder, which the chooser lists from where it starts, shows
                // its full path as TitlePath.
                await ChooserGo(vPhone, vChooser, () => Tap<FileSystemEntry>(vPhone, vChooser, "Backups", a => a.Name), vBackups);
                var vSelect = vChooser.ToolbarItems.Single(a => a.Text == "Select");
                // Select with no file chosen is expected to keep the chooser on top.
                await vPhone.Click(vSelect);
                // Tapping a file only chooses it. The Assert.Same below checks that neither this
                // tap nor the earlier empty Select left the chooser.
                await Tap<FileSystemEntry>(vPhone, vChooser, "my.bkp", a => a.Name);
                Assert.Same(vChooser, await vPhone.Ui(() => vPhone.CurrentPage));
                // A second Select, with my.bkp chosen, returns to SettingsPage and restores the
                // file's key into Application.Current.Properties.
                await vPhone.Click(vSelect);
                await vPhone.WaitForPage<SettingsPage>();
                Assert.Equal("restored", await vPhone.WaitFor(() => Xamarin.Forms.Application.Current.Properties.TryGetValue("TESTKEY", out var v) ? v : null));
            }
        }

        /// <summary>
        /// Copying a.txt and pasting into its own folder keeps the original and adds "a - Copy.txt"
        /// with the same text.
        /// </summary>
        [Fact]
        public async Task Paste_IntoTheFolderCopiedFrom_MakesACopyUnderANewName()
        {
            using (var vPhone = await Phone.Start(d => Write(Sdcard(d, "Src/a.txt"), "A")))
            {
                var vSrc = await Open(vPhone, "InternalStorage", "Src");
                await Menu(vPhone, vSrc, "a.txt", "Copy");
                await Paste(vPhone, vSrc);
                Assert.Equal(("A", "A"), (File.ReadAllText(Sdcard(vPhone.Device, "Src/a.txt")), File.ReadAllText(Sdcard(vPhone.Device, "Src/a - Copy.txt"))));
            }
        }

        /// <summary>
        /// Src is copied, then pasted into Src/Sub, which lies inside it.
        /// </summary>
        [Fact]
        public async Task Paste_AFolderIntoItsOwnSubfolder_IsRefused()
        {
            using (var vPhone = await Phone.Start(d => Write(Sdcard(d, "Src/Sub/a.txt"), "A")))
            {
                var vRoot = await Open(vPhone, "InternalStorage");
                await Menu(vPhone, vRoot, "Src", "Copy");
                await TapEntry(vPhone, vRoot, "Src");
                var vSrc = await NextBrowsePage(vPhone, vRoot);
                await TapEntry(vPhone, vSrc, "Sub");
                var vSub = await NextBrowsePage(vPhone, vSrc);
                // Lines printed so far are counted, so only lines after the paste are searched;
                // earlier tests' lines stay in Host.Lines.
                int vLines = AndroidStub.Host.Lines.Count;
                // Paste still awaits the end message, so the refusal is expected to end the
                // paste's progress entry too.
                await Paste(vPhone, vSub);
                await WaitLine(vPhone, vLines, "can't be copied or moved into itself");
                // Sub still holds only a.txt: nothing was copied into it.
                Assert.Equal(new[] { "a.txt" }, Directory.GetFileSystemEntries(Sdcard(vPhone.Device, "Src/Sub")).Select(Path.GetFileName));
            }
        }

        /// <summary>
        /// "Skip" answers the name clash, so the destination keeps "old" and the cut leaves the
        /// source in place.
        /// </summary>
        [Fact]
        public async Task Cut_OntoAnExistingName_Skipped_KeepsTheSource()
        {
            using (var vPhone = await Phone.Start(d => { Write(Sdcard(d, "Src/a.txt"), "new"); Write(Sdcard(d, "Dst/a.txt"), "old"); }))
            {
                var vSrc = await Open(vPhone, "InternalStorage", "Src");
                await Menu(vPhone, vSrc, "a.txt", "Cut");
                await vPhone.Ui(() => vSrc.Navigation.PopToRootAsync());
                var vDst = await Open(vPhone, "InternalStorage", "Dst");
                AndroidStub.Host.EnqueueAnswer("Skip");
                await Paste(vPhone, vDst);
                Assert.Equal("old", File.ReadAllText(Sdcard(vPhone.Device, "Dst/a.txt")));
                Assert.True(File.Exists(Sdcard(vPhone.Device, "Src/a.txt")));
            }
        }

        /// <summary>
        /// Answers go in dialog order: "Replace" for the clash on folder Dir, then "Skip" for the
        /// clash on a.txt inside it.
        /// </summary>
        [Fact]
        public async Task Cut_AFolderOntoAnExistingOne_ASkippedFileStaysInTheSource()
        {
            using (var vPhone = await Phone.Start(d => { Write(Sdcard(d, "Src/Dir/a.txt"), "new"); Write(Sdcard(d, "Src/Dir/b.txt"), "B"); Write(Sdcard(d, "Dst/Dir/a.txt"), "old"); }))
            {
                var vSrc = await Open(vPhone, "InternalStorage", "Src");
                await Menu(vPhone, vSrc, "Dir", "Cut");
                await vPhone.Ui(() => vSrc.Navigation.PopToRootAsync());
                var vDst = await Open(vPhone, "InternalStorage", "Dst");
                AndroidStub.Host.EnqueueAnswer("Replace");
                AndroidStub.Host.EnqueueAnswer("Skip");
                await Paste(vPhone, vDst);
                // b.txt had no clash, so it moved; the skipped a.txt kept its old text.
                Assert.Equal(("old", "B"), (File.ReadAllText(Sdcard(vPhone.Device, "Dst/Dir/a.txt")), File.ReadAllText(Sdcard(vPhone.Device, "Dst/Dir/b.txt"))));
                // Only the skipped file stays in the cut source folder.
                Assert.Equal(new[] { "a.txt" }, Directory.GetFileSystemEntries(Sdcard(vPhone.Device, "Src/Dir")).Select(Path.GetFileName));
            }
        }

        /// <summary>
        /// The "Paste" context action on a folder row pastes into that folder rather than into the
        /// folder shown.
        /// </summary>
        [Fact]
        public async Task Paste_OnAFolderRow_CopiesIntoThatFolder()
        {
            using (var vPhone = await Phone.Start(d => { Write(Sdcard(d, "Src/Dir/c.txt"), "C"); Directory.CreateDirectory(Sdcard(d, "Dst")); }))
            {
                var vSrc = await Open(vPhone, "InternalStorage", "Src");
                await Menu(vPhone, vSrc, "Dir", "Copy");
                await vPhone.Ui(() => vSrc.Navigation.PopToRootAsync());
                var vRoot = await Open(vPhone, "InternalStorage");
                await Menu(vPhone, vRoot, "Dst", "Paste");
                await vPhone.WaitFor(() => File.Exists(Sdcard(vPhone.Device, "Dst/Dir/c.txt")));
                Assert.Equal("C", File.ReadAllText(Sdcard(vPhone.Device, "Dst/Dir/c.txt")));
            }
        }

        /// <summary>
        /// Turns on "Select items", selects every row except b.txt, and deletes the selection.
        /// </summary>
        [Fact]
        public async Task MultipleSelection_DeletesTheSelectedEntries()
        {
            using (var vPhone = await Phone.Start(d => { Write(Sdcard(d, "S/a.txt"), "A"); Write(Sdcard(d, "S/b.txt"), "B"); Write(Sdcard(d, "S/c.txt"), "C"); }))
            {
                var vPage = await Open(vPhone, "InternalStorage", "S");
                await vPhone.Click(vPage.ToolbarItems.Single(a => a.Text == "Select items"));
                var vList = List(vPage);
                // Names is awaited so the rows exist before they are tapped.
                await Names(vPhone, vPage);
                await vPhone.Ui(() =>
                {
                    // ToList fixes the rows before tapping, since taps may change the cells. Group
                    // 0 is passed, and the index is the cell's position among the templated items.
                    foreach (var vCell in vList.TemplatedItems.Where(a => ((FileSystemEntry)a.BindingContext).Name != "b.txt").ToList())
                        vList.NotifyRowTapped(0, vList.TemplatedItems.IndexOf(vCell), vCell);
                });
                // Polls until the delete button is both enabled and visible, which the selection
                // should bring about.
                var vDelete = await vPhone.WaitFor(() => vPage.FindByName<Button>("btnDelete") is var b && b.IsEnabled && b.IsVisible ? b : null);
                AndroidStub.Host.EnqueueAnswer("Yes");
                await vPhone.Click(vDelete);
                await vPhone.WaitFor(() => !File.Exists(Sdcard(vPhone.Device, "S/a.txt")) && !File.Exists(Sdcard(vPhone.Device, "S/c.txt")));
                Assert.True(File.Exists(Sdcard(vPhone.Device, "S/b.txt")));
            }
        }

        /// <summary>
        /// A folder goes from the content tree to a local folder, then a local file goes back into
        /// the tree.
        /// </summary>
        [Fact]
        public async Task CopyPaste_OutOfAndIntoAContentSharing()
        {
            using (var vPhone = await Phone.Start(d => { Write(Sdcard(d, "Docs/In/Dir/c.txt"), "C"); Write(Sdcard(d, "Local/l.txt"), "L"); }))
            {
                await AddSharings(vPhone, new Sharing("Tree", "", true, true) { IsSandbox = false, Path = "content://com.android.externalstorage.documents/tree/primary%3ADocs" });
                var vIn = await Open(vPhone, "Tree", "In");
                await Menu(vPhone, vIn, "Dir", "Copy");
                await vPhone.Ui(() => vIn.Navigation.PopToRootAsync());
                var vLocal = await Open(vPhone, "InternalStorage", "Local");
                await Paste(vPhone, vLocal);
                Assert.Equal("C", File.ReadAllText(Sdcard(vPhone.Device, "Local/Dir/c.txt")));

                await Menu(vPhone, vLocal, "l.txt", "Copy");
                await vPhone.Ui(() => vLocal.Navigation.PopToRootAsync());
                vIn = await Open(vPhone, "Tree", "In");
                await Paste(vPhone, vIn);
                Assert.Equal("L", File.ReadAllText(Sdcard(vPhone.Device, "Docs/In/l.txt")));
            }
        }

        /// <summary>
        /// Replacing "old longer text" with "new" must leave exactly "new", with no leftover tail
        /// of the longer file and no extra file in the folder.
        /// </summary>
        [Fact]
        public async Task Paste_ReplacingALongerFileInAContentSharing_LeavesJustTheCopy()
        {
            using (var vPhone = await Phone.Start(d => { Write(Sdcard(d, "Docs/In/l.txt"), "old longer text"); Write(Sdcard(d, "Local/l.txt"), "new"); }))
            {
                await AddSharings(vPhone, new Sharing("Tree", "", true, true) { IsSandbox = false, Path = "content://com.android.externalstorage.documents/tree/primary%3ADocs" });
                var vLocal = await Open(vPhone, "InternalStorage", "Local");
                await Menu(vPhone, vLocal, "l.txt", "Copy");
                await vPhone.Ui(() => vLocal.Navigation.PopToRootAsync());
                var vIn = await Open(vPhone, "Tree", "In");
                AndroidStub.Host.EnqueueAnswer("Replace");
                await Paste(vPhone, vIn);
                Assert.Equal("new", File.ReadAllText(Sdcard(vPhone.Device, "Docs/In/l.txt")));
                Assert.Equal(new[] { "l.txt" }, Directory.GetFileSystemEntries(Sdcard(vPhone.Device, "Docs/In")).Select(Path.GetFileName));
            }
        }

        /// <summary>
        /// A whitespace-only folder name closes the overlay without creating anything. Answering
        /// "No" to deletion keeps the file.
        /// </summary>
        [Fact]
        public async Task NewFolderWithNoName_AndDeleteAnsweredNo_ChangeNothing()
        {
            using (var vPhone = await Phone.Start(d => Write(Sdcard(d, "S/a.txt"), "A")))
            {
                var vPage = await Open(vPhone, "InternalStorage", "S");
                AndroidStub.Host.EnqueueAnswer("Create folder");
                await vPhone.Click(vPage.ToolbarItems.Single(a => a.Text == "Add"));
                var vGrid = await vPhone.WaitFor(() => vPage.FindByName<Grid>("gridNewDirectory") is var g && g.IsVisible ? g : null);
                // Two spaces stand for a blank name.
                await vPhone.Ui(() => vPage.FindByName<EntryCell>("txtDirectoryName").Text = "  ");
                await ClickIn(vPhone, vPage, "gridNewDirectory", "OK");
                // The grid from the earlier wait is reused, and the overlay is awaited until it
                // hides.
                await vPhone.WaitFor(() => !vGrid.IsVisible);

                AndroidStub.Host.EnqueueAnswer("No");
                int vLines = AndroidStub.Host.Lines.Count;
                await Menu(vPhone, vPage, "a.txt", "Delete");
                // Waiting for the printed confirmation alert shows the dialog appeared and took
                // the queued "No" before the folder is checked.
                await WaitLine(vPhone, vLines, "Alert: Confirm deletion");
                // S still holds only a.txt: no new folder was created and nothing was deleted.
                Assert.Equal(new[] { "a.txt" }, Directory.GetFileSystemEntries(Sdcard(vPhone.Device, "S")).Select(Path.GetFileName));
            }
        }

        /// <summary>
        /// Renaming a.txt to the existing b.txt prints an error alert, and both files keep their
        /// text.
        /// </summary>
        [Fact]
        public async Task Rename_OntoAnExistingName_ShowsTheErrorAndKeepsBoth()
        {
            using (var vPhone = await Phone.Start(d => { Write(Sdcard(d, "S/a.txt"), "A"); Write(Sdcard(d, "S/b.txt"), "B"); }))
            {
                var vPage = await Open(vPhone, "InternalStorage", "S");
                await Menu(vPhone, vPage, "a.txt", "Rename");
                await vPhone.Ui(() => vPage.FindByName<EntryCell>("txtFileName").Text = "b.txt");
                int vLines = AndroidStub.Host.Lines.Count;
                await ClickIn(vPhone, vPage, "gridRenameOverlay", "Rename");
                await WaitLine(vPhone, vLines, "Alert: Error");
                Assert.Equal(("A", "B"), (File.ReadAllText(Sdcard(vPhone.Device, "S/a.txt")), File.ReadAllText(Sdcard(vPhone.Device, "S/b.txt"))));
            }
        }
    }
}
