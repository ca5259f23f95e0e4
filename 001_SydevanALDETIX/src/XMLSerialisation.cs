/*
 * Serialises lists to XML text and files under a caller-chosen root element and reads them back.
 * ToXml and FromXml do the in-memory conversion, and the file methods wrap them so several lists
 * can share one file, each under its own root name.
 */
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using System.IO;
using System.Xml;

namespace Sydevan.ALDETIX
{
    public static class XMLSerialisation
    {
        public static string ToXml<T>(this List<T> list, string rootName)
        {
            // The XmlRootAttribute renames the list's root element to rootName, which FromXml must
            // be given too.
            XmlSerializer classSerializer = new XmlSerializer(typeof(List<T>), new XmlRootAttribute(rootName));
            StringBuilder builder = new StringBuilder();
            var ns = new XmlSerializerNamespaces();
            // Mapping an empty prefix to the empty namespace keeps the xsi and xsd declarations
            // out of the output.
            ns.Add(string.Empty, string.Empty);
            var settings = new XmlWriterSettings();
            // No declaration is written, so ToXMLFile can set the text as a document fragment's
            // InnerXml, where a declaration is not allowed.
            settings.OmitXmlDeclaration = true;
            settings.Indent = true;
            XmlWriter writer = XmlWriter.Create(builder, settings);
            classSerializer.Serialize(writer, list, ns);
            return builder.ToString();
        }

        /// <summary>
        /// In an existing file only the first rootName element, at any depth, is replaced, or the
        /// list is appended to the document element when there is none; the rest is kept.
        /// </summary>
        public static void ToXMLFile<T>(this List<T> list, string rootName, string filePath)
        {
            var file = new FileInfo(filePath);
            if (file.Exists)
            {
                // update the xml in an existing xml file
                var xdoc = new XmlDocument();
                // A null resolver stops the loader from fetching external DTDs or entities.
                xdoc.XmlResolver = null;
                xdoc.Load(new StringReader(System.IO.File.ReadAllText(file.FullName)));
                XmlNode oldNode = xdoc.SelectSingleNode("//" + rootName);
                XmlNode newNode = xdoc.CreateDocumentFragment();
                newNode.InnerXml = list.ToXml(rootName);
                if (oldNode == null)
                    xdoc.DocumentElement.AppendChild(newNode);
                else
                    oldNode.ParentNode.ReplaceChild(newNode, oldNode);
                xdoc.Save(file.FullName);
                return;
            }
            System.IO.File.WriteAllText(file.FullName, list.ToXml(rootName));
        }

        public static List<T> FromXml<T>(string xmlText, string rootName)
        {
            XmlSerializer classSerializer = new XmlSerializer(typeof(List<T>), new XmlRootAttribute(rootName));
            StringReader reader = new StringReader(xmlText);
            return (List<T>)classSerializer.Deserialize(reader);
        }

        public static List<T> FromXMLFile<T>(string filePath, string rootName, string defaultXML = null)
        {
            var file = new FileInfo(filePath);
            if (file.Exists)
            {
                var xReader = XmlReader.Create(new StringReader(System.IO.File.ReadAllText(filePath)));
                // ReadToDescendant finds the first rootName element at any depth; when the file
                // exists but has none, the result is an empty list and defaultXML is not used.
                if (xReader.ReadToDescendant(rootName))
                {
                    return FromXml<T>(xReader.ReadOuterXml(), rootName);
                }
            }
            else if (!string.IsNullOrEmpty(defaultXML))
            {
                // defaultXML is used only when the file is missing.
                return FromXml<T>(defaultXML, rootName);
            }
            return new List<T>();
        }
    }
}
