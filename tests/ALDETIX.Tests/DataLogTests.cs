/*
 * Checks the file names and contents of data logs. A log file's name is built from a handler's
 * source name, its template name and the day, and that day can be parsed back out of the name. A
 * list of DataHandling records is written as XML, then read back, extended, sorted by time stamp
 * and rewritten. The second read must still hold the windows, match events, action output and
 * action errors.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Xunit;

namespace Sydevan.ALDETIX.Tests
{
    /// <summary>
    /// Data log files as FileDataLogger writes them and the Logging tab finds and reads them.
    /// </summary>
    public class DataLogTests
    {
        /// <summary>
        /// Only the source name and the template name matter to these tests. The template has no
        /// rules.
        /// </summary>
        static DataHandler CreateDataHandler(string sourceName, string templateName)
        {
            var source = new FileSource(Path.GetTempPath(), "*.none", 60, false, 1, "utf-8", sourceName);
            var template = new DataHandlerTemplate(new GlobalVariableDictionary(), new List<DataHandlerRuleTemplate>(), 1000, templateName, 100);
            return template.CreateInstance(source, null);
        }

        [Fact]
        public void LogFileNameCarriesSourceHandlerAndDate()
        {
            var dataHandler = CreateDataHandler("SCANNER_I", "ShowData");

            // The time of day is dropped, so 17:05 still gives a name that carries only the day.
            string fileName = FileDataLogger.GenerateDataLoggerFileName(dataHandler, new DateTime(2026, 12, 13, 17, 5, 0));

            Assert.Equal("SCANNER_I_ShowData 2026-12-13.log", fileName);
            Assert.Equal(new DateTime(2026, 12, 13), FileDataLogger.ParseFileNameDate(fileName));
            // A month of 13 and a name with no date part both give null rather than an exception.
            Assert.Null(FileDataLogger.ParseFileNameDate("SCANNER_I_ShowData 2026-13-01.log"));
            Assert.Null(FileDataLogger.ParseFileNameDate("SCANNER_I_ShowData.log"));
            // The slash in the source name becomes an underscore in the file name.
            Assert.Equal("a_b_ShowData 2026-12-13.log", FileDataLogger.GenerateDataLoggerFileName(CreateDataHandler("a/b", "ShowData"), new DateTime(2026, 12, 13)));
        }

        [Fact]
        public void DataHandlingsWithMatchesAreWrittenAndReadBack()
        {
            string file = Path.Combine(Path.GetTempPath(), "aldetix-log-" + Guid.NewGuid().ToString("N") + " 2026-12-13.log");
            var match = new DataHandlerRuleMatch("ShowData", @"G[""REG_ALL""]", new DataWindow(3, "def\n"));
            match.LogActionOutput("PRINTER", "def");
            match.ActionError = "failed";
            var first = new DataHandling(new DateTime(2026, 12, 13, 10, 0, 0), new DataWindow(3, "def\n"), new DataWindow(0, "abc"), new DataWindow(7, ""), new Collection<DataHandlerRuleMatch> { match });
            var second = new DataHandling(new DateTime(2026, 12, 13, 9, 0, 0), new DataWindow(0, "abc"), new DataWindow(0, ""), new DataWindow(0, "abc"), new Collection<DataHandlerRuleMatch>());

            XMLSerialisation.ToXMLFile(new List<DataHandling> { first }, "DataHandlings", file);
            // The file is read, the second record appended, the list sorted by TimeStamp and the
            // file rewritten. The later-stamped first record therefore ends up at index 1, after
            // the earlier second one.
            XMLSerialisation.ToXMLFile(XMLSerialisation.FromXMLFile<DataHandling>(file, "DataHandlings").Concat(new[] { second }).OrderBy(dh => dh.TimeStamp).ToList(), "DataHandlings", file);
            var read = XMLSerialisation.FromXMLFile<DataHandling>(file, "DataHandlings", null);

            // ToString shows the second constructor window as (start)[data](end), with an
            // inclusive end: start 3 plus four characters gives 6.
            Assert.Equal(new[] { "(0)[abc](2)", "(3)[def\n](6)" }, read.Select(dh => dh.ToString()));
            var readMatch = read[1].MatchEvents.Single();
            Assert.Equal("(3)[def\n](6)", readMatch.MatchWindow.ToString());
            Assert.Equal("PRINTER: def", readMatch.TotalActionOutput);
            Assert.True(read[1].HasActionError);
            Assert.Equal("abc", read[1].BufferWindowBefore.Data);
            Assert.False(read[0].HasMatchEvents);
        }
    }
}
