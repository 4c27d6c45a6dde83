// Stand-in for System.Management (WMI on the scanned computers): NAME answers from $SCANWIN_HOSTS/NAME.txt.
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

#pragma warning disable CS9113

namespace System.Management;

public class ConnectionOptions
{
    public string Username { get; set; }
    public string Password { get; set; }
    public TimeSpan Timeout { get; set; }
}

public class ManagementPath(string path);

public class ObjectGetOptions;

public record ObjectQuery(string QueryString);

public record PropertyData(string Name, object Value);

public record ManagementBaseObject(List<PropertyData> Properties);

public class ManagementScope(string path, ConnectionOptions options)
{
    internal List<(string Name, Dictionary<string, string> Values)> Sections { get; } = new();

    public void Connect()
    {
        // Reads a host file named by the first path segment instead of reaching WMI, and ignores
        // the Username, Password and Timeout options, which System.Management uses for the remote
        // connection.
        var file = IO.Path.Combine(Environment.GetEnvironmentVariable("SCANWIN_HOSTS") ?? ".", path.Split('\\', StringSplitOptions.RemoveEmptyEntries)[0] + ".txt");
        if (!File.Exists(file))
            throw new COMException("The RPC server is unavailable.");
        foreach (var line in File.ReadLines(file))
        {
            if (line.StartsWith('['))
                Sections.Add((line.Trim('[', ']'), new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)));
            else if (line.Contains('='))
                Sections[^1].Values[line.Split('=', 2)[0]] = line.Split('=', 2)[1];
        }
    }
}

public class ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
{
    /// <summary>
    /// WQL "SELECT * FROM Class" with an optional "WHERE A='x' AND B='y'" (case-insensitive).
    /// </summary>
    public List<ManagementBaseObject> Get()
    {
        // Only the class and 'name'='value' pairs are matched here, all of them required. Other
        // WQL operators, OR and NOT are not honoured, unlike in real WQL.
        var match = Regex.Match(query.QueryString, @"FROM\s+(\w+)(.*)", RegexOptions.IgnoreCase);
        var conditions = Regex.Matches(match.Groups[2].Value, @"(\w+)\s*=\s*'([^']*)'");
        return scope.Sections.Where(s => s.Name.Equals(match.Groups[1].Value, StringComparison.OrdinalIgnoreCase)
                && conditions.All(c => s.Values.TryGetValue(c.Groups[1].Value, out var v) && v.Equals(c.Groups[2].Value, StringComparison.OrdinalIgnoreCase)))
            .Select(s => new ManagementBaseObject(s.Values.Select(p => new PropertyData(p.Key, p.Value)).ToList())).ToList();
    }
}

/// <summary>
/// StdRegProv's EnumKey and GetStringValue on HKLM: 0u when done, 2u when not found.
/// </summary>
public class ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
{
    public object InvokeMethod(string methodName, object[] args)
    {
        var key = $@"HKLM\{args[1]}";
        if (methodName == "EnumKey")
        {
            var keys = scope.Sections.Select(s => s.Name).Where(k => $@"{k}\".StartsWith($@"{key}\", StringComparison.OrdinalIgnoreCase)).ToList();
            if (keys.Count == 0)
                return 2u;
            args[2] = keys.Where(k => k.Length > key.Length).Select(k => k.Substring(key.Length + 1).Split('\\')[0])
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            return 0u;
        }
        var values = scope.Sections.FirstOrDefault(s => s.Name.Equals(key, StringComparison.OrdinalIgnoreCase)).Values;
        if (values == null || !values.TryGetValue((string)args[2], out var value))
            return 2u;
        args[3] = value;
        return 0u;
    }
}
