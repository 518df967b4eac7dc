using SMBLib.Authentication.NTLM;

namespace SMBLib.Authentication.GSSAPI
{
    /// <summary>
    /// The server's security provider (SPNEGO), offering the one NTLM mechanism given.
    /// </summary>
    public class GSSProvider : SMBLibrary.Authentication.GSSAPI.GSSProvider
    {
        public GSSProvider(NTLMAuthenticationProviderBase pMechanism) : base(pMechanism)
        {
        }
    }
}
