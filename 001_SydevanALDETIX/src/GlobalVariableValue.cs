/*
 * Describes typed global variables. A GlobalVariableType has ordered named fields, and each
 * field's type carries a default value and a list of offered values. TryParse turns a
 * semicolon-separated string into a GlobalVariableValue by pairing each piece with the field at
 * the same position. The static factories build a dictionary keyed by type name that holds one
 * type, SerialPort, with ComPort and BaudRate fields. A GlobalVariableValue keeps a reference to
 * its type plus one GlobalValuePart per field, in field order. GlobalVariableValueEditor is opened
 * on such a value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Sydevan.ALDETIX
{
    /// <summary>
    /// One raw text value together with the field it belongs to.
    /// </summary>
    public class GlobalValuePart
    {
        public GlobalValuePart(string value, GlobalVariableField field)
        {
            this.Field = field;
            this.Value = value;
        }

        public string Value { get; set; }
        public GlobalVariableField Field { get; set; }
    }

    public class GlobalVariableField
    {
        public GlobalVariableField(string name, GlobalVariableFieldType type)
        {
            this.Type = type;
            this.Name = name;
        }

        public string Name { get; set; }

        public GlobalVariableFieldType Type { get; set; }
    }

    /// <summary>
    /// Holds a default value and a list of offered values. TryParse does not compare parsed values
    /// against this list.
    /// </summary>
    public class GlobalVariableFieldType
    {
        public GlobalVariableFieldType(string defaultValue, IEnumerable<string> valueList)
        {
            this.ValueList = valueList;
            this.DefaultValue = defaultValue;
        }

        public string DefaultValue { get; set; }

        public IEnumerable<string> ValueList { get; set; }
    }

    public class GlobalVariableType
    {
        public GlobalVariableType(string name, IList<GlobalVariableField> fields)
        {
            this.Fields = fields;
            this.Name = name;
        }

        public string Name { get; set; }

        public IList<GlobalVariableField> Fields { get; set; }

        /// <summary>
        /// Example: on the SerialPort type, "COM7;9600" gives two parts, ComPort=COM7 and
        /// BaudRate=9600, and returns true. "COM7" alone has the wrong count, so it returns false
        /// and leaves value null.
        /// </summary>
        public bool TryParse(string csv, out GlobalVariableValue value)
        {
            value = null;
            string[] fieldValues = StringUtilities.Split(csv, ";"); 
            if (fieldValues != null && fieldValues.Length == Fields.Count)
            {
                value =new GlobalVariableValue(this, new List<GlobalValuePart>());
                for (int i = 0; i < Fields.Count; i++)
                {
                    // Pieces are matched to fields by position, so the string must list values in
                    // field order.
                    value.ValueParts.Add(new GlobalValuePart(fieldValues[i], this.Fields[i]));
                }
                return true;
            }
            return false;
        }

        public static Dictionary<string, GlobalVariableType> ConstructGlobalVariableTypeDictionary()
        {
            // Keyed by the type's Name, so the key and the built type's name must match.
            return new Dictionary<string, GlobalVariableType>()
            {
                { "SerialPort", ConstructSerialPortType() }
            };
        }

        public static GlobalVariableType ConstructSerialPortType()
        {
            // Field order here fixes the piece order that TryParse expects: ComPort first, then
            // BaudRate.
            return new GlobalVariableType("SerialPort", new List<GlobalVariableField>
                { 
                    new GlobalVariableField("ComPort", new GlobalVariableFieldType("COM6", new string[]{"COM6","COM7"})),
                    new GlobalVariableField("BaudRate", new GlobalVariableFieldType("9600", new string[]{"9600","1000","2000","3000"})),
                }
            );
        }
    }

    public class GlobalVariableValue
    {
        public GlobalVariableValue(GlobalVariableType gVType, IList<GlobalValuePart> valueParts)
        {
            this.GVType = gVType;
            this.ValueParts = valueParts;
        }

        public IList<GlobalValuePart> ValueParts { get; set; }

        public GlobalVariableType GVType { get; set; }


        public override string ToString()
        {
            return base.ToString();
        }
    }
}
