/*
 * Finds local IPv4 (and some IPv6) addresses and derives subnet masks and a broadcast address.
 * GetPreferredIP first reads ifconfig output for eth0, then for wlan0, and only then walks the
 * .NET interface list. It prefers private addresses unless Settings.IsAuthorizePublicIP allows
 * public ones. GetBroadcastForCurrentNetwork chains GetPreferredIP and GetSubnetMask, which falls
 * back to a classful mask from ReturnSubnetmask when no interface reports one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using Qualenix.Utils;
using LibUtils;

namespace Qualenix.Models
{
    /// <summary>
    /// Pairs an interface's addresses with its hardware address; which fields are set depends on
    /// the helper that fills it.
    /// </summary>
    public class IPAndMac
    {
        public IPAddress IPAddressV4 { get; set; }
        public IPAddress IPAddressV6 { get; set; }

        public PhysicalAddress PhysicalAddress { get; set; }

        public NetworkInterfaceType Interface { get; set; }

    }

    public class NetworkInterfaceHelper
    {
        /// <summary>
        /// Runs ifconfig for the named interface through AndroidRootAccess and takes the first
        /// dotted-quad match that is private, or any match when public addresses are authorized. It
        /// returns null when there is no output or no acceptable match. It also returns null when
        /// anything throws, because the empty catch swallows every exception.
        /// </summary>
        private static IPAndMac GetIpAndMacForInterface(string pInterfaceName)
        {
            IPAndMac ipAndMac = null;
            try
            {
                using (AndroidRootAccess rootAccess = new AndroidRootAccess(false))
                {
                    var result = rootAccess.ExecuteCommandExt(String.Format("ifconfig {0}", pInterfaceName));
                    if (result != null)
                    {
                        if (result.Count > 0)
                        {
                            foreach (var l in result)
                            {
                                var match = Regex.Match(l, @"\d+\.\d+\.\d+\.\d+");
                                if (match.Success)
                                {
                                    IPAddress iPAddress = IPAddress.Parse(match.Value);
                                    if (Services.Settings.IsAuthorizePublicIP || iPAddress.IsPrivateAddress())
                                    {
                                        ipAndMac = new IPAndMac();
                                        ipAndMac.IPAddressV4 = iPAddress;
                                        ipAndMac.PhysicalAddress = new PhysicalAddress(new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06 });
                                        break;
                                    }

                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return ipAndMac;
        }
        /// <summary>
        /// Tries eth0 then wlan0 through ifconfig, so a wired address wins over Wi-Fi; only when
        /// both fail does it scan the interface list. It returns null if no candidate is found.
        /// </summary>
        public static IPAndMac GetPreferredIP()
        {
            IPAndMac ipAndMac = null;
            ipAndMac = GetIpAndMacForInterface("eth0");
            if (ipAndMac == null)
            {
                ipAndMac = GetIpAndMacForInterface("wlan0");
            }

            if (ipAndMac == null)
            {

                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    IPInterfaceProperties ipProps = ni.GetIPProperties();
                    PhysicalAddress physAddress = ni.GetPhysicalAddress();
                    // With IsAuthorizePublicIP set, every interface type passes this filter, but
                    // the address test below still demands a private IPv4 address in this first
                    // pass.
                    if (Services.Settings.IsAuthorizePublicIP || ni.NetworkInterfaceType == NetworkInterfaceType.Unknown ||
                        ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                        ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                    {

                        foreach (var addr in ipProps.UnicastAddresses)
                        {

                            if ((addr.Address.IsPrivateAddress()) && (addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork))
                            {
                                if (ipAndMac == null)
                                {
                                    ipAndMac = new IPAndMac() { IPAddressV4 = addr.Address, PhysicalAddress = physAddress };
                                }


                                // Leaves the interface after its first private IPv4 address. The
                                // check below then ends the outer loop, so the first qualifying
                                // interface in enumeration order wins.
                                break;

                            }
                        }
                    }


                    if (ipAndMac != null)
                        break;
                }

                // This second pass runs only when public addresses are authorized. It takes the
                // first IPv4 address of any interface, private or not, since the type filter is
                // always true here.
                if ((ipAndMac == null) && (Services.Settings.IsAuthorizePublicIP))
                {
                    foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        IPInterfaceProperties ipProps = ni.GetIPProperties();
                        PhysicalAddress physAddress = ni.GetPhysicalAddress();
                        if (Services.Settings.IsAuthorizePublicIP || ni.NetworkInterfaceType == NetworkInterfaceType.Unknown ||
                            ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                            ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                        {

                            foreach (var addr in ipProps.UnicastAddresses)
                            {

                                if (addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                {
                                    if (ipAndMac == null)
                                    {
                                        ipAndMac = new IPAndMac() { IPAddressV4 = addr.Address, PhysicalAddress = physAddress };
                                    }


                                    break;

                                }
                            }
                        }


                        if (ipAndMac != null)
                            break;
                    }

                }
            }

            return ipAndMac;
        }

        /// <summary>
        /// Returns one entry per IPv4 unicast address on every interface, with no type, status or
        /// privacy filtering. An interface with two IPv4 addresses gives two entries that share one
        /// physical address; the IPv6 fields stay null.
        /// </summary>
        public static List<IPAndMac> GetHostIPAddresses()
        {
            List<IPAndMac> retVal = new List<IPAndMac>();

            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                IPInterfaceProperties ipProps = ni.GetIPProperties();
                PhysicalAddress physAddress = ni.GetPhysicalAddress();

                foreach (var addr in ipProps.UnicastAddresses)
                {
                    if (addr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        retVal.Add(new IPAndMac() { IPAddressV4 = addr.Address, PhysicalAddress = physAddress });
                    }
                }
            }

            return retVal;
        }


        /// <summary>
        /// Lists Wi-Fi and Ethernet interfaces that are up, taking the first IPv4 and first IPv6
        /// unicast address of each. It returns an empty list when no network is available.
        /// </summary>
        public static List<IPAndMac> GetHostIP4And6Addresses()
        {
            List<IPAndMac> retVal = new List<IPAndMac>();

            if (NetworkInterface.GetIsNetworkAvailable())
            {
                try
                {
                    foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        if ((ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) || (ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet))
                        {
                            if (ni.OperationalStatus == OperationalStatus.Up)
                            {
                                IPInterfaceProperties ipProps = ni.GetIPProperties();
                                PhysicalAddress physAddress = ni.GetPhysicalAddress();

                                UnicastIPAddressInformation unicastIPv4 = ipProps.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);

                                UnicastIPAddressInformation unicastIPv6 = ipProps.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6);

                                // An interface is added only when it has an IPv4 address whose
                                // GetClassfulMaskbits result is ClassC, so interfaces with only
                                // IPv6 or another class are skipped.
                                if ((unicastIPv4 != null) && (unicastIPv4.Address.GetClassfulMaskbits() == Extends.IPClass.ClassC))
                                {
                                    retVal.Add(new IPAndMac() { IPAddressV4 = unicastIPv4 == null ? null : unicastIPv4.Address, IPAddressV6 = unicastIPv6 == null ? null : unicastIPv6.Address, PhysicalAddress = physAddress, Interface = ni.NetworkInterfaceType });
                                }
                            }
                        }


                    }
                }
                catch (Exception ex)
                {
                    // Any exception is logged, and the entries gathered before it are still
                    // returned.
                    MyDebug.WriteLine(ex);
                }

            }

            return retVal;
        }

        public static IPAddress GetSubnetMask(IPAddress ipAddress)
        {

            foreach (NetworkInterface netInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                foreach (UnicastIPAddressInformation ip in netInterface.GetIPProperties().UnicastAddresses)
                {
                    if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && object.Equals(ip.Address, ipAddress))
                    {
                        return ip.IPv4Mask;
                    }
                }
            }

            return IPAddress.Parse(ReturnSubnetmask(ipAddress.ToString()));
        }

        public static string ReturnSubnetmask(string ipaddress)
        {
            uint firstOctet = ReturnFirstOctet(ipaddress);

            if (firstOctet >= 0 && firstOctet <= 127)
            {
                // Class A
                return "255.0.0.0";
            }

            if (firstOctet >= 128 && firstOctet <= 191)
            {
                // Class B
                return "255.255.0.0";

            }

            if (firstOctet >= 192 && firstOctet <= 223)
            {
                // Class C
                return "255.255.255.0";
            }

            // First octets 224 to 255 fall through to 0.0.0.0.
            return "0.0.0.0";

        }

        /// <summary>
        /// Parses the string, throwing FormatException if it is not an address, and returns the
        /// first byte, in the range 0 to 255. For an IPv6 string this is the first of its sixteen
        /// bytes.
        /// </summary>
        public static uint ReturnFirstOctet(string ipAddress)
        {
            byte[] ipBytes;

            ipBytes = IPAddress.Parse(ipAddress).GetAddressBytes();

            return ipBytes[0];
        }

        /// <summary>
        /// Combines the preferred IPv4 address with its subnet mask to get the broadcast address
        /// from NameServer. It returns null when there is no preferred address or no mask is found.
        /// </summary>
        public static IPAddress GetBroadcastForCurrentNetwork()
        {
            IPAddress retVal = null;
            IPAndMac ipAndMac = NetworkInterfaceHelper.GetPreferredIP();
            if (ipAndMac != null)
            {
                IPAddress subnetMask = GetSubnetMask(ipAndMac.IPAddressV4);
                if (subnetMask != null)
                {
                    retVal = SMBLib.Server.NameServer.GetBroadcastAddress(ipAndMac.IPAddressV4, subnetMask);
                }
            }

            return retVal;
        }

    }
}
