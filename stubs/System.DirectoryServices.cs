// Stand-in for System.DirectoryServices (the AD domain controller): a domain's computers are the host
// files whose Win32_ComputerSystem Domain it is; last logon is the file's last write time.
using System.Management;

#pragma warning disable CS9113

namespace System.DirectoryServices;

public record DirectoryEntry(string Path);

public record SearchResult(Dictionary<string, object[]> Properties);

public class DirectorySearcher(DirectoryEntry searchRoot, string filter)
{
    public List<SearchResult> FindAll()
    {
        var query = new ObjectQuery($"SELECT * FROM Win32_ComputerSystem WHERE Domain='{searchRoot.Path.Substring("LDAP://".Length)}'");
        var results = new List<SearchResult>();
        foreach (var file in Directory.GetFiles(Environment.GetEnvironmentVariable("SCANWIN_HOSTS"), "*.txt"))
        {
            var name = IO.Path.GetFileNameWithoutExtension(file);
            var scope = new ManagementScope($@"\\{name}\root\cimv2", null);
            scope.Connect();
            if (new ManagementObjectSearcher(scope, query).Get().Any())
                results.Add(new SearchResult(new() { ["dNSHostName"] = [name], ["lastLogonTimestamp"] = [File.GetLastWriteTimeUtc(file).ToFileTimeUtc()] }));
        }
        return results;
    }
}
