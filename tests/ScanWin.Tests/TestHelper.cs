/*
 * Gives tests reflection access to Program's private static members with its logger wired in. It
 * resets the Options singleton before each parse and collects messages raised on the logger's
 * ScreenMessages event. It also builds fixtures: scratch folders, host files and encrypted
 * credentials. Run chains Parse, LoadSettings, an optional configure hook and
 * ValidateDataStorePath before performing an inventory.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using WELVAVEX.Common.Logger;
using WELVAVEX.Common.Logger.Serilog;
using WELVAVEX.Utilities.ScanWin.Common.Model;
using WELVAVEX.Utilities.ScanWin.WMI_Inventory;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WELVAVEX.Utilities.ScanWin.Tests;

// Runs the code behind the licence check as Main joins it.
internal static class TestHelper
{
    /// <summary>
    /// Points Program's private _logger at the Serilogger instance that Capture subscribes to,
    /// before any helper runs.
    /// </summary>
    static TestHelper() => typeof(Program).GetField("_logger", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Serilogger.Instance);

    /// <summary>
    /// Finds only non-public static methods; exceptions thrown by the target arrive wrapped in
    /// TargetInvocationException.
    /// </summary>
    public static object Call(string method, params object[] args) => typeof(Program).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

    public static bool Parse(out bool displayUsage, string args)
    {
        foreach (var property in typeof(Options).GetProperties())
        {
            (property.GetValue(Options.Instance) as List<string>)?.Clear();
            // Invoking a setter with null stores null, or the default for value types, so no
            // option survives from an earlier test.
            property.SetMethod?.Invoke(Options.Instance, [null]);
        }
        // Splits on single spaces; after Invoke, the second slot holds the out parameter.
        var callArgs = new object[] { args.Split(' '), null };
        var result = (bool)Call("CommandLine_Parse", callArgs);
        displayUsage = (bool)callArgs[1];
        return result;
    }

    public static int Run(string store, string hosts, string args, Action<Options> configure = null)
    {
        Assert.True(Parse(out _, args) && (bool)Call("LoadSettings"));
        configure?.Invoke(Options.Instance);
        Options.Instance.AppSetting_DataStorePath = Path.GetFullPath(store);
        // Sets SCANWIN_HOSTS to the full path of the hosts folder.
        Environment.SetEnvironmentVariable("SCANWIN_HOSTS", Path.GetFullPath(hosts));
        Assert.True((bool)Call("ValidateDataStorePath"));
        return new Inventory().PerformInventory();
    }

    public static List<string> Capture(Action action, EventHandler<LoggerEventArgs> handler = null)
    {
        var messages = new List<string>();
        // The lock guards the list in case the event is raised from several threads at once.
        handler += (sender, e) => { lock (messages) messages.Add(e.Message); };
        Serilogger.Instance.ScreenMessages += handler;
        action();
        Serilogger.Instance.ScreenMessages -= handler;
        return messages;
    }

    // Relative: an absolute path would read as an option name.
    public static string NewFolder() => Path.GetRelativePath(".", Directory.CreateDirectory(Path.Combine("work", Guid.NewGuid().ToString("N"))).FullName);

    public static void WriteHosts(string hosts, string domain, params string[] names)
    {
        // Writes one "name.txt" per host, with INI-style sections; the serial is "S" plus the
        // name, so "PC1" gets "SPC1".
        foreach (var name in names)
            File.WriteAllText(Path.Combine(hosts, name + ".txt"), $"[Win32_ComputerSystem]\nDomain={domain}\n[Win32_OperatingSystem]\nCaption=W11\n[Win32_BIOS]\nSerialNumber=S{name}\n"
            + "[Win32_Environment]\nValue=a,b\n[HKLM\\SOFTWARE\\Autodesk\\AutoCAD\\R24]\nProductName=ACAD\n[HKLM\\SOFTWARE\\FLEXlm License Manager]\nLM_LICENSE_FILE=lic\n"
            + "[CIM_DataFile]\nFileName=acad\nExtension=exe\nName=C:\\acad.exe\nVersion=24\nLastAccessed=2026");
    }

    public static string Encrypt(string plain)
    {
        using var aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes("WELVAVEX.ScanWin"));
        // The Base64 text holds 16 zero bytes followed by the CBC ciphertext, under a key hashed
        // with SHA-256 from a fixed string.
        return Convert.ToBase64String([.. new byte[16], .. aes.EncryptCbc(Encoding.UTF8.GetBytes(plain), new byte[16])]);
    }
}
