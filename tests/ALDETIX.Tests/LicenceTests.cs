/*
 * Shows that a licence without a valid signature loads but grants nothing. This holds both for the
 * shared activation and for the licence-checking class.
 */
using System.IO;
using ObsaTo;
using Xunit;

namespace Sydevan.ALDETIX.Tests
{
    public class LicenceTests
    {
        [Fact]
        public void UnsignedLicenceLoadsButIsNeverValid()
        {
            var licence = TestLicence.Default;

            Assert.True(licence.IsLoaded);
            Assert.False(licence.IsSignatureValid);
            Assert.False(licence.IsValid);
            Assert.False(licence.IsActive);
            // Module values read as 0 even though the file gives 5.
            Assert.Equal(0, (int)licence["SourceHandling"]);
            Assert.Equal(0, licence["DataHandler"].ValueAsInt);
            Assert.Contains("PL-1", licence.AvailableProductLicenseIDs);
        }

        [Fact]
        public void ComLicenceCheckRefusesUnsignedLicence()
        {
            var check = new SydevanLicenseChecking();
            string path = TestLicence.WriteFile();

            // Load gives 0 here and also for a missing file, and each query below returns an empty
            // string, zero or null.
            Assert.Equal(0, check.Load(path));
            Assert.Equal("", check.ModuleLicense("PL-1", "SourceHandling", false));
            Assert.Equal(0, check.ModuleLicenseQty("PL-1", "SourceHandling"));
            Assert.Equal("", check.ProdLicList("ALDETIX"));
            Assert.Null(check.GetNode("//Customer"));
            Assert.Equal(0, check.Load(Path.Combine(Path.GetTempPath(), "missing.alx")));
        }
    }
}
