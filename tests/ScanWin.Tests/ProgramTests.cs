using System;
using System.Diagnostics;
using System.IO;
using WELVAVEX.Common.Logger;
using WELVAVEX.Common.Logger.Enums;
using WELVAVEX.Utilities.ScanWin.Common.Model;
using WELVAVEX.Utilities.ScanWin.Data_Store;
using WELVAVEX.Utilities.ScanWin.Properties;
using Xunit;

namespace WELVAVEX.Utilities.ScanWin.Tests
{
    public class ProgramTests
    {
        private readonly Options _options = Options.Instance;

        [Theory]
        [InlineData(null, "License Key File Not Found: ")]
        [InlineData("Product=Other", "Installed License Key Is Not For ScanWin")]
        [InlineData("Product=ScanWin\nExpiry=2020-01-01", "Installed License Key Has Expired")]
        [InlineData("Product=ScanWin\nExpiry=2999-01-01", "Invalid License Key.")]
        public void Start_EndsAtTheLicenceCheck(string key, string reason)
        {
            var keyFile = Path.Combine(AppContext.BaseDirectory, "ScanWin.key");
            if (key != null)
                File.WriteAllText(keyFile, key);
            try
            {
                using var process = Process.Start(new ProcessStartInfo("dotnet", [typeof(Options).Assembly.Location, "-c", "PC1"]) { RedirectStandardOutput = true });
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(1, process.ExitCode);
                Assert.Matches($"AIT - Autodesk Inventory Tool 1.0.0.0\nScanWin 1.0.0.0.*\n\n.* : {(key == null ? reason + keyFile : reason)}\n$", output);
            }
            finally
            {
                File.Delete(keyFile);
            }
        }

        [Fact]
        public void CommandLine_EveryOptionLandsInOptions()
        {
            var output = Path.Combine(TestHelper.NewFolder(), "report");
            Assert.True(TestHelper.Parse(out var displayUsage, "-computer", "A,B", "-u", "user", "-password", "pw", "-cred", TestHelper.Encrypt("admin\nsecret"),
                "-f", "list.txt", "-output", output, "-d", "corp", "-export", "-ef", "-scanall", "-x", "mail", "-exclude", "ex.txt",
                "-ip", "127.0.0.1-127.0.0.3", "-discoveronly", "-removeunscannedcomputers", "-removeoldcomputers", "-5", "-i", "imports",
                "-mr", "-softwarelog", "-cs", "-lastused", "-zip"));

            Assert.Equal((false, "A,B", "admin", "secret", "list.txt", Path.GetFullPath(output), "corp", "", "ex.txt", "127.0.0.1-127.0.0.3", -5, "imports"),
                (displayUsage, _options.ComputerName, _options.UserName, _options.Password, _options.DeviceFile, _options.BaseFileName, _options.AdDomain,
                _options.ExchangeDomain, _options.ExclusionsFile, _options.DiscoveryIpRange, _options.Maintenance_RemoveOldComputers, _options.ImportDataStoresPath));
            Assert.True(_options.ExportReports && _options.ExportCollectedFiles && _options.ScanAll && _options.DiscoverOnly && _options.Maintenance_RemoveUnscannedComputers
                && _options.IncludeMrNfo && _options.SoftwareLogScan && _options.CancelInProgressScan && _options.SoftwareLastUsedScan && _options.ZipExport);
            Assert.True(File.Exists(Assert.Single(_options.FilePackages)) && File.Exists(Assert.Single(_options.RegistryPackages))
                && File.Exists(Assert.Single(_options.RegistryScanPackages)));
        }

        [Theory]
        [InlineData("-o work/", "'output' parameter is invalid, no base file name.")]
        [InlineData("-o missing/report", "'output' parameter is invalid, directory does not exist")]
        [InlineData("-e", "'output' parameter not specified for exports.")]
        [InlineData("-exportfiles", "'output' parameter not specified for exports.")]
        [InlineData("-iprange 127.0.0.3-127.0.0.1", "'iprange' parameter is not a valid IP address range.")]
        [InlineData("-removeoldcomputers x", "'removeoldcomputers' parameter is not a valid integer for number of days.")]
        [InlineData("-cred bad", "'cred' parameter is invalid, cannot decrypt.")]
        [InlineData("-cred NOSEPARATOR", "'cred' parameter is invalid.")]
        public void CommandLine_ErrorsAreLoggedAndReturnFalse(string args, string message)
        {
            var result = true;
            var messages = TestHelper.Capture(() => result = TestHelper.Parse(out _, args.Replace("NOSEPARATOR", TestHelper.Encrypt("admin")).Split(' ')));
            Assert.False(result);
            Assert.StartsWith(message, Assert.Single(messages));
        }

        [Fact]
        public void CommandLine_HelpAndStrayValuesAskForUsage()
        {
            Assert.True(TestHelper.Parse(out var help, "-h") && help);
            Assert.True(TestHelper.Parse(out var question, "-c", "A", "/?") && question);
            Assert.False(TestHelper.Parse(out var stray, "A", "-c"));
            Assert.True(stray);
        }

        [Fact]
        public void LoadSettings_CopiesSettingsAndClampsExportDays()
        {
            Settings.Default["Export_Last_Seen_Days"] = -5;
            try
            {
                Assert.True((bool)TestHelper.Call("LoadSettings"));
            }
            finally
            {
                Settings.Default["Export_Last_Seen_Days"] = 0;
            }
            Assert.Equal((90, 8, 7, 30, 3, "DataStore", true, false, 0, false, 50, true),
                (_options.AppSetting_AdMaxAge, _options.AppSetting_MaxThreads, _options.AppSetting_ScanFrequency, _options.AppSetting_ScanTimeout,
                _options.AppSetting_ScreenLogLevel, _options.AppSetting_DataStorePath, _options.AppSetting_PerComputerDataStore, _options.AppSetting_ForceWmiInstrumentation,
                _options.AppSetting_ExportLastSeenDays, _options.AppSetting_PingFileDiscoveredDevices, _options.AppSetting_ScanBatchSize, _options.AppSetting_SaveAfterEachScanBatch));
        }

        [Fact]
        public void ScreenMessages_AreFilteredByScreenLevel()
        {
            var console = Console.Out;
            try
            {
                for (_options.AppSetting_ScreenLogLevel = 0; _options.AppSetting_ScreenLogLevel <= 4; _options.AppSetting_ScreenLogLevel++)
                {
                    foreach (var level in Enum.GetValues<MessageLevel>())
                    {
                        var output = new StringWriter();
                        Console.SetOut(output);
                        TestHelper.Call("_logger_ScreenMessages", null, new LoggerEventArgs { Level = level, Message = "text" });
                        Assert.Equal(level == MessageLevel.Error || _options.AppSetting_ScreenLogLevel > (int)level, output.ToString().Contains("text"));
                    }
                }
            }
            finally
            {
                Console.SetOut(console);
            }
        }

        [Fact]
        public void ValidateDataStorePath_CreatesTheFolderOrLogsThePath()
        {
            var folder = Path.GetFullPath(TestHelper.NewFolder());
            _options.AppSetting_DataStorePath = Path.Combine(folder, "store");
            Assert.True((bool)TestHelper.Call("ValidateDataStorePath") && Directory.Exists(_options.AppSetting_DataStorePath));

            File.WriteAllText(Path.Combine(folder, "file"), "");
            _options.AppSetting_DataStorePath = Path.Combine(folder, "file", "store");
            var result = true;
            var messages = TestHelper.Capture(() => result = (bool)TestHelper.Call("ValidateDataStorePath"));
            Assert.False(result);
            Assert.Equal($"The Data Store path is invalid: {_options.AppSetting_DataStorePath}", Assert.Single(messages));
        }
    }
}
