using SMBLibrary.Authentication.NTLM;

namespace SMBLib.Authentication.NTLM
{
    /// <summary>
    /// NTLM as the server checks it: SMBLibrary's provider, which holds the protocol, fed with
    /// the passwords of a lookup.
    /// </summary>
    public abstract class NTLMAuthenticationProviderBase : SMBLibrary.Authentication.NTLM.IndependentNTLMAuthenticationProvider
    {
        protected NTLMAuthenticationProviderBase(GetUserPassword pGetUserPassword) : base(pGetUserPassword)
        {
        }
    }
}
