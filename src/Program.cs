/*
 * Runs a command-line inventory scanner: Main prints a header, checks the license, parses switches
 * into the Options.Instance object, loads application settings, and then either asks a running AIT
 * process over a named pipe to cancel its scan or checks the data store path and runs
 * Inventory.PerformInventory. Failures are logged through the logger, whose ScreenMessages event
 * feeds a colored console handler filtered by the configured screen log level. Parsing runs before
 * LoadSettings, and the data store is checked only on the scan path. The exit code is 1 for
 * license, cancel or data store failures, 0 after usage, otherwise the inventory's own return
 * value.
 */
using WELVAVEX.Common.Logger;
using WELVAVEX.Common.Logger.Enums;
using WELVAVEX.Common.Logger.Serilog;
using WELVAVEX.Common.SecureApp;
using WELVAVEX.Common.Utilities.Helpers;
using WELVAVEX.Utilities.ScanWin.Common.Model;
using WELVAVEX.Utilities.ScanWin.Data_Store;
using WELVAVEX.Utilities.ScanWin.DeviceDiscovery;
using WELVAVEX.Utilities.ScanWin.Properties;
using WELVAVEX.Utilities.ScanWin.WMI_Inventory;
using NamedPipesHelper;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace WELVAVEX.Utilities.ScanWin
{
    internal static class Program
    {
        /// <summary>
        /// Shared by every ScreenMessages callback so that the color changes and writes of one
        /// message are not interleaved with another's.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Same singleton that CommandLine_Parse fills through its own Options.Instance reference,
        /// so values parsed there are read here by Main, LoadSettings and the screen handler.
        /// </summary>
        private static readonly IOptions _options = Options.Instance;
        private static ILogger _logger;

        private static void Main(string[] args)
        {
            // The handler is attached before settings are loaded, so messages raised by the header
            // and license check are filtered with whatever screen log level the options object
            // holds before LoadSettings runs.
            _logger = Serilogger.Instance;
            _logger.ScreenMessages += _logger_ScreenMessages;

            DisplayHeader();
            if (!ValidateLicense())
            {
                Environment.ExitCode = 1;
                return;
            }

            // Short-circuit order matters: no arguments skips parsing, LoadSettings runs only when
            // parsing succeeded and help was not requested, and any of these failing shows usage
            // and exits with code 0.
            if (args.Length == 0 || !CommandLine_Parse(args, out var displayUsage) || displayUsage || !LoadSettings())
            {
                DisplayUsage();
                Environment.Exit(0);
            }

            // The cancel request is handled before the data store check, so it works even when the
            // data store path is not usable.
            if (_options.CancelInProgressScan)
            {
                _logger.LogMessage(LogTo.File, MessageLevel.Information, "ScanWin", "Asking AIT to cancel the in progress scan.");
                try
                {
                    if (Process.GetProcessesByName("AIT").Length <= 1)
                    {
                        _logger.LogMessage(LogTo.File, MessageLevel.Warning, "ScanWin", "AIT is not running!");
                        Environment.ExitCode = 1;
                        return;
                    }

                    // The client is created with the name "ScanWin" and RequestServerQuit asks the
                    // AIT process to stop its scan; the exit code is 0 whether or not that call
                    // reports success, and only an exception sets it to 1.
                    var client = new NamedPipeClient("ScanWin");
                    if (client.RequestServerQuit())
                    {
                        _logger.LogMessage(LogTo.File, MessageLevel.Information, "ScanWin",
                            "AIT successfully asked to cancel scan.");
                    }
                    Environment.ExitCode = 0;
                }
                catch (Exception ex)
                {
                    _logger.LogMessage(LogTo.File, MessageLevel.Error, "ScanWin", $"Failed to ask AIT to cancel scan: {ex.Message}");
                    Environment.ExitCode = 1;
                }
                return;
            }

            // Reached only on a real scan run; an invalid path is logged inside
            // ValidateDataStorePath and ends the run with exit code 1.
            if (!ValidateDataStorePath())
            {
                Environment.ExitCode = 1;
                return;
            }
            IInventory inventory = new Inventory();
            // The inventory result is passed straight through as the process exit code.
            Environment.ExitCode = inventory.PerformInventory();
        }

        /// <summary>
        /// Returns true when the key is valid; otherwise it works out the most specific reason it
        /// can and logs it to both file and screen.
        /// </summary>
        private static bool ValidateLicense()
        {
            ISecureApp secureApp = new SecureApp();
            if (!secureApp.IsValid("ScanWin"))
            {
                // Generic message kept when none of the specific checks below finds a cause, for
                // example an unexpired key for the right product that still fails IsValid.
                var reason = "Invalid License Key.";

                // Checks run in order and the first match wins: missing key file, then wrong or
                // empty product name, then a past expiry date.
                if (!secureApp.GetKeyFilePath(out var keyFilePath))
                {
                    reason = $"License Key File Not Found: {keyFilePath}";
                }
                else if (secureApp.GetKeyProduct(out var keyProduct)
                         && (string.IsNullOrEmpty(keyProduct) || !keyProduct.Equals("ScanWin", StringComparison.InvariantCultureIgnoreCase)))
                {
                    reason = "Installed License Key Is Not For ScanWin";
                }
                else if (secureApp.GetKeyExpiry(out var keyExpiry))
                {
                    // An expiry date still in the future leaves the generic reason in place.
                    if (DateTimeOffset.UtcNow > keyExpiry)
                    {
                        reason = "Installed License Key Has Expired";
                    }
                }

                _logger.LogMessage(LogTo.Both, MessageLevel.Error, "ScanWin_Main", reason);

                return false;
            }
            return true;
        }

        /// <summary>
        /// Fills the options object from the switches and returns false when any switch is invalid;
        /// displayUsage reports whether help was requested, and when the arguments cannot be split
        /// at all it is forced to true.
        /// </summary>
        private static bool CommandLine_Parse(string[] args, out bool displayUsage)
        {
            Arguments arguments;
            try
            {
                arguments = new Arguments(args);
            }
            catch (ArgumentException ex)
            {
                _logger.LogMessage(LogTo.Both, MessageLevel.Error, "ScanWin.CommandLine_Parse", $"Error: {ex.Message}");

                displayUsage = true;
                return false;
            }

            var options = Options.Instance;
            var commandLineError = false;

            // Help is accepted as a named switch or as a literal "/?" anywhere in the raw argument
            // array, compared without case.
            if (arguments.Exists(false, "help", "h") || args.Contains("/?", StringComparison.InvariantCultureIgnoreCase))
                options.DisplayUsage = true;

            if (arguments.Exists(false, "computer", "c"))
                options.ComputerName = arguments.First("computer", "c");

            if (arguments.Exists(false, "user", "u"))
                options.UserName = arguments.First("user", "u");

            if (arguments.Exists(false, "password", "p"))
                options.Password = arguments.First("password", "p");

            if (arguments.Exists(false, "cred"))
            {
                try
                {
                    // A null result and an exception are both treated as an invalid value; on
                    // success the decrypted user name and password replace any given with -user or
                    // -password, because this check runs after those.
                    var credentials = EncryptionHelper.DecryptCredentials(arguments.First("cred"));
                    if (credentials != null)
                    {
                        options.UserName = credentials.UserName;
                        options.Password = credentials.Password;
                    }
                    else
                    {
                        commandLineError = true;
                        _logger.LogMessage(LogTo.Both, MessageLevel.Error, "ScanWin.CommandLine_Parse", "'cred' parameter is invalid.");
                    }
                }
                catch
                {
                    _logger.LogMessage(LogTo.Both, MessageLevel.Error, "ScanWin.CommandLine_Parse", "'cred' parameter is invalid, cannot decrypt.");

                    commandLineError = true;
                }
            }

            if (arguments.Exists(false, "file", "f"))
                options.DeviceFile = arguments.First("file", "f");

            if (arguments.Exists(false, "output", "o"))
            {
                // The value is split and rebuilt as an absolute path, for example "-o report" has
                // no directory, so ".\" is used, expanded to the current directory and joined back
                // with "report".
                options.BaseFileName = arguments.First("output", "o");

                var fileName = Path.GetFileName(options.BaseFileName);
                var dirName = Path.GetDirectoryName(options.BaseFileName);
                if (string.IsNullOrEmpty(dirName))
                    dirName = @".\";
                dirName = Path.GetFullPath(dirName);
                options.BaseFileName = Path.Combine(dirName, fileName);

                // A value ending in a separator, such as "C:\out\", leaves no file name and is
                // rejected; otherwise the directory must already exist.
                if (string.IsNullOrEmpty(fileName))
                {
                    commandLineError = true;
                    _logger.LogMessage(LogTo.Both, MessageLevel.Error, "ScanWin.CommandLine_Parse", "'output' parameter is invalid, no base file name.");
                }
                else if (!Directory.Exists(dirName))
                {
                    commandLineError = true;
                    _logger.LogMessage(LogTo.Both, MessageLevel.Error, "ScanWin.CommandLine_Parse",
                        $"'output' parameter is invalid, directory does not exist:\r\n({dirName})");
                }
            }
            else
            {
                // Cleared when -output is absent so that the export checks below can detect a
                // missing output name.
                options.BaseFileName = string.Empty;
            }

            if (arguments.Exists(false, "domain", "d"))
                options.AdDomain = arguments.First("domain", "d");

            if (arguments.Exists(false, "export", "e"))
            {
                options.ExportReports = true;

                // Depends on -output being handled above; exports need a base file name to write
                // to.
                if (string.IsNullOrEmpty(options.BaseFileName))
                {
                    _logger.LogMessage(LogTo.Both, MessageLevel.Error, "ScanWin.CommandLine_Parse", "'output' parameter not specified for exports.");
                    commandLineError = true;
                }
            }

            if (arguments.Exists(false, "exportfiles", "ef"))
            {
                options.ExportCollectedFiles = true;

                if (string.IsNullOrEmpty(options.BaseFileName))
                {
                    _logger.LogMessage(LogTo.Both, MessageLevel.Error, "ScanWin.CommandLine_Parse", "'output' parameter not specified for exports.");
                    commandLineError = true;
                }
            }

            if (arguments.Exists(false, "scanall", "s"))
                options.ScanAll = true;

            if (arguments.Exists(false, "exchange", "x"))
                options.ExchangeDomain = arguments.First("exchange", "x");

            if (arguments.Exists(false, "exclude", "ex"))
                options.ExclusionsFile = arguments.First("exclude", "ex");

            if (arguments.Exists(false, "iprange", "ip"))
            {
                var arg = arguments.First("iprange", "ip");
                // The range string is stored only if IPRangeDiscovery accepts it; otherwise
                // DiscoveryIpRange keeps its previous value and parsing fails.
                if (IPRangeDiscovery.IsValidIpAddressRange(arg))
                    options.DiscoveryIpRange = arg;
                else
                {
                    commandLineError = true;
                    _logger.LogMessage(LogTo.Both, MessageLevel.Error, "ScanWin.CommandLine_Parse",
                        "'iprange' parameter is not a valid IP address range.");
                }
            }

            if (arguments.Exists(false, "do", "discoveronly"))
                options.DiscoverOnly = true;

            if (arguments.Exists(false, "removeunscannedcomputers"))
                options.Maintenance_RemoveUnscannedComputers = true;

            if (arguments.Exists(false, "removeoldcomputers"))
            {
                // The value is a day count, for example "30" stores 30; a non-integer such as
                // "abc" makes parsing fail.
                if (int.TryParse(arguments.First("removeoldcomputers"), out var days))
                    options.Maintenance_RemoveOldComputers = days;
                else
                {
                    commandLineError = true;
                    _logger.LogMessage(LogTo.Both, MessageLevel.Error, "ScanWin.CommandLine_Parse",
                        "'removeoldcomputers' parameter is not a valid integer for number of days.");
                }
            }

            // Package XML files below are located by combining this path with fixed file names.
            var filePath = AssemblyHelper.GetExecutingAssemblyPath();

            if (arguments.Exists(false, "import", "i"))
                options.ImportDataStoresPath = arguments.First("import", "i");

            if (arguments.Exists(false, "mr"))
                options.IncludeMrNfo = true;

            if (arguments.Exists(false, "softwarelog", "sl"))
                options.SoftwareLogScan = true;

            if (arguments.Exists(false, "cancelscan", "cs"))
                options.CancelInProgressScan = true;

            if (arguments.Exists(false, "lastused", "lu"))
                options.SoftwareLastUsedScan = true;

            if (arguments.Exists(false, "zip", "z"))
                options.ZipExport = true;

            var registryPkg_Autodesk = Path.Combine(filePath, "RegistryPackage_Autodesk.xml");
            var filePkg_Autodesk = Path.Combine(filePath, "FilePackage_Autodesk.xml");
            options.AddFilePackage(filePkg_Autodesk);
            options.AddRegistryPackage(registryPkg_Autodesk);

            options.AntivirusScan = false;
            options.DisksScan = false;
            options.EnvironmentVariableScan = true;
            options.ExchangeDomain = string.Empty;
            options.FlexLmScan = true;
            options.NetworkAdapterScan = false;
            options.RunningProcessScan = false;
            options.SerialNumberScan = true;
            options.SoftwareLastUsedScan = true;
            options.SoftwareLogScan = true;
            options.SqlEditionScan = false;
            options.SiemensFileCollectionScan = false;

            options.AddRegistryScanPackage(Path.Combine(filePath, "RegistryPackage_FlexNet.xml"));

            // Errors from every switch are collected in commandLineError rather than returned
            // early, so all problems are logged in one run.
            displayUsage = options.DisplayUsage;
            return !commandLineError;
        }

        /// <summary>
        /// Copies the application settings into the options object; any exception while reading
        /// them is logged and returns false, which makes Main show usage.
        /// </summary>
        private static bool LoadSettings()
        {
            try
            {
                _options.AppSetting_AdMaxAge = Settings.Default.AD_Max_Age;
                _options.AppSetting_MaxThreads = Settings.Default.Max_Threads;
                _options.AppSetting_ScanFrequency = Settings.Default.Scan_Frequency;
                _options.AppSetting_ScanTimeout = Settings.Default.Scan_Timeout;
                _options.AppSetting_ScreenLogLevel = Settings.Default.LogToScreenLevel;
                _options.AppSetting_DataStorePath = Settings.Default.DataStorePath;
                _options.AppSetting_PerComputerDataStore = Settings.Default.PerComputerDataStore;
                _options.AppSetting_ForceWmiInstrumentation = Settings.Default.Force_WMI_Instrumentation;
                _options.AppSetting_ExportLastSeenDays = Settings.Default.Export_Last_Seen_Days;
                _options.AppSetting_PingFileDiscoveredDevices = Settings.Default.Ping_File_Discovered_Devices;

                _options.AppSetting_ScanBatchSize = Settings.Default.Scan_Batch_Size;
                _options.AppSetting_SaveAfterEachScanBatch = Settings.Default.Save_After_Each_Scan_Batch;

                // A negative value is clamped, for example -5 becomes 0.
                if (_options.AppSetting_ExportLastSeenDays < 0)
                    _options.AppSetting_ExportLastSeenDays = 0;
            }
            catch (Exception ex)
            {
                _logger.LogMessage(LogTo.Both, MessageLevel.Error, "ScanWin.LoadSettings", $"Error loading settings: {ex.Message}");
                return false;
            }
            return true;
        }

        private static bool ValidateDataStorePath()
        {
            // The path check is delegated to the DataStore singleton; its DATASTORE value is
            // included in the error so the rejected path is visible.
            IDataStore storeSingleton = DataStore.Instance;
            if (storeSingleton.ValidateDataStorePath())
                return true;

            _logger.LogMessage(LogTo.Both, MessageLevel.Error, "ScanWin.ValidateDataStorePath", $"The Data Store path is invalid: {storeSingleton.DATASTORE}");
            return false;
        }

        #region Display Text

        /// <summary>
        /// Logs the assembly version and machine name as statistics and prints the two title
        /// resources with the version in green and cyan.
        /// </summary>
        private static void DisplayHeader()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            if (version.StartsWith("http://", StringComparison.InvariantCultureIgnoreCase))
            {
                //weird problem!
                var curAss = Assembly.GetExecutingAssembly();
                var assName = curAss.GetName();
                var locPath = AssemblyHelper.GetAssemblyPath(curAss);
                _logger.LogMessage(LogTo.Both, MessageLevel.Warning, "DisplayHeader",
                    $"Weird issue with version detected: Version:{version}, Name:{assName.Name}, Location:{curAss.Location}, Path:{locPath}");
            }

            _logger.LogStatistic("Autodesk Inventory Tool Version", version);

            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine(string.Format(Resources.Autodesk_TitleBig, version));
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.WriteLine(string.Format(Resources.Autodesk_TitleSmall, version));
            // Colors are reset before the machine name is logged, so the screen handler starts
            // from the default colors.
            Console.ResetColor();
            _logger.LogStatistic("Running On", Environment.MachineName);
            Console.WriteLine();
        }

        private static void DisplayUsage()
        {
            Console.WriteLine(Resources.Autodesk_Usage);
            Console.WriteLine();
        }

        #endregion Display Text

        #region LOGGING

        /// <summary>
        /// Errors are always printed; warnings need a screen log level of at least 2, information
        /// at least 3 and debug at least 4, so a level of 2 shows errors and warnings only. Each
        /// message prints its time in a darker shade and the text in a brighter one.
        /// </summary>
        private static void _logger_ScreenMessages(object sender, LoggerEventArgs e)
        {
            lock (_lock)
            {
                switch (e.Level)
                {
                    case MessageLevel.Error:
                        Console.ForegroundColor = ConsoleColor.DarkRed;
                        Console.Write($"{e.Time} : ");
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine($"{e.Message}");
                        break;

                    case MessageLevel.Warning:
                        if (_options.AppSetting_ScreenLogLevel >= 2)
                        {
                            Console.ForegroundColor = ConsoleColor.DarkYellow;
                            Console.Write($"{e.Time} : ");
                            Console.ForegroundColor = ConsoleColor.Yellow;
                            Console.WriteLine($"{e.Message}");
                        }
                        break;

                    case MessageLevel.Information:
                        if (_options.AppSetting_ScreenLogLevel >= 3)
                        {
                            Console.ForegroundColor = ConsoleColor.DarkCyan;
                            Console.Write($"{e.Time} : ");
                            Console.ForegroundColor = ConsoleColor.Cyan;
                            Console.WriteLine($"{e.Message}");
                        }
                        break;

                    case MessageLevel.Debug:
                        if (_options.AppSetting_ScreenLogLevel >= 4)
                        {
                            Console.ForegroundColor = ConsoleColor.Gray;
                            Console.Write($"{e.Time} : ");
                            Console.ForegroundColor = ConsoleColor.White;
                            Console.WriteLine($"{e.Message}");
                        }
                        break;
                }
                // Reset even when a message is filtered out or its level has no case, so the
                // console never stays in a message color.
                Console.ResetColor();
            }
        }

        #endregion LOGGING
    }
}
