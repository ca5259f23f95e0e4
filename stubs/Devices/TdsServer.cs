// STAND-IN for Microsoft SQL Server, which can't be had here. A TCP server on 127.0.0.1 that speaks
// just enough TDS 7.4 for System.Data.SqlClient: PRELOGIN without encryption, LOGIN7 (LOGINACK,
// DONE), and DONE for every SQL batch and RPC, so a query has an empty result. It appends what it
// received to a log file: "BATCH text" for a batch, "RPC name" (or "RPC #id") for an RPC followed
// by one line per parameter, "@name=value", or the value alone for an unnamed one: sp_executesql's
// statement text and parameter declarations.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Stubs.Devices
{
    public class TdsServer : LoopbackServer
    {
        private const byte PreLogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, Rpc = 0x03, TabularResult = 0x04;
        private readonly string logPath;
        private readonly object logLock = new object();

        public TdsServer(int port, string logPath) : base(port)
        {
            this.logPath = logPath;
        }

        protected override void Serve(NetworkStream stream)
        {
            byte type;
            byte[] message;
            while (ReadMessage(stream, out type, out message))
            {
                // Message types other than these four are read and get no reply, whereas SQL
                // Server answers, for example, an attention message with a DONE acknowledging it.
                switch (type)
                {
                    case PreLogin:
                        Send(stream, PreLoginResponse());
                        break;
                    case Login7:
                        // Any LOGIN7 gets a LOGINACK whatever user name and password it carries,
                        // unlike SQL Server, which checks them and can refuse the login.
                        Send(stream, LoginResponse());
                        break;
                    case SqlBatch:
                        Log("BATCH " + Encoding.Unicode.GetString(message, HeadersLength(message), message.Length - HeadersLength(message)));
                        Send(stream, Done());
                        break;
                    case Rpc:
                        Log(ReadRpc(message));
                        Send(stream, Done());
                        break;
                }
            }
        }

        /// <summary>
        /// Reads the packets of one message up to the one marked end of message.
        /// </summary>
        private static bool ReadMessage(Stream stream, out byte type, out byte[] message)
        {
            var body = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadExactly(stream, header))
                {
                    message = null;
                    return false;
                }
                type = header[0];
                byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadExactly(stream, data))
                {
                    message = null;
                    return false;
                }
                body.Write(data, 0, data.Length);
            }
            while ((header[1] & 0x01) == 0);
            message = body.ToArray();
            return true;
        }

        private static bool ReadExactly(Stream stream, byte[] buffer)
        {
            int offset = 0;
            while (offset < buffer.Length)
            {
                int count = stream.Read(buffer, offset, buffer.Length - offset);
                if (count == 0)
                {
                    return false;
                }
                offset += count;
            }
            return true;
        }

        private static void Send(Stream stream, byte[] data)
        {
            byte[] packet = new byte[data.Length + 8];
            packet[0] = TabularResult;
            packet[1] = 0x01;
            packet[2] = (byte)(packet.Length >> 8);
            packet[3] = (byte)packet.Length;
            packet[6] = 1;
            Buffer.BlockCopy(data, 0, packet, 8, data.Length);
            stream.Write(packet, 0, packet.Length);
        }

        private static byte[] PreLoginResponse()
        {
            // Options VERSION, ENCRYPTION (not supported), INSTOPT and MARS, then their data.
            return new byte[] {
                0x00, 0x00, 0x15, 0x00, 0x06,
                0x01, 0x00, 0x1B, 0x00, 0x01,
                0x02, 0x00, 0x1C, 0x00, 0x01,
                0x04, 0x00, 0x1D, 0x00, 0x01,
                0xFF,
                0x0C, 0x00, 0x00, 0x00, 0x00, 0x00,
                0x02,
                0x00,
                0x00 };
        }

        private static byte[] LoginResponse()
        {
            var response = new MemoryStream();
            // ENVCHANGE: the default collation, which SqlClient sends with string parameters.
            response.Write(new byte[] { 0xE3, 0x08, 0x00, 0x07, 0x05, 0x09, 0x04, 0xD0, 0x00, 0x34, 0x00 }, 0, 11);
            byte[] name = Encoding.Unicode.GetBytes("Stub");
            var loginAck = new MemoryStream();
            loginAck.WriteByte(0x01);
            loginAck.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }, 0, 4);
            loginAck.WriteByte((byte)(name.Length / 2));
            loginAck.Write(name, 0, name.Length);
            loginAck.Write(new byte[] { 0x0C, 0x00, 0x00, 0x00 }, 0, 4);
            response.WriteByte(0xAD);
            response.WriteByte((byte)loginAck.Length);
            response.WriteByte((byte)(loginAck.Length >> 8));
            loginAck.WriteTo(response);
            byte[] done = Done();
            response.Write(done, 0, done.Length);
            return response.ToArray();
        }

        private static byte[] Done()
        {
            return new byte[] { 0xFD, 0x00, 0x00, 0x00, 0x00, 0, 0, 0, 0, 0, 0, 0, 0 };
        }

        /// <summary>
        /// Length of the ALL_HEADERS block that starts batches and RPCs.
        /// </summary>
        private static int HeadersLength(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        private static string ReadRpc(byte[] message)
        {
            var reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            reader.ReadBytes(HeadersLength(message));
            var log = new StringBuilder("RPC ");
            int nameLength = reader.ReadUInt16();
            log.Append(nameLength == 0xFFFF ? "#" + reader.ReadUInt16() : Encoding.Unicode.GetString(reader.ReadBytes(nameLength * 2)));
            reader.ReadUInt16();
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                string name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                reader.ReadByte();
                // sp_executesql passes the statement text and the parameter declarations unnamed.
                log.Append(Environment.NewLine).Append(name.Length == 0 ? string.Empty : name + "=").Append(ReadValue(reader));
            }
            return log.ToString();
        }

        /// <summary>
        /// Reads TYPE_INFO and the value of the parameter types SqlClient sends for strings,
        /// integers, floating point numbers and booleans.
        /// </summary>
        private static string ReadValue(BinaryReader reader)
        {
            byte type = reader.ReadByte();
            switch (type)
            {
                case 0x26: // INTN
                case 0x68: // BITN
                    reader.ReadByte();
                    byte length = reader.ReadByte();
                    switch (length)
                    {
                        case 0: return "NULL";
                        case 1: return reader.ReadByte().ToString();
                        case 2: return reader.ReadInt16().ToString();
                        case 4: return reader.ReadInt32().ToString();
                        default: return reader.ReadInt64().ToString();
                    }
                case 0x6D: // FLTN
                    reader.ReadByte();
                    length = reader.ReadByte();
                    return length == 0 ? "NULL" : length == 4 ? reader.ReadSingle().ToString(System.Globalization.CultureInfo.InvariantCulture) : reader.ReadDouble().ToString(System.Globalization.CultureInfo.InvariantCulture);
                case 0xE7: // NVARCHAR
                case 0xEF: // NCHAR
                case 0xA7: // VARCHAR
                case 0xAF: // CHAR
                    ushort maxLength = reader.ReadUInt16();
                    reader.ReadBytes(5);
                    byte[] text = maxLength == 0xFFFF ? ReadPartLengthPrefixed(reader) : ReadLengthPrefixed(reader);
                    if (text == null)
                    {
                        return "NULL";
                    }
                    return (type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.GetEncoding(1252)).GetString(text);
                default:
                    // Parameter types outside this list throw, which ends the connection's thread,
                    // whereas SQL Server accepts every TDS data type, such as dates, decimals and
                    // binary.
                    throw new NotSupportedException("TDS type 0x" + type.ToString("X2"));
            }
        }

        private static byte[] ReadLengthPrefixed(BinaryReader reader)
        {
            ushort length = reader.ReadUInt16();
            return length == 0xFFFF ? null : reader.ReadBytes(length);
        }

        private static byte[] ReadPartLengthPrefixed(BinaryReader reader)
        {
            if (reader.ReadUInt64() == ulong.MaxValue)
            {
                return null;
            }
            var value = new MemoryStream();
            int chunk;
            while ((chunk = reader.ReadInt32()) > 0)
            {
                value.Write(reader.ReadBytes(chunk), 0, chunk);
            }
            return value.ToArray();
        }

        private void Log(string text)
        {
            lock (logLock)
            {
                File.AppendAllText(logPath, text + Environment.NewLine);
            }
        }
    }
}
