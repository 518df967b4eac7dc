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
        static T Named<T>(Page pPage, string pName) where T : class => pPage.FindByName<T>(pName);

        static IEnumerable<Element> All(Element pElement) => new[] { pElement }.Concat(((IElementController)pElement).LogicalChildren.SelectMany(All));

        static T Field<T>(Page pPage, string pName) => (T)pPage.GetType().GetField(pName, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pPage);

        static ListView List(Page pPage) => All(pPage).OfType<ListView>().First();

        static Task<List<T>> Items<T>(Phone pPhone, ListView pList) => pPhone.Ui(() => pList.ItemsSource.Cast<T>().ToList());

        /// <summary>
        /// Taps the context-menu entry pText of pItem's cell.
        /// </summary>
        static Task Menu(Phone pPhone, ListView pList, object pItem, string pText) => pPhone.Ui(() =>
        {
            var vCell = pList.TemplatedItems[pList.ItemsSource.Cast<object>().ToList().IndexOf(pItem)];
            ((IMenuItemController)vCell.ContextActions.Single(a => a.Text == pText)).Activate();
        });

        /// <summary>
        /// The server asks for names and passwords (user alice, password secret, read and write) and
        /// accepts the first incoming connection.
        /// </summary>
        static async Task AddUser(Phone pPhone)
        {
            await pPhone.Ui(async () =>
            {
                Settings.AuthenticationType = AuthenticationType.UsersWithRights;
                await UserDataStore.Current.AddItemAsync(new User("alice", "secret", UserRight.ReadWrite) { Permissions = new List<DirectoryRight>() });
            });
            Host.EnqueueAnswer("Accept");
        }

        /// <summary>
        /// Starts the server from the server tab; disposing stops it there and waits until its ports are free.
        /// </summary>
        static async Task<IDisposable> StartServer(Phone pPhone)
        {
            var vPage = await pPhone.WaitForPage<SMBPage>();
            await pPhone.Ui(() =>
            {
                Settings.PortRedirectTCP445 = 1445;
                Settings.PortRedirectUDP137 = 1137;
                Settings.PortRedirectUDP138 = 1138;
            });
            await pPhone.Click(Named<Button>(vPage, "btnStart"));
            await pPhone.WaitFor(() => Named<Button>(vPage, "btnStop").IsVisible);
            return new Stopper(async () =>
            {
                await pPhone.Click(Named<Button>(vPage, "btnStop"));
                await pPhone.WaitFor(() => Named<Button>(vPage, "btnStart").IsVisible);
            });
        }

        sealed class Stopper : IDisposable
        {
            readonly Func<Task> mStop;
            public Stopper(Func<Task> pStop) { mStop = pStop; }
            public void Dispose() => mStop().Wait();
        }

        static async Task<ExploreNetworksPage> ClientTab(Phone pPhone)
        {
            await pPhone.Ui(() => pPhone.MainPage.CurrentPage = pPhone.MainPage.Children[1]);
            return await pPhone.WaitForPage<ExploreNetworksPage>();
        }

        [Fact]
        public async Task Discovery_FindsTheRunningServer_AndBrowsesIt()
        {
            using (var vPhone = await Phone.Start(d => Directory.CreateDirectory(Path.Combine(d, "sdcard", "Docs"))))
            {
                using var vServer = await StartServer(vPhone);
                var vPage = await ClientTab(vPhone);
                await vPhone.Click(vPage.ToolbarItems.First());
                var vList = Named<ListView>(vPage, "ItemsListView");
                var vFound = await vPhone.WaitFor(() => vList.ItemsSource.Cast<SMBCredential>().FirstOrDefault());
                Assert.Equal(1445, vFound.TCPPort);
                Assert.Equal(1137, vFound.UDPPort);
                Assert.Equal(Settings.DeviceName, vFound.DeviceName, true);

                await vPhone.Ui(() => vList.SelectedItem = vFound);
                var vBrowse = await vPhone.WaitForPage<BrowseNetworkPage>();
                var vShares = vBrowse.FindByName<ListView>("ItemsListView") ?? ((Grid)vBrowse.Content).Children.OfType<ListView>().Single();
                var vNames = await vPhone.WaitFor(() => vShares.ItemsSource.Cast<FileSystemEntry>().Select(a => a.Name).ToList() is var l && l.Count > 0 ? l : null);
                Assert.Contains("InternalStorage", vNames);
            }
        }

        [Fact]
        public async Task Credentials_AddEditDelete_PersistAcrossARestart()
        {
            using (var vPhone = await Phone.Start())
            {
                var vPage = await ClientTab(vPhone);
                var vList = List(vPage);
                foreach (var vName in new[] { "", "NAS", "OLDBOX" })
                {
                    await vPhone.Click(vPage.ToolbarItems[1]);
                    var vNew = await vPhone.WaitForPage<NewCredentialPage>();
                    await vPhone.Ui(() =>
                    {
                        Named<EntryCell>(vNew, "txtDeviceName").Text = vName;
                        Named<EntryCell>(vNew, "txtLogin").Text = @"HOME\alice";
                        Named<EntryCell>(vNew, "txtPassword").Text = "secret";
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
                    Named<EntryCell>(vDetail, "txtLogin").Text = "bob";
                    Named<EntryCell>(vDetail, "txtPortSMB445").Text = "1445";
                    Named<EntryCell>(vDetail, "txtPortNetbios137").Text = "";
                });
                await vPhone.Click(vDetail.ToolbarItems[0]);
                await vPhone.WaitForPage<ExploreNetworksPage>();

                var vOld = (await Items<SMBCredential>(vPhone, vList)).Single(a => a.DeviceName == "OLDBOX");
                Host.EnqueueAnswer("Yes");
                await Menu(vPhone, vList, vOld, "Delete");
                await vPhone.WaitFor(() => !vList.ItemsSource.Cast<SMBCredential>().Contains(vOld));

                vPhone.Shutdown();
                await vPhone.Boot();
                vPage = await ClientTab(vPhone);
                vList = List(vPage);
                var vKept = await vPhone.WaitFor(() => vList.ItemsSource.Cast<SMBCredential>().ToList() is var l && l.Count > 0 ? l : null);
                Assert.Equal(new[] { ("NAS", "", "bob", 1445, 137, "secret") }, vKept.Select(a => (a.DeviceName, a.Domain, a.UserName, a.TCPPort, a.UDPPort, a.Password)));
            }
        }

        [Fact]
        public async Task Browse_WrongPasswordThenTheRightOne_ListsSharesFolderAndSubfolder()
        {
            using (var vPhone = await Phone.Start(d => Directory.CreateDirectory(Path.Combine(d, "sdcard", "Docs", "Sub"))))
            {
                await AddUser(vPhone);
                using var vServer = await StartServer(vPhone);
                var vCredential = new SMBCredential(Settings.DeviceName, "alice", "wrong", 1445, 1137) { IsFavorite = true };
                var vPage = await ClientTab(vPhone);
                await vPhone.Ui(() => MessagingCenter.Send(new NewCredentialPage(), "AddItem", vCredential));
                var vList = List(vPage);
                await vPhone.WaitFor(() => vList.ItemsSource.Cast<SMBCredential>().Contains(vCredential));
                await vPhone.Ui(() => vList.SelectedItem = vCredential);
                var vRoot = await vPhone.WaitForPage<BrowseNetworkPage>();
                var vOverlay = Field<Grid>(vRoot, "gridLoginOverlay");
                await vPhone.WaitFor(() => vOverlay.IsVisible);
                await vPhone.Ui(() => Field<PasswordCell>(vRoot, "txtPassword").Text = "secret");
                await vPhone.Click(All(vOverlay).OfType<Button>().Last());

                var vShares = List(vRoot);
                var vShare = await vPhone.WaitFor(() => vShares.ItemsSource.Cast<FileSystemEntry>().FirstOrDefault(a => a.Name == "InternalStorage"));
                Assert.Equal("secret", (await CredentialDataStore.Current.GetItemsAsync(true)).Single().Password);
                await vPhone.Ui(() => vShares.SelectedItem = vShare);
                var vShareListing = List(await vPhone.WaitFor(() => vPhone.CurrentPage != vRoot ? vPhone.CurrentPage as BrowseNetworkPage : null));
                var vDocs = await vPhone.WaitFor(() => vShareListing.ItemsSource.Cast<FileSystemEntry>().FirstOrDefault(a => a.Name == "Docs"));
                await vPhone.Ui(() => vShareListing.SelectedItem = vDocs);
                var vFolder = await vPhone.WaitFor(() => vPhone.CurrentPage is BrowseNetworkPage p && List(p) != vShareListing ? p : null);
                var vSub = await vPhone.WaitFor(() => List(vFolder).ItemsSource.Cast<FileSystemEntry>().SingleOrDefault());
                Assert.Equal(("Sub", true, "InternalStorage/Docs/Sub"), (vSub.Name, vSub.IsDirectory, vSub.FullName.Replace('\\', '/')));
            }
        }
    }
}
