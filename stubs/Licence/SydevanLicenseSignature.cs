// STAND-IN for the maker's licence-signature check. The maker's signing key can't be had and none
// may be made, so every licence is refused here. The rest of the class is in 002_ObsaTo.
using System.Xml;

namespace ObsaTo
{
    public partial class SydevanLicenseChecking
    {
        /// <summary>
        /// Always false: no licence signature verifies without the maker's key.
        /// </summary>
        public static bool CheckSydevanLicense(XmlDocument licenseDocument)
        {
            return false;
        }
    }
}
