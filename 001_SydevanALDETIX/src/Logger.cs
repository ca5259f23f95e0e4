/*
 * Holds archiving settings and creates a FileDataLogger with them for a given DataHandler.
 */
using System.Xml.Serialization;

namespace Sydevan.ALDETIX
{
    public class Logger
    {
        /// <summary>
        /// Hours between archive timer ticks, passed to FileDataLogger as deltaTimeHours.
        /// </summary>
        int archiveTimerHours;
        int maxNum;
        int retentionHours;
        string loggingPath;

        public Logger(int maxNum, int retentionHours, int archiveTimerHours, string loggingPath)
        {
            this.retentionHours = retentionHours;
            this.maxNum = maxNum;
            this.archiveTimerHours = archiveTimerHours;
            this.loggingPath = loggingPath;
        }
        
        public int ArchiveTimerHours
        {
            get { return this.archiveTimerHours; }
            set { this.archiveTimerHours = value; }
        }


        public int MaxNum
        {
            get { return this.maxNum; }
            set { this.maxNum = value; }
        }


        public int RetentionHours
        {
            get { return this.retentionHours; }
            set { this.retentionHours = value; }
        }

        public string LoggingPath
        {
            get { return this.loggingPath; }
            set { this.loggingPath = value; }
        }

        public FileDataLogger Create(DataHandler dataHandler)
        {
            // The settings are read at call time, so later changes affect only loggers created
            // afterwards. ArchiveTimerHours goes to the deltaTimeHours parameter and must be
            // positive.
            return new FileDataLogger(dataHandler, MaxNum, RetentionHours, ArchiveTimerHours, LoggingPath);
        }
    }
}
