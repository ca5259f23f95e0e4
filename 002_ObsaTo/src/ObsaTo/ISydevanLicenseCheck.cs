/*
 * Declares a COM-visible contract for reading a license XML file: loading it from a path, looking
 * up nodes by path, and querying module licenses, quantities, customer, expiry dates and key and
 * language lists.
 */
using System.Xml;
using System.Runtime.InteropServices;

namespace ObsaTo
{
    [ComVisible(true)]
    public interface ISydevanLicenseCheck
    {
        int Load(string xmlpath);

        XmlElement GetNode(string nodepath);

        string GetNodeText(string nodepath);

        string ModuleLicense(string licid, string modid, bool bTrial);

        int ModuleLicenseQty(string licid, string modid);

        string Customer();

        string ExpDate(string licid, string dateid);

        string ProdLicList(string appid);

        string KeyList(string licid);

        string LanguageList(string licid);
    }
}
