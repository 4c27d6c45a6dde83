using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using WELVAVEX.Common.Logger;
using WELVAVEX.Common.Logger.Serilog;
using WELVAVEX.Utilities.ScanWin.Common.Model;
using WELVAVEX.Utilities.ScanWin.WMI_Inventory;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WELVAVEX.Utilities.ScanWin.Tests
{
    /// <summary>
    /// Runs the code behind the licence check as Main joins it: Program's private methods, then Inventory.
    /// </summary>
    internal static class TestHelper
    {
        private static readonly Type _program = typeof(Options).Assembly.GetType("WELVAVEX.Utilities.ScanWin.Program");

        static TestHelper() => _program.GetField("_logger", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Serilogger.Instance);

        public static object Call(string method, params object[] args) => _program.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        public static bool Parse(out bool displayUsage, params string[] args)
        {
            foreach (var property in typeof(Options).GetProperties())
                property.SetMethod?.Invoke(Options.Instance, [null]);
            Options.Instance.FilePackages.Clear();
            Options.Instance.RegistryPackages.Clear();
            Options.Instance.RegistryScanPackages.Clear();
            var callArgs = new object[] { args, null };
            var result = (bool)Call("CommandLine_Parse", callArgs);
            displayUsage = (bool)callArgs[1];
            return result;
        }

        public static int Run(string store, string hosts, string[] args, Action<Options> configure = null)
        {
            Assert.True(Parse(out _, args) && (bool)Call("LoadSettings"));
            configure?.Invoke(Options.Instance);
            Options.Instance.AppSetting_DataStorePath = Path.GetFullPath(store);
            Environment.SetEnvironmentVariable("SCANWIN_HOSTS", Path.GetFullPath(hosts));
            Assert.True((bool)Call("ValidateDataStorePath"));
            return new Inventory().PerformInventory();
        }

        public static List<string> Capture(Action action, EventHandler<LoggerEventArgs> handler = null)
        {
            var messages = new List<string>();
            handler += (sender, e) => { lock (messages) messages.Add(e.Message); };
            Serilogger.Instance.ScreenMessages += handler;
            try
            {
                action();
            }
            finally
            {
                Serilogger.Instance.ScreenMessages -= handler;
            }
            return messages;
        }

        /// <summary>
        /// A relative path, since an absolute one would read as an option name.
        /// </summary>
        public static string NewFolder() => Path.GetRelativePath(".", Directory.CreateDirectory(Path.Combine("work", Guid.NewGuid().ToString("N"))).FullName);

        public static void WriteHost(string hosts, string name, string domain = "corp.example")
        {
            File.WriteAllText(Path.Combine(hosts, name + ".txt"), $@"[Win32_ComputerSystem]
Domain={domain}
[Win32_OperatingSystem]
Caption=Windows 11
[Win32_BIOS]
SerialNumber=SN-{name}
[Win32_Environment]
VariableValue=27000@lic1,27000@lic2
[HKLM\SOFTWARE\Autodesk\AutoCAD\R24.3\ACAD-7101:409]
ProductName=AutoCAD 2024
[HKLM\SOFTWARE\FLEXlm License Manager]
ADSKFLEX_LICENSE_FILE=27000@lic1
[CIM_DataFile]
FileName=acad
Extension=exe
Name=C:\acad.exe
Version=24.3
LastAccessed=20261201
");
        }

        public static string Encrypt(string plain)
        {
            using var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes("WELVAVEX.ScanWin"));
            return Convert.ToBase64String([.. aes.IV, .. aes.EncryptCbc(Encoding.UTF8.GetBytes(plain), aes.IV)]);
        }
    }
}
