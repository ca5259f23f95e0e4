using System.IO;
using System.Text;

namespace Sydevan.ALDETIX
{
    /// <summary>
    /// A StringWriter that reports the given encoding, so an XmlWriter over it declares that
    /// encoding.
    /// </summary>
    public class StringWriterWithEncoding : StringWriter
    {
        private readonly Encoding encoding;

        public StringWriterWithEncoding(StringBuilder builder, Encoding encoding) : base(builder)
        {
            this.encoding = encoding;
        }

        public override Encoding Encoding
        {
            get { return encoding; }
        }
    }
}
