/*
 * Parses an IPv4 range written as "first-last" and pings every address in it, or pings a given
 * list of names. Either way it returns the names or addresses that answered. Addresses become
 * big-endian unsigned numbers so that a range can be counted and stepped through, and each number
 * is turned back into dotted text before the ping.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace WELVAVEX.Utilities.ScanWin.DeviceDiscovery;

public static class IPRangeDiscovery
{
    public static bool IsValidIpAddressRange(string range)
    {
        var parts = range?.Split('-');
        return parts?.Length == 2 && TryParse(parts[0], out var start) && TryParse(parts[1], out var end) && start <= end;
    }

    public static List<string> Discover(string range, int maxThreads)
    {
        TryParse(range.Split('-')[0], out var start);
        TryParse(range.Split('-')[1], out var end);
        return Ping(Enumerable.Range(0, (int)(end - start + 1)).Select(i => new IPAddress(BinaryPrimitives.ReverseEndianness(start + (uint)i)).ToString()), maxThreads);
    }

    public static List<string> Ping(IEnumerable<string> names, int maxThreads)
    {
        var answered = new ConcurrentBag<string>();
        Parallel.ForEach(names, new ParallelOptions { MaxDegreeOfParallelism = maxThreads }, name =>
        {
            try
            {
                using var ping = new Ping();
                // One-second timeout per address. A name that does not resolve throws
                // PingException and is dropped, just like a host that does not answer.
                if (ping.Send(name, 1000).Status == IPStatus.Success)
                    answered.Add(name);
            }
            catch (PingException)
            {
            }
        });
        // ConcurrentBag has no order, so the list does not follow the input order.
        return answered.ToList();
    }

    private static bool TryParse(string text, out uint address)
    {
        address = 0;
        if (!IPAddress.TryParse(text, out var ip) || ip.AddressFamily != AddressFamily.InterNetwork)
            return false;
        // A big-endian read puts the first octet highest, so numeric order matches address order
        // and start <= end compares ranges correctly.
        address = BinaryPrimitives.ReadUInt32BigEndian(ip.GetAddressBytes());
        return true;
    }
}
