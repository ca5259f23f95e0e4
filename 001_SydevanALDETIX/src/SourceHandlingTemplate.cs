/*
 * Links one source, by name, to one data handler and an optional logger name, keeping the enable
 * flag and comment as configured; IsValid needs both the source and handler names to be non-blank,
 * and Error is runtime-only.
 */
namespace Sydevan.ALDETIX
{
    public class SourceHandlingTemplate
    {   
        public string SourceName { get; set; }
        public string DataHandlerName { get; set; }
        public string Logger { get; set; }
        public bool Enable { get; set; }
        public string Comment { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public string Error { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public bool HasError { get { return !string.IsNullOrEmpty(Error); } }

         public SourceHandlingTemplate(string SourceName, string DataHandlerName, bool enable)
        {
            this.SourceName = SourceName;
            this.DataHandlerName = DataHandlerName;
            Enable = enable;
        }
         public SourceHandlingTemplate()
        { }

        [System.Xml.Serialization.XmlIgnore]
        public bool IsValid { get { return !string.IsNullOrWhiteSpace(this.SourceName) && !string.IsNullOrWhiteSpace(this.DataHandlerName); } }
    }
}
