/*
 * Mutable settings for one mapping between a privileged port and a destination port, with two
 * boolean flags.
 */
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Collections.Concurrent;

namespace Qualenix.Utils
{
    public class PortReRouting
    {
        public ushort PrivilegedPort { get; set; }
        public ushort DstPort { get; set; }
        public bool IsTcp { get; set; }
        public bool IsRewritePortBeforeOutput { get; set; }
    }
}
