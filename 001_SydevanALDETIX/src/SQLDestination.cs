/*
 * Runs a configured SQL Server command for each send, opening a new connection per call; a lock
 * keeps calls on one instance from overlapping.
 */
using System;
using System.Data.SqlClient;
using Sydevan.ALDETIX.Properties;

namespace Sydevan.ALDETIX
{
    public class SQLDestination : IDataDestination
    {
        private readonly object thisLock = new object();

        public SQLDestination(String connectionString, String query, string name)
        {
            Query = query;
            ConnectionString = connectionString;
            Name = name;
        }

        public string ConnectionString { get; set; }
        public string Query { get; set; }
        public string Name { get; set; }

        public void SendData(string data)
        {
            lock (thisLock)
            {
                using (var connection = new SqlConnection(ConnectionString))
                {
                    connection.Open();
                    using (SqlCommand cmd = new SqlCommand(Query, connection))
                    {
                        // Bound under the name data, so Query refers to the value as @data.
                        cmd.Parameters.Add(new SqlParameter("data", data));
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        public void SendMultiData(params object[] datas)
        {
            lock (thisLock)
            {
                using (var connection = new SqlConnection(ConnectionString))
                {
                    connection.Open();
                    using (SqlCommand cmd = new SqlCommand(Query, connection))
                    {
                        int i = 0;
                        foreach (var data in datas)
                        {
                            i++;
                            // Numbering starts at 1: values x and 5 bind @data1 to x and @data2 to
                            // 5, each typed from its value, so Query must name every parameter.
                            cmd.Parameters.Add(new SqlParameter("data" + i, data));
                        }
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }
    }

    
}
