/*
 * Keeps application settings in an in-memory XML document that is loaded from a file, falling back
 * to built-in defaults when loading fails. Values are read and written by path, PutSetting creates
 * missing elements along the way, and integer settings are stored in their text form. Changes stay
 * in memory and can be reached through XmlDoc.
 */
using System;
using System.Xml;

namespace Sydevan.ALDETIX
{
    /// <summary>
    /// Settings document with root ALDETIXSettings. Every xPath argument is relative to that root.
    /// </summary>
    public class XMLSettings
    {
        private string settingsFilePath;
        /// <summary>
        /// The null resolver keeps Load from resolving external resources.
        /// </summary>
        private XmlDocument xmlDocument = new XmlDocument { XmlResolver = null };
        public XmlDocument XmlDoc
        {
            get { return xmlDocument; }
        }

        public XMLSettings(string settingsFilePath)
        {
            this.settingsFilePath = settingsFilePath;
            try
            {
                xmlDocument.Load(settingsFilePath);
            }
            catch
            {
                // Any load failure, such as a missing or malformed file, leaves these defaults in
                // the document; nothing is written to disk here.
                xmlDocument.LoadXml(@"<ALDETIXSettings>
  <System>
    <DataHandlerBufferSize>1000</DataHandlerBufferSize>
    <DataLoggingRetentionDays>7</DataLoggingRetentionDays>
    <AutoStart>True</AutoStart>
    <MaxTCPServerSourceConnections>5</MaxTCPServerSourceConnections>
    <MaxNumDataHandlingsInMemory>50</MaxNumDataHandlingsInMemory>
    <LicenseFilePath></LicenseFilePath>
    <ProductLicense></ProductLicense>
    <UICultureCode>en</UICultureCode>
    <UICultureCodes>
      <UICultureCode>en</UICultureCode>
      <UICultureCode>de</UICultureCode>
      <UICultureCode>fr</UICultureCode>
      <UICultureCode>nl</UICultureCode>
    </UICultureCodes>
  </System>
  <SourceHandlingTemplates>
  </SourceHandlingTemplates>
</ALDETIXSettings>");
            }
        }

        public int GetSetting(string xPath, int defaultValue)
        {
            // The default goes through the string overload, so a missing node yields defaultValue.
            // Node text that is not an integer, including empty text, makes Convert.ToInt32 throw.
            return Convert.ToInt32(GetSetting(xPath, Convert.ToString(defaultValue)));
        }

        public void PutSetting(string xPath, int value)
        {
            PutSetting(xPath, Convert.ToString(value));
        }

        public string GetSetting(string xPath, string defaultValue)
        {
            // Only the first match is read; InnerText joins the text of all its descendants, and
            // an existing empty element returns an empty string rather than the default.
            XmlNode node = xmlDocument.SelectSingleNode(@"ALDETIXSettings/" + xPath);
            if (node is not null)
            {
                return node.InnerText;
            }
            return defaultValue;
        }

        public void PutSetting(string xPath, string value)
        {
            XmlNode node = xmlDocument.SelectSingleNode(@"ALDETIXSettings/" + xPath);
            if (node is null)
            {
                node = createMissingNode(@"ALDETIXSettings/" + xPath);
            }
            // Setting InnerText replaces any child elements of the node with plain text.
            node.InnerText = value;
        }

        /// <summary>
        /// Walks the path one segment at a time, e.g. "ALDETIXSettings/System/Foo" checks ALDETIXSettings,
        /// then System, then appends &lt;Foo&gt;&lt;/Foo&gt;. Segments are written as tag names, so
        /// they must be plain element names. Setting InnerXml rebuilds the node's children, which
        /// detaches child references taken earlier.
        /// </summary>
        private XmlNode createMissingNode(string xPath)
        {
            string[] nodes = xPath.Split('/');
            string path = "";
            XmlNode newNode = xmlDocument.SelectSingleNode(@"ALDETIXSettings");
            foreach (var node in nodes)
            {
                path += node;
                // Existence is tested by the whole path from the document, so when siblings share
                // a name, the first one is followed.
                if (xmlDocument.SelectSingleNode(path) is null)
                    newNode.InnerXml += "<" + node + "></" + node + ">";
                newNode = xmlDocument.SelectSingleNode(path);
                path += "/";
            }
            return newNode;
        }
    }
}
