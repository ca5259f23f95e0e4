/*
 * Keeps every logged DataHandling in an in-memory observable collection that subclasses can trim
 * and callers can read through DataHandlings.
 */
namespace Sydevan.ALDETIX
{
    ///<summary>
    ///Baseclass for LoggingMethods
    ///</summary>
    public class DataLogger
    {
        protected BindableObservableCollection<DataHandling> dataHandlings = new BindableObservableCollection<DataHandling>();

        public DataLogger()
        {
        }

        /// <summary>
        /// Overrides call this first, so the new entry is present before they act on the
        /// collection.
        /// </summary>
        public virtual void LogData(object dataHandler, DataHandling dataHandling)
        {
            dataHandlings.Add(dataHandling);
        }


        public BindableObservableCollection<DataHandling> DataHandlings
        {
            get { return this.dataHandlings; }
        }
    }
}
