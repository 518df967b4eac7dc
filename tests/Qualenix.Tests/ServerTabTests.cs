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
        static T Named<T>(Page pPage, string pName) where T : class => pPage.FindByName<T>(pName);

        static Task<string> Text(Phone pPhone, SMBPage pPage, string pLabel) => pPhone.Ui(() => Named<Label>(pPage, pLabel).Text);

        static Task<bool> IsStarted(Phone pPhone, SMBPage pPage) =>
            pPhone.WaitFor(() => Named<Grid>(pPage, "gridServerStarted").IsVisible && Named<Button>(pPage, "btnStop").IsVisible);

        static Task<bool> IsStopped(Phone pPhone, SMBPage pPage) =>
            pPhone.WaitFor(() => Named<Button>(pPage, "btnStart").IsVisible && !Named<Grid>(pPage, "gridServerStarted").IsVisible);

        /// <summary>
        /// The port the server listens on: the service's view model's, or the page's own in-process.
        /// </summary>
        static async Task<int> RealPort(Phone pPhone, SMBPage pPage) => (int)await pPhone.WaitFor(() =>
            (Settings.IsStartAsService ? SMBAppService.StaticSMBViewModel : (SMBViewModel)pPage.BindingContext)?.CurrentSMBPort);

        static async Task<int> Start(Phone pPhone, SMBPage pPage)
        {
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
            return Phone.Run("smbclient", vArgs.ToArray());
        }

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
            string vDir = Directory.CreateTempSubdirectory("qualenix-smb").FullName;
            try
            {
                byte[] vBytes = new byte[5000];
                new Random(7).NextBytes(vBytes);
                File.WriteAllBytes(Path.Combine(vDir, "up.bin"), vBytes);
                var vResult = await Smb(pAddress, pPort, pShare, pUser, $"lcd {vDir}; put up.bin put.bin; get put.bin got.bin");
                string vGot = Path.Combine(vDir, "got.bin");
                return (vBytes, File.Exists(vGot) ? File.ReadAllBytes(vGot) : null, vResult.Output);
            }
            finally
            {
                Directory.Delete(vDir, true);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task StartStop_ShowsTheServer_ServesTheSharings_ThenClosesThePort(bool pAsService)
        {
            using (var vPhone = await Phone.Start())
            {
                var vPage = await vPhone.WaitForPage<SMBPage>();
                await vPhone.Ui(() => Settings.IsStartAsService = pAsService);
                int vPort = await Start(vPhone, vPage);

                string vAddress = await Address(vPhone, vPage);
                Assert.Equal(@"\\" + Settings.DeviceName, await Text(vPhone, vPage, "lblInfoServerSMB"));
                Assert.Equal("TCP 445", await Text(vPhone, vPage, "lblInfoServerSMBPort"));
                Assert.Equal("UDP 137 138", await Text(vPhone, vPage, "lblInfoServerNetbiosPort"));
                Assert.Equal(pAsService, await vPhone.Ui(() => Named<Label>(vPage, "lblAppAsService").IsVisible));
                var vList = await Smb(vAddress, vPort, null, null);
                var vDisks = vList.Output.Split('\n').Where(a => a.Contains(" Disk ")).ToList();
                Assert.Equal(await Text(vPhone, vPage, "txtNbSharings"), vDisks.Count.ToString());
                Assert.Contains(vDisks, a => a.Trim().StartsWith("QualeNix "));
                var vPutGet = await PutGet(vAddress, vPort, "QualeNix", null);
                Assert.Equal(vPutGet.Put, vPutGet.Got);
                Assert.Equal(vPutGet.Put, File.ReadAllBytes(Path.Combine(vPhone.Device, "data", "files", "QualeNix", "put.bin")));

                await vPhone.Click(Named<Button>(vPage, "btnStop"));
                await IsStopped(vPhone, vPage);
                await vPhone.WaitFor(() => !IsPortOpen(vAddress, vPort));
                Assert.False(await vPhone.Ui(() => Named<Label>(vPage, "lblAppAsService").IsVisible || Named<Label>(vPage, "lblDontLockScreen").IsVisible));
            }
        }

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
                AndroidStub.Host.EnqueueAnswer("Yes (TCP 1445 UDP 1137) recommended");
                int vPort = await Start(vPhone, vPage);
                Assert.Equal(1445, vPort);
                Assert.Contains(AndroidStub.Host.Lines, a => a.StartsWith("ActionSheet: The server ports are already in use. Use other ports?"));
                Assert.Equal("TCP 1445", await Text(vPhone, vPage, "lblInfoServerSMBPort"));
                Assert.Equal("UDP 1137 138", await Text(vPhone, vPage, "lblInfoServerNetbiosPort"));
                string vAddress = await Address(vPhone, vPage);
                Assert.Equal(0, (await Smb(vAddress, vPort, null, null)).Code);
                await vPhone.Click(Named<Button>(vPage, "btnStop"));
                await IsStopped(vPhone, vPage);

                // In-process, the page catches the error itself.
                await vPhone.Ui(() => Settings.IsStartAsService = false);
                AndroidStub.Host.EnqueueAnswer("Yes (TCP random UDP random)");
                vPort = await Start(vPhone, vPage);
                Assert.NotEqual(vTaken, vPort);
                Assert.Equal("TCP " + vPort, await Text(vPhone, vPage, "lblInfoServerSMBPort"));
                Assert.Equal(0, (await Smb(vAddress, vPort, null, null)).Code);
            }
        }
    }
}
