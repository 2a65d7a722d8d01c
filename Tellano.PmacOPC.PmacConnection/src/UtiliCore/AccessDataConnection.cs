/*
 * Sends a batch of row arrays to the SQL database named by the configured output connection
 * string. SimpleBulkInsert makes sure the single held SqlConnection exists and is open, has
 * BulkUploadToSql build a load from the rows and flush it over that connection, then closes it
 * while keeping the object for reuse. Dispose closes and releases the connection and clears the
 * field, so a later insert starts a fresh one.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;

namespace Tellano.PmacOPC.PmacConnection.UtiliCore
{
    public class AccessDataConnection : IAccessDataConnection, IDisposable
    {
        /// <summary>
        /// Created lazily on the first insert and reused across calls; closed between inserts but
        /// disposed and set back to null only in Dispose(bool).
        /// </summary>
        private SqlConnection outputConnection;

        /// <summary>
        /// Initializes a new instance of the <see cref="AccessDataConnection"/> class.
        /// </summary>
        public AccessDataConnection()
        { }

        /// <summary>
        /// Each row is one object array; the steps run create, open, load, flush, close, and a
        /// SqlException is logged, closes the connection and is thrown on to the caller.
        /// </summary>
        public void SimpleBulkInsert(List<object[]> newRecordItems)
        {
            PmacLogManager.LogWriter.LogDebug("UtiliCore.AccessDataConnection.SimpleBulkInsert");

            try
            {
                this.CreateConnection();
                this.OpenConnection();

                PmacLogManager.LogWriter.LogDebug("UtiliCore.AccessDataConnection.SimpleBulkInsert Connected");
                
                BulkUploadToSql result = BulkUploadToSql.Load(newRecordItems);
                PmacLogManager.LogWriter.LogDebug("UtiliCore.AccessDataConnection.SimpleBulkInsert Built load dataset");
                // The flush needs the connection open, which the two calls above ensure whether it
                // is new or was closed by an earlier insert.
                result.Flush(outputConnection);

                this.CloseConnection();
            }
            catch (SqlException ex)
            {
                PmacLogManager.LogWriter.LogDebug("UtiliCore.AccessDataConnection.SimpleBulkInsert Failed (" + ex.Message + ")");
                this.CloseConnection();

                throw ex;
            }
            PmacLogManager.LogWriter.LogDebug("UtiliCore.AccessDataConnection.SimpleBulkInsert finished insert.");
        }


        /// <summary>
        /// This code added to correctly implement the disposable pattern.
        /// </summary>
        public void Dispose()
        {
            PmacLogManager.LogWriter.LogDebug("UtiliCore.AccessDataConnection.Dispose");
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// This code added to correctly implement the disposable pattern.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            PmacLogManager.LogWriter.LogDebug("UtiliCore.AccessDataConnection.Dispose disposing " + disposing.ToString());
            if (disposing)
            {
                if (this.outputConnection != null)
                {
                    this.outputConnection.Close();
                    this.outputConnection.Dispose();
                    this.outputConnection = null;
                }
            }
        }


        /// <summary>
        /// creates a connection to the output database
        /// </summary>
        private void CreateConnection()
        {
            // On the first call the connection is built and opened here, so the following
            // OpenConnection finds it open and does nothing; on later calls this is skipped and
            // OpenConnection reopens it.
            if (this.outputConnection == null)
            {
                PmacLogManager.LogWriter.LogDebug("UtiliCore.AccessDataConnection.CreateConnection");
                this.outputConnection = new SqlConnection();
                outputConnection.ConnectionString = ConfigurationManager.Configuration.OutputConnectionString;
                // Upon Creation Perform the Open to provide the first Connection
                outputConnection.Open();
            }
        }

        private void OpenConnection()
        {
            if (this.outputConnection != null)
            {
                // Only a Closed connection is reopened; one in any other state, such as Broken, is
                // left as it is.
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
                if (this.outputConnection.State.Equals(ConnectionState.Open))
                {
                    this.outputConnection.Close();
                }
            }
        }
    }// End of Class
}// End of Namespace
