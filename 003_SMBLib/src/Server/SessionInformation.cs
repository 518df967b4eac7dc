/*
 * Wraps one session record of SMBLibrary's server in a public object by copying its fields once,
 * in the internal constructor.
 */
using System;
using System.Net;

namespace SMBLib.Server
{
    /// <summary>
    /// One logged-in session of a client, as SMBServer.GetSessionsInformation lists them.
    /// </summary>
    public class SessionInformation
    {
        public IPEndPoint ClientEndPoint;
        public string UserName;
        public string MachineName;
        public bool IsSMB1;
        public DateTime CreationDT;

        internal SessionInformation(SMBLibrary.Server.SessionInformation pSession)
        {
            ClientEndPoint = pSession.ClientEndPoint;
            UserName = pSession.UserName;
            MachineName = pSession.MachineName;
            // Every dialect other than NTLM012 gives false.
            IsSMB1 = pSession.Dialect == SMBLibrary.Server.SMBDialect.NTLM012;
            CreationDT = pSession.CreationDT;
        }
    }
}
