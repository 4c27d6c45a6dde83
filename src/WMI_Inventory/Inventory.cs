/*
 * Runs one inventory pass. It loads the stored computers, then gathers names from the command
 * line, a device file, an IP range and Active Directory. It scans the due computers over WMI,
 * prunes the store, saves it and exports CSV reports. A named pipe server called "ScanWin" lets
 * another process set _quitRequested, which stops new scans between batches and within them. Each
 * computer's XML element is the shared state: AddComputer stamps LastSeen, ScanComputer replaces
 * the children and stamps LastScanned, and Export reads them. A failed computer scan is only
 * logged; any other exception is logged and the run returns 1.
 */
using NamedPipesHelper;
using System.DirectoryServices;
using System.IO.Compression;
using System.Management;
using System.Xml.Linq;
using WELVAVEX.Common.Logger;
using WELVAVEX.Common.Logger.Enums;
using WELVAVEX.Common.Logger.Serilog;
using WELVAVEX.Utilities.ScanWin.Common.Model;
using WELVAVEX.Utilities.ScanWin.Data_Store;
using WELVAVEX.Utilities.ScanWin.DeviceDiscovery;

namespace WELVAVEX.Utilities.ScanWin.WMI_Inventory;

public interface IInventory
{
    int PerformInventory();
}

public class Inventory : IInventory
{
    /// <summary>
    /// The hive handle that StdRegProv expects for HKEY_LOCAL_MACHINE.
    /// </summary>
    private const uint HKEY_LOCAL_MACHINE = 0x80000002;

    private readonly ILogger _logger = Serilogger.Instance;
    private readonly Options _options = Options.Instance;
    private readonly DataStore _dataStore = DataStore.Instance;
    /// <summary>
    /// Volatile because the pipe server's event sets it on another thread while the scan threads
    /// read it.
    /// </summary>
    private volatile bool _quitRequested;
    private HashSet<string> _exclusions;

    public int PerformInventory()
    {
        var server = new NamedPipeServer("ScanWin");
        server.QuitRequested += (sender, e) => _quitRequested = true;
        server.Start();
        try
        {
            // Load comes first, so imports and new names merge into the stored computers rather
            // than into what an earlier run left in the shared dictionary.
            _dataStore.Load();
            if (_options.ImportDataStoresPath != null)
                _dataStore.Import(_options.ImportDataStoresPath);
            // Must be filled before the first Add, which filters on it. Names are compared
            // ignoring case.
            _exclusions = ReadNames(_options.ExclusionsFile).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Example: "A, ,B" gives A and B, because entries are trimmed and blanks dropped.
            Add((_options.ComputerName ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), "CommandLine");
            var deviceNames = ReadNames(_options.DeviceFile);
            // With pinging on, only the listed names that answer within a second are added.
            Add(_options.AppSetting_PingFileDiscoveredDevices ? IPRangeDiscovery.Ping(deviceNames, _options.AppSetting_MaxThreads) : deviceNames, "File");
            if (_options.DiscoveryIpRange != null)
                Add(IPRangeDiscovery.Discover(_options.DiscoveryIpRange, _options.AppSetting_MaxThreads), "IPRange");
            if (_options.AdDomain != null)
            {
                // lastLogonTimestamp is a Windows file time, so the cutoff is converted to one.
                // With AdMaxAge 90, computers that logged on within the last 90 days are kept.
                var oldestLogon = DateTime.UtcNow.AddDays(-_options.AppSetting_AdMaxAge).ToFileTimeUtc();
                Add(new DirectorySearcher(new DirectoryEntry($"LDAP://{_options.AdDomain}"), "(objectCategory=computer)").FindAll()
                    .Where(r => (long)r.Properties["lastLogonTimestamp"][0] >= oldestLogon).Select(r => (string)r.Properties["dNSHostName"][0]), "Domain");
            }

            // DiscoverOnly still saves the newly found names and exports, but sets no LastScanned.
            if (!_options.DiscoverOnly)
                Scan();
            // ToList takes a copy, because removing from the dictionary while enumerating it would
            // throw.
            foreach (var computer in _dataStore.Computers.Values.ToList())
            {
                // Both rules run after scanning, so a computer scanned in this run is kept by the
                // first rule. The age rule uses LastSeen, which only discovery refreshes.
                if ((_options.Maintenance_RemoveUnscannedComputers && computer.Attribute("LastScanned") == null) || (_options.Maintenance_RemoveOldComputers != 0
                    && (DateTime)computer.Attribute("LastSeen") < DateTime.UtcNow.AddDays(-_options.Maintenance_RemoveOldComputers)))
                    _dataStore.Computers.Remove((string)computer.Attribute("Name"));
            }
            // Saving before Export keeps the store written even if writing the reports throws.
            _dataStore.Save();
            Export();
            return 0;
        }
        catch (Exception ex)
        {
            _logger.LogMessage(LogTo.Both, MessageLevel.Error, "Inventory.PerformInventory", $"Inventory failed: {ex.Message}");
            return 1;
        }
        finally
        {
            // Stops the listener in every case, so the pipe no longer answers once the method
            // returns.
            server.Stop();
        }
    }

    private void Add(IEnumerable<string> names, string source)
    {
        // Excluded names are neither added nor have their LastSeen refreshed.
        foreach (var name in names.Where(n => !_exclusions.Contains(n)))
            _dataStore.AddComputer(name, source);
    }

    private void Export()
    {
        // Example: with 1, a computer last seen two days ago is left out of every report.
        var computers = _dataStore.Computers.Values.Where(c => _options.AppSetting_ExportLastSeenDays == 0
            || (DateTime)c.Attribute("LastSeen") >= DateTime.UtcNow.AddDays(-_options.AppSetting_ExportLastSeenDays)).ToList();
        string[] computerColumns = ["Name", "Source", "LastSeen", "LastScanned"], fileColumns = ["Name", "Version", "LastAccessed"];
        var reports = new Dictionary<string, IEnumerable<string[]>>();
        if (_options.ExportReports)
        {
            // The header is prepended and the rows are built lazily while the file is written. A
            // missing attribute gives null, which becomes an empty field.
            reports["_Computers.csv"] = computers.Select(c => computerColumns.Select(a => (string)c.Attribute(a)).ToArray()).Prepend(computerColumns);
            // Writes one row per attribute of each child element: the computer, the element name,
            // the attribute name and the value.
            reports["_Inventory.csv"] = computers.SelectMany(c => c.Elements().SelectMany(e => e.Attributes()
                .Select(a => new[] { (string)c.Attribute("Name"), e.Name.LocalName, a.Name.LocalName, a.Value }))).Prepend(["Computer", "Section", "Property", "Value"]);
        }
        if (_options.ExportCollectedFiles)
        {
            // Writes one row per File child, with the computer name before the file columns.
            reports["_Files.csv"] = computers.SelectMany(c => c.Elements("File").Select(f => fileColumns.Select(a => (string)f.Attribute(a)).Prepend((string)c.Attribute("Name")).ToArray()))
                .Prepend(["Computer", .. fileColumns]);
        }

        // With BaseFileName "out/report", zipping writes out/report.zip with entries such as
        // report_Computers.csv. Without it, each report is written as a file such as
        // out/report_Computers.csv.
        using var zip = _options.ZipExport && reports.Count > 0 ? new ZipArchive(File.Create(_options.BaseFileName + ".zip"), ZipArchiveMode.Create) : null;
        foreach (var report in reports)
        {
            using var writer = new StreamWriter(zip?.CreateEntry(Path.GetFileName(_options.BaseFileName) + report.Key).Open() ?? File.Create(_options.BaseFileName + report.Key));
            foreach (var row in report.Value)
                writer.WriteLine(string.Join(",", row.Select(v => v != null && (v.Contains(',') || v.Contains('"')) ? $"\"{v.Replace("\"", "\"\"")}\"" : v)));
        }
    }

    private static IEnumerable<string> ReadNames(string file)
    {
        // A null path means the option was not given, so no names. Lines are trimmed and blank
        // lines dropped.
        return file == null ? [] : File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0);
    }

    /// <summary>
    /// Due: not excluded; never scanned or not for Scan_Frequency days, or ScanAll.
    /// </summary>
    private void Scan()
    {
        // A computer is due unless excluded. It must also be covered by ScanAll, never scanned, or
        // last scanned more than ScanFrequency days ago. Example: with a frequency of 7, a scan 8
        // days ago is due and one 6 days ago is not.
        var due = _dataStore.Computers.Values.Where(c => !_exclusions.Contains((string)c.Attribute("Name")) && (_options.ScanAll
            || c.Attribute("LastScanned") == null || (DateTime)c.Attribute("LastScanned") < DateTime.UtcNow.AddDays(-_options.AppSetting_ScanFrequency)));
        // Each batch finishes before the next starts. With SaveAfterEachScanBatch set, the
        // finished scans are written after every batch.
        foreach (var batch in due.Chunk(_options.AppSetting_ScanBatchSize))
        {
            if (_quitRequested)
                break;
            Parallel.ForEach(batch, new ParallelOptions { MaxDegreeOfParallelism = _options.AppSetting_MaxThreads }, computer =>
            {
                // Checked again for each computer, so a quit during a batch skips that batch's
                // remaining computers.
                if (!_quitRequested)
                    ScanComputer(computer);
            });
            if (_options.AppSetting_SaveAfterEachScanBatch)
                _dataStore.Save();
        }
    }

    private void ScanComputer(XElement computer)
    {
        var name = (string)computer.Attribute("Name");
        try
        {
            var scope = new ManagementScope($@"\\{name}\root\cimv2",
                new ConnectionOptions { Username = _options.UserName, Password = _options.Password, Timeout = TimeSpan.FromSeconds(_options.AppSetting_ScanTimeout) });
            scope.Connect();

            // Items are collected in full before the computer's element is touched.
            var items = Query(scope, "Win32_ComputerSystem").Concat(Query(scope, "Win32_OperatingSystem")).ToList();
            if (_options.SerialNumberScan)
                items.AddRange(Query(scope, "Win32_BIOS"));
            if (_options.EnvironmentVariableScan)
                items.AddRange(Query(scope, "Win32_Environment"));
            if (_options.SoftwareLogScan)
                items.AddRange(Query(scope, "Win32_NTLogEvent WHERE SourceName='MsiInstaller'"));

            var registry = new ManagementClass(scope, new ManagementPath("StdRegProv"), null);
            // Each package lists Key elements, each with a Path and comma-separated Values. Every
            // key is read together with its subkeys.
            foreach (var key in _options.RegistryPackages.Concat(_options.FlexLmScan ? _options.RegistryScanPackages : []).SelectMany(p => XElement.Load(p).Elements("Key")))
                ReadRegistryKey(registry, (string)key.Attribute("Path"), ((string)key.Attribute("Values")).Split(','), items);

            foreach (var file in _options.FilePackages.SelectMany(p => XElement.Load(p).Elements("File")))
            {
                // Keeps Name and Version from each matching file, plus LastAccessed if
                // SoftwareLastUsedScan is set.
                items.AddRange(Query(scope, $"CIM_DataFile WHERE FileName='{file.Attribute("Name").Value}' AND Extension='{file.Attribute("Extension").Value}'")
                    .Select(found => new XElement("File", found.Attributes().Where(a => a.Name == "Name" || a.Name == "Version"
                        || (_options.SoftwareLastUsedScan && a.Name == "LastAccessed")))));
            }

            // All children are replaced at once, so an exception earlier in this method leaves the
            // old data and LastScanned unchanged.
            computer.ReplaceNodes(items);
            computer.SetAttributeValue("LastScanned", DateTime.UtcNow);
            _logger.LogMessage(LogTo.Both, MessageLevel.Information, "Inventory.ScanComputer", $"Scanned {name}.");
        }
        catch (Exception ex)
        {
            _logger.LogMessage(LogTo.Both, MessageLevel.Error, "Inventory.ScanComputer", $"Failed to scan {name}: {ex.Message}");
        }
    }

    private static IEnumerable<XElement> Query(ManagementScope scope, string classAndCondition)
    {
        // The element is named after the text before the first space, so "Win32_NTLogEvent WHERE
        // ..." gives Win32_NTLogEvent. Each property becomes an attribute.
        return new ManagementObjectSearcher(scope, new ObjectQuery($"SELECT * FROM {classAndCondition}")).Get()
            .Select(o => new XElement(classAndCondition.Split(' ')[0], o.Properties.Select(p => new XAttribute(p.Name, p.Value))));
    }

    private static void ReadRegistryKey(ManagementClass registry, string keyPath, string[] valueNames, List<XElement> items)
    {
        foreach (var valueName in valueNames)
        {
            // InvokeMethod writes out parameters back into args, so the value lands in the fourth
            // slot; a return of 0 means it was found.
            var args = new object[] { HKEY_LOCAL_MACHINE, keyPath, valueName, null };
            if ((uint)registry.InvokeMethod("GetStringValue", args) == 0)
                items.Add(new XElement("Registry", new XAttribute("Key", keyPath), new XAttribute("Name", valueName), new XAttribute("Value", args[3])));
        }
        var keyArgs = new object[] { HKEY_LOCAL_MACHINE, keyPath, null };
        // Recurses into every subkey with the same value names. For example, SOFTWARE\Autodesk
        // with ProductName finds the value under SOFTWARE\Autodesk\AutoCAD\R24.
        if ((uint)registry.InvokeMethod("EnumKey", keyArgs) == 0)
        {
            foreach (var subKey in (string[])keyArgs[2])
                ReadRegistryKey(registry, $@"{keyPath}\{subKey}", valueNames, items);
        }
    }
}
