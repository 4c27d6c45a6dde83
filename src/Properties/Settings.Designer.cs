using System.Configuration;

namespace WELVAVEX.Utilities.ScanWin.Properties
{
    internal sealed partial class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [ApplicationScopedSetting, DefaultSettingValue("90")] public int AD_Max_Age => (int)this["AD_Max_Age"];
        [ApplicationScopedSetting, DefaultSettingValue("8")] public int Max_Threads => (int)this["Max_Threads"];
        [ApplicationScopedSetting, DefaultSettingValue("7")] public int Scan_Frequency => (int)this["Scan_Frequency"];
        [ApplicationScopedSetting, DefaultSettingValue("30")] public int Scan_Timeout => (int)this["Scan_Timeout"];
        [ApplicationScopedSetting, DefaultSettingValue("3")] public int LogToScreenLevel => (int)this["LogToScreenLevel"];
        [ApplicationScopedSetting, DefaultSettingValue("DataStore")] public string DataStorePath => (string)this["DataStorePath"];
        [ApplicationScopedSetting, DefaultSettingValue("True")] public bool PerComputerDataStore => (bool)this["PerComputerDataStore"];
        [ApplicationScopedSetting, DefaultSettingValue("False")] public bool Force_WMI_Instrumentation => (bool)this["Force_WMI_Instrumentation"];
        [ApplicationScopedSetting, DefaultSettingValue("0")] public int Export_Last_Seen_Days => (int)this["Export_Last_Seen_Days"];
        [ApplicationScopedSetting, DefaultSettingValue("False")] public bool Ping_File_Discovered_Devices => (bool)this["Ping_File_Discovered_Devices"];
        [ApplicationScopedSetting, DefaultSettingValue("50")] public int Scan_Batch_Size => (int)this["Scan_Batch_Size"];
        [ApplicationScopedSetting, DefaultSettingValue("True")] public bool Save_After_Each_Scan_Batch => (bool)this["Save_After_Each_Scan_Batch"];
    }
}
