/*
 * Converts authentication types to and from fixed key strings. Each of the three types maps to a
 * name key and a description key, and a name key can be parsed back into its type.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Qualenix.Services;
using static Qualenix.Util;
using LibUtils;
using Qualenix.FileEntries;

namespace Qualenix.Models
{
    public class AuthenticationTypeHelper
    {   

        /// <summary>
        /// Gives the name key for a type. GetAuthenticationFromKeyString reads the same strings
        /// back, so the two methods must stay in step.
        /// </summary>
        public static string GetKeyString(AuthenticationType pAuthenticationType)
        {
            switch(pAuthenticationType)
            {
                case AuthenticationType.Anonymous: return "AUTHENTICATION_ANONYMOUS";
                case AuthenticationType.AnonymousWithConfirm: return "AUTHENTICATION_ANONYMOUS_WITH_CONFIRM";
                case AuthenticationType.UsersWithRights: return "AUTHENTICATION_USERS_WITH_RIGHTS";
            }

            // Any enum value outside the three handled cases yields null.
            return null;
        }

        public static string GetDescriptionKeyString(AuthenticationType pAuthenticationType)
        {
            switch (pAuthenticationType)
            {
                case AuthenticationType.Anonymous: return "AUTHENTICATION_ANONYMOUS_DESCRIPTION";
                case AuthenticationType.AnonymousWithConfirm: return "AUTHENTICATION_ANONYMOUS_WITH_CONFIRM_DESCRIPTION";
                case AuthenticationType.UsersWithRights: return "AUTHENTICATION_USERS_WITH_RIGHTS_DESCRIPTION";
            }

            // Unhandled values give null here too, as in GetKeyString.
            return null;
        }
        public static AuthenticationType GetAuthenticationFromKeyString(string pKeyString)
        {
            switch(pKeyString)
            {
                case "AUTHENTICATION_ANONYMOUS": return AuthenticationType.Anonymous;
                case "AUTHENTICATION_ANONYMOUS_WITH_CONFIRM": return AuthenticationType.AnonymousWithConfirm;
                case "AUTHENTICATION_USERS_WITH_RIGHTS": return AuthenticationType.UsersWithRights;
                // Unknown, misspelt or null keys all fall back to AnonymousWithConfirm rather than
                // failing.
                default: return AuthenticationType.AnonymousWithConfirm;

            }
        }
    }
}
