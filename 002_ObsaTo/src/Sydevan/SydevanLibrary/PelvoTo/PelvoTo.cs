using System;
using System.IO;
using System.Reflection;

namespace Sydevan.SydevanLibrary.PelvoTo
{
    /// <summary>
    /// What the About window shows: the licence activation of this process.
    /// </summary>
    public class PelvoTo
    {
        public PelvoTo(ProductLicenseActivation productLicenseActivation)
        {
            ProductLicenseActivation = productLicenseActivation;
        }

        public ProductLicenseActivation ProductLicenseActivation { get; private set; }

        /// <summary>
        /// The date the entry assembly was built, read from its file's last write time.
        /// </summary>
        public static DateTime CompileDateFromEntryAssembly
        {
            get { return File.GetLastWriteTime(Assembly.GetEntryAssembly().Location); }
        }
    }
}
