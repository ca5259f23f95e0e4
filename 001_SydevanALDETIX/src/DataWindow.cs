/*
 * Describes a run of data starting at a given position, with an inclusive end position derived
 * from the data length. BeginPosition and Data can be set, while EndPosition is left out of XML
 * serialization.
 */
using System;
using System.Xml.Serialization;

namespace Sydevan.ALDETIX
{
    public class DataWindow
    {
        private int beginPosition;
        private string data;
        private DataWindow() { }

        public DataWindow(int beginPosition, string data)
        {
            this.data = data;
            this.beginPosition = beginPosition;
        }

        public int BeginPosition
        {
            get { return this.beginPosition; }
            set { this.beginPosition = value; }
        }
        public string Data
        {
            get { return this.data; }
            set { this.data = value; }
        }

        ///<summary>
        ///Where the data window ends. This is calculated and cannot be set. 
        ///</summary>
        [XmlIgnore]
        public int EndPosition
        {
            // End is inclusive: begin 5 with data abc gives 5 + 3 - 1 = 7. Null or empty data
            // gives begin - 1, here 4, which marks an empty window.
            get {
                if (!String.IsNullOrEmpty(data))
                    return BeginPosition + data.Length - 1;
                else
                    return BeginPosition - 1;
            }
        }

        public override string ToString()
        {
            return String.Format("({0})[{1}]({2})", BeginPosition, Data, EndPosition);
        }
        
    }
}
