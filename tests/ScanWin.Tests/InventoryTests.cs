/*
 * Runs whole inventories through TestHelper.Run, each with a store folder and a hosts folder, and
 * checks the exit code, the stored computers, the log messages, the files and the reports. Summary
 * reloads the store from disk, so assertions see what was saved, not only what is held in the
 * shared DataStore.Instance.
 */
using System.IO.Compression;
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
        // Sorted so the text does not depend on dictionary order. Example: "A:CommandLine+ C:File"
        // means A was scanned and C was only found.
        return string.Join(" ", DataStore.Instance.Computers.Values.Select(c => $"{c.Attribute("Name").Value}:{c.Attribute("Source").Value}{(c.Attribute("LastScanned") == null ? "" : "+")}").Order());
    }

    [Theory]
    [InlineData(true, "A.xml B.xml C.xml")]
    [InlineData(false, "DataStore.xml")]
    public void Inventory_ScansTheNamedComputersAndKeepsThem(bool perComputer, string files)
    {
        TestHelper.WriteHosts(_hosts, "corp", "A", "B");
        // B is also named by -c, which is added first, so B keeps Source CommandLine. The blank
        // line is dropped.
        File.WriteAllText(Path.Combine(_hosts, "list"), "B\n\nC\n");
        Action<Options> configure = o => o.AppSetting_PerComputerDataStore = perComputer;
        var result = -1;
        var messages = TestHelper.Capture(() => result = TestHelper.Run(_store, _hosts, $"-c A,B -f {_hosts}/list", configure));

        Assert.Equal(0, result);
        // C's scan fails, yet the run returns 0 because a single computer's failure is only
        // logged.
        Assert.Contains("Failed to scan C: The RPC server is unavailable.", messages);
        // Per-computer mode writes a file for each stored computer, including the unscanned C;
        // otherwise only DataStore.xml is written.
        Assert.Equal(files, string.Join(" ", Directory.GetFiles(_store).Select(Path.GetFileName).Order()));
        Assert.Equal("A:CommandLine+ B:CommandLine+ C:File", Summary());
        // The child order follows ScanComputer: the WMI classes, then the registry values, then
        // the files.
        Assert.Equal(@"<Win32_ComputerSystem Domain=""corp"" /><Win32_OperatingSystem Caption=""W11"" /><Win32_BIOS SerialNumber=""SA"" /><Win32_Environment Value=""a,b"" />"
            + @"<Registry Key=""SOFTWARE\Autodesk\AutoCAD\R24"" Name=""ProductName"" Value=""ACAD"" /><Registry Key=""SOFTWARE\FLEXlm License Manager"" Name=""LM_LICENSE_FILE"" Value=""lic"" />"
            + @"<File Name=""C:\acad.exe"" Version=""24"" LastAccessed=""2026"" />", string.Concat(DataStore.Instance.Computers["A"].Elements()));

        // Returns the exit code and A's LastScanned together. A repeat "-c A" finds A not due and
        // leaves LastScanned unchanged, while adding -s makes it change.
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
        // Batch size 1 lets a quit request sent on the first "Scanned" message stop the run before
        // the next batch.
        TestHelper.Capture(() => TestHelper.Run(_store, _hosts, "-c A,B,C", o => o.AppSetting_ScanBatchSize = 1), (sender, e) =>
        {
            // answer stops a second request, since more "Scanned" messages can arrive.
            if (e.Message.StartsWith("Scanned") && !answer)
                answer = new NamedPipeClient("ScanWin").RequestServerQuit();
        });

        Assert.True(answer);
        // Exactly one computer is marked as scanned.
        Assert.Single(Summary().Split(' '), c => c.EndsWith('+'));
        // The server is stopped once the run ends, so a request now throws.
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
        // B's last write is 91 days back, so only A passes a 90-day AdMaxAge.
        File.SetLastWriteTimeUtc(Path.Combine(_hosts, "B.txt"), DateTime.UtcNow.AddDays(-91));
        File.WriteAllText(Path.Combine(_hosts, "list"), "127.0.0.1\nnohost.invalid");
        File.WriteAllText(Path.Combine(_hosts, "exclude"), "A\nX");
        // Seeds an unscanned X, which every expected summary lists; it is scanned unless excluded
        // or -do is given.
        TestHelper.Run(_store, _hosts, "-c X -do");

        Assert.Equal(0, TestHelper.Run(_store, _hosts, args.Replace("HOSTS", _hosts), o => o.AppSetting_PingFileDiscoveredDevices = ping));
        Assert.Equal(expected, Summary());
    }

    [Theory]
    [InlineData("-e", "report_Computers.csv report_Inventory.csv")]
    [InlineData("-ef", "report_Files.csv")]
    [InlineData("-e -ef -z", "report.zip")]
    public void Export_WritesTheReports(string args, string files)
    {
        TestHelper.WriteHosts(_hosts, "corp", "A");
        TestHelper.Run(_store, _hosts, "-c A,C");
        // C, last seen two days ago, falls outside ExportLastSeenDays 1, so the reports hold only
        // A.
        DataStore.Instance.Computers["C"].SetAttributeValue("LastSeen", DateTime.UtcNow.AddDays(-2));
        DataStore.Instance.Save();
        var output = TestHelper.NewFolder();

        Assert.Equal(0, TestHelper.Run(_store, _hosts, $"-o {output}/report {args}", o => o.AppSetting_ExportLastSeenDays = 1));
        Assert.Equal(files, string.Join(" ", Directory.GetFiles(output).Select(Path.GetFileName).Order()));
        var reports = files.EndsWith("zip") ? ZipFile.OpenRead(Path.Combine(output, files)).Entries.Select(e => new StreamReader(e.Open()).ReadToEnd()).ToArray()
            : files.Split(' ').Select(f => File.ReadAllText(Path.Combine(output, f))).ToArray();
        Assert.Equal(files.EndsWith("zip") ? 3 : files.Split(' ').Length, reports.Length);
        // There is one pattern per report kind; the inventory one also checks that a,b is written
        // quoted.
        Assert.All(reports, text => Assert.Matches(@"^Name,Source,LastSeen,LastScanned\nA,CommandLine,[^,]+,[^,]+\n$|^Computer,Section,Property,Value\nA,Win32_ComputerSystem,"
            + @"Domain,corp\n(.*\n)*A,Win32_Environment,Value,""a,b""\n|^Computer,Name,Version,LastAccessed\nA,C:\\acad.exe,24,2026\n$", text));
    }

    [Theory]
    [InlineData("-i OTHER", "A:Other+ B:CommandLine+ D:Other+ U:CommandLine")]
    [InlineData("-removeunscannedcomputers", "A:CommandLine+ B:CommandLine+")]
    [InlineData("-i OTHER -removeoldcomputers 30", "A:Other+ B:CommandLine+ U:CommandLine")]
    public void Store_ImportsAndRemoves(string args, string expected)
    {
        TestHelper.WriteHosts(_hosts, "corp", "A", "B");
        TestHelper.Run(_store, _hosts, "-c A,B,U");
        var other = TestHelper.NewFolder();
        // The imported A was scanned later (2999) and replaces the stored A. The imported B is
        // older (2000), so the stored B stays, and the unknown D is added.
        File.WriteAllText(Path.Combine(other, "DataStore.xml"), "<Computers><Computer Name='A' Source='Other' LastSeen='2999-01-01' LastScanned='2999-01-01' />"
            + "<Computer Name='B' Source='Other' LastSeen='2999-01-01' LastScanned='2000-01-01' /><Computer Name='D' Source='Other' LastSeen='2000-01-01' LastScanned='2000-01-01' /></Computers>");

        // -do prevents rescanning, so sources and scan marks come only from the store and the
        // import. The unscanned U and the long-unseen D are the ones removed.
        Assert.Equal(0, TestHelper.Run(_store, _hosts, "-do " + args.Replace("OTHER", other)));
        Assert.Equal(expected, Summary());
    }
}
