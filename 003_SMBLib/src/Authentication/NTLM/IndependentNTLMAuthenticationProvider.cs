using System;
using SMBLibrary.Authentication.GSSAPI;
using SMBLibrary.Authentication.NTLM;

namespace SMBLib.Authentication.NTLM
{
    using NTStatus = SMBLibrary.NTStatus;

    /// <summary>
    /// Checks users against the app's accounts. getUserPassword answers an account's password
    /// (String.Empty for none) or null when the account cannot log in; allowGuest tells whether
    /// guests are let in. An anonymous login, or a user getUserPassword does not know, becomes a
    /// guest session named "Guest" while allowGuest answers true, and is refused otherwise.
    /// A known user with a wrong password is refused.
    /// </summary>
    public class IndependentNTLMAuthenticationProvider : NTLMAuthenticationProviderBase
    {
        public const string GuestUserName = "Guest";

        /// <summary>
        /// Set while SMBLibrary checks a login this provider turned into a guest login: the
        /// lookup then answers SMBLibrary's guest question with yes and knows no one else.
        /// </summary>
        [ThreadStatic]
        private static bool m_isGuestLogin;

        private readonly string m_serverName;
        private readonly Func<string, string> m_getUserPassword;
        private readonly Func<bool> m_allowGuest;

        public IndependentNTLMAuthenticationProvider(string serverName, Func<string, string> getUserPassword, Func<bool> allowGuest)
            : base(CreatePasswordLookup(getUserPassword))
        {
            m_serverName = serverName;
            m_getUserPassword = getUserPassword;
            m_allowGuest = allowGuest;
        }

        private static GetUserPassword CreatePasswordLookup(Func<string, string> pGetUserPassword)
        {
            return delegate (string pUserName)
            {
                if (m_isGuestLogin)
                {
                    return string.Equals(pUserName, GuestUserName, StringComparison.Ordinal) ? string.Empty : null;
                }
                return pGetUserPassword(pUserName);
            };
        }

        public override string GetServerName()
        {
            return string.IsNullOrEmpty(m_serverName) ? base.GetServerName() : m_serverName;
        }

        public override NTStatus Authenticate(object context, byte[] authenticateMessageBytes)
        {
            AuthenticateMessage vMessage;
            try
            {
                vMessage = new AuthenticateMessage(authenticateMessageBytes);
            }
            catch (Exception)
            {
                return NTStatus.SEC_E_INVALID_TOKEN;
            }

            bool vIsAnonymous = (vMessage.NegotiateFlags & NegotiateFlags.Anonymous) != 0 || string.IsNullOrEmpty(vMessage.UserName);
            if (!vIsAnonymous && m_getUserPassword(vMessage.UserName) != null)
            {
                return base.Authenticate(context, authenticateMessageBytes);
            }
            if (!m_allowGuest())
            {
                return NTStatus.STATUS_LOGON_FAILURE;
            }

            // SMBLibrary takes an anonymous login as a guest one when its lookup gives "Guest" an
            // empty password.
            vMessage.NegotiateFlags |= NegotiateFlags.Anonymous;
            vMessage.UserName = string.Empty;
            vMessage.LmChallengeResponse = new byte[0];
            vMessage.NtChallengeResponse = new byte[0];
            m_isGuestLogin = true;
            try
            {
                return base.Authenticate(context, vMessage.GetBytes());
            }
            finally
            {
                m_isGuestLogin = false;
            }
        }

        public override object GetContextAttribute(object context, GSSAttributeName attributeName)
        {
            if (attributeName == GSSAttributeName.UserName && base.GetContextAttribute(context, GSSAttributeName.IsGuest) is bool vIsGuest && vIsGuest)
            {
                return GuestUserName;
            }
            return base.GetContextAttribute(context, attributeName);
        }
    }
}
