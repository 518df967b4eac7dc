/*
 * Tests drive the server tab of a booted phone through its SMBPage. They start the server with the
 * Start button, read the labels the page shows and check them against what an external smbclient
 * process or plain sockets see on the port the server really uses. The helpers wrap the phone
 * harness. Start clicks Start, waits for the started state, then returns RealPort. LinesFromNow
 * marks the host's printed lines so a test sees only alerts shown after that point. Dialog answers
 * are queued on the host before the action that shows them. The last test drives the server
 * library alone on loopback.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using Qualenix.Services;
using Xamarin.Forms;
using Xunit;

namespace Qualenix.Tests
{
    /// <summary>
    /// The server tab's jobs through the real SMBPage, checked with Debian's smbclient against the
    /// running server (at the port it really listens on: with root the page shows 445, routed to it).
    /// </summary>
    public class ServerTabTests
    {
        /// <summary>
        /// Looks a view up by its x:Name in the page's name scope, typed as T so callers can read
        /// Text, IsVisible and so on directly.
        /// </summary>
        static T Named<T>(Page pPage, string pName) where T : class => pPage.FindByName<T>(pName);

        /// <summary>
        /// Reads the label through pPhone.Ui, so the view is touched from the UI side of the
        /// harness rather than the test thread.
        /// </summary>
        static Task<string> Text(Phone pPhone, SMBPage pPage, string pLabel) => pPhone.Ui(() => Named<Label>(pPage, pLabel).Text);

        /// <summary>
        /// The started state needs both the started grid and the Stop button visible. Waiting on
        /// only one could pass while the page is still switching.
        /// </summary>
        static Task<bool> IsStarted(Phone pPhone, SMBPage pPage) =>
            pPhone.WaitFor(() => Named<Grid>(pPage, "gridServerStarted").IsVisible && Named<Button>(pPage, "btnStop").IsVisible);

        /// <summary>
        /// This is the mirror of IsStarted: Start is back and the started grid is gone.
        /// </summary>
        static Task<bool> IsStopped(Phone pPhone, SMBPage pPage) =>
            pPhone.WaitFor(() => Named<Button>(pPage, "btnStart").IsVisible && !Named<Grid>(pPage, "gridServerStarted").IsVisible);

        /// <summary>
        /// The port the server listens on: the service's view model's, or the page's own in-process.
        /// </summary>
        static async Task<int> RealPort(Phone pPhone, SMBPage pPage) => (int)await pPhone.WaitFor(() =>
            (Settings.IsStartAsService ? SMBAppService.StaticSMBViewModel : (SMBViewModel)pPage.BindingContext)?.CurrentSMBPort);

        /// <summary>
        /// Reading the port last means it is taken once the tab shows the started state. RealPort
        /// then waits until CurrentSMBPort is non-null before casting it to int.
        /// </summary>
        static async Task<int> Start(Phone pPhone, SMBPage pPage)
        {
            // The lambda yields the button itself once it is visible and null until then, so
            // WaitFor keeps polling and the click gets a button that can be pressed.
            await pPhone.Click(await pPhone.WaitFor(() => Named<Button>(pPage, "btnStart").IsVisible ? Named<Button>(pPage, "btnStart") : null));
            await IsStarted(pPhone, pPage);
            return await RealPort(pPhone, pPage);
        }

        static async Task<string> Address(Phone pPhone, SMBPage pPage) => (await Text(pPhone, pPage, "lblInfoServerIP")).TrimStart('\\');

        /// <summary>
        /// smbclient on //ADDRESS/SHARE (or -L ADDRESS when pShare is null) as pUser ("user%password"; null: no password).
        /// </summary>
        static Task<(int Code, string Output)> Smb(string pAddress, int pPort, string pShare, string pUser, string pCommands = null)
        {
            var vArgs = (pShare == null ? new[] { "-L", pAddress } : new[] { $"//{pAddress}/{pShare}" })
                .Concat(new[] { "-p", pPort.ToString(), "-m", "SMB2" })
                .Concat(pUser == null ? new[] { "-N" } : new[] { "-U", pUser })
                .Concat(pCommands == null ? new string[0] : new[] { "-c", pCommands });
            // The tests treat a Code of 0 as a successful connection and read shares or errors
            // from Output.
            return Phone.Run("smbclient", vArgs.ToArray());
        }

        /// <summary>
        /// An smbclient session left open (it ends when its input closes).
        /// </summary>
        static System.Diagnostics.Process OpenSession(string pAddress, int pPort, string pShare, params string[] pArgs)
        {
            // Input is redirected so the session stays open until the test closes StandardInput.
            // Output and error are redirected so the test can read smbclient's status text
            // afterwards. The protocol is not fixed here: callers pass their own -m.
            var vInfo = new System.Diagnostics.ProcessStartInfo("smbclient") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            // ArgumentList keeps each item whole, so an option with spaces such as
            // "--option=client min protocol=NT1" reaches smbclient as one argument.
            foreach (var vArg in new[] { $"//{pAddress}/{pShare}", "-p", pPort.ToString() }.Concat(pArgs))
            {
                vInfo.ArgumentList.Add(vArg);
            }
            // The caller owns the returned process and disposes it.
            return System.Diagnostics.Process.Start(vInfo);
        }

        /// <summary>
        /// The lines (alerts, toasts...) the phone prints from now on.
        /// </summary>
        static Func<string[]> LinesFromNow()
        {
            // Counts the lines printed so far. The returned closure skips that many on each call
            // and rereads the list, so with 40 lines now and 43 later it gives the last 3.
            int vFrom = AndroidStub.Host.Lines.Count;
            return () => AndroidStub.Host.Lines.Skip(vFrom).ToArray();
        }

        /// <summary>
        /// Returns true when a synchronous TCP connect succeeds. A refused or failed connect raises
        /// SocketException and gives false, so this can be polled until a stopped server's port
        /// closes.
        /// </summary>
        static bool IsPortOpen(string pAddress, int pPort)
        {
            try
            {
                using (var vClient = new TcpClient())
                {
                    vClient.Connect(pAddress, pPort);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Puts a small file into pShare and gets it back; gives (put's file, got file).
        /// </summary>
        static async Task<(byte[] Put, byte[] Got, string Output)> PutGet(string pAddress, int pPort, string pShare, string pUser)
        {
            // Each call gets its own temporary directory, deleted in finally with everything in it
            // even when smbclient fails.
            string vDir = Directory.CreateTempSubdirectory("qualenix-smb").FullName;
            try
            {
                // The fixed seed 7 makes the 5000 random bytes the same on every run.
                byte[] vBytes = new byte[5000];
                new Random(7).NextBytes(vBytes);
                File.WriteAllBytes(Path.Combine(vDir, "up.bin"), vBytes);
                // lcd points smbclient's local side at the temporary directory. put uploads up.bin
                // into the share as put.bin, and get downloads that same file back as got.bin, so
                // the round trip goes through the server's storage.
                var vResult = await Smb(pAddress, pPort, pShare, pUser, $"lcd {vDir}; put up.bin put.bin; get put.bin got.bin");
                string vGot = Path.Combine(vDir, "got.bin");
                // Got is null when the download did not happen, so the caller's equality check
                // fails instead of a missing-file exception. Output is returned for diagnosis.
                return (vBytes, File.Exists(vGot) ? File.ReadAllBytes(vGot) : null, vResult.Output);
            }
            finally
            {
                Directory.Delete(vDir, true);
            }
        }

        /// <summary>
        /// Runs once with the server as an Android service and once in-process. RealPort reads the
        /// port from a different view model in each case.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task StartStop_ShowsTheServer_ServesTheSharings_ThenClosesThePort(bool pAsService)
        {
            using (var vPhone = await Phone.Start())
            {
                var vPage = await vPhone.WaitForPage<SMBPage>();
                // The mode is set before Start so the click follows it. The line mark is taken
                // before Start, so any alert raised by the start or the connections below is
                // counted.
                await vPhone.Ui(() => Settings.IsStartAsService = pAsService);
                var vLines = LinesFromNow();
                int vPort = await Start(vPhone, vPage);

                string vAddress = await Address(vPhone, vPage);
                // Port 445 is left to the system: the server takes a free port, 445 is routed to it.
                Assert.NotEqual(445, vPort);
                // Whatever port the server took, the info labels show the standard port numbers
                // that clients are meant to use.
                Assert.Equal(@"\\" + Settings.DeviceName, await Text(vPhone, vPage, "lblInfoServerSMB"));
                Assert.Equal("TCP 445", await Text(vPhone, vPage, "lblInfoServerSMBPort"));
                Assert.Equal("UDP 137 138", await Text(vPhone, vPage, "lblInfoServerNetbiosPort"));
                Assert.Equal(pAsService, await vPhone.Ui(() => Named<Label>(vPage, "lblAppAsService").IsVisible));
                var vList = await Smb(vAddress, vPort, null, null);
                // Lines of the smbclient -L share list that contain " Disk " are the disk shares.
                // Their count must match the number of sharings the page shows.
                var vDisks = vList.Output.Split('\n').Where(a => a.Contains(" Disk ")).ToList();
                Assert.Equal(await Text(vPhone, vPage, "txtNbSharings"), vDisks.Count.ToString());
                Assert.Contains(vDisks, a => a.Trim().StartsWith("QualeNix "));
                var vPutGet = await PutGet(vAddress, vPort, "QualeNix", null);
                Assert.Equal(vPutGet.Put, vPutGet.Got);
                // The uploaded file must also be on the device's disk, under data/files/QualeNix,
                // which backs the QualeNix share.
                Assert.Equal(vPutGet.Put, File.ReadAllBytes(Path.Combine(vPhone.Device, "data", "files", "QualeNix", "put.bin")));
                // Anyone, without confirmation (the test phone's authentication): nothing is asked.
                Assert.DoesNotContain(vLines(), a => a.StartsWith("Alert: Incoming connection"));

                // After Stop, the test waits for the tab's stopped state and then polls until the
                // port refuses connections, since closing the listener may lag behind the UI.
                await vPhone.Click(Named<Button>(vPage, "btnStop"));
                await IsStopped(vPhone, vPage);
                await vPhone.WaitFor(() => !IsPortOpen(vAddress, vPort));
                // Neither the service label nor the screen-lock hint may stay visible once the
                // server is stopped.
                Assert.False(await vPhone.Ui(() => Named<Label>(vPage, "lblAppAsService").IsVisible || Named<Label>(vPage, "lblDontLockScreen").IsVisible));
            }
        }

        /// <summary>
        /// The TCP listener and UDP client bind port 0, so the system gives each a free port. The
        /// test holds them open, and the redirect settings point at those busy ports to force the
        /// "ports in use" path.
        /// </summary>
        [Fact]
        public async Task PortTaken_AsksToRedirect_RecommendedAndRandomAnswersStartOnThosePorts()
        {
            using (var vPhone = await Phone.Start())
            using (var vHolder = new TcpListener(System.Net.IPAddress.Any, 0))
            using (var vUdpHolder = new UdpClient(0))
            {
                var vPage = await vPhone.WaitForPage<SMBPage>();
                vHolder.Start();
                int vTaken = ((System.Net.IPEndPoint)vHolder.LocalEndpoint).Port;
                await vPhone.Ui(() => Settings.PortRedirectTCP445 = vTaken);
                await vPhone.Ui(() => Settings.PortRedirectUDP137 = ((System.Net.IPEndPoint)vUdpHolder.Client.LocalEndPoint).Port);

                // As a service, the service's error comes back to the page, which asks.
                var vLines = LinesFromNow();
                // The answer is queued before Start and picks the recommended pair, so the server
                // comes up on TCP 1445 and the NetBIOS name port on 1137.
                AndroidStub.Host.EnqueueAnswer("Yes (TCP 1445 UDP 1137) recommended");
                int vPort = await Start(vPhone, vPage);
                Assert.Equal(1445, vPort);
                Assert.Contains(vLines(), a => a.StartsWith("ActionSheet: The server ports are already in use. Use other ports?"));
                Assert.Equal("TCP 1445", await Text(vPhone, vPage, "lblInfoServerSMBPort"));
                // Only the name-service port moves. The datagram port still shows 138.
                Assert.Equal("UDP 1137 138", await Text(vPhone, vPage, "lblInfoServerNetbiosPort"));
                string vAddress = await Address(vPhone, vPage);
                Assert.Equal(0, (await Smb(vAddress, vPort, null, null)).Code);
                await vPhone.Click(Named<Button>(vPage, "btnStop"));
                await IsStopped(vPhone, vPage);

                // In-process, the page catches the error itself.
                await vPhone.Ui(() => Settings.IsStartAsService = false);
                // A random answer must avoid the held port, and the label must show the port
                // actually taken, whatever it is.
                AndroidStub.Host.EnqueueAnswer("Yes (TCP random UDP random)");
                vPort = await Start(vPhone, vPage);
                Assert.NotEqual(vTaken, vPort);
                Assert.Equal("TCP " + vPort, await Text(vPhone, vPage, "lblInfoServerSMBPort"));
                Assert.Equal(0, (await Smb(vAddress, vPort, null, null)).Code);
            }
        }

        /// <summary>
        /// Two guest sessions from named machines: OLDBOX forced to the NT1 dialect and NEWBOX
        /// using SMB3. The list must show each one's dialect mark.
        /// </summary>
        [Fact]
        public async Task Sessions_ShowUserMachineAndDialect_DisconnectDropsOne()
        {
            using (var vPhone = await Phone.Start())
            {
                var vPage = await vPhone.WaitForPage<SMBPage>();
                int vPort = await Start(vPhone, vPage);
                string vAddress = await Address(vPhone, vPage);
                using (var vSMB1 = OpenSession(vAddress, vPort, "QualeNix", "-N", "-n", "OLDBOX", "-m", "NT1", "--option=client min protocol=NT1"))
                using (var vSMB2 = OpenSession(vAddress, vPort, "QualeNix", "-N", "-n", "NEWBOX", "-m", "SMB3"))
                {
                    var vList = Named<ListView>(vPage, "ctlListSessions");
                    // A cell: icon, user name, then machine name and the SMB1/SMB2 marks.
                    Func<string[]> vRows = () => vList.TemplatedItems.Cast<ViewCell>().Select(c =>
                    {
                        var vViews = ((Grid)c.View).Children;
                        var vInfo = ((StackLayout)vViews[2]).Children.Cast<Label>().ToList();
                        return $"{((Label)vViews[1]).Text} {vInfo[0].Text} {string.Join(" ", vInfo.Skip(1).Where(a => a.IsVisible).Select(a => a.Text))}";
                    }).OrderBy(a => a).ToArray();
                    // The lambda returns null until exactly two rows exist, so WaitFor holds until
                    // both sessions are listed.
                    var vRowsNow = await vPhone.WaitFor(() => vRows().Length == 2 ? vRows() : null);
                    Assert.Equal(new[] { "Guest NEWBOX SMB2", "Guest OLDBOX SMB1" }, vRowsNow);

                    // Picks the SMB2 session's cell by its bound UserSession. Single fails if
                    // there is not exactly one.
                    var vCell = await vPhone.Ui(() => vList.TemplatedItems.Cast<ViewCell>().Single(c => ((SMBLib.Server.SMBServer.UserSession)c.BindingContext).IsSMB2));
                    // The cell's only context action disconnects that session.
                    await vPhone.Ui(() => ((IMenuItemController)vCell.ContextActions.Single()).Activate());
                    // After sorting, vRowsNow[1] is the OLDBOX row, so the list must keep only
                    // that one.
                    await vPhone.WaitFor(() => vRows().SequenceEqual(new[] { vRowsNow[1] }));
                    // Sends a command on the dropped session and closes its input so smbclient
                    // ends. Its output or error must then carry an NT_STATUS_CONNECTION_ status.
                    vSMB2.StandardInput.WriteLine("ls");
                    vSMB2.StandardInput.Close();
                    vSMB1.StandardInput.Close();
                    Assert.Contains("NT_STATUS_CONNECTION_", await vSMB2.StandardOutput.ReadToEndAsync() + await vSMB2.StandardError.ReadToEndAsync());
                }
            }
        }

        [Fact]
        public async Task Sessions_ReportedFromTheServerThreadWhileTheListIsRebuilt_KeepTheAppRunning()
        {
            using (var vPhone = await Phone.Start())
            {
                var vPage = await vPhone.WaitForPage<SMBPage>();
                // The server must run in-process so that the page's view model holds the server
                // object read from its m_server field.
                await vPhone.Ui(() => Settings.IsStartAsService = false);
                await Start(vPhone, vPage);
                var vLines = LinesFromNow();
                // Many connections come and go at once: the server tells of each from its own thread.
                var vServer = ClientTabTests.Field<SMBLib.Server.SMBServer>(vPage.BindingContext, "m_server");
                // Fires the change events from a thread-pool thread, 2000 of them in a row, the
                // way the server reports from its own thread while the page rebuilds the list.
                await Task.Run(() =>
                {
                    for (int i = 0; i < 2000; i++)
                    {
                        var vConnection = new SMBLib.Server.SMBServer.UserSessionConnection { ConnectionIdentifier = "10.0.2.16:" + (40000 + i) };
                        // Only the last connection carries a session, so once every event is
                        // handled the list must hold exactly one row.
                        if (i == 1999)
                        {
                            vConnection.AllSessions.Add(new SMBLib.Server.SMBServer.UserSession { ConnectionIdentifier = vConnection.ConnectionIdentifier, UserName = "Guest", MachineName = "LASTBOX", IsSMB2 = true });
                        }
                        vServer.OnSessionChanged(new SMBLib.Server.SMBServer.UserSessionModifiedArgs { ConnectionSMB2 = vConnection });
                    }
                });
                var vList = Named<ListView>(vPage, "ctlListSessions");
                await vPhone.WaitFor(() => vList.TemplatedItems.Count == 1);
                // The app must not have printed a crash line while handling the burst.
                Assert.DoesNotContain(vLines(), a => a.Contains("FATAL EXCEPTION"));
            }
        }

        /// <summary>
        /// Chooses "anyone, after confirmation" on the users page, as a user does (which also drops all connections).
        /// </summary>
        static async Task ChooseConfirmation(Phone pPhone, SMBPage pPage)
        {
            // Opens the users page through the view model's command, queues the choice before
            // clicking the authentication button, and waits until the setting has changed before
            // going back to the SMB page.
            await pPhone.Ui(() => ((SMBViewModel)pPage.BindingContext).DisplayUsersCommand.Execute(null));
            var vUsersPage = await pPhone.WaitForPage<UsersPage>();
            AndroidStub.Host.EnqueueAnswer("Anyone, after confirmation");
            await pPhone.Click(Named<Button>(vUsersPage, "btnAuthenticationType"));
            await pPhone.WaitFor(() => Settings.AuthenticationType == Models.AuthenticationType.AnonymousWithConfirm);
            await pPhone.Ui(() => pPage.Navigation.PopAsync());
            await pPhone.WaitForPage<SMBPage>();
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task AnonymousWithConfirm_ConnectionAskedAndRemembered_UntilDroppedOrRestarted(bool pAsService)
        {
            using (var vPhone = await Phone.Start())
            {
                var vPage = await vPhone.WaitForPage<SMBPage>();
                await vPhone.Ui(() => Settings.IsStartAsService = pAsService);
                await ChooseConfirmation(vPhone, vPage);
                int vPort = await Start(vPhone, vPage);
                string vAddress = await Address(vPhone, vPage);
                var vLines = LinesFromNow();
                // Counts the confirmation prompts for this address among the lines printed since
                // the mark.
                Func<int> vAsked = () => vLines().Count(a => a.StartsWith($"Alert: Incoming connection | {vAddress} wants to connect"));

                // Forbid: refused, and refused again without asking.
                AndroidStub.Host.EnqueueAnswer("Refuse");
                // A single Refuse is queued. The first connection is asked and refused, and the
                // second is refused without a second prompt, so the count stays 1.
                Assert.NotEqual(0, (await Smb(vAddress, vPort, null, null)).Code);
                Assert.NotEqual(0, (await Smb(vAddress, vPort, null, null)).Code);
                Assert.Equal(1, vAsked());

                // Dropping all connections forgets the answer: asked again, Accept lets the connection in.
                await ChooseConfirmation(vPhone, vPage);
                AndroidStub.Host.EnqueueAnswer("Accept");
                // After the second ChooseConfirmation, one Accept lets the upload and download
                // through. The following share listing is not asked again, so the count is 2.
                var vPutGet = await PutGet(vAddress, vPort, "QualeNix", null);
                Assert.Equal(vPutGet.Put, vPutGet.Got);
                Assert.Equal(0, (await Smb(vAddress, vPort, null, null)).Code);
                Assert.Equal(2, vAsked());

                // The next start asks again (none queued: refused).
                await vPhone.Click(Named<Button>(vPage, "btnStop"));
                await IsStopped(vPhone, vPage);
                // Restarting the server forgets the accepted address. With no answer queued the
                // new connection is refused, and it is the third prompt.
                vPort = await Start(vPhone, vPage);
                Assert.NotEqual(0, (await Smb(vAddress, vPort, null, null)).Code);
                Assert.Equal(3, vAsked());
            }
        }

        [Fact]
        public async Task AutoStop_WithNoSessionAndTheScreenOff_StopsTheServiceByItself()
        {
            using (var vPhone = await Phone.Start())
            {
                var vPage = await vPhone.WaitForPage<SMBPage>();
                // A 1000 ms auto-stop delay, so the screen-off broadcast with no session open
                // stops the server soon after.
                await vPhone.Ui(() => Settings.AutoStopServerTimeout = 1000);
                int vPort = await Start(vPhone, vPage);
                string vAddress = await Address(vPhone, vPage);
                await AndroidStub.Host.SendBroadcast("android.intent.action.SCREEN_OFF");
                // The port is checked once, right after the stopped state shows, so the listener
                // must already be closed by then.
                await IsStopped(vPhone, vPage);
                Assert.False(IsPortOpen(vAddress, vPort));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task PreferredAddress_LostStopsTheServer_BackRestartsIt(bool pAsService)
        {
            using (var vPhone = await Phone.Start())
            {
                var vPage = await vPhone.WaitForPage<SMBPage>();
                await vPhone.Ui(() => Settings.IsStartAsService = pAsService);
                await Start(vPhone, vPage);
                string vAddress = (await Phone.Run("ip", "-o", "-4", "addr", "show", "dev", "eth0")).Output.Split(' ', StringSplitOptions.RemoveEmptyEntries)[3];
                try
                {
                    // Removing the address and broadcasting the change must stop the server. The
                    // page then shows the no-network grid with both Start and Stop hidden.
                    await Phone.Run("ip", "addr", "del", vAddress, "dev", "eth0");
                    await AndroidStub.Host.SendBroadcast("android.net.conn.CONNECTIVITY_CHANGE");
                    await vPhone.WaitFor(() => Named<Grid>(vPage, "gridNoNetwork").IsVisible && !Named<Button>(vPage, "btnStart").IsVisible && !Named<Button>(vPage, "btnStop").IsVisible);
                }
                finally
                {
                    // The address is put back in finally so the machine keeps its network even
                    // when the wait above fails.
                    await Phone.Run("ip", "addr", "add", vAddress, "dev", "eth0");
                }
                await AndroidStub.Host.SendBroadcast("android.net.conn.CONNECTIVITY_CHANGE");
                await IsStarted(vPhone, vPage);
                // Address and port are read again because the restarted server may have taken a
                // new port.
                Assert.Equal(0, (await Smb(await Address(vPhone, vPage), await RealPort(vPhone, vPage), null, null)).Code);
            }
        }

        [Fact]
        public async Task StartAtLaunch_StartsTheServerWhenTheAppOpens()
        {
            using (var vPhone = await Phone.Start())
            {
                // The setting is stored, then the host is shut down and the phone booted again, so
                // the start comes from app launch alone.
                await vPhone.Ui(() => Settings.IsStartServerAtLaunch = true);
                AndroidStub.Host.Shutdown();
                await vPhone.Boot();
                var vPage = await vPhone.WaitForPage<SMBPage>();
                await IsStarted(vPhone, vPage);
                Assert.Equal(0, (await Smb(await Address(vPhone, vPage), await RealPort(vPhone, vPage), null, null)).Code);

                // The app's own client finds the phone by its name: the name server answers the query
                // (broadcast on the port it listens on) with the address.
                var vAddress = System.Net.IPAddress.Parse(await Address(vPhone, vPage));
                // The NetBIOS ports come from the service's view model, where the launch start
                // runs here.
                var vNetBios = await vPhone.Ui(() => SMBAppService.StaticSMBViewModel.CurrentNetBiosPorts);
                var vCredential = new SMBLib.Client.SMBCredential(Settings.DeviceName, "guest", "", await RealPort(vPhone, vPage), vNetBios.NetBiosNameServicePort);
                // The app's client resolves the device name by a NetBIOS query sent to the
                // subnet's broadcast address, computed from the address and its mask, on the
                // server's name-service port. It then enumerates the shares as guest with an empty
                // password.
                await vCredential.Client.Connect(vAddress, SMBLib.Server.NameServer.GetBroadcastAddress(vAddress, Models.NetworkInterfaceHelper.GetSubnetMask(vAddress)), "TESTER", vCredential);
                Assert.Contains("QualeNix", await vCredential.Client.EnumShares());
                await vCredential.Client.DisconnectAsync();
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task FailingStart_IsReported_AndTheServerStaysStopped(bool pAsService)
        {
            using (var vPhone = await Phone.Start())
            {
                var vPage = await vPhone.WaitForPage<SMBPage>();
                // A stored port no socket takes (the settings page refuses it; an old backup may hold it).
                await vPhone.Ui(() => { Settings.IsStartAsService = pAsService; Settings.PortRedirectTCP445 = 70000; });
                var vLines = LinesFromNow();
                await vPhone.Click(Named<Button>(vPage, "btnStart"));
                // Waits for the first error alert printed after the click. Its text must mention
                // the port.
                string vAlert = await vPhone.WaitFor(() => vLines().FirstOrDefault(a => a.StartsWith("Alert: Error | ")));
                Assert.Contains("port", vAlert);
                await IsStopped(vPhone, vPage);
            }
        }

        [Fact]
        public async Task WithoutRoot_TheServerTakesPortsAbove1024_AndThePageShowsThem()
        {
            // A phone without su: its shell finds sh and ifconfig only (and the test its smbclient).
            string vPath = Environment.GetEnvironmentVariable("PATH");
            // Builds a bin directory holding links to the first sh, ifconfig and smbclient found
            // on the old PATH, and makes it the only PATH. First throws if a tool is absent. The
            // finally block restores PATH and deletes the directory.
            string vBin = Directory.CreateTempSubdirectory("qualenix-nosu").FullName;
            foreach (var vTool in new[] { "sh", "ifconfig", "smbclient" })
            {
                File.CreateSymbolicLink(Path.Combine(vBin, vTool), vPath.Split(':').Select(a => Path.Combine(a, vTool)).First(File.Exists));
            }
            Environment.SetEnvironmentVariable("PATH", vBin);
            try
            {
                using (var vPhone = await Phone.Start())
                {
                    var vPage = await vPhone.WaitForPage<SMBPage>();
                    // Without root the server cannot take 445, so Start must report 1445, and both
                    // NetBIOS ports shift to 1137 and 1138.
                    Assert.Equal(1445, await Start(vPhone, vPage));
                    Assert.Equal("TCP 1445", await Text(vPhone, vPage, "lblInfoServerSMBPort"));
                    Assert.Equal("UDP 1137 1138", await Text(vPhone, vPage, "lblInfoServerNetbiosPort"));
                    // The hint explaining how to connect on a non-standard port must be visible.
                    Assert.True(await vPhone.Ui(() => Named<Label>(vPage, "lblInfoServerSMBPortHowToConnect").IsVisible));
                    Assert.Contains("QualeNix ", (await Smb(await Address(vPhone, vPage), 1445, null, null)).Output);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", vPath);
                Directory.Delete(vBin, true);
            }
        }

        [Fact]
        public async Task StopWhileAConnectionWaitsForTheAnswer_RefusesIt_AndClosesThePort()
        {
            // SMBLibrary accepts again on its listener once the answer is given: closing it before crashed the process.
            var vProvider = new SMBLib.Authentication.GSSAPI.GSSProvider(new SMBLib.Authentication.NTLM.IndependentNTLMAuthenticationProvider("PHONE", a => null, () => true));
            var vAsked = new TaskCompletionSource();
            // The connection callback signals vAsked and returns a task that never completes, so
            // every connection stays waiting for an answer.
            var vServer = new SMBLib.Server.SMBServer(null, "PHONE", new SMBLib.Server.SMBShareCollection(), vProvider, a =>
            {
                vAsked.TrySetResult();
                return new TaskCompletionSource<bool>().Task;
            });
            int vPort = vServer.Start(System.Net.IPAddress.Loopback, SMBLib.SMBTransportType.DirectTCPTransport, false, true, null);
            using (var vClient = new TcpClient())
            {
                // The test waits until the callback has run, so Stop is called while the
                // connection is still pending.
                vClient.Connect("127.0.0.1", vPort);
                await vAsked.Task;
                // Stop must finish within three seconds.
                Assert.True(vServer.Stop().Wait(TimeSpan.FromSeconds(3)));
                // A Read of 0 bytes is end of stream, meaning the server closed the pending
                // connection.
                Assert.Equal(0, vClient.GetStream().Read(new byte[1], 0, 1));
            }
            // After Stop, the listening port must refuse new connections.
            Assert.False(IsPortOpen("127.0.0.1", vPort));
        }
    }
}
