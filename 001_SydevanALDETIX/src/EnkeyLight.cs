using System;
using System.Text;
using System.IO.Ports;

namespace Sydevan.ALDETIX
{
    public class EnkeyLight : ComDestination
    {
        private const string DELIM_START = "*";
        private const string DELIM_STOP = "#";

        private const string OPCODE_PULSE = "04";
        private const string OPCODE_INFO = "08";

        private const string OPT_PULSE = "2";
        private const string STATUS_0 = "0";
        private const string STATUS_1 = "1";

        public int channel { get; set; }
        public int duration { get; set; }
        public int cardaddress { get; set; }

        /// <summary>
        /// SendData can be:
        /// - nothing: this results in a pulse action with the default parameters
        /// - "{channel}": this results in a pulse on the specified {channel} and the other parameters set to their default values
        /// - "{channel};{duration}": this results in a pulse with the specified {channel} and {duration}
        /// - "{channel};{duration};{cardaddress}": this results in a pulse with the specified {channel} and the specified {duration} and cardaddress {cardaddress}
        /// </summary>
        /// <param name="Com"></param>
        /// <param name="channel"></param>
        /// <param name="duration">pulse duration in seconds</param>
        /// <param name="cardaddress"></param>
        public EnkeyLight(SerialPort Com, string Name, string channel, string duration, string cardaddress) : base(Com, Name)
        {
            // Empty or null settings fall back to channel 0, duration 0 and card address 99; any
            // other text must parse as an int or the constructor throws.
            this.channel = string.IsNullOrEmpty(channel) ? 0 : int.Parse(channel);
            this.duration = string.IsNullOrEmpty(duration) ? 0 : int.Parse(duration);
            this.cardaddress = string.IsNullOrEmpty(cardaddress) ? 99 : int.Parse(cardaddress);
        }

        public override void SendData(string data)
        {
            base.SendData(BuildPulseCmd(data));
        }

        /// <summary>
        /// Retreives the integer value of the strarr at index position
        /// Otherwise the default value will be returned
        /// </summary>
        /// <param name="strarr"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static int IntValue(string[] strarr, int index, int defaultvalue)
        {
            if(strarr.Length > index)
            {
                string s = strarr[index];
                if (!string.IsNullOrEmpty(s))
                {
                    return int.Parse(s);
                }
            }
            return defaultvalue;
        }

        public static string Int02(int getal)
        {
            return getal.ToString("D2");
        }
        
        public static string Hex02(int getal)
        {
            return getal.ToString("X2");
        }
        
        /// <summary>
        /// This method converts {channel};{duration};{cardaddress} into a proper command to send to the 
        /// Enkey-light object causing a pulse.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private string BuildPulseCmd(string data)
        {
            int c = channel;
            int d = duration;
            int ca = cardaddress;

            if (!string.IsNullOrEmpty(data))
            {
                string[] strarr = StringUtilities.Split(data, ";");

                // Missing or empty fields keep the value configured in the constructor; a
                // non-numeric field makes int.Parse throw.
                c = IntValue(strarr, 0, c);
                d = IntValue(strarr, 1, d);
                ca = IntValue(strarr, 2, ca);
            }

            // Durations above 15 are clamped to 15 so the value fits one hex digit; the appended
            // "0" makes it two characters, e.g. 12 becomes "C0".
            if (d > 15) d = 15;

            string szDuration = d.ToString("X1") + "0";

            // Payload is the pulse option, the channel as two upper-case hex digits, a "0" and the
            // duration field; channel 3 with duration 5 gives "2030" + "50" = "203050".
            string szData = OPT_PULSE + Hex02(c) + "0" + szDuration;

            // The card address is sent as two decimal digits, not hex, so 99 stays "99".
            return ConstructCmd(OPCODE_PULSE, szData, Int02(ca));
        }

        private int ComputeCmdLengthAsInt(string szData)
        {
            // The length field counts the payload plus 10 fixed characters; a six-character
            // payload gives 16.
            return szData.Length + 10; // *(1)+aantaltekens(2)+adres(2)+Pulslengte(1)+OptieByte(1)+Kanaal(1)+#(1)+CRC(1)
        }

        private string ComputeCmdLengthAsString(string szData)
        {
            string szLength = ComputeCmdLengthAsInt(szData).ToString();
            // Pads to two digits only; a length of 100 or more would give three characters and
            // shift the frame.
            return szLength.PadLeft(2, '0');
        }

        /// <summary>
        /// Compute the checksum as described in the protocol of EnkeyLight.
        /// </summary>
        /// <param name="szData"></param>
        /// <returns></returns>
        private int ComputeCmdChecksumAsInt(string szData)
        {
            byte[] ba = Encoding.ASCII.GetBytes(szData);

            int nTotal = 0;

            foreach (byte b in ba) nTotal += b;

            // The checksum is the byte sum modulo 100, so it always fits two decimal digits after
            // padding.
            return nTotal % 100;
        }

        private string ComputeCmdChecksumAsString(string szData)
        {
            string szChecksum = ComputeCmdChecksumAsInt(szData).ToString();
            return szChecksum.PadLeft(2, '0');
        }

        private string ConstructCmd(string szOpcode, string szData, string szCardAddress)
        {
            string cmd = DELIM_START + szOpcode + ComputeCmdLengthAsString(szData) + szCardAddress + szData;
            // The checksum covers everything from the start delimiter through the payload, so it
            // must be computed before the stop delimiter is appended.
            cmd += ComputeCmdChecksumAsString(cmd) + DELIM_STOP;
            return cmd;
        }      
    }
}
