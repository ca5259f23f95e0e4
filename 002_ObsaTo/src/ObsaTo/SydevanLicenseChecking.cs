/*
 * Loads a licence XML file and answers licence queries with XPath lookups into it. Load drops any
 * document it held, parses the file without an XML resolver, and keeps the new document only if
 * CheckSydevanLicense accepts it. Single values go through GetNode and GetNodeText, and lists go
 * through JoinValues. ProductLicensePath builds the shared prefix that picks one product licence
 * by its ID.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;

namespace ObsaTo
{
    /// <summary>
    /// Answers licence queries for COM clients. Every query answers only from a licence that Load
    /// has loaded and verified; before that "", 0 or null.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public partial class SydevanLicenseChecking : ISydevanLicenseCheck
    {
        private XmlDocument license;

        public SydevanLicenseChecking()
        {
        }

        public int Load(string xmlpath)
        {
            // Clearing first means a failed Load also drops a licence loaded earlier, so later
            // queries answer as if none had been loaded.
            license = null;
            try
            {
                var xmlDocument = new XmlDocument();
                // With no resolver, the document does not fetch external DTDs or entities that the
                // file refers to.
                xmlDocument.XmlResolver = null;
                xmlDocument.Load(xmlpath);
                if (CheckSydevanLicense(xmlDocument))
                {
                    license = xmlDocument;
                    return 1;
                }
            }
            catch (System.Exception)
            {
                // A file that can't be read or parsed counts as not loaded.
            }
            return 0;
        }

        public XmlElement GetNode(string nodepath)
        {
            // SelectSingleNode takes the first match in document order, and the cast gives null
            // for an attribute or text match, e.g. a path ending in "/@ID".
            return license == null ? null : license.SelectSingleNode(nodepath) as XmlElement;
        }

        public string GetNodeText(string nodepath)
        {
            XmlElement node = GetNode(nodepath);
            return node == null ? string.Empty : node.InnerText;
        }

        public string ModuleLicense(string licid, string modid, bool bTrial)
        {
            // For licid "A", modid "M" and bTrial false, the path is
            // //ProductLicense[@ID='A']//ModuleLicense[@ModuleID='M']/LicenseValue.
            return GetNodeText(ProductLicensePath(licid) + "//ModuleLicense[@ModuleID='" + modid + "']/" + (bTrial ? "TrialValue" : "LicenseValue"));
        }

        public int ModuleLicenseQty(string licid, string modid)
        {
            int qty;
            // A missing node gives "", which TryParse rejects just like non-numeric text, so both
            // count as 0.
            return int.TryParse(ModuleLicense(licid, modid, false), out qty) ? qty : 0;
        }

        public string Customer()
        {
            return GetNodeText("//Customer");
        }

        public string ExpDate(string licid, string dateid)
        {
            return GetNodeText(ProductLicensePath(licid) + "/ExpireDates/" + dateid);
        }

        public string ProdLicList(string appid)
        {
            // An attribute's InnerText is its value, so two licences with IDs P1 and P2 under that
            // application give "P1;P2", and none gives "".
            return JoinValues("//Application[@Name='" + appid + "']//ProductLicense/@ID");
        }

        public string KeyList(string licid)
        {
            return JoinValues(ProductLicensePath(licid) + "//KeySerial");
        }

        public string LanguageList(string licid)
        {
            return JoinValues(ProductLicensePath(licid) + "//Language");
        }

        private static string ProductLicensePath(string licid)
        {
            return "//ProductLicense[@ID='" + licid + "']";
        }

        private string JoinValues(string xpath)
        {
            if (license == null)
            {
                return string.Empty;
            }
            // Values are joined in document order. A document with no match still gives "".
            return string.Join(";", license.SelectNodes(xpath).Cast<XmlNode>().Select(node => node.InnerText));
        }
    }
}
