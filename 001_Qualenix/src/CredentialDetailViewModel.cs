/*
 * Holds the SMB credential shown on a detail page and uses its device name as the page title.
 */
using Qualenix.Utils;
using SMBLib.Client;
using Xamarin.Forms;

namespace Qualenix
{
    public class CredentialDetailViewModel : BaseViewModel
    {
        public SMBCredential Credential { get; set; }

        public CredentialDetailViewModel(SMBCredential pCredential = null)
        {
            Title = pCredential?.DeviceName;
            Credential = pCredential;
        }
    }
}
