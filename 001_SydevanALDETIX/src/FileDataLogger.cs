/*
 * Logs DataHandling entries in memory and moves them to per-day XML files once they are too old or
 * too many. Each LogData and each timer tick selects entries past the retention time plus any
 * beyond the allowed count. It groups them by the calendar day of their time stamp and merges each
 * group into a file named after the handler's source, template and that day. Entries leave memory
 * only after their file was written, and Dispose stops the timer and archives everything left.
 */
using System;
using System.Text.RegularExpressions;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Timers;

namespace Sydevan.ALDETIX
{
    public class FileDataLogger : DataLogger, IDisposable
    {
        readonly string loggingPath;
        DataHandler dataHandler;
        int maxNumDataHandlings;
        int retentionHours;
        int deltaTimeHours;
        Timer archiveTimer;
        const string dateFormat = "yyyy-MM-dd";
        const string dateFormatRegEx = @"19|20)\d\d[- /.](0[1-9]|1[012])[- /.](0[1-9]|[12][0-9]|3[01])";
       

        public FileDataLogger(DataHandler dataHandler, int maxNumDataHandlings, int retentionHours, int deltaTimeHours, string loggingPath)
        {
            this.loggingPath = loggingPath;
            this.retentionHours = retentionHours;
            this.maxNumDataHandlings = maxNumDataHandlings;
            this.dataHandler = dataHandler;
            this.deltaTimeHours = deltaTimeHours;

            // Fires every deltaTimeHours hours on a thread-pool thread. System.Timers.Timer
            // rejects an interval that is not positive, so deltaTimeHours must be at least 1.
            archiveTimer = new Timer(new TimeSpan(deltaTimeHours, 0, 0).TotalMilliseconds);
            archiveTimer.Elapsed += TimerElapsed;
            archiveTimer.Start();
        }

        public override void LogData(object dataHandler, DataHandling dataHandling)
        {
            base.LogData(dataHandler, dataHandling);
            PerformArchivation(DataHandlingsToArchive);
        }

        public IEnumerable<DataHandling> DataHandlingsToArchive
        {
            get
            {
                IEnumerable<DataHandling> toArchive = this.dataHandlings.Where(IsBeyondRetentionTime);
                // The entries not yet expired are reversed and the last maxNumDataHandlings are
                // skipped, so everything before them is surplus. For example, with ten fresh
                // entries and a limit of four, the six earliest in collection order are archived.
                // The query is lazy and is re-evaluated each time it is enumerated.
                IEnumerable<DataHandling> surplus = this.dataHandlings.Except(toArchive).Reverse().Skip(maxNumDataHandlings);
                return toArchive.Union(surplus);
            }
        }

        public void PerformArchivation()
        {
            PerformArchivation(this.DataHandlings);
        }

        void PerformArchivation(IEnumerable<DataHandling> toArchive)
        {
            if (toArchive.Count() > 0)
            {
                // Grouping by TimeStamp.Date gives each calendar day its own file.
                var groupedByDate = toArchive.GroupBy(dh => dh.TimeStamp.Date);
                foreach (var group in groupedByDate)
                {
                    string archiveFileName = FileDataLogger.GenerateDataLoggerFileName(dataHandler, group.Key);
                    string archiveFilePath = Path.Combine(loggingPath, archiveFileName);
                    if (TryWriteToFile(group, archiveFilePath))
                    {
                        // Entries are removed only after a successful write; a failed group stays
                        // in memory and is tried again on the next archiving pass.
                        group.ToList().ForEach(dh => this.dataHandlings.Remove(dh));
                    }
                }
            }
        }

        bool TryWriteToFile(IEnumerable<DataHandling> toArchive, string filePath)
        {
            try
            {
                IEnumerable<DataHandling> toXml = toArchive;
				if (File.Exists(filePath)) {
                    // An existing day file is read back and merged so that earlier archived
                    // entries are kept, and Union drops entries equal to ones already read. The
                    // whole file is then rewritten, sorted by time stamp.
                    toXml = toXml.Union(XMLSerialisation.FromXMLFile<DataHandling>(filePath, "DataHandlings", null));
				}
                XMLSerialisation.ToXMLFile(toXml.OrderBy(dh => dh.TimeStamp).ToList(), "DataHandlings", filePath);
            }
            catch (Exception) { return false; }
            return true;
        }

        public static string GenerateDataLoggerFileName(DataHandler dataHandler, DateTime date)
        {
            // Produces source_template yyyy-MM-dd.log, with invalid file name characters replaced
            // by underscores.
            string fileName = String.Format("{0} {1}.log", GenerateDataLoggerFileNameBase(dataHandler), date.ToString(dateFormat));
            return ToValidFileName(fileName);
        }

        public static DateTime? ParseFileNameDate(string fileName)
        {
            // The date group must be a year starting with 19 or 20, then month and day, separated
            // by dash, space, slash or dot, directly before .log at the end of the name.
            // TryParseExact then accepts only the dash form; anything else yields null.
            string dateString = Regex.Match(fileName, "(?<date>(" + dateFormatRegEx + @")\.log$").Groups["date"].Value;
            DateTime date;
            if (DateTime.TryParseExact(dateString, dateFormat, null, DateTimeStyles.None, out date))
            {
                return date;
            }
            return null;
        }

        bool CanBeArchived(DataHandling dataHandling)
        {
            return IsBeyondRetentionTime(dataHandling);
        }

        bool IsBeyondRetentionTime(DataHandling dataHandling)
        {
            // Uses local time: with retentionHours 24, an entry stamped 25 hours ago is beyond
            // retention.
            return dataHandling.TimeStamp.AddHours(retentionHours) < DateTime.Now;
        }

        static public string ToValidFileName(string fileName)
        {
            string legalFileName = fileName;
            foreach (var character in Path.GetInvalidFileNameChars())
            {
                legalFileName = legalFileName.Replace(character, '_');
            }
            return legalFileName;
        }

        public static string GenerateDataLoggerFileNameBase(DataHandler dataHandler)
        {
            return String.Format("{0}_{1}", dataHandler.Source.Name, dataHandler.DataHandlerTemplate.Name);
        }

        private void TimerElapsed(object source, ElapsedEventArgs e)
        {
            PerformArchivation(DataHandlingsToArchive);
        }

        public void Dispose()
        {
            archiveTimer.Dispose();
            // Archives every remaining entry regardless of age or count.
            PerformArchivation();
        }
    }
}
