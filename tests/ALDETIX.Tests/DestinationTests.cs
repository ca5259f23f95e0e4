/*
 * Creates each destination type from a typed GlobalVariable and checks what it delivers. Serial
 * destinations write over a socat pseudo-terminal pair, and the Enkey device, plain TCP peers and
 * the server source use loopback TCP. The API destination goes through a native command that logs
 * what it receives, and file destinations write to disk. Reads run on a helper thread with a
 * timeout, so a silent device fails a test instead of hanging it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Stubs.Devices;
using Sydevan.ALDETIX.Properties;
using Xunit;

namespace Sydevan.ALDETIX.Tests
{
    /// <summary>
    /// Destinations made from global variables as the program makes them, talking to the
    /// stand-ins for their devices.
    /// </summary>
    public class DestinationTests
    {
        /// <summary>
        /// The variable is always named OUT. The dictionary lets the value refer to other entries
        /// by name, such as PORT, and a new empty dictionary is used when none is given.
        /// </summary>
        static object Create(string type, string value, GlobalVariableDictionary G = null)
        {
            return new GlobalVariable("OUT", type, value).CreateInstance(G ?? new GlobalVariableDictionary(), null);
        }

        static string NewTempPath(string name)
        {
            // Each call makes a new, uniquely named folder, so paths never collide between tests.
            // The file itself is not created.
            return Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "aldetix-" + Guid.NewGuid().ToString("N"))).FullName, name);
        }

        /// <summary>
        /// Reads until length bytes have arrived or the stream ends. The background thread lets a
        /// stream that never delivers fail the assert after five seconds. Returns whatever arrived,
        /// decoded as ASCII.
        /// </summary>
        static string Read(Stream stream, int length)
        {
            var buffer = new byte[length];
            int offset = 0;
            var reading = new Thread(() =>
            {
                int count;
                while (offset < length && (count = stream.Read(buffer, offset, length - offset)) > 0)
                {
                    offset += count;
                }
            }) { IsBackground = true };
            reading.Start();
            Assert.True(reading.Join(5000), "nothing to read");
            return Encoding.ASCII.GetString(buffer, 0, offset);
        }

        /// <summary>
        /// A socat pseudo-terminal pair standing in for a serial cable: the program's port on one
        /// end, the device's on the other.
        /// </summary>
        sealed class SerialCable : IDisposable
        {
            readonly Process socat;
            /// <summary>
            /// Both paths are symbolic links that socat creates inside the same new folder.
            /// </summary>
            public readonly string ProgramEnd, DeviceEnd;

            public SerialCable()
            {
                ProgramEnd = NewTempPath("program");
                DeviceEnd = Path.Combine(Path.GetDirectoryName(ProgramEnd), "device");
                socat = Process.Start(new ProcessStartInfo("socat", string.Format("pty,raw,echo=0,link={0} pty,raw,echo=0,link={1}", ProgramEnd, DeviceEnd)) { UseShellExecute = false });
                // Polls at most 50 times at 100 ms and returns either way. If the links never
                // appear, opening DeviceEnd fails instead.
                for (int i = 0; i < 50 && !(File.Exists(ProgramEnd) && File.Exists(DeviceEnd)); i++)
                {
                    Thread.Sleep(100);
                }
            }

            public void Dispose()
            {
                // Killing socat closes both pseudo-terminals.
                socat.Kill();
            }
        }

        [Fact]
        public void EnkeyLightWritesPulseFrames()
        {
            using (var cable = new SerialCable())
            using (var device = new FileStream(cable.DeviceEnd, FileMode.Open, FileAccess.Read))
            {
                var G = new GlobalVariableDictionary();
                G["PORT"] = Create("SerialPort", cable.ProgramEnd + ";9600");
                // EnkeyLight finds its port under the name PORT in the dictionary, so the port
                // variable has to be stored first.
                var light = (EnkeyLight)Create("EnkeyLight", "PORT;3;5;12", G);
                try
                {
                    // Each send writes one 16-character frame whose content depends on the values
                    // given. No value, one value and three values are sent in turn, and each frame
                    // is read in full before the next send.
                    light.SendData("");
                    Assert.Equal("*04161220305042#", Read(device, 16));
                    light.SendData("7");
                    Assert.Equal("*04161220705046#", Read(device, 16));
                    light.SendData("10;20;99");
                    Assert.Equal("*04169920A0F088#", Read(device, 16));
                }
                finally
                {
                    // This runs inside both using blocks, so the port is released before the
                    // device stream closes and socat is killed, even when an assert fails.
                    light.Dispose();
                }
            }
        }

        [Fact]
        public void ComDestinationWritesItemsJoined()
        {
            using (var cable = new SerialCable())
            using (var device = new FileStream(cable.DeviceEnd, FileMode.Open, FileAccess.Read))
            {
                var G = new GlobalVariableDictionary();
                G["PORT"] = Create("SerialPort", cable.ProgramEnd);
                var destination = (ComDestination)Create("ComDestination", "PORT", G);
                try
                {
                    // No separator is added between items: "label;" + "42" + ";end" are the 12
                    // characters read back.
                    destination.SendMultiData("label;", 42, ";end");
                    Assert.Equal("label;42;end", Read(device, 12));
                }
                finally
                {
                    destination.Dispose();
                }
            }
        }

        [Fact]
        public void ApiDestinationCallsTheNativeCommandInOrder()
        {
            string log = NewTempPath("cowinoem.log");
            // This must be set before the destination is created. The native command records each
            // item it receives as one line of this file, and the variable stays set for the rest
            // of the process.
            Environment.SetEnvironmentVariable("COWINOEM_LOG", log);
            var destination = (IDataDestination)Create("APIDestination", null);

            destination.SendData("OPEN 1");
            destination.SendMultiData("PRINT", 2);

            // Unlike ComDestination, SendMultiData here hands over each item separately, so PRINT
            // and 2 arrive as separate lines in call order.
            Assert.Equal(new[] { "OPEN 1", "PRINT", "2" }, File.ReadAllLines(log));
        }

        [Fact]
        public void EnkeyDestinationSendsCommandsAndReadsTheSerialNumber()
        {
            var device = new EnkeyDevice(0, "EK-2026-0012345");
            // The value gives the host, the device's port and further settings. The 7 reappears as
            // the prefix of the command the device records.
            var destination = (EnkeyDestination)Create("EnkeyDestination", "127.0.0.1;" + device.Port + ";5000;500;7;5000");
            try
            {
                destination.SendData("LIGHT 1");
                Assert.Equal(new[] { "7:LIGHT 1" }, device.Commands);

                Assert.Equal("EK-2026-0012345", destination.FullSerialNumber);
                Assert.Equal("12345", destination.SerialNumber);

                device.AcceptCommands = false;
                // Once the device refuses commands, SendData throws a plain Exception whose
                // message starts with the resource text.
                var refused = Assert.Throws<Exception>(() => destination.SendData("LIGHT 2"));
                Assert.StartsWith(Resources.EnkeyDidNotSuccessfullyReceiveAndOrParseCommand, refused.Message);
            }
            finally
            {
                destination.Dispose();
            }
        }

        [Fact]
        public void TcpIpDestinationSendsAndReadsTheReply()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var destination = (TCPIPDestination)Create("TCPIPDestination", "127.0.0.1;" + ((IPEndPoint)listener.LocalEndpoint).Port + ";utf-8");
            string received = null;
            // Acts as the peer for one connection: it reads ping, answers pong, then reads the 15
            // bytes of the second message, collecting both in received.
            var peer = new Thread(() =>
            {
                var stream = listener.AcceptTcpClient().GetStream();
                received = Read(stream, 4);
                stream.Write(Encoding.UTF8.GetBytes("pong"), 0, 4);
                received += Read(stream, 15);
            }) { IsBackground = true };
            peer.Start();
            try
            {
                Assert.Equal("pong", destination.SendReceiveData("ping"));
                // SendData does not wait for a reply, and the peer sends none.
                destination.SendData("no reply wanted");
                // Joining the peer thread first means received is complete before it is compared.
                Assert.True(peer.Join(5000));
                Assert.Equal("pingno reply wanted", received);
            }
            finally
            {
                destination.Dispose();
                listener.Stop();
            }
        }

        [Fact]
        public void FileDestinationWritesByItsMode()
        {
            string path = NewTempPath("out.txt");
            File.WriteAllText(path, "old");

            ((IDataDestination)Create("FileDestination", path + ";Overwrite;utf-8")).SendData("new");
            Assert.Equal("new", File.ReadAllText(path));

            ((IDataDestination)Create("FileDestination", path + ";Append;utf-8")).SendMultiData("+", 1);
            Assert.Equal("new+1", File.ReadAllText(path));

            // Wait mode does not write while the file exists. The thread is still blocked after
            // 1.5 seconds with the file unchanged, and it writes "after" once the file is deleted.
            var waiting = new Thread(() => ((IDataDestination)Create("FileDestination", path + ";Wait;utf-8")).SendData("after")) { IsBackground = true };
            waiting.Start();
            Assert.False(waiting.Join(1500));
            Assert.Equal("new+1", File.ReadAllText(path));
            File.Delete(path);
            Assert.True(waiting.Join(5000));
            Assert.Equal("after", File.ReadAllText(path));
        }
    }

    public class TcpIpServerSourceTests
    {
        static void WaitFor(Func<bool> condition)
        {
            // Polls up to 50 times at 100 ms, then asserts once more, so a condition that never
            // holds fails after about five seconds.
            for (int i = 0; i < 50 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        /// <summary>
        /// Binds port 0 to learn a free port and releases it at once, so the server can bind that
        /// port itself.
        /// </summary>
        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Connects once the server's listener thread is listening.
        /// </summary>
        static TcpClient Connect(int port)
        {
            // Connect is retried because Start returns before the listener thread may be
            // listening. After 50 failures the filter no longer catches, and the SocketException
            // reaches the test.
            for (int i = 0; ; i++)
            {
                var client = new TcpClient();
                try
                {
                    client.Connect(IPAddress.Loopback, port);
                    return client;
                }
                catch (SocketException) when (i < 50)
                {
                    client.Close();
                    Thread.Sleep(100);
                }
            }
        }

        [Fact]
        public void ClientsGetTheirOwnDataHandlersUpToTheLimit()
        {
            int port = FreePort();
            var G = new GlobalVariableDictionary();
            G["REG_ALL"] = "(?<data>.+[\\r\\n]+)";
            var rule = TestFunctions.CompileRule(G, @"G[""REG_ALL""]", @"S.Destination.SendData(R[""data""].ToString())");
            // The 1 allows a single client, as the refused second connection below shows.
            var server = new TCPIPServerSource(port, 1, "utf-8", "SERVER");
            // The template is added before Start, so the accepted client gets a handler made from
            // it.
            server.DataHandlerTemplates.Add(new DataHandlerTemplate(G, new List<DataHandlerRuleTemplate> { rule }, 1000, "Echo", 10));
            server.Start();
            using (var client = Connect(port))
            {
                try
                {
                    // The handler appears only after the server has accepted the connection, not
                    // when Connect returns, so the test waits for it.
                    WaitFor(() => server.DataHandlers.Count == 1);
                    var clientSource = server.TCPIPClientSources.Single();
                    // The handler's source is the client source itself, and that source's
                    // destination writes to the same client's socket.
                    Assert.Same(clientSource, server.DataHandlers.Single().Source);
                    Assert.Equal("Echo", server.DataHandlers.Single().DataHandlerTemplate.Name);

                    clientSource.Destination.SendData("welcome");
                    var stream = client.GetStream();
                    var buffer = new byte[7];
                    Assert.Equal(7, stream.Read(buffer, 0, 7));
                    Assert.Equal("welcome", Encoding.UTF8.GetString(buffer));

                    using (var refused = Connect(port))
                    {
                        // The second client connects, but the server closes the connection, so
                        // Read returns 0. The timeout turns a connection left open into a failure
                        // instead of a hang.
                        refused.ReceiveTimeout = 5000;
                        Assert.Equal(0, refused.GetStream().Read(buffer, 0, 1));
                    }
                }
                finally
                {
                    server.Stop();
                }
                // Stopping the server also closes the first client's connection and drops its
                // handler.
                client.ReceiveTimeout = 5000;
                Assert.Equal(0, client.GetStream().Read(new byte[1], 0, 1));
                WaitFor(() => server.DataHandlers.Count == 0);
            }
        }
    }
}
