/*
 * Writes text to a serial port and opens the port on first use if it is closed. A per-instance
 * lock serializes the writes, and several values are joined into a single write.
 */
using System;
using System.IO.Ports;

namespace Sydevan.ALDETIX
{
    public class ComDestination : IDataDestination, IDisposable
	{
        SerialPort Com { get; set; }
        private readonly object thisLock = new object();

        public ComDestination(SerialPort Com,string name)
		{
            this.Com = Com;
            Name = name;
		}

        public string Name { get; set; }

        public virtual void SendData(string data)
        {
            lock (thisLock)
            {
                if (Com.IsOpen)
                {
                    Com.Write(data);
                }
                else
                {
                    Com.Open();
                    Com.Write(data);
                }
            }
        }

        public void SendMultiData(params object[] datas)
        {
            SendData(string.Concat(datas));
        }

        /// <summary>
        /// Closes the wrapped port. ComSource.Destination hands out instances built on the same
        /// port its source reads from, so this also closes the source's port.
        /// </summary>
        public void Dispose()
        {
            Com.Close();
        }
    }
}
