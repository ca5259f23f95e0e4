/*
 * Writes the fixed licence text to a new temp file. Under a lock, it creates the library's
 * process-wide ProductLicenseActivation from that file only if none exists yet, so every test
 * reading Default sees the same unsigned licence.
 */
using System;
using System.IO;
using Sydevan.SydevanLibrary.PelvoTo;

namespace Sydevan.ALDETIX.Tests
{
    /// <summary>
    /// The process-wide licence activation, made once from a well-formed licence file that carries
    /// no valid signature, as every licence is here.
    /// </summary>
    public static class TestLicence
    {
        /// <summary>
        /// Holds three module licences of 5 each and product ID PL-1, the values LicenceTests
        /// checks against.
        /// </summary>
        public const string Xml = @"<SydevanLicense>
  <Customer>Test customer</Customer>
  <Application Name=""ALDETIX"">
    <ProductLicense ID=""PL-1"">
      <ExpireDates><LicenseDate /><TrialDate /><SupportDate>2099-12-31</SupportDate></ExpireDates>
      <Languages><Language>en</Language></Languages>
      <Keys><Key><ProductCode>3</ProductCode><KeySerial>3-1234567</KeySerial></Key></Keys>
      <ModuleLicense ModuleID=""SourceHandling""><TrialValue /><LicenseValue>5</LicenseValue></ModuleLicense>
      <ModuleLicense ModuleID=""DataHandler""><TrialValue /><LicenseValue>5</LicenseValue></ModuleLicense>
      <ModuleLicense ModuleID=""FileDestination""><TrialValue /><LicenseValue>5</LicenseValue></ModuleLicense>
    </ProductLicense>
  </Application>
</SydevanLicense>";

        private static readonly object creating = new object();

        /// <summary>
        /// Each call writes a new, uniquely named file, which is left in place.
        /// </summary>
        public static string WriteFile()
        {
            string path = Path.Combine(Path.GetTempPath(), "aldetix-licence-" + Guid.NewGuid().ToString("N") + ".alx");
            File.WriteAllText(path, Xml);
            return path;
        }

        public static ProductLicenseActivation Default
        {
            get
            {
                lock (creating)
                {
                    // The check sits inside the lock, so test classes running in parallel cannot
                    // create two activations. An activation created earlier elsewhere is simply
                    // returned.
                    if (ProductLicenseActivation.Default == null)
                    {
                        ProductLicenseActivation.CreateProductLicenseActivation(WriteFile(), Controller.AppLicenseID, "PL-1", new DateTime(2026, 1, 1));
                    }
                    return ProductLicenseActivation.Default;
                }
            }
        }
    }
}
