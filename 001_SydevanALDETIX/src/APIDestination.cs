/*
 * Sends text to a native command function exported by cowinoem.dll, one string per call; a private
 * lock keeps calls from different threads from overlapping.
 */
using System.Runtime.InteropServices;


namespace Sydevan.ALDETIX
{
    public class APIDestination : IDataDestination
    {
        private readonly object thisLock = new object();
        public void SendData(string data)
        {
            lock (thisLock)
            {
                cowin_cmd(data);
            }
            
        }

        public void SendMultiData(params object[] datas)
        {
            // Each value is sent as its own command, under the same lock as SendData.
            lock (thisLock)
            {
                foreach (var data in datas)
                {
                    cowin_cmd(data.ToString());
                }
            }
        }

        /// <summary>
        /// Platform invoke with the default ANSI string marshalling; neither send method checks the
        /// returned bool.
        /// </summary>
        [DllImport("cowinoem.dll", EntryPoint = "cowin_cmd")]
        static extern bool cowin_cmd(string data);

        public string Name
        {
            get { return "CoWin"; }
        }

    }
}
