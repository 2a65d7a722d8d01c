/*
 * Reads PMAC data from an Access database file through OLE DB and writes batches of records to a
 * SQL Server output database. Queries go through PopulateDataTable, which builds a parameterised
 * command, opens the OLE DB connection under a lock, fills a DataTable and closes the connection
 * again. Bulk inserts go through SimpleBulkInsert, which creates or reopens the single
 * SqlConnection held by the instance, passes it to BulkUploadToSql to flush the records and closes
 * it afterwards. Both connection objects stay in fields until Dispose releases them.
 */
namespace Tellano.PmacOPC.PmacConnection.ClassicPmac
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.OleDb;
    using System.Data.SqlClient;
    using System.Globalization;

    /// <summary>
    /// DatabaseConnection for PMAC Access database.
    /// </summary>
    public class AccessDataConnection : IAccessDataConnection, IDisposable
    {
        /// <summary>
        /// Jet prefix for database access connection string.
        /// </summary>
        private const string JetDatabaseConnectionStringPrefix = "Provider=Microsoft.Jet.OLEDB.4.0; User Id=; Password=; Data Source=";
        /// <summary>
        /// OLE DB connection to the Access file, created on the first query and then reused, but
        /// open only while a fill runs.
        /// </summary>
        private OleDbConnection connection;
        /// <summary>
        /// SQL Server connection for bulk output, created and opened by CreateConnection on first
        /// use, then closed and reopened around each insert.
        /// </summary>
        private SqlConnection outputConnection;

        public AccessDataConnection()
        {
        }

        private string ConnectionString
        {
            get
            {
                // Appends the configured database path to the provider prefix, so a PmacDatabase
                // value of db.mdb gives a string ending in Data Source=db.mdb.
                return JetDatabaseConnectionStringPrefix + ConfigurationManager.Configuration.PmacDatabase;
            }
        }

        /// <summary>
        /// populate a datatable from the database query and parameters.
        /// </summary>
        /// <param name="query"><see cref="string"/> Query to execute against the database for the datatable</param>
        /// <param name="parameters"><see cref="Dictionary&lt;string,object&gt;"/> containing Op codes for parsing against the query.</param>
        /// <param name="outputConn"><see cref="bool"/> switch the its an output connection</param>
        /// <returns><see cref="DataTable"/>DataTable for the results of the query.</returns>
        public DataTable PopulateDataTable(string query, Dictionary<string, object> parameters, bool outputConn = false)
        {
            // Creates and opens the SQL output connection too, if none exists yet, before the OLE
            // DB connection is touched.
            CreateConnection();

            if (this.connection == null)
            {
                this.connection = new OleDbConnection(this.ConnectionString);
            }

            PmacLogManager.LogWriter.LogDebug("AccessDataConnection.PopulateDataTable query:" + query);

            using (var cmd = new OleDbCommand(query, this.connection))
            {
                cmd.CommandType = CommandType.Text;

                // OLE DB binds parameters by position rather than by name, so the dictionary's
                // enumeration order has to match the order of the placeholders in the query.
                foreach (KeyValuePair<string, object> keyVal in parameters)
                {
                    cmd.Parameters.AddWithValue(keyVal.Key, keyVal.Value);
                }

                DataTable dt = new DataTable();
                // An invariant locale keeps the table's string comparison and sorting independent
                // of the machine's culture settings.
                dt.Locale = CultureInfo.InvariantCulture;

                OleDbDataAdapter oleDA = new OleDbDataAdapter(cmd);

                // Locking on the shared connection stops concurrent calls on one instance from
                // opening, filling and closing it at the same time.
                lock (this.connection)
                {
                    try
                    {
                        if (this.connection.State != ConnectionState.Open)
                        {
                            this.connection.Open();
                        }

                        oleDA.Fill(dt);
                    }
                    catch (OleDbException)
                    {
                        throw;
                    }
                    finally
                    {
                        // Runs whether the fill succeeded or threw, so the Access file is never
                        // left open between queries.
                        if (this.connection.State == ConnectionState.Open)
                        {
                            this.connection.Close();
                        }
                    }
                }

                return dt;
            }
        }

        public void SimpleBulkInsert(List<object[]> newRecordItems, bool outputConn = false)
        {
            PmacLogManager.LogWriter.LogDebug("Pmac.AccessDataConnection.SimpleBulkInsert");
            try
            {
                this.CreateConnection();
                // CreateConnection opens only a connection it has just created; OpenConnection
                // reopens one that an earlier insert left closed.
                this.OpenConnection();

                PmacLogManager.LogWriter.LogDebug("Pmac.AccessDataConnection.SimpleBulkInsert Connected");

                BulkUploadToSql load = BulkUploadToSql.Load(newRecordItems);

                PmacLogManager.LogWriter.LogDebug("Pmac.AccessDataConnection.SimpleBulkInsert Built load dataset");

                load.Flush(this.outputConnection);

                // The connection object is kept for the next insert, but it is closed in the
                // meantime.
                this.CloseConnection();
            }
            catch (SqlException sqlX)
            {
                PmacLogManager.LogWriter.LogDebug("Pmac.AccessDataConnection.SimpleBulkInsert Failed (" + sqlX.Message + ")");
                // Closes the output connection before the exception is rethrown, so a failed flush
                // does not leave it open.
                this.CloseConnection();
                throw sqlX;
            }
            
            PmacLogManager.LogWriter.LogDebug("Pmac.AccessDataConnection.SimpleBulkInsert finished insert.");
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
        /// </summary>
        /// <param name="disposing">bool disposing</param>
        protected virtual void Dispose(bool disposing)
        {
            // Only the explicit Dispose path releases the connections. Setting the fields to null
            // makes a second Dispose call do nothing.
            if (disposing)
            {
                if (this.connection != null)
                {
                    this.connection.Dispose();
                    this.connection = null;
                }

                if (this.outputConnection != null)
                {
                    this.outputConnection.Close();
                    this.outputConnection.Dispose();
                    this.outputConnection = null;
                }
            }
        }

        private void CreateConnection()
        {
            // Does nothing once the field is set, even if that connection has since been closed,
            // so callers must use OpenConnection to reopen it.
            if (this.outputConnection == null)
            {
                PmacLogManager.LogWriter.LogDebug("Pmac.AccessDataConnection.CreateConnection " + ConfigurationManager.Configuration.OutputConnectionString);
                this.outputConnection = new SqlConnection();
                this.outputConnection.ConnectionString = ConfigurationManager.Configuration.OutputConnectionString;
                this.outputConnection.Open();
            }
        }

        private void OpenConnection()
        {
            if (this.outputConnection != null)
            {
                if (this.outputConnection.State.Equals(ConnectionState.Closed))
                {
                    this.outputConnection.Open();
                }
            }
        }

        private void CloseConnection()
        {
            if (this.outputConnection != null)
            {
                // Only a connection in the Open state is closed. Any other state is left as it is.
                if (this.outputConnection.State.Equals(ConnectionState.Open))
                {
                    this.outputConnection.Close();
                }
            }
        }
    }
}
