/*
 * Holds the credential being created on the new-credential page.
 */
using SMBLib.Client;

namespace Qualenix
{
    public class NewCredentialViewModel : BaseViewModel
    {
        public SMBCredential Credential { get; set; }

        public NewCredentialViewModel()
        {
        }
    }
}
