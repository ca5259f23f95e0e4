/*
 * A list of GlobalVariable items that serializes to and from XML with root element GlobalVariables
 * and no namespace, either as a string or through a file.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Sydevan.ALDETIX.Properties;

namespace Sydevan.ALDETIX
{
    [XmlRoot(ElementName = "GlobalVariables", Namespace="")]
    public class GlobalVariables : System.Collections.Generic.List<GlobalVariable>
    {
        public GlobalVariables() : base() { }
        public GlobalVariables(List<GlobalVariable> innerCol) : base(innerCol)
        {
        }
        /// <summary>
        /// One serializer serves every instance and both directions.
        /// </summary>
        static XmlSerializer xs = new XmlSerializer(typeof(GlobalVariables));

        public string ToXml()
        {
            StringBuilder sb = new StringBuilder();
            var xns = new XmlSerializerNamespaces();
            // Mapping the empty prefix to the empty namespace, together with OmitXmlDeclaration,
            // leaves the output without xmlns attributes or an XML declaration.
            xns.Add("", "");
            XmlWriterSettings xws = new XmlWriterSettings();
            xws.OmitXmlDeclaration = true;
            var writer = XmlWriter.Create(sb, xws);
            xs.Serialize(writer, this, xns);
            writer.Flush();
            return sb.ToString();
        }
        public static GlobalVariables FromXml(string xmlText)
        {
            StringReader sr = new StringReader(xmlText);
            return (GlobalVariables)xs.Deserialize(sr);         
        }


        public void ToXMLFile(string filePath)
        {
            // File.WriteAllText writes UTF-8; FromXMLFile reads the whole text back and parses it
            // the same way.
            File.WriteAllText(filePath, this.ToXml());
        }
        public static GlobalVariables FromXMLFile(string filePath)
        {
            string xmlText = File.ReadAllText(filePath);
            return GlobalVariables.FromXml(xmlText);
        }

    }
}
