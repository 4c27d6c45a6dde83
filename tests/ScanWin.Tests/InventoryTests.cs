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

    [Theory]
    [InlineData("-ip 127.0.0.1-127.0.0.3", false, "127.0.0.1:IPRange+ 127.0.0.2:IPRange 127.0.0.3:IPRange X:CommandLine+")]
    [InlineData("-d corp", false, "A:Domain+ X:CommandLine+")]
    [InlineData("-f HOSTS/list", false, "127.0.0.1:File+ nohost.invalid:File X:CommandLine+")]
    [InlineData("-f HOSTS/list", true, "127.0.0.1:File+ X:CommandLine+")]
    [InlineData("-c A,B -ex HOSTS/exclude", false, "B:CommandLine+ X:CommandLine")]
    [InlineData("-d corp -do", false, "A:Domain X:CommandLine")]
    public void Discovery_AddsWhatItFinds(string args, bool ping, string expected)
    {
        TestHelper.WriteHosts(_hosts, "corp", "A", "B");
        TestHelper.WriteHosts(_hosts, "lan", "127.0.0.1", "X");
        File.SetLastWriteTimeUtc(Path.Combine(_hosts, "B.txt"), DateTime.UtcNow.AddDays(-91));
        File.WriteAllText(Path.Combine(_hosts, "list"), "127.0.0.1\nnohost.invalid");
        File.WriteAllText(Path.Combine(_hosts, "exclude"), "A\nX");
        TestHelper.Run(_store, _hosts, "-c X -do");

        Assert.Equal(0, TestHelper.Run(_store, _hosts, args.Replace("HOSTS", _hosts), o => o.AppSetting_PingFileDiscoveredDevices = ping));
        Assert.Equal(expected, Summary());
    }
}
