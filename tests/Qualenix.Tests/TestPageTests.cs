/*
 * Drives two pages through a started phone harness and checks what a user would see. The first
 * test pushes TestPage and reads the titles of its home list. It then selects the first row to
 * start the server, confirms with smbclient that the share answers, and holds an interactive
 * smbclient session open to find a session cell with one context action. Next it floods the
 * server's session event from a background thread, and finally selects the row again to see
 * connections refused. The second test pushes MemoryLeak and checks its switch cell's text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Qualenix.Controls;
using Qualenix.Services;
using Qualenix.Strings;
using SMBLib.Server;
using Xamarin.Forms;
using Xunit;

namespace Qualenix.Tests
{
    /// <summary>
    /// The pages nothing in the app opens (issue 14), opened as a caller would: TestPage runs the server through
    /// TestViewModel, MemoryLeak shows its switch cell.
    /// </summary>
    public class TestPageTests
    {
        /// <summary>
        /// Shared by the port setting written below and by every smbclient call, so that client and
        /// server meet on the same port.
        /// </summary>
        const string Port = "4445";

        [Fact]
        public async Task TestPage_ListsItsHomeItems_AndItsStartItemStartsAndStopsTheServer_WithItsSessions()
        {
            using (var vPhone = await Phone.Start())
            {
                // A port of its own, which a client on the phone reaches without the routing of 445.
                await vPhone.Ui(() => Settings.PortRedirectTCP445 = int.Parse(Port));
                var vPage = await vPhone.Ui(() => new TestPage());
                await vPhone.Ui(() => vPhone.MainPage.Navigation.PushAsync(vPage));
                await vPhone.WaitForPage<TestPage>();
                var vList = vPage.FindByName<ListView>("ItemsListView");
                // WaitFor keeps retrying while the lambda gives null, and the pattern yields null
                // until the list has at least one templated row.
                var vRows = await vPhone.WaitFor(() => ((ITemplatedItemsView<Cell>)vList).TemplatedItems.Cast<ViewCell>().ToList() is var l && l.Count > 0 ? l : null);
                // The second Label in each cell's view tree carries the title. The first expected
                // title is a literal and the rest are localized, and their order must match the
                // rows.
                Assert.Equal(new[] { "Start Server", LocalizedStrings.Instance["CREATE_USERS"], LocalizedStrings.Instance["CREATE_SHARINGS"], LocalizedStrings.Instance["SETTINGS"] },
                    await vPhone.Ui(() => vRows.Select(a => Phone.Tree(a.View).OfType<Label>().ElementAt(1).Text)));

                // Selecting the first row's item starts the server; selecting it a second time,
                // further down, stops it.
                await vPhone.Ui(() => vList.SelectedItem = vRows[0].BindingContext);
                // Polls until a plain ls against the share exits with code 0, which happens only
                // once the server accepts connections.
                await Eventually(async () => (await Smb()).Code == 0);
                // With no -c command, smbclient stays interactive and reads stdin, which keeps its
                // session open while the sessions list is inspected. Closing stdin below ends it.
                var vInfo = new ProcessStartInfo("smbclient") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
                foreach (var vArg in new[] { @"\\10.0.2.15\QualeNix", "-N", "-m", "SMB2", "-p", Port })
                    vInfo.ArgumentList.Add(vArg);
                using (var vClient = Process.Start(vInfo))
                {
                    var vSessions = vPage.FindByName<ListView>("ctlListSessions");
                    // Waits for the first cell of the sessions list, which appears once the client
                    // above has connected.
                    var vCell = await vPhone.WaitFor(() => ((ITemplatedItemsView<Cell>)vSessions).TemplatedItems.FirstOrDefault() as ViewCell);
                    Assert.Equal(LocalizedStrings.Instance["DISCONNECT"], await vPhone.Ui(() => vCell.ContextActions.Single().Text));
                    vClient.StandardInput.Close();
                    await vClient.WaitForExitAsync();
                }

                // Many connections come and go at once: the server tells of each from its own thread.
                int vFrom = AndroidStub.Host.Lines.Count;
                var vServer = ClientTabTests.Field<SMBServer>(vPage.BindingContext, "m_server");
                await Task.Run(() =>
                {
                    // Gives 2000 distinct identifiers, from port 40000 through 41999, each raising
                    // one session change off the UI thread.
                    for (int i = 0; i < 2000; i++)
                        vServer.OnSessionChanged(new SMBServer.UserSessionModifiedArgs { ConnectionSMB2 = new SMBServer.UserSessionConnection { ConnectionIdentifier = "10.0.2.16:" + (40000 + i) } });
                });
                // An empty UI call returns only after work already queued on the UI thread has
                // run, so handlers queued by the flood run before the log is checked.
                await vPhone.Ui(() => { });
                Assert.DoesNotContain(AndroidStub.Host.Lines.Skip(vFrom), a => a.Contains("FATAL EXCEPTION"));

                await vPhone.Ui(() => vList.SelectedItem = vRows[0].BindingContext);
                // Once the server is stopped, the same ls must fail with a refused connection.
                await Eventually(async () => (await Smb()).Output.Contains("NT_STATUS_CONNECTION_REFUSED"));
            }
        }

        [Fact]
        public async Task MemoryLeak_OpensWithItsSwitchCell()
        {
            using (var vPhone = await Phone.Start())
            {
                await vPhone.Ui(() => vPhone.MainPage.Navigation.PushAsync(new MemoryLeak()));
                var vPage = await vPhone.WaitForPage<MemoryLeak>();
                Assert.Equal(LocalizedStrings.Instance["TRIAL_EXPIRED_LIMITED"], await vPhone.Ui(() => vPage.FindByName<MySwitchCell>("switchEnabled").Text));
            }
        }

        /// <summary>
        /// Runs a non-interactive ls on the share at Port and returns smbclient's exit code
        /// together with its output.
        /// </summary>
        static Task<(int Code, string Output)> Smb() => Phone.Run("smbclient", "//10.0.2.15/QualeNix", "-N", "-p", Port, "-c", "ls");

        static async Task Eventually(Func<Task<bool>> pCheck)
        {
            // The check runs first; each time it is false, the loop asserts that less than 10 s
            // has passed and then waits 200 ms.
            for (var vWatch = Stopwatch.StartNew(); !await pCheck(); await Task.Delay(200))
                Assert.True(vWatch.ElapsedMilliseconds < 10000, "waited in vain");
        }
    }
}
