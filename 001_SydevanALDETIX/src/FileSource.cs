/*
 * Polls a folder on a timer and passes matching files on through DataReceived, either as a path,
 * as the whole text or line by line, according to the process mode. Each tick stops the timer,
 * handles the first listed file that no other handle holds, optionally deletes it, and restarts
 * the timer only while Start is in effect, so one file is handled per interval and ticks never
 * overlap. CurrentFilePath and CurrentFileLineNo are set before each message so subscribers can
 * read where the data came from.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Timers;

namespace Sydevan.ALDETIX
{
    public class FileSource : IDataSource
    {
        /// <summary>
        /// 1 sends the file text as one message, 2 sends each line as its own message, and any
        /// other value sends only the file path.
        /// </summary>
        private int FileProcessMode = 0;
        private bool autoDeleteFile = false;
        System.Timers.Timer timer;
        bool started;
        Encoding encoding;
        string name;

        public FileSource(string Folder, string filter, int interval, bool autoDeleteFile, int FileProcessMode, string encodingName, string name)
        {
            this.Interval = interval;
            this.Filter = filter;
            this.Folder = Folder;
            // Interval is in seconds, so 5 gives a 5000 ms timer; a value of zero or less makes
            // the Timer constructor throw.
            this.timer = new System.Timers.Timer(Interval * 1000);
            this.autoDeleteFile = autoDeleteFile;
            this.timer.Elapsed += new ElapsedEventHandler(ReadAndSendFileContent);
            // Encoding.GetEncoding throws for an unknown name, so a bad encoding fails
            // construction.
            this.encoding = Encoding.GetEncoding(encodingName);
            this.name = name;
            this.FileProcessMode = FileProcessMode;
        }

        #region ISource

        public string Name
        {
            get { return this.name; }
        }

        public string Info
        {
            get
            {
                if (!this.IsStarted)
                    return string.Empty;
                return this.Folder;
            }
        }

        public bool IsStarted
        {
            get { return this.timer.Enabled; }
        }

        public string Folder { get; set; }

        public string Filter { get; set; }

        public int Interval { get; set; }

        public Encoding DataEncoding
        {
            get { return this.encoding; }
        }

        public void Start()
        {
            this.started = true;
            this.timer.Start();
        }

        public void Stop()
        {
            this.started = false;
            this.timer.Stop();
        }

        public event DataReceivedEvent DataReceived;

        public string CurrentFilePath { get; set; }

        public int CurrentFileLineNo { get; set; }

        public void ReadAndSendFileContent(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Stopping first keeps a slow scan from being entered again by the next Elapsed
                // event on another thread.
                this.timer.Stop();

                var filePaths = Directory.GetFiles(Folder, Filter);

                foreach (var filePath in filePaths)
                {
                    if (!IsFileInUse(filePath))
                    {
                        this.CurrentFilePath = filePath;
                        switch (FileProcessMode)
                        {
                            case 1: ReadAndSendAsText(filePath); break;
                            case 2: ReadAndSendAsLines(filePath); break;
                            default: SendFilePath(filePath); break;
                        }
                        if (autoDeleteFile)
                        {
                            File.Delete(filePath);
                        }
                        // Leaving after the first usable file means later files wait for following
                        // ticks, one per interval.
                        break;
                    }
                }
                
                // A Stop during the scan is kept: the timer is restarted only while started.
                if (this.started)
                    this.timer.Start();
            }
            catch (Exception ex)
            {
                // The timer is not restarted here, so after an exception the source stays stopped
                // until Start is called again.
                App.ShowExceptionMessage(String.Format("{0} FileSource Exception:\n{1}", Name, ex.ToString()));
            }
        }

        private void ReadAndSendAsLines(string filePath)
        {
            var data = File.ReadAllLines(filePath, encoding);
            int idx = 0;
            foreach (var line in data)
            {
                // Line numbers start at zero, and empty lines are still sent because
                // OnDataReceived only drops null.
                CurrentFileLineNo = idx++;
                this.OnDataReceived(line);
            }
        }

        private void ReadAndSendAsText(string filePath)
        {
            var data = File.ReadAllText(filePath, encoding);
            CurrentFileLineNo = 0;
            this.OnDataReceived(data);
        }

        private void SendFilePath(string filePath)
        {
            CurrentFileLineNo = 0;
            this.OnDataReceived(filePath);
        }

        public void OnDataReceived(string data)
        {
            if (this.DataReceived != null && data != null)
            {
                this.DataReceived(data);
            }
        }

        public bool IsTwoWay
        {
            get { return false; }
        }

        public IDataDestination Destination
        {
            get { throw new NotImplementedException(String.Format("{0} is not TwoWay", this.Name)); }
        }

        #endregion

        public override string ToString()
        {
            return string.Format("FileSource : {0}({1})", Folder, Filter);
        }

        public static bool IsFileInUse(string path)
        {
            try
            {
                // Opening with FileShare.None fails if any other handle is open on the file; a
                // file that has vanished also raises an IOException subclass and so counts as in
                // use.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None)) { }
            }
            catch (System.IO.IOException)
            {
                return true;
            }
            return false;
        }
    }
}
