/*
 * Converts loosely typed sample rows into outputRecord values and copies them into a SQL Server
 * table in batches. Load is the only way to build an instance. It converts each object array,
 * drops NaN values and rows whose ids overflow, and fills the in-memory store. Flush then moves
 * the stored records into a DataTable and bulk-copies it each time the row count reaches the batch
 * size, and once more for the remainder. A bulk copy that fails on a duplicate key is redone one
 * insert at a time, skipping the duplicates. Every successful write clears the DataTable and the
 * shared row counter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace Tellano.PmacOPC.PmacConnection.UtiliCore
{
    /// <summary>
    /// Default structure
    /// </summary>
    public class outputRecord
    {
        /// <summary>
        /// Channel is held as an int, but Load fills it through Convert.ToInt16, so records built
        /// by Load never hold a value outside the short range.
        /// </summary>
        public int SiteID;
        public int Channel;
        public string SiteRef;
        public DateTime Timestamp;
        public double Data;
        public outputRecord() { }
        public outputRecord(int SiteID, int Channel, string SiteRef, DateTime Timestamp, double Data)
        {
            this.SiteID = SiteID;
            this.Channel = Channel;
            this.SiteRef = SiteRef;
            this.Timestamp = Timestamp;
            this.Data = Data;
        }            
    }
    /// <summary>
    /// Data points that will be uploaded to sql.
    /// </summary>/// <remarks>
    /// Tables should be precreated under the correct names.
    /// </remarks>
    public class BulkUploadToSql
    {
        /// <summary>
        /// Filled only by Load and read by Flush.
        /// </summary>
        List<outputRecord> internalStore;
        protected string tableName;
        /// <summary>
        /// Counts the rows in dataTable that are not yet written. It is set back to 0 after each
        /// successful write.
        /// </summary>
        protected int recordCount;
        protected DataTable dataTable = new DataTable();
        /// <summary>
        /// With the batch size of 1000 that Load uses, 2500 records are written as 1000, then 1000,
        /// then a final 500.
        /// </summary>
        protected int commitBatchSize;

        private BulkUploadToSql(string tableName, int commitBatchSize)
        {
            this.internalStore = new List<outputRecord>();
            this.tableName = tableName;
            // Replaces the table from the field initializer with one named after the destination
            // table.
            this.dataTable = new DataTable(tableName);
            this.recordCount = 0;
            this.commitBatchSize = commitBatchSize;

            InitializeStructures();
        }

        /// <summary>
        /// Load uses this constructor, so uploads go to table CelloData in batches of 1000.
        /// </summary>
        private BulkUploadToSql()
            : this("CelloData", 1000)
        {}

        /// <summary>
        /// Column order must match the destination table. WriteToDatabase sets no column mappings,
        /// so SqlBulkCopy maps columns by position.
        /// </summary>
        private void InitializeStructures()
        {
            dataTable.Columns.Add("SiteID", typeof(int));
            dataTable.Columns.Add("Channel", typeof(short));
            dataTable.Columns.Add("SiteRef", typeof(String));
            dataTable.Columns.Add("Timestamp", typeof(DateTime));
            dataTable.Columns.Add("Data", typeof(double));
        }

        /// <summary>
        /// Each array is read by position: 0 site id, 1 channel, 2 site ref, 3 timestamp (which
        /// must already be a DateTime), 4 value.
        /// </summary>
        public static BulkUploadToSql Load(List<object[]> newRecordItems)
        {
            BulkUploadToSql result = new BulkUploadToSql();
            foreach (object[] o in newRecordItems)
            {                
                // Only OverflowException is caught, from a site id beyond int or a channel beyond
                // short, such as channel 40000; that row is logged and skipped. A timestamp of the
                // wrong type, a null site ref or unparsable text throws out of Load.
                try
                {
                    double dataPoint = Convert.ToDouble(o[4]);
                    // double.Equals treats NaN as equal to itself, so this test catches NaN where
                    // the == operator would not.
                    if (!dataPoint.Equals(double.NaN))
                    {
                        // ensure NaN values are not added to the upload bank
                        outputRecord thisRecord = new outputRecord(
                                Convert.ToInt32(o[0]),
                                Convert.ToInt16(o[1]),
                                o[2].ToString(),
                                (DateTime)o[3],
                                dataPoint
                            );

                        result.internalStore.Add(thisRecord);
                    }
                }
                catch (OverflowException)
                {  PmacLogManager.LogWriter.LogDebug("EnterprisePmac.AccessDataConnection.BulkUploadToSql.Load - Could not add item to SQL; The Site ID or Channel is too large.");  }                   
            }

            return result;
        }

        /// <summary>
        /// Writes the internal store out to the database.
        /// </summary>
        /// <param name="accessConn">SQL Connection object already open</param>
        public void Flush(SqlConnection accessConn)
        {
            PmacLogManager.LogWriter.LogDebug("UtiliCore.AccessDataConnection.BulkUploadToSql starting.");

            // An empty store writes nothing and only logs the start and finish messages.
            if (0 < internalStore.Count)
            {
                PmacLogManager.LogWriter.LogDebug("UtiliCore.AccessDataConnection.BulkUploadToSql found " + internalStore.Count +
                    " records ( batch size " + commitBatchSize + " )");

                foreach (outputRecord record in this.internalStore)
                {
                    this.PopulateDataTable(record);

                    // Writing as soon as a batch fills keeps the DataTable at no more than
                    // commitBatchSize rows.
                    if (recordCount >= this.commitBatchSize)
                    {
                        try
                        {
                            this.WriteToDatabase(accessConn);
                        }
                        catch (SqlException ex)
                        {
                            // 2627 is SQL Server's primary key or unique constraint violation.
                            // With UseInternalTransaction the failed batch is rolled back and its
                            // rows are still in dataTable, so they are retried one by one and the
                            // duplicates are dropped.
                            if (2627 == ex.Number)
                            {
                                this.WriteToDatabaseIndividually(accessConn);
                            }
                            else
                            {
                                throw ex;
                            }
                        }
                    }
                    // end of batch        
                }
                // Writes the last partial batch. When the record count is an exact multiple of the
                // batch size, nothing is left to write here.
                if (0 < recordCount)
                {
                    try
                    {
                        this.WriteToDatabase(accessConn);
                    }
                    catch (SqlException ex)
                    {
                        if (2627 == ex.Number)
                        {
                            this.WriteToDatabaseIndividually(accessConn);
                        }
                        else
                        {
                            throw ex;
                        }
                    }
                }
            }
            PmacLogManager.LogWriter.LogDebug("UtiliCore.AccessDataConnection.BulkUploadToSql finished.");
        }

        /// <summary>
        /// Adds the outputRecord provided to the data table for upload.
        /// </summary>
        /// <param name="record"></param>
        private void PopulateDataTable(outputRecord record)
        {
            // Values are set by column index, so the order must match InitializeStructures.
            DataRow dataRow = dataTable.NewRow();
            dataRow[0] = record.SiteID;
            dataRow[1] = record.Channel;
            dataRow[2] = record.SiteRef;
            dataRow[3] = record.Timestamp;
            dataRow[4] = record.Data;

            dataTable.Rows.Add(dataRow);
            this.recordCount++;
        }

        /// <summary>
        /// Used for bulk uploads
        /// </summary>
        /// <param name="accessConn"></param>
        private void WriteToDatabase(SqlConnection accessConn)
        {
            // TableLock takes a bulk update lock for the copy, and FireTriggers runs the table's
            // insert triggers. UseInternalTransaction requires the external transaction argument
            // to be null.
            using (SqlBulkCopy bulkCopy = new SqlBulkCopy(accessConn, SqlBulkCopyOptions.TableLock | SqlBulkCopyOptions.FireTriggers | SqlBulkCopyOptions.UseInternalTransaction, null))
            {
                bulkCopy.DestinationTableName = this.tableName;
                bulkCopy.WriteToServer(this.dataTable);
                // This is reached only when WriteToServer succeeds. On failure the rows stay in
                // the table for WriteToDatabaseIndividually.
                this.dataTable.Clear();
                this.recordCount = 0;
            }
        }

        /// <summary>
        /// Uploads the data table row by row 
        /// </summary>
        /// <param name="accessConn"></param>
        private void WriteToDatabaseIndividually(SqlConnection accessConn)
        {
            // The table name is placed into the command text, while the row values are passed as
            // parameters in DataTable column order.
            string sqlCmd = string.Format("INSERT INTO {0} " +
                    "(SiteId, Channel, SiteRef, TimeStamp, Data) " +
                    "VALUES (@sn, @c, @sr, @ts, @d)", this.tableName);

            foreach (DataRow row in this.dataTable.AsEnumerable())
            {                
                using (SqlCommand cmd = new SqlCommand(
                    sqlCmd,
                    accessConn))
                {

                    cmd.Parameters.AddWithValue("@sn", row[0]);
                    cmd.Parameters.AddWithValue("@c", row[1]);
                    cmd.Parameters.AddWithValue("@sr", row[2]);
                    cmd.Parameters.AddWithValue("@ts", row[3]);
                    cmd.Parameters.AddWithValue("@d", row[4]);

                    try
                    {
                        cmd.ExecuteNonQuery();
                    }
                    catch (SqlException ex)
                    {
                        // Only duplicate-key errors are absorbed. Any other error ends the method
                        // before the table is cleared.
                        if (ex.Number != 2627)
                        {
                            throw ex;
                        }
                        // discard duplicates
                        cmd.Parameters.Clear();
                    }// No other Exceptions should be caught
                }
            }
            // Clears the batch whether its rows were inserted or skipped as duplicates.
            this.dataTable.Clear();
            this.recordCount = 0;
        }
    }// End of Class
}// End of Namespace
