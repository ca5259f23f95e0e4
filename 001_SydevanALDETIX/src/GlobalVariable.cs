/*
 * Describes one named configuration variable whose Type string and semicolon-separated Value are
 * turned by CreateInstance into a runtime object, such as a serial port, a data source or
 * destination, a logger, a number or a list. Objects built earlier are looked up by name in the
 * GlobalVariableDictionary passed in, which is why CreateOrder puts plain values and serial ports
 * first. CheckMaxNumberExceeded counts each licensed module type in a static dictionary shared by
 * all variables and throws once a type passes its licensed limit. IOType, IsValid and Error serve
 * the configuration view.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace Sydevan.ALDETIX
{
    public class GlobalVariable : INotifyPropertyChanged
    {
        public const string separatorChar = ";";
        /// <summary>
        /// Names of the module types the licence limits; any other Type is not counted by
        /// CheckMaxNumberExceeded.
        /// </summary>
        static readonly string[] IOModules = new string[] {
            "ComSource", "ComDestination", "SqlSource", "SqlDestination", "FileSource", "FileDestination", "TCPIPServerSource", "TCPIPDestination", "APIDestination", "EnkeyDestination", "EnkeyLight"
        };
        static readonly Dictionary<string, int> IONumberDict;
        public const string gvt_ComSource = "ComSource";
        public const string gvt_ComDestination = "ComDestination";
        public const string gvt_SqlSource = "SqlSource";
        public const string gvt_SqlDestination = "SqlDestination";
        public const string gvt_FileSource = "FileSource";
        public const string gvt_FileDestination = "FileDestination";
        public const string gvt_TCPIPServerSource = "TCPIPServerSource";
        public const string gvt_TCPIPDestination = "TCPIPDestination";
        public const string gvt_APIDestination = "APIDestination";
        public const string gvt_EnkeyDestination = "EnkeyDestination";
        public const string gvt_EnkeyLight = "EnkeyLight";
        public const string gvt_SerialPort = "SerialPort";
        /// <summary>
        /// The type CreateInstance builds; the licence table counts it as "SqlSource".
        /// </summary>
        public const string gvt_SQLSource = "SQLSource";
        /// <summary>
        /// The type string CreateInstance builds SQL destinations from; CheckMaxNumberExceeded
        /// counts it under "SqlDestination".
        /// </summary>
        public const string gvt_SQLDestination = "SQLDestination";
        string name, _Type, _value;

        public GlobalVariable(string name, string type, string value)
        {
            Value = value;
            _Type = type;
            Name = name;
        }

        public GlobalVariable()
        { }

        static GlobalVariable()
        {
            IONumberDict = InitializeIONumberDictionary();
        }

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {            
            if (PropertyChanged != null)
            {
                PropertyChanged(this, e);
            }
        }

        #endregion
        
        [System.Xml.Serialization.XmlIgnore]
        public string IOType
        {
            get
            {
                // The Type string is taken as a class name in this namespace of the executing
                // assembly; a Type with no matching class gives an empty string, and a class that
                // is both a source and a destination gives "IO".
                var globalVariableType = Assembly.GetExecutingAssembly().GetType("Sydevan.ALDETIX." + Type);
                if (globalVariableType != null)
                {
                    var builder = new StringBuilder();
                    builder.Append(IsIType(globalVariableType) ? "I" : "");
                    builder.Append(IsOType(globalVariableType) ? "O" : "");
                    return builder.ToString();
                }
                return string.Empty;
            }
        }

        public static bool IsIOType(Type t)
        {
            return IsIType(t) || IsOType(t);
        }

        public static bool IsIType(Type t)
        {
            // Interfaces and TCPIPClientSource never count as input types, whatever they
            // implement.
            return !t.IsInterface && t.GetInterfaces().Contains(typeof(ISource)) && t != typeof(TCPIPClientSource);
        }

        public static bool IsOType(Type t)
        {
            return t.GetInterfaces().Contains(typeof(IDataDestination));
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string Type
        {
            get { return _Type; }
            set
            {
                _Type = value;
                // Notify client that the IO type might have changed
                OnPropertyChanged(new PropertyChangedEventArgs("Type"));
                // IOType is derived from Type, so listeners are told that it changed as well.
                OnPropertyChanged(new PropertyChangedEventArgs("IOType"));
                OnPropertyChanged(new PropertyChangedEventArgs("Item"));
            }
        }

        public string Value
        {
            get { return _value; }
            set 
            {
                _value = value;
                OnPropertyChanged(new PropertyChangedEventArgs("Value"));
            }
        }

        public string Classification { get; set; }
        public string Comment { get; set; }
        public string HelpURL { get; set; }

        public override string ToString()
        {
            return String.Format("{0} ({1})", Name, Value);
        }

        [System.Xml.Serialization.XmlIgnore]
        public int CreateOrder
        {
            get
            {
                // Rank 0 for plain values and serial ports makes FromGlobalVariableList create
                // them before the rank 1 modules that look them up by name.
                switch (this.Type)
                {
                    case GlobalVariable.gvt_SerialPort:
                    case "Int32":
                    case "Double":
                    case "String":
                        return 0;
                    default:
                        return 1;
                }
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public string Error { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public bool HasError { get { return !string.IsNullOrEmpty(Error); } }

        public object CreateInstance(GlobalVariableDictionary G, Controller controller)
        {
            try
            {
                object globalVariable = null;
                InitializeIONumberDictionary();

                // APIDestination is the only type allowed a null Value; every other type fails
                // here.
                if (Value == null && Type != gvt_APIDestination)
                    throw new Exception(String.Format(Sydevan.ALDETIX.Properties.Resources.ValueOfGlobalVariableCanNotBeEmptyX0, Value));
                
                var values = StringUtilities.Split(Value, Sydevan.ALDETIX.GlobalVariable.separatorChar);
                // len guards only the optional fields; required fields are indexed directly, and a
                // missing one throws, which the outer catch wraps.
                int len = values == null ? 0 : values.Length;

                switch (Type)
                {
                    case (gvt_SerialPort):
                        // Fields are port name, baud rate, parity, data bits, stop bits and
                        // encoding, and only the name is required. For example "COM1;19200;even"
                        // gives 19200 baud, Parity.Even (parsed ignoring case), 8 data bits and
                        // one stop bit.
                        var port = new SerialPort(values[0]);
                        port.BaudRate = len > 1 && !string.IsNullOrEmpty(values[1]) ? int.Parse(values[1]) : 9600;
                        port.Parity = len > 2 && !string.IsNullOrEmpty(values[2]) ? (Parity)Enum.Parse(typeof(Parity), values[2], true) : Parity.None;
                        port.DataBits = len > 3 && !string.IsNullOrEmpty(values[3]) ? int.Parse(values[3]) : 8;
                        port.StopBits = len > 4 && !string.IsNullOrEmpty(values[4]) ? (StopBits)Enum.Parse(typeof(StopBits), values[4], true) : StopBits.One;

                        // The encoding field is only read when given and not empty, so it has no
                        // default and the port's own encoding stays.
                        if (len > 5 && !string.IsNullOrEmpty(values[5]))
                        {
                            port.Encoding = Encoding.GetEncoding(values[5]);
                        }
                        globalVariable = port;
                        break;
                    case (gvt_APIDestination):
                        globalVariable = new APIDestination();
                        break;
                    case (gvt_ComSource):
                        // Here the whole Value is the name of a SerialPort variable already in G
                        // rather than a field list; a variable of another type under that name
                        // fails the cast.
                        if (G.ContainsKey(Value))
                        {
                            globalVariable = new ComSource((SerialPort)G[Value], Name);
                        }
                        else
                        {
                            throw new Exception(String.Format(Sydevan.ALDETIX.Properties.Resources.CouldNotFindX0GlobalVariableX1, gvt_SerialPort, Value));
                        }
                        break;
                    case (gvt_ComDestination):
                        if (G.ContainsKey(Value))
                        {
                            globalVariable = new ComDestination((SerialPort)G[Value], Name);
                        }
                        else
                        {
                            throw new Exception(String.Format(Sydevan.ALDETIX.Properties.Resources.CouldNotFindX0GlobalVariableX1, gvt_SerialPort, Value));
                        }
                        break;
                    case (gvt_EnkeyLight):
                        {
                            // The first field names the SerialPort variable; the optional enkey,
                            // mode and display fields are passed on as raw strings, or null when
                            // absent.
                            var com = values[0];
                            var enkey = len > 1 ? values[1] : null;
                            var mode = len > 2 ? values[2] : null;
                            var showErrorOnDisplay = len > 3 ? values[3] : null;
                            if (G.ContainsKey(com))
                            {
                                globalVariable = new EnkeyLight((SerialPort)G[com], Name, enkey, mode, showErrorOnDisplay);
                            }
                            else
                            {
                                throw new Exception(String.Format(Sydevan.ALDETIX.Properties.Resources.CouldNotFindX0GlobalVariableX1, gvt_SerialPort, Value));
                            }
                        }
                        break;
                    case (gvt_FileSource):
                        //path, filter, interval
                        globalVariable = new FileSource(values[0], values[1], int.Parse(values[2]), bool.Parse(values[3]), int.Parse(values[4]), values[5], Name);
                        break;
                    case (gvt_FileDestination):
                        // Passes fields 0, 2 and 1 in that order, so the constructor's second
                        // argument comes from the third field.
                        globalVariable = new FileDestination(values[0], values[2], values[1], Name);
                        break;
                    case (gvt_SQLSource):
                        // The first field names a variable holding the connection string, whose
                        // ToString is used; the second is the query, and an optional third is the
                        // polling interval, without which the source never polls.
                        if (G.ContainsKey(values[0]))
                        {
                            globalVariable = new SQLSource(G[values[0]].ToString(), values[1], values.GetLength(0) > 2 ? values[2] : null, Name);
                        }
                        else
                        {
                            throw new Exception(String.Format(Sydevan.ALDETIX.Properties.Resources.CouldNotFindX0GlobalVariableX1, "Connection string", Value));
                        }
                        break;
                    case (gvt_SQLDestination):
                        if (G.ContainsKey(values[0]))
                        {
                            globalVariable = new SQLDestination(G[values[0]].ToString(), values[1], Name);
                        }
                        else
                        {
                            throw new Exception(String.Format(Sydevan.ALDETIX.Properties.Resources.CouldNotFindX0GlobalVariableX1, "Connection string", Value));
                        }
                        break;
                    case (gvt_TCPIPServerSource):
                        // Fields are port and encoding name; the connection limit comes from the
                        // System/MaxTCPServerSourceConnections setting, with 10 passed to
                        // GetSetting as its default.
                        globalVariable = new TCPIPServerSource(int.Parse(values[0]), controller.XmlSettings.GetSetting("System/MaxTCPServerSourceConnections", 10), values[1], Name);
                        break;
                    case (gvt_TCPIPDestination):
                        globalVariable = new TCPIPDestination(Name, values[0], int.Parse(values[1]), values[2]);
                        break;
                    case (gvt_EnkeyDestination):
                        globalVariable = new EnkeyDestination(Name, values[0], int.Parse(values[1]), int.Parse(values[2]), int.Parse(values[3]), int.Parse(values[4]), int.Parse(values[5]));
                        break;
                    case ("String"):
                        globalVariable = Value;
                        break;
                    case ("Int32"):
                        // int.Parse and double.Parse use the current culture, so the same text can
                        // parse differently between locales, for example a decimal comma.
                        globalVariable = int.Parse(Value);
                        break;
                    case ("Double"):
                        globalVariable = double.Parse(Value);
                        break;
                    case ("Logger"):
                        globalVariable = new Logger(int.Parse(values[0]), int.Parse(values[1]), int.Parse(values[2]), controller.DataLoggingPath);
                        break;
                    case ("ArrayList"):
                        // Each split field becomes one element of the list.
                        globalVariable = new ArrayList(values);
                        break;
                    default:
                        throw new Exception(String.Format(Sydevan.ALDETIX.Properties.Resources.GlobalVariableTypeNotRecognizedX0, Type));
                }

                return globalVariable;
            }
            catch (Exception e)
            {
                // Any failure above is rethrown with the variable shown as "Name (Value)" and the
                // original exception kept as InnerException.
                throw new Exception(String.Format(Sydevan.ALDETIX.Properties.Resources.CouldNotCreateGlobalVariableX0, this), e);
            }
        }

        public void CheckMaxNumberExceeded()
        {
            // SQLSource and SQLDestination are counted under the licence names SqlSource and
            // SqlDestination; other types are used as they are.
            string module = Type == gvt_SQLSource ? gvt_SqlSource : Type == gvt_SQLDestination ? gvt_SqlDestination : Type;
            if (IONumberDict.Keys.Contains(module))
            {
                int maxNumberForGlobalVariableType = (int)Sydevan.SydevanLibrary.PelvoTo.ProductLicenseActivation.Default[module];
                // The count is raised before the check, so with a licensed limit of 2 the third
                // variable of that module throws.
                IONumberDict[module]++;
                if (IONumberDict[module] > maxNumberForGlobalVariableType)
                    throw new Exception(String.Format(Sydevan.ALDETIX.Properties.Resources.MaxNumModuleExceeded, module, maxNumberForGlobalVariableType));
            }
        }

        public static bool IsOfTypeSqlSource(object o)
        {
            return IsOfType(o, gvt_SqlSource);
        }

        public static bool IsOfTypeEnkeyLight(object o)
        {
            return IsOfType(o, gvt_EnkeyLight);
        }

        public static bool IsOfType(object o, string szType)
        {
            if (o == null)
                return false;
            // The match is on the runtime class's short name ignoring case, so IsOfTypeSqlSource
            // matches the SQLSource class.
            return o.GetType().Name.Equals(szType, StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Initializes the IO numbers dictionary. These modules are limited by the
        /// licensing agreement so they have to be monitored.
        /// </summary>
        static Dictionary<string, int> InitializeIONumberDictionary()
        {
            var result = new Dictionary<string, int>();
            IOModules.ToList().ForEach(mod => result.Add(mod, 0));
            return result;
        }

        [System.Xml.Serialization.XmlIgnore]
        public bool IsValid { get { return !string.IsNullOrWhiteSpace(Name) && !string.IsNullOrWhiteSpace(Type) && this.IsValidValue; } }
        /// <summary>
        /// An APIDestination is valid only with a blank Value, while every other type needs a
        /// non-blank one.
        /// </summary>
        private bool IsValidValue { get { return Type == gvt_APIDestination ? string.IsNullOrWhiteSpace(Value) : !string.IsNullOrWhiteSpace(Value); } }
    }
}
