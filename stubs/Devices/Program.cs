// Starts one of the stand-ins on 127.0.0.1 until Enter is pressed:
//   Devices.exe tds PORT LOGFILE      SQL Server stand-in, logging what it receives to LOGFILE
//   Devices.exe enkey PORT SERIAL     Enkey device stand-in with that serial number
// Port 0 takes a free port; the port taken is printed.
using System;

namespace Stubs.Devices
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3 || (args[0] != "tds" && args[0] != "enkey"))
            {
                Console.Error.WriteLine("usage: Devices.exe tds PORT LOGFILE | enkey PORT SERIAL");
                return 2;
            }
            int port = args[0] == "tds" ? new TdsServer(int.Parse(args[1]), args[2]).Port : new EnkeyDevice(int.Parse(args[1]), args[2]).Port;
            Console.WriteLine(port);
            Console.ReadLine();
            return 0;
        }
    }
}
