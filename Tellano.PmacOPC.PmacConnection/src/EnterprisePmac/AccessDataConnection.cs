/*
 * Runs SQL Server queries, updates and bulk inserts over two SqlConnection fields that are created
 * on first use: one from the INI connection string and one from the configured output connection
 * string. Each public method first calls CreateConnection. It then opens the connection its
 * outputConn flag selects, runs a SqlCommand or a bulk flush on it, and closes that connection
 * again. The connection objects therefore live across calls, but each one is held open only during
 * a call. Dispose closes and releases both.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Globalization;

namespace Tellano.PmacOPC.PmacConnection.EnterprisePmac
{
    public class AccessDataConnection : IAccessDataConnection, IDisposable
    {
        /// <summary>
        /// Built from ConnectionString and reused by every call that passes outputConn false.
        /// Dispose sets it to null, and the next call creates it again.
        /// </summary>
        SqlConnection connection;
        /// <summary>
        /// Built from ConfigurationManager.Configuration.OutputConnectionString and used when a
        /// caller passes outputConn true.
        /// </summary>
        SqlConnection outputConnection;

        public AccessDataConnection()
        {
        }

        private string ConnectionString
        {
            // This is read only when CreateConnection finds the connection null. Changing the INI
            // value afterwards does not affect a connection object that already exists.
            get { return IniHelper.IniReader.ConnStr; }
        }

        /// <summary>
        /// Fills a DataTable from the query and its parameters on the connection that outputConn
        /// selects, opened and closed around the call as in UpdateTable.
        /// </summary>
        public DataTable PopulateDataTable(string query, Dictionary<string, object> parameters, bool outputConn = false)
        {
            PmacLogManager.LogWriter.LogDebug("EnterprisePmac.AccessDataConnection.PopulateDataTable query:" + query);
            CreateConnection();

            if (outputConn)
            {
                OpenOutputConnection();
            }
            else
            {
                OpenConnection();
            }

            DataTable dt = new DataTable();
            // The invariant culture fixes how the table formats and compares values, whatever the
            // thread culture is.
            dt.Locale = CultureInfo.InvariantCulture;

            try
            {
                SqlCommand cmd = new SqlCommand(query, outputConn ? outputConnection : connection);

                // Each key must match a parameter name in the query. An empty dictionary adds no
                // parameters.
                foreach (KeyValuePair<string, object> kvp in parameters)
                {
                    // AddWithValue infers the SQL type from the runtime type of the value.
                    cmd.Parameters.AddWithValue(kvp.Key, kvp.Value);
                }

                dt.Load(cmd.ExecuteReader());
            }
            finally
            {
                if (outputConn)
                {
                    CloseOutputConnection();
                }
                else
                {
                    CloseConnection();
                }
            }

            return dt;
        }

        /// <summary>
        /// Returns a boxed int. It is 0 after a successful non-query and -1 if a SqlException is
        /// logged and swallowed. With returnQueryValue set, it is the first column of the first row
        /// passed through Convert.ToInt32, so a scalar of 42 returns 42.
        /// </summary>
        public object UpdateTable(String query, Dictionary<string, object> parameters, bool returnQueryValue = false, bool outputConn = false)
        {
            PmacLogManager.LogWriter.LogDebug("EnterprisePmac.AccessDataConnection.UpdateTable");
            CreateConnection();

            if (outputConn)
            {
                OpenOutputConnection();
            }
            else
            {
                OpenConnection();
            }
            
            // -1 stays as the result when execution throws a SqlException.
            int topId = -1;

            SqlCommand cmd = new SqlCommand(query, outputConn ? outputConnection : connection);

            foreach (KeyValuePair<string, object> kvp in parameters)
            {
                cmd.Parameters.AddWithValue(kvp.Key, kvp.Value);
            }

            try
            {
                if (returnQueryValue)
                {
                    // If the query returns no rows, ExecuteScalar gives null, and Convert.ToInt32
                    // turns that into 0.
                    topId = Convert.ToInt32(cmd.ExecuteScalar());
                }
                else
                {
                    cmd.ExecuteNonQuery();
                    topId = 0;
                }
            }
            catch (SqlException ex)
            {
                // The exception is not rethrown, so the caller learns of the failure only from the
                // -1 result.
                PmacLogManager.LogWriter.LogException("Error occurred in EnterprisePmac.AccessDataConnection.UpdateTable", ex);
            }

            if (outputConn)
            {
                CloseOutputConnection();
            }
            else
            {
                CloseConnection();
            }

            return topId;
        }

        /// <summary>
        /// Works like UpdateTable but takes no parameters, and it drops a SqlException without
        /// logging it. The -1 result is the only sign of failure.
        /// </summary>
        public object ExecSimpleQuery(string query, bool returnQueryValue = false, bool outputConn = false) 
        {
            PmacLogManager.LogWriter.LogDebug("EnterprisePmac.AccessDataConnection.ExecSimpleQuery");
            CreateConnection();

            if (outputConn)
            {
                OpenOutputConnection();
            }
            else
            {
                OpenConnection();
            }

            int topId = -1;

            SqlCommand cmd = new SqlCommand(query, outputConn ? outputConnection : connection);

            try
            {
                if (returnQueryValue)
                {
                    topId = Convert.ToInt32(cmd.ExecuteScalar());

                }
                else
                {
                    cmd.ExecuteNonQuery();
                    topId = 0;
                }
            }
            catch (SqlException)
            { }

            if (outputConn)
            {
                CloseOutputConnection();
            }
            else
            {
                CloseConnection();
            }

            return topId;
        }

        /// <summary>
        /// Hands the rows to BulkUploadToSql and flushes them through the selected connection.
        /// Unlike the other methods, it rethrows a SqlException after closing that connection.
        /// </summary>
        public void SimpleBulkInsert(List<object[]> newRecordItems, bool outputConn = false) 
        {
            PmacLogManager.LogWriter.LogDebug("EnterprisePmac.AccessDataConnection.SimpleBulkInsert");
            try
            {
                CreateConnection();

                if (outputConn)
                {
                    OpenOutputConnection();
                }
                else
                {
                    OpenConnection();
                }

                PmacLogManager.LogWriter.LogDebug("EnterprisePmac.AccessDataConnection.SimpleBulkInsert Connected");

                // The shape each object[] must have is set by BulkUploadToSql.Load, not by this
                // method.
                BulkUploadToSql bulk = BulkUploadToSql.Load(newRecordItems);
                PmacLogManager.LogWriter.LogDebug("EnterprisePmac.AccessDataConnection.SimpleBulkInsert Built load dataset");

                // Flush receives the connection after it has been opened above.
                bulk.Flush(outputConn ? outputConnection : connection);

                if (outputConn)
                {
                    CloseOutputConnection();
                }
                else
                {
                    CloseConnection();
                }
            }
            catch (SqlException ex)
            {
                // The failure is logged at debug level before the connection is closed and the
                // exception is rethrown.
                PmacLogManager.LogWriter.LogDebug("EnterprisePmac.AccessDataConnection.SimpleBulkInsert Failed (" + ex.Message + ")");
                if (outputConn)
                {
                    CloseOutputConnection();
                }
                else
                {
                    CloseConnection();
                }

                throw ex;
            }

            PmacLogManager.LogWriter.LogDebug("EnterprisePmac.AccessDataConnection.SimpleBulkInsert finished insert.");
        }

        #region Dispose

        public void Dispose()
        {
            PmacLogManager.LogWriter.LogDebug("EnterprisePmac.AccessDataConnection.Dispose");
            Dispose(true);
            // Dispose(true) has already released both connections, so finalization is suppressed.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// When disposing is false, nothing is released. Each field is closed, disposed and set to
        /// null only if it is set, so calling this more than once does no harm.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            PmacLogManager.LogWriter.LogDebug("EnterprisePmac.AccessDataConnection.Dispose disposing " + disposing.ToString());
            if (disposing && connection != null)
            {
                connection.Close();
                connection.Dispose();
                connection = null;
            }

            if (disposing && outputConnection != null)
            {
                outputConnection.Close();
                outputConnection.Dispose();
                outputConnection = null;
            }
        }

        #endregion

        /// <summary>
        /// On the first call of any method, both connection objects are created, whichever one
        /// outputConn selects. Neither is opened here.
        /// </summary>
        private void CreateConnection()
        {
            if (connection == null)
            {
                PmacLogManager.LogWriter.LogDebug("EnterprisePmac.AccessDataConnection.CreateConnection");
                connection = new SqlConnection();
                connection.ConnectionString = ConnectionString;
            }

            if (outputConnection == null)
            {
                PmacLogManager.LogWriter.LogDebug("EnterprisePmac.AccessDataConnection.CreateConnection output");
                outputConnection = new SqlConnection();
                outputConnection.ConnectionString = ConfigurationManager.Configuration.OutputConnectionString;
            }
        }

        private void OpenConnection()
        {
            // If CreateConnection has not run yet, the connection is null and nothing happens.
            if (connection != null)
            {
                // Only a Closed connection is opened. A connection in any other state, such as
                // Broken, is left unchanged.
                if (connection.State.Equals(ConnectionState.Closed))
                {
                    connection.Open();
                }
            }
        }

        private void CloseConnection()
        {
            if (connection != null)
            {
                // Only an Open connection is closed, so calling this twice, or on a connection
                // that was never opened, is harmless.
                if (connection.State.Equals(ConnectionState.Open))
                {
                    connection.Close();
                }
            }
        }

        private void OpenOutputConnection()
        {
            // Same rule as OpenConnection: the connection is opened only when it exists and is
            // Closed.
            if (outputConnection != null)
            {
                if (outputConnection.State.Equals(ConnectionState.Closed))
                {
                    outputConnection.Open();
                }
            }
        }

        private void CloseOutputConnection()
        {
            if (outputConnection != null)
            {
                // Same rule as CloseConnection: the connection is closed only when it is Open.
                if (outputConnection.State.Equals(ConnectionState.Open))
                {
                    outputConnection.Close();
                }
            }
        }
    }
}
