using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using NamedPipesHelper;
using WELVAVEX.Utilities.ScanWin.Data_Store;
using Xunit;

namespace WELVAVEX.Utilities.ScanWin.Tests
{
    public class InventoryTests
    {
        private readonly string _store = TestHelper.NewFolder();
        private readonly string _hosts = TestHelper.NewFolder();

        private static XElement Computer(string name)
        {
            DataStore.Instance.Load();
            return DataStore.Instance.Computers.GetValueOrDefault(name);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Inventory_ScansTheNamedComputersAndKeepsThem(bool perComputer)
        {
            TestHelper.WriteHost(_hosts, "A");
            TestHelper.WriteHost(_hosts, "B");
            File.WriteAllText(Path.Combine(_hosts, "list"), "B\n\nC\n");
            var result = -1;
            var messages = TestHelper.Capture(() => result = TestHelper.Run(_store, _hosts, ["-c", "A,B", "-f", Path.Combine(_hosts, "list")],
                o => o.AppSetting_PerComputerDataStore = perComputer));

            Assert.Equal(0, result);
            Assert.Contains("Failed to scan C: The RPC server is unavailable.", messages);
            Assert.Equal(perComputer ? ["A.xml", "B.xml", "C.xml"] : ["DataStore.xml"], Directory.GetFiles(_store).Select(Path.GetFileName).Order());
            Assert.Equal(("File", null), ((string)Computer("C").Attribute("Source"), Computer("C").Attribute("LastScanned")));
            var a = Computer("A");
            Assert.Equal("CommandLine", (string)a.Attribute("Source"));
            Assert.Equal(@"<Win32_ComputerSystem Domain=""corp.example"" /><Win32_OperatingSystem Caption=""Windows 11"" />"
                + @"<Win32_BIOS SerialNumber=""SN-A"" /><Win32_Environment VariableValue=""27000@lic1,27000@lic2"" />"
                + @"<Registry Key=""SOFTWARE\Autodesk\AutoCAD\R24.3\ACAD-7101:409"" Name=""ProductName"" Value=""AutoCAD 2024"" />"
                + @"<Registry Key=""SOFTWARE\FLEXlm License Manager"" Name=""ADSKFLEX_LICENSE_FILE"" Value=""27000@lic1"" />"
                + @"<File Name=""C:\acad.exe"" Version=""24.3"" LastAccessed=""20261201"" />", string.Concat(a.Elements()));
            Assert.NotNull(Computer("B").Element("Win32_BIOS"));

            var scanned = (string)a.Attribute("LastScanned");
            Assert.Equal(0, TestHelper.Run(_store, _hosts, ["-c", "A"], o => o.AppSetting_PerComputerDataStore = perComputer));
            Assert.Equal(scanned, (string)Computer("A").Attribute("LastScanned"));
            Assert.Equal(0, TestHelper.Run(_store, _hosts, ["-c", "A", "-s"], o => o.AppSetting_PerComputerDataStore = perComputer));
            Assert.NotEqual(scanned, (string)Computer("A").Attribute("LastScanned"));
        }

        [Fact]
        public void Cancel_StopsTheRunningScan()
        {
            foreach (var name in new[] { "A", "B", "C" })
                TestHelper.WriteHost(_hosts, name);
            var answer = false;
            TestHelper.Capture(() => TestHelper.Run(_store, _hosts, ["-c", "A,B,C"], o => o.AppSetting_ScanBatchSize = 1), (sender, e) =>
            {
                if (e.Message.StartsWith("Scanned") && !answer)
                    answer = new NamedPipeClient("ScanWin").RequestServerQuit();
            });

            Assert.True(answer);
            DataStore.Instance.Load();
            Assert.Single(DataStore.Instance.Computers.Values, c => c.Attribute("LastScanned") != null);
            Assert.ThrowsAny<Exception>(() => new NamedPipeClient("ScanWin").RequestServerQuit());
        }
    }
}
