/*
 * Holds the settings for one run in a single shared instance. Options.Instance is created once and
 * read by the data store and the inventory, so values set on it before a run decide what that run
 * does. IOptions exposes only the app-setting values and the cancel flag; the data store reads
 * only this. The full class adds command-line choices, per-scan switches and three package lists
 * filled through the Add methods. Nothing here validates values or fills in defaults, so each
 * property starts at its type's default until other code sets it.
 */
namespace WELVAVEX.Utilities.ScanWin.Common.Model;

public interface IOptions
{
    /// <summary>
    /// The interface gives only a getter; Options adds a setter, so only code holding the concrete
    /// class can change it.
    /// </summary>
    bool CancelInProgressScan { get; }
    int AppSetting_AdMaxAge { get; set; }
    int AppSetting_MaxThreads { get; set; }
    int AppSetting_ScanFrequency { get; set; }
    int AppSetting_ScanTimeout { get; set; }
    int AppSetting_ScreenLogLevel { get; set; }
    string AppSetting_DataStorePath { get; set; }
    bool AppSetting_PerComputerDataStore { get; set; }
    bool AppSetting_ForceWmiInstrumentation { get; set; }
    int AppSetting_ExportLastSeenDays { get; set; }
    bool AppSetting_PingFileDiscoveredDevices { get; set; }
    int AppSetting_ScanBatchSize { get; set; }
    bool AppSetting_SaveAfterEachScanBatch { get; set; }
}

public class Options : IOptions
{
    /// <summary>
    /// Created once per process, so values set on it stay for later runs in the same process unless
    /// they are reset.
    /// </summary>
    public static Options Instance { get; } = new Options();

    public bool DisplayUsage { get; set; }
    public string ComputerName { get; set; }
    public string UserName { get; set; }
    public string Password { get; set; }
    public string DeviceFile { get; set; }
    public string BaseFileName { get; set; }
    public string AdDomain { get; set; }
    public string ExchangeDomain { get; set; }
    public string ExclusionsFile { get; set; }
    public string DiscoveryIpRange { get; set; }
    public string ImportDataStoresPath { get; set; }
    public bool ExportReports { get; set; }
    public bool ExportCollectedFiles { get; set; }
    public bool ZipExport { get; set; }
    public bool ScanAll { get; set; }
    public bool DiscoverOnly { get; set; }
    public bool Maintenance_RemoveUnscannedComputers { get; set; }
    /// <summary>
    /// A day count. Zero turns the removal off; otherwise Inventory drops computers whose LastSeen
    /// is more than that many days before now.
    /// </summary>
    public int Maintenance_RemoveOldComputers { get; set; }
    public bool IncludeMrNfo { get; set; }
    public bool CancelInProgressScan { get; set; }

    public bool AntivirusScan { get; set; }
    public bool DisksScan { get; set; }
    public bool EnvironmentVariableScan { get; set; }
    /// <summary>
    /// When set, the keys in RegistryScanPackages are read as well as those in RegistryPackages.
    /// </summary>
    public bool FlexLmScan { get; set; }
    public bool NetworkAdapterScan { get; set; }
    public bool RunningProcessScan { get; set; }
    /// <summary>
    /// When set, Win32_BIOS is added to each scan.
    /// </summary>
    public bool SerialNumberScan { get; set; }
    /// <summary>
    /// When set, each found file keeps its LastAccessed attribute, which the files export then
    /// shows.
    /// </summary>
    public bool SoftwareLastUsedScan { get; set; }
    public bool SoftwareLogScan { get; set; }
    public bool SqlEditionScan { get; set; }
    public bool SiemensFileCollectionScan { get; set; }

    /// <summary>
    /// Days: Active Directory computers whose lastLogonTimestamp is older than this are not added.
    /// </summary>
    public int AppSetting_AdMaxAge { get; set; }
    public int AppSetting_MaxThreads { get; set; }
    /// <summary>
    /// Days after LastScanned before a computer is due again; ScanAll overrides this.
    /// </summary>
    public int AppSetting_ScanFrequency { get; set; }
    /// <summary>
    /// Seconds, passed as the WMI connection timeout.
    /// </summary>
    public int AppSetting_ScanTimeout { get; set; }
    public int AppSetting_ScreenLogLevel { get; set; }
    public string AppSetting_DataStorePath { get; set; }
    public bool AppSetting_PerComputerDataStore { get; set; }
    public bool AppSetting_ForceWmiInstrumentation { get; set; }
    /// <summary>
    /// Zero exports every stored computer; otherwise only those seen within that many days.
    /// </summary>
    public int AppSetting_ExportLastSeenDays { get; set; }
    public bool AppSetting_PingFileDiscoveredDevices { get; set; }
    /// <summary>
    /// The size of each scan batch. Enumerable.Chunk throws for a size below 1.
    /// </summary>
    public int AppSetting_ScanBatchSize { get; set; }
    public bool AppSetting_SaveAfterEachScanBatch { get; set; }

    /// <summary>
    /// Paths of XML package files, loaded again on every computer scan. Duplicates are kept.
    /// </summary>
    public List<string> FilePackages { get; } = new List<string>();
    public List<string> RegistryPackages { get; } = new List<string>();
    public List<string> RegistryScanPackages { get; } = new List<string>();

    public void AddFilePackage(string path) => FilePackages.Add(path);

    public void AddRegistryPackage(string path) => RegistryPackages.Add(path);

    public void AddRegistryScanPackage(string path) => RegistryScanPackages.Add(path);
}
