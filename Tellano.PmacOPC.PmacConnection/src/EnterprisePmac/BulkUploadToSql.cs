using System;
using System.Data;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Tellano.PmacOPC.PmacConnection.EnterprisePmac
{
    /// <summary>
    /// Rows are first kept as records, then copied into the DataTable in batches when Flush runs.
    /// Only Load creates instances, because both constructors are private.
    /// </summary>
    public class BulkUploadToSql
    {
        private List<outputRecord> internalStore;
        protected string tableName;
        protected int recordCount;
        protected int commitBatchSize;
        protected DataTable dataTable = new DataTable();

        private BulkUploadToSql(string tableName, int commitBatchSize)
        {
            internalStore = new List<outputRecord>();
            this.tableName = tableName;
            this.dataTable = new DataTable(tableName);
            this.recordCount = 0;
            this.commitBatchSize = commitBatchSize;
            InitializeStructures();
        }

        /// <summary>
        /// Defaults to the CelloData table with batches of 1000 rows.
        /// </summary>
        private BulkUploadToSql()
            : this("CelloData", 1000)
        {
        }

        /// <summary>
        /// Column order matters. PopulateDataTable fills the columns by index, and SqlBulkCopy maps
        /// them by position because no column mappings are set.
        /// </summary>
        private void InitializeStructures()
        {
            DataColumn dataColumn = dataTable.Columns.Add("SiteID", typeof(int));
            dataColumn = dataTable.Columns.Add("Channel", typeof(short));
            dataColumn = dataTable.Columns.Add("SiteRef", typeof(string));
            dataColumn = dataTable.Columns.Add("Timestamp", typeof(DateTime));
            dataColumn = dataTable.Columns.Add("Data", typeof(Double));
        }

        /// <summary>
        /// Load the CELLO data into the temporary structure.
        /// </summary>
        /// <param name="newRecordItems">The collection of new CELLO records.</param>
        /// <returns>BulkUploadToSql</returns>
        public static BulkUploadToSql Load(List<Object[]> newRecordItems)
        {
            BulkUploadToSql bulk = new BulkUploadToSql();

            // Each item is expected as { siteId, channel, siteRef, timestamp, value }.
            foreach (Object[] itemRecord in newRecordItems)
            {
                try
                {
                    double data = Convert.ToDouble(itemRecord[4]);
                    // Double.Equals treats NaN as equal to NaN, so NaN readings are dropped here.
                    if (!data.Equals(double.NaN))
                    {
                        // Convert.ToInt32 and ToInt16 throw OverflowException for values out of
                        // range, for example a channel above 32767. The catch below skips that
                        // item.
                        outputRecord record = new outputRecord(Convert.ToInt32(itemRecord[0]), // SiteId
                                                            Convert.ToInt16(itemRecord[1]), // Channel
                                                            itemRecord[2].ToString(), // SiteRef
                                                            (DateTime)itemRecord[3], // Timestamp
                                                             data); // Data
                        bulk.internalStore.Add(record);
                    }
                }
                catch (OverflowException)
                {
                    PmacLogManager.LogWriter.LogDebug("EnterprisePmac.AccessDataConnection.BulkUploadToSql.Load - Could not add item to SQL; The Site ID or Channel is too large.");
                    // Just ignore and move on.
                }
            }

            return bulk;
        }


        /// <summary>
        /// Flush the collected data to the database.
        /// </summary>
        /// <param name="accessConn">The database connection.</param>
        public void Flush(SqlConnection accessConn)
        {
            PmacLogManager.LogWriter.LogDebug("EnterprisePmac.AccessDataConnection.BulkUploadToSql starting.");
            // If nothing was collected, no connection work is done.
            if (0 < internalStore.Count)
            {
                PmacLogManager.LogWriter.LogDebug("EnterprisePmac.AccessDataConnection.BulkUploadToSql found " + internalStore.Count + " records ( batch size " + commitBatchSize + " )");

                foreach (outputRecord record in internalStore)
                {
                    this.PopulateDataTable(record);

                    // recordCount goes back to zero after each write, so rows go out in chunks of
                    // commitBatchSize. For example, 2500 records with a batch size of 1000 gives
                    // two writes inside the loop and 500 rows in the final write.
                    if (recordCount >= commitBatchSize)
                    {
                        try
                        {
                            WriteToDatabase(accessConn);
                        }
                        catch (SqlException e)
                        {
                            // 2627 is the SQL Server error for a primary key or unique constraint
                            // violation. UseInternalTransaction rolls back the whole batch and
                            // leaves dataTable unchanged, so the individual path retries every row
                            // of that batch.
                            if (2627 == e.Number) //We have a duplicate key
                            {
                                //Write each row one at a time.
                                WriteToDatabaseIndividually(accessConn);
                            }
                            else
                            {
                                throw e;
                            }
                        }
                    }
                }

                // Writes the rows left over after the last full batch.
                if (0 < this.recordCount)
                {
                    try
                    {
                        WriteToDatabase(accessConn);
                    }
                    catch (SqlException e)
                    {
                        if (2627 == e.Number) //We have a duplicate key
                        {
                            //Write each row one at a time.
                            WriteToDatabaseIndividually(accessConn);
                        }
                        else
                        {
                            throw e;
                        }
                    }
                }
            }
            PmacLogManager.LogWriter.LogDebug("EnterprisePmac.AccessDataConnection.BulkUploadToSql finished.");
        }

        /// <summary>
        /// Add a given record to the internal data table.
        /// </summary>
        /// <param name="record">The record to add</param>
        private void PopulateDataTable(outputRecord record)
        {
            DataRow dataRow = dataTable.NewRow();
            dataRow[0] = record.SiteID;
            dataRow[1] = record.Channel;
            dataRow[2] = record.SiteRef;
            dataRow[3] = record.Timestamp;
            dataRow[4] = record.Data;
            dataTable.Rows.Add(dataRow);
            // Tracks how many rows are waiting in dataTable. Both write paths reset it.
            this.recordCount++;
        }

        /// <summary>
        /// Write the CELLO data to the database using a Bulk Copy
        /// </summary>
        /// <param name="accessConn">The connection to the database to use.</param>
        private void WriteToDatabase(SqlConnection accessConn)
        {
            // TableLock takes a bulk update lock for the copy. UseInternalTransaction makes each
            // batch all-or-nothing.
            using (SqlBulkCopy sqlBulkCopy = new SqlBulkCopy(accessConn,
                                                             SqlBulkCopyOptions.TableLock |
                                                             SqlBulkCopyOptions.FireTriggers |
                                                             SqlBulkCopyOptions.UseInternalTransaction,
                                                             null))
            {
                sqlBulkCopy.DestinationTableName = tableName;
                sqlBulkCopy.WriteToServer(dataTable);
                // Clearing the table only after WriteToServer succeeds keeps the rows available
                // for the row-by-row fallback.
                dataTable.Clear();
                this.recordCount = 0;
            }
        }

        /// <summary>
        /// Attempt to write each one of the records into the database individually.
        /// </summary>
        /// <param name="accessConn">The connection to the database to use.</param>
        /// <exception cref="System.Data.SqlClient.SqlException">Re-raises if the error is not a duplicate key issue.</exception>
        private void WriteToDatabaseIndividually(SqlConnection accessConn)
        {
            // The table name is inserted into the SQL text, and the values go in as parameters.
            String sqlCommand = String.Format("INSERT INTO {0} (SiteId, Channel, SiteRef, TimeStamp, Data) VALUES (@sn, @c, @sr, @ts, @d)", this.tableName);

            foreach (DataRow dataRow in this.dataTable.Rows)
            {
                using (SqlCommand insertCommand = new SqlCommand(sqlCommand, accessConn))
                {
                    insertCommand.Parameters.AddWithValue("@sn", dataRow[0]);
                    insertCommand.Parameters.AddWithValue("@c", dataRow[1]);
                    insertCommand.Parameters.AddWithValue("@sr", dataRow[2]);
                    // The timestamp goes in as the DateTime itself, as the bulk copy sends it,
                    // whatever the machine's date format.
                    insertCommand.Parameters.AddWithValue("@ts", dataRow[3]);

                    insertCommand.Parameters.AddWithValue("@d", dataRow[4]);

                    try
                    {
                        insertCommand.ExecuteNonQuery();
                    }
                    catch (SqlException e)
                    {
                        // A duplicate row is skipped and the loop goes on to the next row. Any
                        // other SQL error stops the flush.
                        if (2627 == e.Number) //We have a duplicate key
                        {
                            insertCommand.Parameters.Clear();
                        }
                        else
                        {
                            throw e;
                        }
                    }
                } //using insert command
            }

            // Empties the batch so the next rows start from zero, whether or not some inserts were
            // skipped.
            this.dataTable.Clear();
            this.recordCount = 0;
        }
    }
}
