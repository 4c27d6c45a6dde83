using System.Buffers.Binary;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace WELVAVEX.Utilities.ScanWin.DeviceDiscovery
{
    public static class IPRangeDiscovery
    {
        /// <summary>
        /// "a.b.c.d-e.f.g.h": two IPv4 addresses, the start not after the end.
        /// </summary>
        public static bool IsValidIpAddressRange(string range)
        {
            var parts = range?.Split('-');
            return parts?.Length == 2 && TryParse(parts[0], out var start) && TryParse(parts[1], out var end) && start <= end;
        }

        private static bool TryParse(string text, out uint address)
        {
            address = 0;
            if (text.Count(c => c == '.') != 3 || !IPAddress.TryParse(text, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork)
                return false;
            address = BinaryPrimitives.ReadUInt32BigEndian(ip.GetAddressBytes());
            return true;
        }
    }
}
