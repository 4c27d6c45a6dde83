// Stand-in for the maker's helper library WELVAVEX.Common.Utilities.Helpers.
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace WELVAVEX.Common.Utilities.Helpers;

/// <summary>
/// A token starting with '-' or '/' that is no number names an argument; the tokens after it are its values.
/// </summary>
public class Arguments
{
    private readonly List<(string Name, List<string> Values)> _arguments = new();

    public Arguments(string[] args)
    {
        foreach (var arg in args)
        {
            if ((arg.StartsWith('-') || arg.StartsWith('/')) && !double.TryParse(arg, out _))
            {
                if (arg.TrimStart('-', '/').Length == 0)
                    throw new ArgumentException($"Invalid argument name: {arg}");
                _arguments.Add((arg.TrimStart('-', '/'), new List<string>()));
            }
            else if (_arguments.Count == 0)
                throw new ArgumentException($"Value without an argument name: {arg}");
            else
                _arguments[^1].Values.Add(arg);
        }
    }

    public bool Exists(bool caseSensitive, params string[] names)
    {
        return _arguments.Any(a => names.Contains(a.Name, caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase));
    }

    public string First(params string[] names)
    {
        return _arguments.FirstOrDefault(a => names.Contains(a.Name, StringComparison.OrdinalIgnoreCase)).Values?.FirstOrDefault();
    }
}

public static class EncryptionHelper
{
    /// <summary>
    /// Base64 of a 16-byte IV and the AES-256-CBC cipher of "user\npassword"; null without "\n".
    /// </summary>
    public static NetworkCredential DecryptCredentials(string encrypted)
    {
        var data = Convert.FromBase64String(encrypted);
        using var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes("WELVAVEX.ScanWin"));
        var parts = Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16))).Split('\n', 2);
        return parts.Length == 2 ? new NetworkCredential(parts[0], parts[1]) : null;
    }
}

public static class AssemblyHelper
{
    public static string GetExecutingAssemblyPath() => GetAssemblyPath(Assembly.GetExecutingAssembly());

    public static string GetAssemblyPath(Assembly assembly) => Path.GetDirectoryName(assembly.Location);
}

public static class EnumerableExtensions
{
    public static bool Contains(this IEnumerable<string> values, string value, StringComparison comparison)
    {
        return values.Any(v => string.Equals(v, value, comparison));
    }
}
