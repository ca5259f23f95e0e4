/*
 * Tests for the settings files and for global variables. ConfigurationTests writes XML into a
 * fresh temporary folder for each test and checks that XMLSerialisation round-trips lists and that
 * XMLSettings picks stored values, built-in defaults or the passed default. GlobalVariableTests
 * turns type and value text into objects through CreateInstance, using a fresh dictionary or one
 * that already holds the variables a value refers to. It checks field parsing, how failures are
 * wrapped, IOType and the licence limit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using Sydevan.ALDETIX.Properties;
using Xunit;

namespace Sydevan.ALDETIX.Tests
{
    /// <summary>
    /// The settings files, with the root names and paths Controller uses.
    /// </summary>
    public class ConfigurationTests
    {
        static string NewSettingsFolder()
        {
            // A GUID-named folder under the temp path gives each test its own files, so tests
            // never read one another's output.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "aldetix-settings-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        [Fact]
        public void SavedListReplacesOnlyItsOwnNodeAndReadsBackEqual()
        {
            string settingsFile = Path.Combine(NewSettingsFolder(), "Settings.xml");
            // The file already holds a System node beside the empty list node, so the test can
            // show that writing the list leaves its sibling alone.
            File.WriteAllText(settingsFile, "<ALDETIXSettings><System><AutoStart>false</AutoStart></System><SourceHandlingTemplates /></ALDETIXSettings>");
            var templates = new List<SourceHandlingTemplate> { new SourceHandlingTemplate("SCANNER_I", "ShowData", true) { Logger = "LOG", Comment = "scanner" } };

            XMLSerialisation.ToXMLFile(templates, "SourceHandlingTemplates", settingsFile);
            var read = XMLSerialisation.FromXMLFile<SourceHandlingTemplate>(settingsFile, "SourceHandlingTemplates");

            var template = read.Single();
            Assert.Equal(new object[] { "SCANNER_I", "ShowData", "LOG", true, "scanner" }, new object[] { template.SourceName, template.DataHandlerName, template.Logger, template.Enable, template.Comment });
            // "missing" is only the fallback, so getting "false" proves the AutoStart node
            // survived the list write.
            Assert.Equal("false", new XMLSettings(settingsFile).GetSetting("System/AutoStart", "missing"));
        }

        [Fact]
        public void MissingFileGivesTheDefaultXml()
        {
            string missing = Path.Combine(NewSettingsFolder(), "GlobalVariables.xml");
            // The file does not exist, so the given default XML is read instead. The variable's
            // ToString gives its name followed by its value in parentheses.
            var variables = XMLSerialisation.FromXMLFile<GlobalVariable>(missing, "GlobalVariables", "<GlobalVariables><GlobalVariable><Name>REG_ALL</Name><Type>String</Type><Value>.+</Value></GlobalVariable></GlobalVariables>");

            Assert.Equal("REG_ALL (.+)", variables.Single().ToString());
            // Without default XML, a missing file gives an empty list rather than an exception.
            Assert.Empty(XMLSerialisation.FromXMLFile<GlobalVariable>(missing, "GlobalVariables"));
        }

        [Fact]
        public void DataHandlerFileIsWrittenWholeWhenNew()
        {
            string file = Path.Combine(NewSettingsFolder(), "dh.xml");
            // The verbatim string @"G[""REG_ALL""]" is the text G["REG_ALL"].
            XMLSerialisation.ToXMLFile(new List<DataHandlerRuleTemplate> { new DataHandlerRuleTemplate("dh", @"G[""REG_ALL""]", "M.LogActionOutput(\"a\", \"b\")", true) }, "DataHandlerRuleTemplates", file);

            var rule = XMLSerialisation.FromXMLFile<DataHandlerRuleTemplate>(file, "DataHandlerRuleTemplates").Single();
            // A new file holds the list's own root node alone, not wrapped in ALDETIXSettings.
            Assert.StartsWith("<DataHandlerRuleTemplates>", File.ReadAllText(file));
            Assert.Equal("M.LogActionOutput(\"a\", \"b\")", rule.Action);
            Assert.True(rule.IsValid);
        }

        [Fact]
        public void XmlSettingsDefaultsStoredValuesAndNewNodes()
        {
            string folder = NewSettingsFolder();
            var defaults = new XMLSettings(Path.Combine(folder, "missing.xml"));
            // With no file, the built-in defaults win over the passed ones: 1000 although 0 is
            // passed, and 50 although 100 is passed. Only the unknown key falls back to the
            // argument, 30.
            Assert.Equal(1000, defaults.GetSetting("System/DataHandlerBufferSize", 0));
            Assert.Equal(50, defaults.GetSetting("System/MaxNumDataHandlingsInMemory", 100));
            Assert.Equal(30, defaults.GetSetting("System/Unknown", 30));

            string settingsFile = Path.Combine(folder, "Settings.xml");
            File.WriteAllText(settingsFile, "<ALDETIXSettings><System><DataHandlerBufferSize>250</DataHandlerBufferSize></System></ALDETIXSettings>");
            var settings = new XMLSettings(settingsFile);
            // The stored 250 beats both the built-in default and the passed 1000.
            Assert.Equal(250, settings.GetSetting("System/DataHandlerBufferSize", 1000));

            // PutSetting creates the Logging and RetentionDays nodes that did not exist, and the
            // next two reads show the new value and the untouched 250.
            settings.PutSetting("System/Logging/RetentionDays", 12);
            Assert.Equal(12, settings.GetSetting("System/Logging/RetentionDays", 0));
            Assert.Equal(250, settings.GetSetting("System/DataHandlerBufferSize", 1000));
        }
    }

    /// <summary>
    /// Global variables turned into their objects by GlobalVariable.CreateInstance.
    /// </summary>
    public class GlobalVariableTests
    {
        static object Create(string type, string value, GlobalVariableDictionary G = null)
        {
            // Every variable is named "VAR", which is why the Name assertions expect it. The
            // second argument to CreateInstance is always null here.
            return new GlobalVariable("VAR", type, value).CreateInstance(G ?? new GlobalVariableDictionary(), null);
        }

        [Fact]
        public void PlainTypesAreParsed()
        {
            Assert.Equal("a;b", Create("String", "a;b"));
            Assert.Equal(42, Create("Int32", "42"));
            // 2.5.ToString() uses the current culture, so the value text follows the machine's
            // decimal separator.
            Assert.Equal(2.5, Create("Double", 2.5.ToString()));
            // Fields are trimmed around the semicolons but keep their inner spaces, so " b c "
            // becomes "b c".
            Assert.Equal(new ArrayList { "a", "b c", "d" }, Create("ArrayList", "a; b c ;d"));
        }

        [Fact]
        public void SerialPortTakesItsFieldsAndDefaults()
        {
            // Only the name and baud rate are given. Parity, data bits and stop bits come out as
            // None, 8 and One, and the spaces around ";" are trimmed.
            var port = (SerialPort)Create("SerialPort", "COM3 ; 19200");
            Assert.Equal(new object[] { "COM3", 19200, Parity.None, 8, StopBits.One }, new object[] { port.PortName, port.BaudRate, port.Parity, port.DataBits, port.StopBits });

            // The fields run name;baud;parity;data bits;stop bits;encoding, and the lower-case
            // "even" still gives Parity.Even.
            port = (SerialPort)Create("SerialPort", "COM4;4800;even;7;Two;utf-8");
            Assert.Equal(new object[] { 4800, Parity.Even, 7, StopBits.Two, "utf-8" }, new object[] { port.BaudRate, port.Parity, port.DataBits, port.StopBits, port.Encoding.WebName });
        }

        [Fact]
        public void DestinationsTakeTheirFieldsInOrder()
        {
            var file = (FileDestination)Create("FileDestination", "/tmp/out.txt;Append;utf-16");
            // The fields run path;mode;encoding. The encoding is compared by EncodingName here and
            // by WebName for the TCP destination.
            Assert.Equal(new object[] { "/tmp/out.txt", FileWriteMode.Append, Encoding("utf-16").EncodingName, "VAR" }, new object[] { file.FilePath, file.fileWriteMode, file.DataEncoding, file.Name });

            var tcp = (TCPIPDestination)Create("TCPIPDestination", "127.0.0.1;5000;us-ascii");
            Assert.Equal("us-ascii", tcp.DataEncoding.WebName);
        }

        [Fact]
        public void SqlSourceReadsAnIntervalWithoutColonAsSeconds()
        {
            var G = new GlobalVariableDictionary();
            // The SQL source's first field names this variable, which holds the connection string.
            G["DB"] = "Data Source=127.0.0.1";

            // "90" has no colon, so it means 90 seconds. "0:2:0" reads as hours:minutes:seconds,
            // which is 2 minutes.
            Assert.Equal(TimeSpan.FromSeconds(90), ((SQLSource)Create("SQLSource", "DB;SELECT 1;90", G)).Interval);
            Assert.Equal(TimeSpan.FromMinutes(2), ((SQLSource)Create("SQLSource", "DB;SELECT 1;0:2:0", G)).Interval);
        }

        static System.Text.Encoding Encoding(string name)
        {
            return System.Text.Encoding.GetEncoding(name);
        }

        [Fact]
        public void ComSourceNeedsASerialPortVariable()
        {
            // The lookup failure arrives as the InnerException of a plain Exception, and its
            // message names the type SerialPort and the variable SCANNER.
            var missing = Assert.Throws<Exception>(() => Create("ComSource", "SCANNER"));
            Assert.Equal(string.Format(Resources.CouldNotFindX0GlobalVariableX1, "SerialPort", "SCANNER"), missing.InnerException.Message);

            var G = new GlobalVariableDictionary();
            G["SCANNER"] = new SerialPort("COM1");
            // Once SCANNER holds a SerialPort, the source is created, takes the variable's name
            // and is two-way.
            var source = (IDataSource)Create("ComSource", "SCANNER", G);
            Assert.Equal("VAR", source.Name);
            Assert.True(source.IsTwoWay);
        }

        [Fact]
        public void ErrorsAreWrappedWithTheVariableAndKeepTheirCause()
        {
            var unknown = Assert.Throws<Exception>(() => Create("Gadget", "x"));
            // The outer message names the variable as "VAR (x)", its name then its value, and the
            // inner exception keeps the cause.
            Assert.Equal(string.Format(Resources.CouldNotCreateGlobalVariableX0, "VAR (x)"), unknown.Message);
            Assert.Equal(string.Format(Resources.GlobalVariableTypeNotRecognizedX0, "Gadget"), unknown.InnerException.Message);

            var empty = Assert.Throws<Exception>(() => Create("Int32", null));
            // A null value is refused before any parsing.
            Assert.Equal(string.Format(Resources.ValueOfGlobalVariableCanNotBeEmptyX0, ""), empty.InnerException.Message);

            // Text that is not a number keeps the parser's FormatException as the inner exception.
            Assert.IsType<FormatException>(Assert.Throws<Exception>(() => Create("Int32", "many")).InnerException);
        }

        [Fact]
        public void IOTypeTellsSourcesFromDestinations()
        {
            // Source types give "I" and destination types give "O", including EnkeyLight, whose
            // name lacks "Destination". A plain type gives "".
            Assert.Equal("I", new GlobalVariable("S", "FileSource", "").IOType);
            Assert.Equal("I", new GlobalVariable("S", "TCPIPServerSource", "").IOType);
            Assert.Equal("O", new GlobalVariable("D", "FileDestination", "").IOType);
            Assert.Equal("O", new GlobalVariable("D", "EnkeyLight", "").IOType);
            Assert.Equal("", new GlobalVariable("V", "String", "").IOType);
        }

        [Fact]
        public void LicenceLimitedModulesExceedTheirMaximum()
        {
            // Only the read of TestLicence.Default matters here, and its value is not used.
            var unused = TestLicence.Default;

            var exceeded = Assert.Throws<Exception>(() => new GlobalVariable("D", "FileDestination", "x").CheckMaxNumberExceeded());
            // The licence allows 0 of each module, so even one FileDestination exceeds it. For
            // type "SQLSource" the message names the module "SqlSource".
            Assert.Equal(string.Format(Resources.MaxNumModuleExceeded, "FileDestination", 0), exceeded.Message);
            var sql = Assert.Throws<Exception>(() => new GlobalVariable("Q", "SQLSource", "x").CheckMaxNumberExceeded());
            Assert.Equal(string.Format(Resources.MaxNumModuleExceeded, "SqlSource", 0), sql.Message);
            // A String variable has no licence limit, so no exception is expected.
            new GlobalVariable("V", "String", "x").CheckMaxNumberExceeded();
        }
    }
}
