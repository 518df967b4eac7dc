/*
 * Makes the device reachable by NetBIOS name on the local network and advertises it to the
 * workgroup's browsers. Start binds two UDP sockets, one for the name service and one for the
 * browser port, and runs a receive loop only on the name service socket; GetAnswer builds the
 * reply to each query, or null for queries meant for other names. AnnounceHost broadcasts a
 * browser host announcement through the browser socket, and Stop sends a last announcement with no
 * server type before closing both sockets. The name, workgroup, ports and sockets set by Start are
 * shared by all these paths, so Start must come first.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SMBLibrary.NetBios;

namespace SMBLib.Server
{
    /// <summary>
    /// The device's NetBIOS presence: answers name queries and node status requests for the
    /// device name and its workgroup on the name service port, and announces the host to the
    /// workgroup's browsers on the browser port.
    /// </summary>
    public class NameServer
    {
        /// <summary>
        /// The UDP ports actually bound, which differ from the requested ones when 0 or null asked
        /// for a free port.
        /// </summary>
        public class NetBiosPorts
        {
            public int NetBiosNameServicePort { get; set; }
            public int NetBiosWindowsBrowserProtocolPort { get; set; }
        }

        /// <summary>
        /// Written as the TTL of every positive name query answer.
        /// </summary>
        private const uint NameTimeToLive = 300000;
        /// <summary>
        /// Written into the periodicity field of every host announcement.
        /// </summary>
        private const uint AnnouncementPeriodicity = 720000;
        /// <summary>
        /// These three flags are OR-ed into the server type of an announcement while the host is
        /// available; an announcement of departure sends 0.
        /// </summary>
        private const uint ServerTypeWorkstation = 0x00000001;
        private const uint ServerTypeServer = 0x00000002;
        private const uint ServerTypeNT = 0x00001000;

        private readonly IPAddress m_serverAddress;
        private readonly IPAddress m_subnetMask;
        /// <summary>
        /// Upper-cased by Start, so the encoded NetBIOS names and the announced server name use one
        /// case.
        /// </summary>
        private string m_name;
        private string m_workgroup;
        private UdpClient m_nameService;
        private UdpClient m_browser;
        private NetBiosPorts m_ports;
        private CancellationTokenSource m_cancellation;
        /// <summary>
        /// Incremented before each announcement, so the first datagram carries 1; as a ushort it
        /// wraps from 65535 to 0.
        /// </summary>
        private ushort m_datagramId;

        public NameServer(Assembly assembly, IPAddress serverAddress, IPAddress subnetMask)
        {
            m_serverAddress = serverAddress;
            m_subnetMask = subnetMask;
        }

        public static IPAddress GetBroadcastAddress(IPAddress address, IPAddress subnetMask)
        {
            // Delegates the calculation to SMBLibrary's name server, so both compute the broadcast
            // target the same way.
            return SMBLibrary.Server.NameServer.GetBroadcastAddress(address, subnetMask);
        }

        /// <summary>
        /// Listens on the given UDP ports (null or 0: free ones) and returns the ports bound.
        /// The Guids name this start and the one before it; NetBIOS has no use for them.
        /// </summary>
        public NetBiosPorts Start(string netBiosName, string workgroup, Guid deviceGuid, Guid previousDeviceGuid, int? nameServicePort, int? browserPort)
        {
            // m_nameService is the started flag; Stop sets it back to null, so the server can be
            // started again after a stop.
            if (m_nameService != null)
            {
                throw new InvalidOperationException("The name server is already started.");
            }
            m_name = netBiosName.ToUpperInvariant();
            m_workgroup = workgroup.ToUpperInvariant();
            UdpClient vNameService = CreateClient(nameServicePort);
            UdpClient vBrowser;
            // If the browser port cannot be bound, for example because it is taken, the name
            // service socket is released, so a failed Start leaves no socket open and no state
            // set.
            try
            {
                vBrowser = CreateClient(browserPort);
            }
            catch (Exception)
            {
                vNameService.Dispose();
                throw;
            }
            m_nameService = vNameService;
            m_browser = vBrowser;
            // The ports are read back from the bound sockets, so a request for port 0 returns the
            // port the system chose.
            m_ports = new NetBiosPorts
            {
                NetBiosNameServicePort = ((IPEndPoint)vNameService.Client.LocalEndPoint).Port,
                NetBiosWindowsBrowserProtocolPort = ((IPEndPoint)vBrowser.Client.LocalEndPoint).Port,
            };
            m_cancellation = new CancellationTokenSource();
            // The receive loop is not awaited and runs until cancellation or disposal; the browser
            // socket gets no loop because it only sends.
            _ = ReceiveNameServiceAsync(vNameService, m_cancellation.Token);
            return m_ports;
        }

        private static UdpClient CreateClient(int? pPort)
        {
            // Both sockets listen on all interfaces; broadcast is enabled because AnnounceHost
            // sends to the subnet broadcast address.
            UdpClient vClient = new UdpClient(new IPEndPoint(IPAddress.Any, pPort ?? 0));
            vClient.EnableBroadcast = true;
            return vClient;
        }

        public async Task Stop()
        {
            if (m_nameService == null)
            {
                return;
            }
            try
            {
                // The departure announcement must go out before m_browser is disposed, because
                // AnnounceHost sends through it; any failure is swallowed so that the sockets
                // still get closed.
                await AnnounceHost(false);
            }
            catch (Exception)
            {
                // The network may already be gone.
            }
            // Cancelling ends a pending ReceiveAsync with OperationCanceledException, and
            // disposing ends it with ObjectDisposedException; the loop stops on either.
            m_cancellation.Cancel();
            m_nameService.Dispose();
            m_browser.Dispose();
            m_nameService = null;
            m_browser = null;
        }

        private async Task ReceiveNameServiceAsync(UdpClient pClient, CancellationToken pCancellation)
        {
            while (!pCancellation.IsCancellationRequested)
            {
                UdpReceiveResult vReceived;
                try
                {
                    // Each datagram is a separate request; the answer goes back to the sender's
                    // endpoint, not to a broadcast address.
                    vReceived = await pClient.ReceiveAsync(pCancellation);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (SocketException)
                {
                    // An ICMP "port unreachable" for an earlier answer; keep listening.
                    continue;
                }
                // A failure to parse or to send affects only this one packet, so the loop keeps
                // running.
                try
                {
                    byte[] vAnswer = GetAnswer(vReceived.Buffer);
                    if (vAnswer != null)
                    {
                        await pClient.SendAsync(vAnswer, vAnswer.Length, vReceived.RemoteEndPoint);
                    }
                }
                catch (Exception)
                {
                    // A malformed packet: it gets no answer.
                }
            }
        }

        private byte[] GetAnswer(byte[] pPacket)
        {
            // Only query requests with at least one question get an answer; registrations,
            // releases and responses from other nodes return null and are ignored.
            NameServicePacketHeader vHeader = new NameServicePacketHeader(pPacket, 0);
            if (vHeader.OpCode != NameServiceOperation.QueryRequest || vHeader.QDCount == 0)
            {
                return null;
            }
            NameQueryRequest vRequest = new NameQueryRequest(pPacket, 0);
            // The decoded name is padded with spaces to a fixed width, so it is trimmed before it
            // is compared with m_name and m_workgroup.
            string vName = NetBiosUtils.GetNameFromMSNetBiosName(vRequest.Question.Name).Trim(' ', '\0');
            NetBiosSuffix vSuffix = NetBiosUtils.GetSuffixFromMSNetBiosName(vRequest.Question.Name);

            // For a node status query, the wildcard "*" or the device name gets the device's three
            // names: the name with the workstation and file server suffixes as unique names, and
            // the workgroup with the workstation suffix as a group name.
            if (vRequest.Question.Type == NameRecordType.NBStat)
            {
                if (vName != "*" && !string.Equals(vName, m_name, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
                NodeStatusResponse vResponse = new NodeStatusResponse();
                vResponse.Header.TransactionID = vHeader.TransactionID;
                vResponse.Resource.Name = vRequest.Question.Name;
                NameFlags vUnique = new NameFlags { NodeType = OwnerNodeType.BNode };
                NameFlags vGroup = new NameFlags { NodeType = OwnerNodeType.BNode, WorkGroup = true };
                vResponse.Names.Add(NetBiosUtils.GetMSNetBiosName(m_name, NetBiosSuffix.WorkstationService), vUnique);
                vResponse.Names.Add(NetBiosUtils.GetMSNetBiosName(m_name, NetBiosSuffix.FileServerService), vUnique);
                vResponse.Names.Add(NetBiosUtils.GetMSNetBiosName(m_workgroup, NetBiosSuffix.WorkstationService), vGroup);
                return vResponse.GetBytes();
            }

            // A name query matches the device name with the workstation or file server suffix, or
            // the workgroup with only the workstation suffix. For example, with device NAS and
            // workgroup HOME, a query for NAS<20> or HOME<00> is answered and HOME<1D> gets no
            // answer.
            bool vIsDevice = string.Equals(vName, m_name, StringComparison.OrdinalIgnoreCase) && (vSuffix == NetBiosSuffix.WorkstationService || vSuffix == NetBiosSuffix.FileServerService);
            bool vIsWorkgroup = string.Equals(vName, m_workgroup, StringComparison.OrdinalIgnoreCase) && vSuffix == NetBiosSuffix.WorkstationService;
            if (!vIsDevice && !vIsWorkgroup)
            {
                return null;
            }
            PositiveNameQueryResponse vAnswer = new PositiveNameQueryResponse();
            vAnswer.Header.TransactionID = vHeader.TransactionID;
            vAnswer.Resource.Name = vRequest.Question.Name;
            vAnswer.Resource.TTL = NameTimeToLive;
            // The single address is the configured server address; the group flag is set only when
            // the workgroup name was the one asked for.
            vAnswer.Addresses.Add(m_serverAddress.GetAddressBytes(), new NameFlags { NodeType = OwnerNodeType.BNode, WorkGroup = vIsWorkgroup });
            return vAnswer.GetBytes();
        }

        /// <summary>
        /// Broadcasts a browser host announcement to the workgroup on the browser port: the host
        /// as a file server when pIsAvailable is set, as gone otherwise.
        /// </summary>
        public async Task AnnounceHost(bool pIsAvailable)
        {
            // m_browser is copied to a local first, so a concurrent Stop that sets the field to
            // null cannot leave a null socket at the send.
            UdpClient vBrowser = m_browser;
            if (vBrowser == null)
            {
                throw new InvalidOperationException("The name server is not started.");
            }
            byte[] vDatagram = GetHostAnnouncement(pIsAvailable ? ServerTypeWorkstation | ServerTypeServer | ServerTypeNT : 0);
            // The destination port is the port this server bound for the browser protocol, on the
            // subnet broadcast address.
            IPEndPoint vBroadcast = new IPEndPoint(GetBroadcastAddress(m_serverAddress, m_subnetMask), m_ports.NetBiosWindowsBrowserProtocolPort);
            await vBrowser.SendAsync(vDatagram, vDatagram.Length, vBroadcast);
        }

        /// <summary>
        /// A NetBIOS direct group datagram from NAME&lt;00&gt; to WORKGROUP&lt;1D&gt; carrying a
        /// HostAnnouncement written to the \MAILSLOT\BROWSE mailslot (an SMB transaction).
        /// </summary>
        private byte[] GetHostAnnouncement(uint pServerType)
        {
            MemoryStream vAnnouncement = new MemoryStream();
            vAnnouncement.WriteByte(0x01); // HostAnnouncement
            vAnnouncement.WriteByte(0x00); // update count
            WriteUInt32(vAnnouncement, AnnouncementPeriodicity);
            byte[] vServerName = new byte[16];
            // The server name field is 16 bytes and the name is cut to 15 characters, so at least
            // one zero byte always ends it. For example, "FILESERVER" fills 10 bytes and is
            // followed by 6 zeros.
            Encoding.ASCII.GetBytes(m_name, 0, Math.Min(m_name.Length, 15), vServerName, 0);
            vAnnouncement.Write(vServerName, 0, vServerName.Length);
            vAnnouncement.WriteByte(6); // OS version
            vAnnouncement.WriteByte(1);
            WriteUInt32(vAnnouncement, pServerType);
            vAnnouncement.WriteByte(15); // browser version
            vAnnouncement.WriteByte(1);
            WriteUInt16(vAnnouncement, 0xAA55);
            vAnnouncement.WriteByte(0); // empty comment
            byte[] vData = vAnnouncement.ToArray();

            byte[] vMailslot = Encoding.ASCII.GetBytes("\\MAILSLOT\\BROWSE\0");
            const int HeaderLength = 32;
            const int WordCount = 17;
            // The offset is counted from the start of the SMB header: 32 header bytes, the word
            // count byte, 17 parameter words, the 2-byte byte count, and the 17-byte mailslot
            // name, which gives 86. The announcement data begins right after the mailslot name.
            int vDataOffset = HeaderLength + 1 + WordCount * 2 + 2 + vMailslot.Length;
            MemoryStream vSmb = new MemoryStream();
            vSmb.Write(new byte[] { 0xFF, (byte)'S', (byte)'M', (byte)'B', 0x25 }, 0, 5); // SMB_COM_TRANSACTION
            vSmb.Write(new byte[HeaderLength - 5], 0, HeaderLength - 5);
            vSmb.WriteByte(WordCount);
            WriteUInt16(vSmb, 0); // total parameter count
            WriteUInt16(vSmb, (ushort)vData.Length); // total data count
            WriteUInt16(vSmb, 0); // max parameter count
            WriteUInt16(vSmb, 0); // max data count
            vSmb.WriteByte(0); // max setup count
            vSmb.WriteByte(0);
            WriteUInt16(vSmb, 0); // flags
            WriteUInt32(vSmb, 0); // timeout
            WriteUInt16(vSmb, 0);
            WriteUInt16(vSmb, 0); // parameter count
            // With no parameters, the parameter offset points at the same place as the data.
            WriteUInt16(vSmb, (ushort)vDataOffset); // parameter offset
            WriteUInt16(vSmb, (ushort)vData.Length); // data count
            WriteUInt16(vSmb, (ushort)vDataOffset); // data offset
            // The three setup words follow: the mailslot write opcode, the priority and the class.
            vSmb.WriteByte(3); // setup count
            vSmb.WriteByte(0);
            WriteUInt16(vSmb, 1); // mailslot write
            WriteUInt16(vSmb, 1); // priority
            WriteUInt16(vSmb, 2); // unreliable, broadcast
            WriteUInt16(vSmb, (ushort)(vMailslot.Length + vData.Length)); // byte count
            vSmb.Write(vMailslot, 0, vMailslot.Length);
            vSmb.Write(vData, 0, vData.Length);

            byte[] vSourceName = NetBiosUtils.EncodeName(m_name, NetBiosSuffix.WorkstationService, string.Empty);
            byte[] vDestinationName = NetBiosUtils.EncodeName(m_workgroup, NetBiosSuffix.MasterBrowser, string.Empty);
            MemoryStream vDatagram = new MemoryStream();
            vDatagram.WriteByte(0x11); // direct group datagram
            vDatagram.WriteByte(0x02); // first fragment, B node
            // The NetBIOS datagram header is in network byte order, unlike the little-endian SMB
            // and announcement fields above.
            WriteUInt16BigEndian(vDatagram, ++m_datagramId);
            vDatagram.Write(m_serverAddress.GetAddressBytes(), 0, 4);
            WriteUInt16BigEndian(vDatagram, (ushort)m_ports.NetBiosWindowsBrowserProtocolPort);
            // The length counts only what follows the 14-byte datagram header: the two encoded
            // names and the SMB message.
            WriteUInt16BigEndian(vDatagram, (ushort)(vSourceName.Length + vDestinationName.Length + vSmb.Length));
            WriteUInt16BigEndian(vDatagram, 0); // packet offset
            vDatagram.Write(vSourceName, 0, vSourceName.Length);
            vDatagram.Write(vDestinationName, 0, vDestinationName.Length);
            vSmb.WriteTo(vDatagram);
            return vDatagram.ToArray();
        }

        private static void WriteUInt16(Stream pStream, ushort pValue)
        {
            // Writes the low byte first, so 86 is written as 0x56 0x00.
            pStream.WriteByte((byte)pValue);
            pStream.WriteByte((byte)(pValue >> 8));
        }

        private static void WriteUInt32(Stream pStream, uint pValue)
        {
            // Writes the low 16 bits and then the high 16 bits, which gives a little-endian 32-bit
            // value.
            WriteUInt16(pStream, (ushort)pValue);
            WriteUInt16(pStream, (ushort)(pValue >> 16));
        }

        private static void WriteUInt16BigEndian(Stream pStream, ushort pValue)
        {
            // Writes the high byte first, as the NetBIOS datagram header fields require.
            pStream.WriteByte((byte)(pValue >> 8));
            pStream.WriteByte((byte)pValue);
        }
    }
}
