using System;
using System.Text;
using System.Text.RegularExpressions;

namespace LibUtils.Utils
{
    /// <summary>
    /// Addresses are signed ints with the first octet in the top byte. They are widened to long
    /// with a 32-bit mask wherever an unsigned comparison or subtraction is needed.
    /// </summary>
    public class SubnetUtils
    {
        private int netmask = 0;
        private int address = 0;
        private int network = 0;
        private int broadcast = 0;
        private bool inclusiveHostCount = false;

        /// <summary> Constructor that takes a CIDR-notation string, e.g. "192.168.0.1/16"</summary>
        public SubnetUtils(string cidrNotation)
        {
            calculate(cidrNotation);
        }

        /// <summary> Constructor that takes a dotted decimal address and a dotted decimal mask.</summary>
        public SubnetUtils(string address, string mask)
        {
            calculate(asString(address, mask));
        }

        /// <summary>if isInclusiveHostCount() is true then include the network and broadcast addresses when returning the host count.</summary>
        public bool isInclusiveHostCount()
        {
            return inclusiveHostCount;
        }

        /// <summary>Set to true if you want the result of getHostCount() to include the network and broadcast addresses.</summary>
        public void setInclusiveHostCount(bool inclusiveHostCount)
        {
            this.inclusiveHostCount = inclusiveHostCount;
        }

        private int getNetmaskInt()
        {
            return netmask;
        }

        private int getNetworkInt()
        {
            return network;
        }

        private int getAddressInt()
        {
            return address;
        }

        private int getBroadcastInt()
        {
            return broadcast;
        }

        private long getNetworkLong()
        {
            return network & 0x00000000FFFFFFFFL;
        }

        private long getBroadcastLong()
        {
            return broadcast & 0x00000000FFFFFFFFL;
        }

        private int getLowAddressInt()
        {
            if (!isInclusiveHostCount())
            {
                // For /31 and /32, broadcast minus network is at most 1, so there is no usable
                // host and both ends report 0.0.0.0.
                if (getBroadcastLong() - getNetworkLong() <= 1)
                    return 0;
                return getNetworkInt() + 1;
            }
            return getNetworkInt();
        }

        private int getHighAddressInt()
        {
            if (!isInclusiveHostCount())
            {
                if (getBroadcastLong() - getNetworkLong() <= 1)
                    return 0;
                return getBroadcastInt() - 1;
            }
            return getBroadcastInt();
        }

        /// <summary> Returns true if the parameter <code>address</code> is in the
        /// range of usable endpoint addresses for this subnet. This excludes the
        /// network and broadcast adresses.</summary>
        public bool isInRange(string address)
        {
            return isInRange(asInteger(address));
        }

        /* <summary> Returns true if the parameter <code>address</code> is in the
        * range of usable endpoint addresses for this subnet. This excludes the
        * network and broadcast adresses.</summary> */
        public bool isInRange(int address)
        {
            long longAddress = address & 0x00000000FFFFFFFFL;
            long low = getLowAddressInt() & 0x00000000FFFFFFFFL;
            long high = getHighAddressInt() & 0x00000000FFFFFFFFL;
            return ((longAddress >= low) && (longAddress <= high));
        }

        /* <summary> Convenience method to return the network's broadcast address.
        * @return	the network's broadcast address</summary> */

        public string getBroadcastAddress()
        {
            return format(toArray(getBroadcastInt()));
        }

        /* <summary> Convenience method to return the network's address.
        * @return	the network's address</summary> */

        public string getNetworkAddress()
        {
            return format(toArray(getNetworkInt()));
        }

        /* <summary> Convenience method to return the network's netmask.
        * @return	the network's netmask</summary> */

        public string getNetmask()
        {
            return format(toArray(getNetmaskInt()));
        }
        /* <summary> Convenience method to return the network's address.
        * @return	the network's address</summary> */

        public string getAddress()
        {
            return format(toArray(getAddressInt()));
        }

        /* <summary> Convenience method to return the network's low adresse.
        * @return	the network's low adresse</summary> */

        public string getLowAddress()
        {
            return format(toArray(getLowAddressInt()));
        }

        /* <summary> Gets the high endpoint address of this subnet.
        * @return the high address as a String</summary> */

        public string getHighAddress()
        {
            return format(toArray(getHighAddressInt()));
        }

        /* <summary> Convenience method to return the number of hosts in the network.
        * @return	the number of hosts</summary> */
        public int getAddressCount()
        {
            long count = getAddressCountLong();
            // /0 counted inclusively gives 4294967296, and /1 inclusively gives 2147483648; both
            // throw. /1 exclusive gives 2147483647 and still fits.
            if (count > Int32.MaxValue)
            {
                throw new Exception("Count is larger than an integer: " + count);
            }
            // will be zero for [/31|/32] and non-zero for the rest :
            return (int)count;
        }

        /// <summary> Returns the address count.
        /// 
        /// </summary>
        /// <returns> the address count, or 0 if it would be negative
        /// 
        /// </returns>
        public long getAddressCountLong()
        {
            long b = getBroadcastLong();
            long n = getNetworkLong();
            // For /24, b - n is 255, which gives 256 inclusive and 254 exclusive. For /32
            // exclusive the result is -1, which is clamped to 0.
            long count = b - n + (isInclusiveHostCount() ? 1 : -1);
            return count < 0 ? 0 : count;
        }

        /// <summary> Convenience method to convert from text String to an integer</summary>
        public int asInteger(string address)
        {
            return parseNetmask(address);
        }

        public string getCidrSignature()
        {
            return asString(format(toArray(getAddressInt())), format(toArray(getNetmaskInt())));
        }

        public string[] getAllAddresses()
        {
            int ct = getAddressCount();
            string[] addresses = new string[ct];
            if (ct == 0)
            {
                return addresses;
            }
            // The loop counts the ct addresses, as add wraps to negative past 127.255.255.255.
            for (int add = getLowAddressInt(), j = 0; j < ct; ++add, ++j)
            {
                addresses[j] = format(toArray(add));
            }
            return addresses;
        }

        public override string ToString()
        {
            StringBuilder buf = new StringBuilder();
            buf.Append("CIDR Signature:\t[").Append(getCidrSignature()).Append("]")
                    .Append(" Netmask: [").Append(getNetmask()).Append("]\n")
                    .Append("Network:\t[").Append(getNetworkAddress()).Append("]\n")
                    .Append("Broadcast:\t[").Append(getBroadcastAddress()).Append("]\n")
                    .Append("First Address:\t[").Append(getLowAddress()).Append("]\n")
                    .Append("Last Address:\t[").Append(getHighAddress()).Append("]\n")
                    .Append("# Addresses:\t[").Append(getAddressCount()).Append("]\n");
            return buf.ToString();
        }

        private static string IP_ADDRESS = "(\\d{1,3})\\.(\\d{1,3})\\.(\\d{1,3})\\.(\\d{1,3})";
        private static string SLASH_FORMAT = IP_ADDRESS + "/(\\d{1,3})";
        private static Regex addressPattern = new Regex(IP_ADDRESS);
        private static Regex cidrPattern = new Regex(SLASH_FORMAT);
        private static int NBITS = 32;
        private static long MAX_HOST = 0xFFFFFFFFL;

        private void calculate(string cidrNotation)
        {
            // The match is not anchored, so the first a.b.c.d/n found anywhere in the string is
            // used. The prefix regex allows up to three digits, and rangeCheck limits it to 0..32.
            var match = cidrPattern.Match(cidrNotation);
            if (match.Success)
            {
                address = matchAddress(match);

                // Create a binary netmask from the number of bits specification /x

                int cidrPart = rangeCheck(int.Parse(match.Groups[5].Value), 0, NBITS);
                for (int j = 0; j < cidrPart; ++j)
                {
                    netmask |= (1 << (NBITS - j - 1));
                }
                network = (address & netmask);
                broadcast = (network | ~netmask);
            }
            else
            {
                throw new ArgumentException("Could not parse [" + cidrNotation + "]");
            }
        }

        private int parseNetmask(string netmask)
        {
            var match = addressPattern.Match(netmask);

            if (match.Success)
            {
                return matchAddress(match);
            }
            else
            {
                /* Netmask is not an address */
                throw new ArgumentException("Could not parse [" + netmask + "]");
            }
        }

        /// <summary>
        /// Convert the matched address groups to int
        /// </summary>
        /// <param name="matcher"></param>
        /// <returns></returns>
        private int matchAddress(Match matcher)
        {
            int addr = 0;
            for (int i = 1; i <= 4; ++i)
            {
                int n = (rangeCheck(int.Parse(matcher.Groups[i].Value), 0, 255));
                addr |= ((n & 0xff) << (8 * (4 - i)));
            }

            return addr;
        }

        private int[] toArray(int val)
        {
            int[] ret = new int[4];
            for (int j = 3; j >= 0; --j)
            {
                // This is the inverse of matchAddress: index 0 receives the top byte.
                ret[j] |= ((val >> (8 * (3 - j))) & (0xff));
            }
            return ret;
        }

        /// <summary>
        /// Convert array of int to stting
        /// </summary>
        /// <param name="octets"></param>
        /// <returns></returns>
        private string format(int[] octets)
        {
            StringBuilder str = new StringBuilder();
            for (int i = 0; i < octets.Length; ++i)
            {
                str.Append(octets[i]);
                if (i != octets.Length - 1)
                {
                    str.Append(".");
                }
            }
            return str.ToString();
        }
        private int rangeCheck(int value, int begin, int end)
        {
            if (value >= begin && value <= end) return value;

            throw new ArgumentException("Value [" + value + "] not in range [" + begin + "," + end + "]");
        }

        /// <summary>
        /// Count the number of 1-bits in an int.
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        private int bitCount(int val)
        {
            val -= (int)(((uint)val >> 1) & 0x55555555);
            val = (val & 0x33333333) + ((int)((uint)val >> 2) & 0x33333333);
            // Because + binds tighter than &, the sum is masked. Each byte now holds its own bit
            // count, which is at most 8.
            val = val + (int)((uint)val >> 4) & 0x0f0f0f0f;
            val += (val >> 8);
            val += (val >> 16);
            // The total is at most 32, so six bits hold it.
            return val & 0x0000003f;
        }

        private string asString(string address, string mask)
        {
            return address + "/" + bitCount(parseNetmask(mask));
        }
    }
}
