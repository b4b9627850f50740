/*
 * Checks two mapping rules with fixed inputs: manufacturer names to domains, and Windows Update
 * COM errors to messages. The assembly attribute turns off parallel runs, because other tests
 * change process-wide environment variables and the working directory.
 */
using System.Runtime.InteropServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShortcutsWin.Tests
{
    public class RulesTests
    {
        [Fact]
        public void ManufacturerDomainMapTakesTheFirstMatchAndNeverReturnsNull()
        {
            Assert.Equal(new[] { "hp.com" }, ManufacturerDomainMap.GetDomains("Hewlett-Packard"));
            // Matching ignores case, and a name with two manufacturers yields only one domain.
            Assert.Equal(new[] { "dell.com" }, ManufacturerDomainMap.GetDomains("Lenovo and DELL"));
            Assert.Empty(ManufacturerDomainMap.GetDomains(null));
            Assert.Empty(ManufacturerDomainMap.GetDomains("  "));
            Assert.Empty(ManufacturerDomainMap.GetDomains("Contoso Ltd."));
        }

        [Fact]
        public void FormatComErrorAdvisesAdministratorOnlyForAccessDenied()
        {
            // Only 0x80240044 gets the administrator advice.
            Assert.Equal(
                "Windows Update access denied (0x80240044). Run as administrator or check Windows Update policy.",
                WindowsUpdateHelper.FormatComError(new COMException("denied", unchecked((int)0x80240044))));
            Assert.Equal(
                "Windows Update failed (0x8024402C).",
                WindowsUpdateHelper.FormatComError(new COMException("offline", unchecked((int)0x8024402C))));
        }
    }
}
