using System;
using System.Net;

namespace SMBLib.Client
{
    public enum EnumAction
    {
        Start,
        Update,
        Add,
        End
    }

    /// <summary>
    /// What SMBClient.EnumNetworkDevices reports: the start, a device that answered, an error (Update) and the end.
    /// </summary>
    public class EnumNetworkMessage
    {
        public EnumAction Action { get; set; }
        public Exception Error { get; set; }
        public string DeviceName { get; set; }
        public IPAddress IP { get; set; }
        public int UDPPort { get; set; }
    }
}
