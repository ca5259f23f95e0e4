// STAND-IN for an Enkey device, which can't be had here. It listens on 127.0.0.1 and answers inkey
// XML requests the way EnkeyDestination reads them: a command is accepted (status 0, echoing its
// request and address) or refused (status 1) and its status poll answers not busy, without fault;
// the devices request answers the device's serial number.
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Xml;

namespace Stubs.Devices
{
    public class EnkeyDevice : LoopbackServer
    {
        private const string EndTag = "</inkey>";

        public EnkeyDevice(int port, string serialNumber) : base(port)
        {
            SerialNumber = serialNumber;
            AcceptCommands = true;
            Commands = new List<string>();
        }

        public string SerialNumber { get; private set; }

        /// <summary>
        /// When false, every command is refused.
        /// </summary>
        public bool AcceptCommands { get; set; }

        /// <summary>
        /// "address:text" of every command received, in order.
        /// </summary>
        public List<string> Commands { get; private set; }

        protected override void Serve(NetworkStream stream)
        {
            var received = new StringBuilder();
            var buffer = new byte[4096];
            int count;
            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                received.Append(Encoding.UTF8.GetString(buffer, 0, count));
                int end;
                while ((end = received.ToString().IndexOf(EndTag)) >= 0)
                {
                    string request = received.ToString(0, end + EndTag.Length);
                    received.Remove(0, end + EndTag.Length);
                    byte[] reply = Encoding.UTF8.GetBytes(Answer(request));
                    stream.Write(reply, 0, reply.Length);
                }
            }
        }

        private string Answer(string request)
        {
            var document = new XmlDocument { XmlResolver = null };
            document.LoadXml(request.Substring(request.IndexOf('<')));
            XmlElement command = (XmlElement)document.SelectSingleNode("//body/command");
            if (command != null)
            {
                lock (Commands)
                {
                    Commands.Add(command.GetAttribute("address") + ":" + command.InnerText);
                }
                return Reply(string.Format("<command request=\"{0}\" address=\"{1}\">{2}</command>",
                    command.GetAttribute("request"), command.GetAttribute("address"), AcceptCommands ? 0 : 1));
            }
            XmlElement info = (XmlElement)document.SelectSingleNode("//body/info");
            if (info.GetAttribute("command") == "devices%%")
            {
                return Reply("<devices>" + SerialNumber + "</devices>");
            }
            return Reply(string.Format("<info address=\"{0}\" request=\"{1}\"><busy>0</busy><fault>false</fault></info>",
                info.GetAttribute("address"), info.GetAttribute("request")));
        }

        private static string Reply(string body)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><inkey><header><version>0.1</version></header><body>" + body + "</body></inkey>";
        }
    }
}
