namespace WELVAVEX.Utilities.ScanWin.Common.Model
{
    public interface IOptions
    {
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
}
