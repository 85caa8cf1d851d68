using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace RFID_Reader_Demo
{
    /// <summary>Checks on the IPv4 settings that are saved on the reader.</summary>
    public static class NetworkAddress
    {
        /// <summary>
        /// Null when all four are dotted IPv4 addresses and the mask is contiguous; otherwise one
        /// sentence naming the first field that is wrong.
        /// </summary>
        public static string Validate(string ip, string subnet, string gateway, string dns)
        {
            if (Parse(ip) == null) return NotAnAddress("IP address", ip);
            uint? mask = Parse(subnet);
            if (mask == null) return NotAnAddress("subnet mask", subnet);
            // A contiguous mask is ones followed by zeros, so its inverse plus one is a power of two.
            uint hostBits = ~mask.Value;
            if ((hostBits & (hostBits + 1)) != 0)
                return $"The subnet mask {subnet} is not contiguous: its 1 bits must all come first, as in 255.255.255.0.";
            if (Parse(gateway) == null) return NotAnAddress("gateway", gateway);
            if (Parse(dns) == null) return NotAnAddress("DNS server", dns);
            return null;
        }

        /// <summary>Whether an up IPv4 interface of this PC has <paramref name="ip"/> on its subnet.</summary>
        public static bool IsOnThisPcsNetwork(string ip)
        {
            uint? target = Parse(ip);
            if (target == null) return false;
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Linux reports the loopback adapter as Unknown although it is up.
                if (nic.OperationalStatus != OperationalStatus.Up && nic.OperationalStatus != OperationalStatus.Unknown)
                    continue;
                foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily != AddressFamily.InterNetwork || unicast.IPv4Mask == null) continue;
                    uint own = (uint)Parse(unicast.Address.ToString());
                    uint mask = (uint)Parse(unicast.IPv4Mask.ToString());
                    if ((own & mask) == (target.Value & mask)) return true;
                }
            }
            return false;
        }

        private static string NotAnAddress(string field, string value)
        {
            return $"The {field} \"{value}\" is not a dotted IPv4 address such as 192.168.1.100.";
        }

        /// <summary>
        /// Four decimal parts of 0–255. IPAddress.TryParse is not used because it also takes
        /// short forms such as "10.1", which the reader does not.
        /// </summary>
        private static uint? Parse(string text)
        {
            string[] parts = (text ?? "").Split('.');
            if (parts.Length != 4) return null;
            uint value = 0;
            foreach (string part in parts)
            {
                if (part.Length == 0 || part.Length > 3) return null;
                uint octet = 0;
                foreach (char c in part)
                {
                    if (c < '0' || c > '9') return null;
                    octet = octet * 10 + (uint)(c - '0');
                }
                if (octet > 255) return null;
                value = (value << 8) | octet;
            }
            return value;
        }
    }
}
