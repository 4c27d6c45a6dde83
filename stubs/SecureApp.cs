// Stand-in for the maker's licence library WELVAVEX.Common.SecureApp. It ALWAYS refuses any key.

namespace WELVAVEX.Common.SecureApp;

public interface ISecureApp
{
    bool IsValid(string product);
    bool GetKeyFilePath(out string keyFilePath);
    bool GetKeyProduct(out string keyProduct);
    bool GetKeyExpiry(out DateTimeOffset keyExpiry);
}

public class SecureApp : ISecureApp
{
    public bool IsValid(string product) => false;

    public bool GetKeyFilePath(out string keyFilePath)
    {
        keyFilePath = Path.Combine(AppContext.BaseDirectory, "ScanWin.key");
        return File.Exists(keyFilePath);
    }

    public bool GetKeyProduct(out string keyProduct) => (keyProduct = ReadKey("Product=")) != null;

    public bool GetKeyExpiry(out DateTimeOffset keyExpiry) => DateTimeOffset.TryParse(ReadKey("Expiry="), out keyExpiry);

    private string ReadKey(string prefix)
    {
        return GetKeyFilePath(out var keyFilePath)
            ? File.ReadLines(keyFilePath).Where(l => l.StartsWith(prefix)).Select(l => l.Substring(prefix.Length)).FirstOrDefault()
            : null;
    }
}
