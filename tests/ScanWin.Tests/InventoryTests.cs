using NamedPipesHelper;
using WELVAVEX.Utilities.ScanWin.Common.Model;
using WELVAVEX.Utilities.ScanWin.Data_Store;

namespace WELVAVEX.Utilities.ScanWin.Tests;

public class InventoryTests
{
    private readonly string _store = TestHelper.NewFolder();
    private readonly string _hosts = TestHelper.NewFolder();

    // The stored computers as "Name:Source", "+" when scanned.
    private static string Summary()
    {
        DataStore.Instance.Load();
        return string.Join(" ", DataStore.Instance.Computers.Values.Select(c => $"{c.Attribute("Name").Value}:{c.Attribute("Source").Value}{(c.Attribute("LastScanned") == null ? "" : "+")}").Order());
    }

    [Theory]
    [InlineData(true, "A.xml B.xml C.xml")]
    [InlineData(false, "DataStore.xml")]
    public void Inventory_ScansTheNamedComputersAndKeepsThem(bool perComputer, string files)
    {
        TestHelper.WriteHosts(_hosts, "corp", "A", "B");
        File.WriteAllText(Path.Combine(_hosts, "list"), "B\n\nC\n");
        Action<Options> configure = o => o.AppSetting_PerComputerDataStore = perComputer;
        var result = -1;
        var messages = TestHelper.Capture(() => result = TestHelper.Run(_store, _hosts, $"-c A,B -f {_hosts}/list", configure));

        Assert.Equal(0, result);
        Assert.Contains("Failed to scan C: The RPC server is unavailable.", messages);
        Assert.Equal(files, string.Join(" ", Directory.GetFiles(_store).Select(Path.GetFileName).Order()));
        Assert.Equal("A:CommandLine+ B:CommandLine+ C:File", Summary());
        Assert.Equal(@"<Win32_ComputerSystem Domain=""corp"" /><Win32_OperatingSystem Caption=""W11"" /><Win32_BIOS SerialNumber=""SA"" /><Win32_Environment Value=""a,b"" />"
            + @"<Registry Key=""SOFTWARE\Autodesk\AutoCAD\R24"" Name=""ProductName"" Value=""ACAD"" /><Registry Key=""SOFTWARE\FLEXlm License Manager"" Name=""LM_LICENSE_FILE"" Value=""lic"" />"
            + @"<File Name=""C:\acad.exe"" Version=""24"" LastAccessed=""2026"" />", string.Concat(DataStore.Instance.Computers["A"].Elements()));

        string LastScanned(string args) => TestHelper.Run(_store, _hosts, args, configure) + DataStore.Instance.Computers["A"].Attribute("LastScanned").Value;
        var scanned = LastScanned("-c A");
        Assert.Equal(scanned, LastScanned("-c A"));
        Assert.NotEqual(scanned, LastScanned("-c A -s"));
    }

    [Fact]
    public void Cancel_StopsTheRunningScan()
    {
        TestHelper.WriteHosts(_hosts, "corp", "A", "B", "C");
        var answer = false;
        TestHelper.Capture(() => TestHelper.Run(_store, _hosts, "-c A,B,C", o => o.AppSetting_ScanBatchSize = 1), (sender, e) =>
        {
            if (e.Message.StartsWith("Scanned") && !answer)
                answer = new NamedPipeClient("ScanWin").RequestServerQuit();
        });

        Assert.True(answer);
        Assert.Single(Summary().Split(' '), c => c.EndsWith('+'));
        Assert.ThrowsAny<Exception>(() => new NamedPipeClient("ScanWin").RequestServerQuit());
    }
}
