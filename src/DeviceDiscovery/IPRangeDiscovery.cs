using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace WELVAVEX.Utilities.ScanWin.DeviceDiscovery;

public static class IPRangeDiscovery
{
    public static bool IsValidIpAddressRange(string range)
    {
        var parts = range?.Split('-');
        return parts?.Length == 2 && TryParse(parts[0], out var start) && TryParse(parts[1], out var end) && start <= end;
    }

    private static bool TryParse(string text, out uint address)
    {
        address = 0;
        if (!IPAddress.TryParse(text, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork)
            return false;
        address = BinaryPrimitives.ReadUInt32BigEndian(ip.GetAddressBytes());
        return true;
    }
}
