/*
 * Writes tab-separated class files into a private temporary folder named by WMI_REPOSITORY. It
 * then checks how the driver scanner, the monitor count and MissingDriversForm read those files
 * through ManagementObjectSearcher. Each test writes only the classes it needs, so a class it does
 * not write reads as having no instances. Dispose puts back the earlier WMI_REPOSITORY value and
 * deletes the folder.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ShortcutsWin.Tests
{
    /// <summary>
    /// Runs the project's WMI queries against the stand-in, each test with its own few rows.
    /// </summary>
    public class WmiTests : IDisposable
    {
        /// <summary>
        /// A GUID in the name keeps each test instance's folder separate.
        /// </summary>
        private readonly string _repository = Path.Combine(Path.GetTempPath(), "wmi-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Field initializers run before the constructor overrides the variable, so this holds the
        /// earlier value, null included, for Dispose to restore.
        /// </summary>
        private readonly string _previousRepository = Environment.GetEnvironmentVariable("WMI_REPOSITORY");

        public WmiTests()
        {
            Directory.CreateDirectory(_repository);
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", _repository);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WMI_REPOSITORY", _previousRepository);
            Directory.Delete(_repository, true);
        }

        private void WriteClass(string className, params string[] rows)
        {
            // The first row must be the header. A header ending in [] makes that column a list
            // split on ';'.
            File.WriteAllLines(Path.Combine(_repository, className + ".tsv"), rows);
        }

        [Fact]
        public void GetMissingDriversKeepsOnlyCode28WithItsFirstHardwareId()
        {
            // Only rows with ConfigManagerErrorCode 28 should come back, so the rows with codes 22
            // and 0 are dropped. The Sensor row's empty HardwareID cell reads as null.
            WriteClass("Win32_PnPEntity",
                "Name\tPNPDeviceID\tHardwareID[]\tConfigManagerErrorCode",
                "Card reader\tPCI\\1\tPCI\\VEN_1;PCI\\VEN_1_ALT\t28",
                "Sensor\tACPI\\2\t\t28",
                "Disabled hub\tUSB\\3\tUSB\\VID_3\t22",
                "Keyboard\tHID\\4\tHID\\VID_4\t0");

            var drivers = MissingDriverScanner.GetMissingDrivers();

            Assert.Equal(2, drivers.Count);
            // HardwareId is expected to take the first list item, so the second ID is ignored.
            Assert.Equal(new[] { "Card reader", "PCI\\1", "PCI\\VEN_1" }, new[] { drivers[0].Name, drivers[0].PnpDeviceId, drivers[0].HardwareId });
            Assert.Equal(28, drivers[0].ProblemCode);
            // The null HardwareID is expected to become an empty string.
            Assert.Equal("", drivers[1].HardwareId);
        }

        [Fact]
        public void GetInstalledDriversMapsItsFiveColumns()
        {
            // The Audio row's empty cells read as null, and the test expects them back as empty
            // strings.
            WriteClass("Win32_PnPSignedDriver",
                "DeviceName\tDriverProviderName\tDriverVersion\tInfName\tManufacturer",
                "Wi-Fi\tIntel\t22.1\toem45.inf\tIntel Corporation",
                "Audio\t\t6.0\toem31.inf\t");

            var drivers = MissingDriverScanner.GetInstalledDrivers();

            Assert.Equal(2, drivers.Count);
            Assert.Equal(new[] { "Wi-Fi", "Intel", "22.1", "oem45.inf", "Intel Corporation" },
                new[] { drivers[0].DeviceName, drivers[0].Provider, drivers[0].Version, drivers[0].InfName, drivers[0].Manufacturer });
            Assert.Equal("", drivers[1].Provider);
            Assert.Equal("", drivers[1].Manufacturer);
        }

        [Fact]
        public void GetConnectedMonitorCountCountsTheMonitors()
        {
            WriteClass("Win32_PnPEntity",
                "Name\tPNPClass",
                "Generic PnP Monitor\tMonitor",
                "Keyboard\tKeyboard",
                "Generic PnP Monitor\tMonitor");

            // Only the two rows whose PNPClass is Monitor pass the query's WHERE clause.
            Assert.Equal(2, DisplayHelper.GetConnectedMonitorCount());
        }

        [Fact]
        public void MissingDriversFormFillsTheOemDomainAndBuildsSearchUrls()
        {
            // The form is expected to fill its domain box from Manufacturer when it is
            // constructed.
            WriteClass("Win32_ComputerSystem", "Manufacturer\tModel", "HP Inc.\tEliteBook 840");
            using (var form = new MissingDriversForm())
            {
                var domainBox = (TextBox)Field(form, "_oemDomainBox");
                Assert.Equal("hp.com", domainBox.Text);

                // A blank HardwareId should make the search fall back to PnpDeviceId.
                var info = new MissingDriverInfo { Name = "Sensor", PnpDeviceId = "ACPI\\2", HardwareId = " " };
                domainBox.Text = "https://www.dell.com/support/home";
                Assert.Equal("https://www.bing.com/search?q=" + Uri.EscapeDataString("site:dell.com ACPI\\2 driver"), Call(form, "BuildOfficialSearchUrl", info));
                domainBox.Text = "";
                // With an empty domain box the site: term is dropped.
                Assert.Equal("https://www.bing.com/search?q=" + Uri.EscapeDataString("ACPI\\2 driver"), Call(form, "BuildOfficialSearchUrl", info));
                Assert.Equal("https://www.bing.com/search?q=" + Uri.EscapeDataString("ACPI\\2 driver download"), Call(form, "BuildWebSearchUrl", info));

                Assert.Equal("PCI\\VEN_1", Call(form, "GetSearchId", new MissingDriverInfo { Name = "Card reader", PnpDeviceId = "PCI\\1", HardwareId = "PCI\\VEN_1" }));
                // With neither ID set, the device name is used.
                Assert.Equal("Card reader", Call(form, "GetSearchId", new MissingDriverInfo { Name = "Card reader" }));
            }
        }

        private static object Field(object target, string name)
        {
            // An unknown name makes GetField return null, so the call throws
            // NullReferenceException.
            return target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        private static object Call(object target, string name, params object[] args)
        {
            // Invoke returns the method's result as object, which Assert.Equal compares with the
            // expected string.
            return target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
        }
    }
}
