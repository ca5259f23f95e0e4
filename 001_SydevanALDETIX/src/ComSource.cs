/*
 * Reads text from a serial port and raises DataReceived with each chunk the port reports. It is
 * two-way: Destination wraps the same port in a ComDestination, so replies go out on the line the
 * data comes in on. Start opens the shared port, and Stop or Dispose closes it.
 */
using System.IO.Ports;

namespace Sydevan.ALDETIX
{
    class ComSource : IDataSource
    {
        private string name;

        private SerialPort Com { get; set; }
		public string Name
        {
            get { return name; }
        }

        public bool IsStarted
        {
            get
            {
                return this.Com.IsOpen;
            }
        }

        public string Info
        {
            get {
                if (Com == null || !Com.IsOpen)
                    return string.Empty;
                else
                    return Com.PortName; 
            }
        }
        public ComSource(SerialPort Com, string name)
        {
            this.Com = Com;
            this.Com.DataReceived += Com_DataReceivedHandler;
            this.name = name;
        }

        public void Start()
        {
            // SerialPort.Open throws if the port is already open, so Start can only be called
            // again after Stop.
            Com.Open();
        }

        public void Stop()
        {
            if (Com.IsOpen)
                Com.Close();
        }

        public event DataReceivedEvent DataReceived;
        public void OnDataReceived(string data)
        {
            if (this.DataReceived != null && !string.IsNullOrEmpty(data))
            {
                this.DataReceived(data);
            }
        }

        /// <summary>
        /// Runs on the port's event thread. ReadExisting takes whatever is buffered, so one message
        /// may arrive split over several events.
        /// </summary>
        void Com_DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            OnDataReceived(this.Com.ReadExisting());
        }

        public bool IsTwoWay
        {
            get { return true; }
        }

        public IDataDestination Destination
        {
            get { return new ComDestination(this.Com, this.Name); }
        }

        public override string ToString()
        {
            return "ComSource : " + Com.PortName;
        }
        public void Dispose()
        {
            Stop();
        }

    }
}
