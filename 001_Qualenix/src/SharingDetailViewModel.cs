/*
 * View model for one sharing's detail page. It shows the sharing and uses its name as the title.
 * Its command opens a directory chooser page at the path given as the command parameter.
 */
using System;
using System.Threading.Tasks;
using Qualenix;
using Qualenix.Models;
using Xamarin.Forms;

namespace Qualenix
{
    public class SharingDetailViewModel : BaseViewModel
    {
        Page mPage;
        public Command<string> ChooseDirectoryCommand { get; set; }
        public Sharing Sharing { get; set; }
        public SharingDetailViewModel(Page pPage, Sharing sharing = null)
        {
            Title = sharing?.Name;
            Sharing = sharing;
            mPage = pPage;
            ChooseDirectoryCommand = new Command<string>(async (pPath) => await ExecuteChooseDirectoryCommand(pPath));
        }
        async Task ExecuteChooseDirectoryCommand(string pPath)
        {
            // The push is queued on the main thread, so the returned task finishes before the
            // navigation is done.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await mPage.Navigation.PushAsync(new UCDirectoryChooser(pPath));

            });
        }
    }



}
