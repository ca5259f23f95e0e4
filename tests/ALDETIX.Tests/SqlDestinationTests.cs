/*
 * Makes one single-value and one multi-value SQLDestination call against a TDS server that logs
 * each request. Checks the logged command text, parameter declarations and values.
 */
using System;
using System.IO;
using Stubs.Devices;
using Xunit;

namespace Sydevan.ALDETIX.Tests
{
    public class SqlDestinationTests
    {
        [Fact]
        public void CommandIsSentUnchangedWithTheDataAsParameters()
        {
            string log = Path.Combine(Path.GetTempPath(), "aldetix-tds-" + Guid.NewGuid().ToString("N") + ".log");
            var server = new TdsServer(0, log);
            var G = new GlobalVariableDictionary();
            G["ORDERS_DB"] = new GlobalVariable("ORDERS_DB", "String", "Data Source=127.0.0.1," + server.Port + ";Initial Catalog=Orders;User ID=aldetix;Password=secret;Pooling=false").CreateInstance(G, null);
            // The value names the connection-string variable, then gives the command. One item
            // maps to @data, and two items map to @data1 and @data2.
            var destination = (IDataDestination)new GlobalVariable("ORDERS", "SQLDestination", "ORDERS_DB;INSERT INTO Scans (Code, Count) VALUES (@data1, @data2)").CreateInstance(G, null);
            var single = (IDataDestination)new GlobalVariable("CODES", "SQLDestination", "ORDERS_DB;INSERT INTO Codes (Code) VALUES (@data)").CreateInstance(G, null);

            single.SendData("4711");
            destination.SendMultiData("A-1", 3);

            // Parameter types follow the values: the string 4711 becomes nvarchar(4), its length,
            // and the integer 3 becomes int.
            Assert.Equal(new[] {
                "RPC #10", "INSERT INTO Codes (Code) VALUES (@data)", "@data nvarchar(4)", "@data=4711",
                "RPC #10", "INSERT INTO Scans (Code, Count) VALUES (@data1, @data2)", "@data1 nvarchar(3),@data2 int", "@data1=A-1", "@data2=3" }, File.ReadAllLines(log));
        }
    }
}
