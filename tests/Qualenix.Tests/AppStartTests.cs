using System;
using System.Linq;
using System.Threading.Tasks;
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
            using (var vPhone = await Phone.Start())
            {
                var vTabs = await vPhone.Ui(() => vPhone.MainPage.Children.Select(a => (a.GetType(), a.Title)).ToList());
                Assert.Equal(new[] { (typeof(SMBPage), "SMB server"), (typeof(ExploreNetworksPage), "SMB client"), (typeof(ExploreSharesPage), "Browse") }, vTabs);
            }
        }
    }
}
