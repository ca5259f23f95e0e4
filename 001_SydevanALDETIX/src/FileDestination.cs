/*
 * Writes each payload to a single file in the configured encoding. Depending on the mode it
 * replaces the file, appends to it, or waits until the file is gone before writing; mode and
 * encoding are looked up by name in the constructor.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace Sydevan.ALDETIX
{
    public class FileDestination : IDataDestination
    {
        Encoding encoding;
        private const int sleeptime = 1000; //in millisecond
        private readonly object thisLock = new object();

        public FileDestination(string filePath, string encodingName, string fileWriteMode, string name)
        {
            // Encoding.GetEncoding and Enum.Parse throw on an unknown name, so a bad setting fails
            // at construction.
            encoding = Encoding.GetEncoding(encodingName);
            FilePath = filePath;
            Name = name;
            this.fileWriteMode = (FileWriteMode)Enum.Parse(typeof(FileWriteMode), fileWriteMode);
        }


        public string FilePath { get; set; }
        public string Name { get; set; }
        public FileWriteMode fileWriteMode { get; set; }
        public string DataEncoding
        {
            // EncodingName is the display name, such as Unicode (UTF-8), not the name that was
            // passed in.
            get { return encoding.EncodingName; }
        }


        public void SendData(string data)
        {
            lock (thisLock)
            {
                switch (fileWriteMode)
                {
                    case FileWriteMode.Wait:
                        // Polls once a second until something else removes the file. The lock is
                        // held meanwhile, so other sends on this instance wait as well.
                        while (File.Exists(FilePath))
                        {
                            Thread.Sleep(sleeptime);
                        }
                        File.WriteAllText(FilePath, data, encoding);
                        break;
                    case FileWriteMode.Overwrite:
                        File.WriteAllText(FilePath, data, encoding);
                        break;
                    case FileWriteMode.Append:
                        File.AppendAllText(FilePath, data, encoding);
                        break;
                }
            }
        }

        public void SendMultiData(params object[] datas)
        {
            SendData(string.Concat(datas));
        }
    }
}
