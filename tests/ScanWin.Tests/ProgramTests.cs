/*
 * Exercises ScanWin's Program end to end and through its private members. A child process checks
 * that startup stops at the licence check, and reflection calls through TestHelper check
 * command-line parsing, settings loading, screen-message filtering and data-store path validation.
 * Every test reads and writes the one Options singleton, so each resets or overwrites what it
 * asserts on, and tests run one at a time.
 */
using System.Diagnostics;
using WELVAVEX.Common.Logger;
using WELVAVEX.Common.Logger.Enums;
using WELVAVEX.Utilities.ScanWin.Common.Model;
using WELVAVEX.Utilities.ScanWin.Properties;

namespace WELVAVEX.Utilities.ScanWin.Tests;

public class ProgramTests
{
    /// <summary>
    /// Same instance Program fills, so assertions read the program's results straight from it.
    /// </summary>
    private readonly Options _options = Options.Instance;

    [Theory]
    [InlineData(null, "License Key File Not Found: ")]
    [InlineData("Product=Other", "Installed License Key Is Not For ScanWin")]
    [InlineData("Product=ScanWin\nExpiry=2020-01-01", "Installed License Key Has Expired")]
    [InlineData("Product=ScanWin\nExpiry=2999-01-01", "Invalid License Key.")]
    public void Start_EndsAtTheLicenceCheck(string key, string reason)
    {
        // The key file sits beside the test binaries; the null case writes none, so the expected
        // message ends with this path.
        var keyFile = Path.Combine(AppContext.BaseDirectory, "ScanWin.key");
        if (key != null)
            File.WriteAllText(keyFile, key);
        // Runs the ScanWin assembly in its own dotnet process with "-c PC1", so Main runs and
        // exits by itself; only standard output is captured.
        using var process = Process.Start(new ProcessStartInfo("dotnet", [typeof(Options).Assembly.Location, "-c", "PC1"]) { RedirectStandardOutput = true });
        // Reading all output before WaitForExit keeps a full pipe buffer from stalling the child.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Deleted before any assertion, so a failing case leaves no key file for the next one.
        File.Delete(keyFile);
        Assert.Equal(1, process.ExitCode);
        // Expects two banner lines, a blank line, then one line whose prefix is left open by ".*",
        // followed by " : " and the reason, plus the key path when no file was written.
        Assert.Matches($"^AIT - Autodesk Inventory Tool 1.0.0.0\nScanWin 1.0.0.0.*\n\n.* : {(key == null ? reason + keyFile : reason)}\n$", output);
    }

    [Fact]
    public void CommandLine_EveryOptionLandsInOptions()
    {
        var output = Path.Combine(TestHelper.NewFolder(), "report");
        // The -cred value encrypts "admin\nsecret"; the expected string shows admin and secret, so
        // it replaces the earlier -u and -password values.
        Assert.True(TestHelper.Parse(out _, $"-computer A,B -u user -password pw -cred {TestHelper.Encrypt("admin\nsecret")} -f list -output {output} -d corp "
            + "-export -ef -scanall -x mail -exclude ex -ip 127.0.0.1-127.0.0.3 -discoveronly -removeunscannedcomputers -removeoldcomputers -5 -i in -mr -softwarelog -cs -lastused -zip"));

        // Joins the 31 properties after the first in the order GetProperties returns them; a null
        // prints as nothing, which leaves a double space.
        Assert.Equal($"False A,B admin secret list {Path.GetFullPath(output)} corp  ex 127.0.0.1-127.0.0.3 in True True True True True True -5 True True "
            + "False False True True False False True True True False False", string.Join(" ", typeof(Options).GetProperties().Skip(1).Take(31).Select(p => p.GetValue(_options))));
        // Every package path in the three lists must exist on disk.
        Assert.All(_options.FilePackages.Concat(_options.RegistryPackages).Concat(_options.RegistryScanPackages), p => Assert.True(File.Exists(p)));
    }

    [Theory]
    [InlineData("-o work/", "no base file name")]
    [InlineData("-o missing/report", "directory does not exist")]
    [InlineData("-e", "'output' parameter not specified")]
    [InlineData("-exportfiles", "'output' parameter not specified")]
    [InlineData("-iprange 127.0.0.3-127.0.0.1", "not a valid IP address range")]
    [InlineData("-removeoldcomputers x", "not a valid integer")]
    [InlineData("-cred bad", "cannot decrypt")]
    [InlineData("-cred NOSEPARATOR", "'cred' parameter is invalid.")]
    public void CommandLine_ErrorsAreLoggedAndReturnFalse(string args, string message)
    {
        // Starts true so the assertion proves the call returned false.
        var result = true;
        // The encryption of "admin" decrypts but holds no newline, which is what triggers the
        // "'cred' parameter is invalid." case.
        var messages = TestHelper.Capture(() => result = TestHelper.Parse(out _, args.Replace("NOSEPARATOR", TestHelper.Encrypt("admin"))));
        Assert.False(result);
        // Each failure logs exactly one screen message.
        Assert.Contains(message, Assert.Single(messages));
    }

    [Fact]
    public void CommandLine_HelpAndStrayValuesAskForUsage()
    {
        Assert.True(TestHelper.Parse(out var help, "-h") && help);
        Assert.True(TestHelper.Parse(out var question, "-c A /?") && question);
        // A value with no option name before it fails the parse yet still asks for usage.
        Assert.False(TestHelper.Parse(out var stray, "A -c"));
        Assert.True(stray);
    }

    [Fact]
    public void LoadSettings_CopiesSettingsAndClampsExportDays()
    {
        // Set below zero before loading; the expected string shows 0 at that place, and the
        // setting is put back to 0 afterwards.
        Settings.Default["Export_Last_Seen_Days"] = -5;
        var result = (bool)TestHelper.Call("LoadSettings");
        Settings.Default["Export_Last_Seen_Days"] = 0;
        Assert.True(result);
        Assert.Equal("90 8 7 30 3 DataStore True False 0 False 50 True", string.Join(" ", typeof(IOptions).GetProperties().Skip(1).Select(p => p.GetValue(_options))));
    }

    [Fact]
    public void ScreenMessages_AreFilteredByScreenLevel()
    {
        var console = Console.Out;
        // Tries screen levels 0 to 4 against every message level, capturing the console for each
        // call.
        for (_options.AppSetting_ScreenLogLevel = 0; _options.AppSetting_ScreenLogLevel <= 4; _options.AppSetting_ScreenLogLevel++)
        {
            foreach (var level in Enum.GetValues<MessageLevel>())
            {
                var output = new StringWriter();
                Console.SetOut(output);
                TestHelper.Call("_logger_ScreenMessages", null, new LoggerEventArgs { Level = level, Message = "text" });
                Console.SetOut(console);
                // Errors always print; others print only when the screen level is above the
                // level's number, so level 2 shows levels 0 and 1.
                Assert.Equal(level == MessageLevel.Error || _options.AppSetting_ScreenLogLevel > (int)level, output.ToString().Contains("text"));
            }
        }
    }

    [Fact]
    public void ValidateDataStorePath_CreatesTheFolderOrLogsThePath()
    {
        var folder = Path.GetFullPath(TestHelper.NewFolder());
        _options.AppSetting_DataStorePath = Path.Combine(folder, "store");
        Assert.True((bool)TestHelper.Call("ValidateDataStorePath") && Directory.Exists(_options.AppSetting_DataStorePath));

        // A plain file named "file" in the path means no folder can be made beneath it, so
        // validation must fail and log the path.
        File.WriteAllText(Path.Combine(folder, "file"), "");
        _options.AppSetting_DataStorePath = Path.Combine(folder, "file", "store");
        var result = true;
        var messages = TestHelper.Capture(() => result = (bool)TestHelper.Call("ValidateDataStorePath"));
        Assert.False(result);
        Assert.Equal($"The Data Store path is invalid: {_options.AppSetting_DataStorePath}", Assert.Single(messages));
    }
}
