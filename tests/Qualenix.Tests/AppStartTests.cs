using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AndroidStub;
using Xamarin.Forms;
using Xunit;

// The stand-in's phone is one per process: tests that boot it run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Qualenix.Tests
{
    public class AppStartTests
    {
        [Fact]
        public async Task Launch_ShowsMainPageWithItsThreeTabs()
        {
            string vDevice = Path.Combine(Path.GetTempPath(), "qualenix-start-" + Guid.NewGuid().ToString("N"));
            try
            {
                // As stubs/Launcher: boot the device folder and start the MainLauncher activity.
                Host.Boot(vDevice);
                MainPage vMainPage = null;
                for (int i = 0; i < 100 && vMainPage == null; i++)
                {
                    await Task.Delay(100);
                    vMainPage = await Host.RunOnUiThread(() => Host.CurrentPage?.Parent as MainPage);
                }

                Assert.NotNull(vMainPage);
                var vTabs = await Host.RunOnUiThread(() => vMainPage.Children.Select(a => (a.GetType(), a.Title)).ToList());
                Assert.Equal(new[] { (typeof(SMBPage), "SMB server"), (typeof(ExploreNetworksPage), "SMB client"), (typeof(ExploreSharesPage), "Browse") }, vTabs);
            }
            finally
            {
                Host.Shutdown();
                Directory.Delete(vDevice, true);
            }
        }
    }
}
