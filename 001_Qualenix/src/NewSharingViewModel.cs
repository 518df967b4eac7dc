/*
 * Keeps the page used for navigation and exposes a command that pushes a UCDirectoryChooser opened
 * at the path given as the command parameter; the Sharing property is only stored here.
 */
using Qualenix.Models;
using Xamarin.Forms;

namespace Qualenix
{
    public class NewSharingViewModel : BaseViewModel
    {
        Page mPage;
        public Command<string> ChooseDirectoryCommand { get; set; }
        public Sharing Sharing { get; set; }

        public NewSharingViewModel(Page pPage)
        {
            mPage = pPage;
            ChooseDirectoryCommand = new Command<string>(async (string pPath) => await ExecuteChooseDirectoryCommand(pPath));
         }

        async System.Threading.Tasks.Task ExecuteChooseDirectoryCommand(string pPath)
        {
            await mPage.Navigation.PushAsync(new UCDirectoryChooser(pPath));
        }
    }
}
