/*
 * Runs a select query on a timer and sends each result value through DataReceived, tagging every
 * value with its row number and column name. A tick stops the timer, opens a fresh connection,
 * streams the rows and restarts the timer if still started; without an interval no timer exists,
 * so Start does nothing and the query never runs.
 */
using System;
using System.Data.SqlClient;
using System.Threading;
using System.Timers;

namespace Sydevan.ALDETIX
{
    public class SQLSource : IDataSource
    {
        public string ConnectionString { get; set; }
        public string SelectQuery { get; set; }
        public TimeSpan Interval { get; set; }
        System.Timers.Timer timer;
        bool started;
        string name;

        public SQLSource(string connectionString, string selectQuery, string interval, string name)
        {
            this.name = name;
            this.SelectQuery = selectQuery;
            this.ConnectionString = connectionString;
            if (!string.IsNullOrWhiteSpace(interval))
            {
                // StringUtilities.ToTimeSpan sets the period; a zero or negative result makes the
                // Timer constructor throw.
                this.Interval = StringUtilities.ToTimeSpan(interval);
                this.timer = new System.Timers.Timer(Interval.TotalMilliseconds);
                this.timer.Elapsed += new ElapsedEventHandler(PerformQueryAndSendData);
            }
            else
            {
                this.timer = null;
            }
        }

        public int CurrentRowNo { get; set; }
        public string CurrentColumn { get; set; }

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
                return this.Name;
            }
        }

        public bool IsStarted
        {
            get { return this.timer != null && this.timer.Enabled; }
        }
        
        public void Start()
        {
            if (this.timer != null)
            {
                this.started = true;
                this.timer.Start();
            }
        }

        public void Stop()
        {
            if (this.timer != null)
            {
                this.started = false;
                this.timer.Stop();
            }
        }

        public event DataReceivedEvent DataReceived;
        
        public void PerformQueryAndSendData(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Stopping first keeps a long query from overlapping the next Elapsed event.
                this.timer.Stop();
                using (SqlConnection conn = new SqlConnection(this.ConnectionString))
                {
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand(SelectQuery, conn))
                    {
                        using (SqlDataReader rs = cmd.ExecuteReader())
                        {
                            int row = 0;
                            while (rs.Read())
                            {
                                // Row numbers start at zero, and CurrentColumn is set before each
                                // value is sent, so subscribers can read both while handling it.
                                this.CurrentRowNo = row++;
                                for (int col = 0; col < rs.FieldCount; col++)
                                {
                                    this.CurrentColumn = rs.GetName(col);
                                    // Each value is its own message, followed by a tab, or by a
                                    // newline for the last column: a row of 7 and "ab" sends "7\t"
                                    // then "ab\n". A database null gives an empty string, so it
                                    // still goes out as a lone separator.
                                    this.OnDataReceived(rs[col].ToString() + (col + 1 == rs.FieldCount ? "\n" : "\t"));
                                }
                            }
                            rs.Close();
                        }
                    }
                }
                // Only restarted on success and while started, so a Stop during the query is kept;
                // after an exception the source stays stopped.
                if (this.started)
                    this.timer.Start();
            }
            catch (Exception ex)
            {
                App.ShowExceptionMessage(String.Format("{0} SQLSource Exception:\n{1}", Name, ex.ToString()));
            }
        }

        public void OnDataReceived(string data)
        {
            // Empty data is dropped here as well as null, though values from a query always carry
            // a separator.
            if (this.DataReceived != null && !string.IsNullOrEmpty(data))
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
            return string.Format("SQLSource : {0}", this.SelectQuery);
        }
    }
}
