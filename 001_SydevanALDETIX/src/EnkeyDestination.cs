/*
 * Sends commands to an enkey device over TCP/IP, wrapping each in an XML "inkey" envelope that
 * carries a header version and a numbered request id. The reply must acknowledge the command with
 * status "0". After that, the same connection polls an info request for that command id until the
 * device stops being busy or a timeout runs out, and any failure is raised as an exception. Two
 * instance counters are shared by these calls: enkeyCommandNr numbers every command built, and
 * enkeyPollnr is reset per acknowledged command and numbers each status poll. The serial number is
 * read with a separate devices request.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;
using System.Text.RegularExpressions;

namespace Sydevan.ALDETIX
{
    public class EnkeyDestination: TCPIPDestination
    {
        /// <summary>
        /// Per-instance counter shared by all addresses, so command ids grow across every target
        /// address and are never reset.
        /// </summary>
        private int enkeyCommandNr;
        /// <summary>
        /// Restarted at zero before each polling run and bumped by every info request built, so
        /// each poll gets a distinct request id.
        /// </summary>
        private int enkeyPollnr;
        private const int START_ENKEY_COMMANDNR = 0;
        private const int START_ENKEY_POLLNR = 0;
        private readonly int defaultEnkeyAddress;
        /// <summary>
        /// Milliseconds, since it becomes the milliseconds part of a TimeSpan; for example, 5000
        /// gives a five-second polling window.
        /// </summary>
        private readonly int defaultStatusPollingTimeOut;
        
        public EnkeyDestination(string name, string remoteIP, int remoteTCP,
            int replyBufferSize, int replyTime, int defaultEnkeyAddress, int defaultStatusPollingTimeOut) :
            base(name, remoteIP, remoteTCP, Encoding.UTF8.WebName, replyBufferSize, replyTime)
        {
            this.enkeyCommandNr = START_ENKEY_COMMANDNR;
            this.enkeyPollnr = START_ENKEY_POLLNR;
            this.defaultEnkeyAddress = defaultEnkeyAddress;
            this.defaultStatusPollingTimeOut = defaultStatusPollingTimeOut;
        }

        /// <summary>
        /// Unlike SendReceiveData, this path also waits for the acknowledgment and then polls until
        /// the command is done.
        /// </summary>
        public override void SendData(string data)
        {
            SendData(defaultEnkeyAddress, data);
        }
        
        public override string SendReceiveData(string data, bool getReply = true)
        {
            return SendReceiveData(defaultEnkeyAddress, data, getReply);
        }
        
        public void SendData(int enkeyAddress, string data)
        {
            CheckCommandInReply(SendReceiveData(enkeyAddress, data));
        }
        
        /// <summary>
        /// Returns the raw reply without checking the status or polling, so callers of this
        /// overload must judge the reply themselves.
        /// </summary>
        public string SendReceiveData(int enkeyAddress, string data, bool getReply = true)
        {
            string commandFraming = BuildCommand(enkeyAddress, data);
            return base.SendReceiveData(commandFraming, getReply);
        }
        
        public string FullSerialNumber
        {
            get
            {
                // The devices request is sent as it is, not wrapped in a command envelope.
                return ParseFullSerialNumber(base.SendReceiveData(BuildDevicesInfoRequest()));
            }
        }
        
        public string SerialNumber
        {
            get
            {
                // Keeps only the last five digits of the full serial; for example, "AB123456"
                // gives "23456". If the serial does not end in five digits, the result is an empty
                // string.
                return Regex.Match(FullSerialNumber, @"\d{5}$").Value;
            }
        }
        
        private string ParseFullSerialNumber(string reply)
        {
            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                // A null resolver stops the parser from fetching external resources referenced by
                // the reply.
                xmlDocument.XmlResolver = null;
                xmlDocument.Load(new StringReader(reply));
                // A reply without a devices element makes SelectSingleNode return null, and the
                // resulting exception is wrapped below together with the reply text.
                string[] serialNumbers = xmlDocument.SelectSingleNode(@"//devices").InnerText.Split(';');
                return serialNumbers[0]; // Only one enkey per Evrovia
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Could not parse full serial number from enkey reply:\n{0}", reply), ex);
            }
        }
        
        private void CheckCommandInReply(string reply)
        {
            string status = string.Empty;
            int commandNr = 0;
            int enkeyAddress = 0;
            
            // Any parse failure is swallowed here, which leaves status empty, so the finally block
            // throws the "did not receive" error with the full reply.
            try
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;
                xmlDocument.Load(new StringReader(reply));
                
                status = xmlDocument.SelectSingleNode(@"//command").InnerText;
                // The request attribute has the form "ALDETIX_00003", so the part after '_' parses to
                // 3. This is the number that later status polls ask about.
                commandNr = int.Parse(xmlDocument.SelectSingleNode(@"//command").Attributes["request"].InnerText.Split('_')[1]);
                enkeyAddress = int.Parse(xmlDocument.SelectSingleNode(@"//command").Attributes["address"].InnerText);
            }
            catch {}
            finally
            {
                if (status != "0")
                {
                    throw new Exception(string.Format(Properties.Resources.EnkeyDidNotSuccessfullyReceiveAndOrParseCommand, reply));
                }
                else
                {
                    // Polling enkey command status
                    bool success = false;
                    string lastReply = string.Empty;
                    // Poll ids restart for each command, while the command counter keeps growing.
                    enkeyPollnr = START_ENKEY_POLLNR;
                    // The lambda writes into the captured locals on every attempt, so after the
                    // loop they hold the outcome of the last poll. The method's return value is
                    // ignored: a timeout leaves success false and leads to the exception below.
                    RetryUntilTaskCompletedOrTimeout(() => { return CommandIsCompleted(enkeyAddress, commandNr, out success, out lastReply); }, new TimeSpan(0, 0, 0, 0, defaultStatusPollingTimeOut));
                    if (!(success))
                    {
                        throw new Exception(string.Format(Properties.Resources.EnkeyDidNotSuccessfullyExecuteCommand, lastReply));
                    }
                }
            }
        }
        
        private bool RetryUntilTaskCompletedOrTimeout(Func<bool> task, TimeSpan timeSpan)
        {
            bool taskCompleted = false;
            
            // The condition is checked before each call, so a zero or negative span never calls
            // the task. Otherwise the task runs back to back with no pause until it returns true
            // or the deadline from the start time passes.
            for (DateTime timeOut = DateTime.Now; !taskCompleted && DateTime.Now < timeOut + timeSpan; taskCompleted = task())
            { }
            
            return taskCompleted;
        }
        
        /// <summary>
        /// Returning true ends polling, and success reports the outcome. "Still busy" or any
        /// unknown busy value keeps polling, while a missing busy node or any exception, network or
        /// parse, ends polling as a failure.
        /// </summary>
        private bool CommandIsCompleted(int enkeyAddress, int commandNr, out bool success, out string lastReply)
        {
            bool commandCompleted = false;
            success = false;
            lastReply = string.Empty;
            
            try
            {
                string commandInfoRequest = BuildCommandInfoRequest(enkeyAddress, commandNr);
                lastReply = base.SendReceiveData(commandInfoRequest);
                
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.XmlResolver = null;
                xmlDocument.Load(new StringReader(lastReply));
                XmlNode nodeBusy = xmlDocument.SelectSingleNode(@"//info/busy");
                
                if (nodeBusy != null)
                {
                    switch (nodeBusy.InnerText)
                    {
                        case "0":
                            // A fault text that bool.Parse rejects, such as "1", throws, and the
                            // catch below turns that into a completed failure.
                            success = !bool.Parse(xmlDocument.SelectSingleNode(@"//info/fault").InnerText);
                            commandCompleted = true;
                            break;
                        case "1":
                            success = false;
                            commandCompleted = false;
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    success = false;
                    commandCompleted = true;
                }
            }
            catch (Exception)
            {
                success = false;
                commandCompleted = true;
            }
            
            return commandCompleted;
        }
        
        private string BuildCommand(int enkeyAddress, string commandData)
        {
            StringBuilder stringBuilder = new StringBuilder();
            // The writers are disposed before ToString, which flushes all the output into the
            // StringBuilder.
            using (TextWriter stringWriter = new StringWriterWithEncoding(stringBuilder, Encoding.UTF8))
            using (XmlWriter xmlTextWriter = new XmlTextWriter(stringWriter))
            {
                xmlTextWriter.WriteStartDocument();
                
                xmlTextWriter.WriteStartElement(@"inkey");
                
                // Version
                xmlTextWriter.WriteStartElement(@"header");
                xmlTextWriter.WriteStartElement(@"version");
                xmlTextWriter.WriteString("0.1");
                xmlTextWriter.WriteEndElement();
                xmlTextWriter.WriteEndElement();
                
                // Command
                xmlTextWriter.WriteStartElement(@"body");
                xmlTextWriter.WriteStartElement(@"command");
                // Post-increment means the first command is sent as ALDETIX_00000. D5 sets a minimum
                // width, so numbers above 99999 produce longer ids that still parse.
                xmlTextWriter.WriteAttributeString(@"request", BuildRequestAttribute(enkeyCommandNr++));
                xmlTextWriter.WriteAttributeString(@"address", enkeyAddress.ToString());
                // WriteString escapes the command data, so markup in it is sent as text, unlike
                // BuildRequest, which inserts its body raw.
                xmlTextWriter.WriteString(commandData);
                xmlTextWriter.WriteEndElement();
                xmlTextWriter.WriteEndElement();
                
                // End inkey
                xmlTextWriter.WriteEndElement();
            }
            
            return stringBuilder.ToString();
        }
        
        private string BuildRequestAttribute(int enkeyCommandNr)
        {
            // For example, 42 gives "ALDETIX_00042".
            return @"ALDETIX_" + string.Format("{0:D5}", enkeyCommandNr);
        }
        
        private string BuildRequest(string bodyContent)
        {
            StringBuilder stringBuilder = new StringBuilder();
            using (TextWriter stringWriter = new StringWriterWithEncoding(stringBuilder, Encoding.UTF8))
            using (XmlWriter xmlTextWriter = new XmlTextWriter(stringWriter))
            {
                xmlTextWriter.WriteStartDocument();
                
                xmlTextWriter.WriteStartElement(@"inkey");
                
                // Version
                xmlTextWriter.WriteStartElement(@"header");
                xmlTextWriter.WriteStartElement(@"version");
                xmlTextWriter.WriteString("0.1");
                xmlTextWriter.WriteEndElement();
                xmlTextWriter.WriteEndElement();
                
                xmlTextWriter.WriteStartElement(@"body");
                // WriteRaw copies the body unescaped, so the element strings built below must
                // already be well-formed XML.
                xmlTextWriter.WriteRaw(bodyContent);
                xmlTextWriter.WriteEndElement();
                
                // End inkey
                xmlTextWriter.WriteEndElement();
            }
            
            return stringBuilder.ToString();
        }
        
        private string BuildDevicesInfoRequest()
        {
            return BuildRequest(DevicesInfoElement());
        }
        
        private string BuildCommandInfoRequest(int enkeyAddress, int forEnkeyCommandNr)
        {
            return BuildRequest(CommandInfoElement(enkeyAddress, forEnkeyCommandNr));
        }
        
        private string DevicesInfoElement()
        {
            // Fixed request with no per-call numbering. ParseFullSerialNumber keeps only the entry
            // before the first ';' of the reply.
            return @"<info request=""SN"" address=""99"" command=""devices%%""></info>";
        }
        
        /// <summary>
        /// The request id is built from the enkeyCommandNr field, not from the parameter, and the
        /// command attribute names the id of the command being polled.
        /// </summary>
        private string CommandInfoElement(int enkeyAddress, int forEnkeyCommandNr)
        {
            // The poll request id is the next command number followed by the poll number. For
            // example, command counter 4 and poll 2 give "ALDETIX_0000400002".
            return string.Format(@"<info address=""{0}"" request=""{1}"" command=""{2}"" ></info>", enkeyAddress,
                                 BuildRequestAttribute(enkeyCommandNr) + string.Format("{0:D5}", enkeyPollnr++), BuildRequestAttribute(forEnkeyCommandNr));
        }
    }
}
