/*
 * Turns raw readings, each an object array of site ID, channel, site reference, timestamp and
 * value, into typed records and bulk copies them into a SQL Server table in batches. Load builds
 * the record list, and Flush moves records into a DataTable, writing it each time its row count
 * reaches the batch size and once more for any remainder. If a bulk write fails with error 2627, a
 * unique key violation, the same rows are inserted one by one and duplicates are skipped. Every
 * successful write path clears the DataTable and resets recordCount, so each batch starts empty.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;

namespace Tellano.PmacOPC.PmacConnection.ClassicPmac
{
    public class outputRecord
    {
        public int SiteID;
        public int Channel;
        public string SiteRef;
        public DateTime Timestamp;
        public double Data;

        public outputRecord()
        {
        }

        public outputRecord(int SiteID, int Channel, string SiteRef, DateTime Timestamp, double Data)
        {
            this.SiteID = SiteID;
            this.Channel = Channel;
            this.SiteRef = SiteRef;
            this.Timestamp = Timestamp;
            this.Data = Data;
        }
    }

    public class BulkUploadToSql
    {
        /// <summary>
        /// Records accepted by Load, kept until Flush copies them into dataTable.
        /// </summary>
        private List<outputRecord> internalStore;
        
        /// <summary>
        /// The constructor replaces this with a table named after the destination table.
        /// </summary>
        protected DataTable dataTable = new DataTable();
        protected string tableName;
        /// <summary>
        /// Rows in dataTable not yet written; Flush compares it with commitBatchSize.
        /// </summary>
        protected int recordCount;
        protected int commitBatchSize;

        /// <summary>
        /// Constructors are private, so Load is the only way to get an instance.
        /// </summary>
        private BulkUploadToSql(string tableName, int commitBatchSize)
        {
            internalStore = new List<outputRecord>();            
            this.tableName = tableName;
            dataTable = new DataTable(tableName);
            recordCount = 0;
            this.commitBatchSize = commitBatchSize;
            InitializeStructures();
        }

        /// <summary>
        /// Defaults used by Load: table "CelloData", batches of 1000 rows.
        /// </summary>
        private BulkUploadToSql()
            : this("CelloData", 1000)
        {

        }

        /// <summary>
        /// Columns are read back by position in PopulateDataTable and WriteToDatabaseIndividually,
        /// so this order must stay fixed.
        /// </summary>
        private void InitializeStructures()
        {
            dataTable.Columns.Add("SiteID", typeof(int));
            // Int16 matches the Convert.ToInt16 range check on the channel in Load.
            dataTable.Columns.Add("Channel", typeof(Int16));
            dataTable.Columns.Add("SiteRef", typeof(string));
            dataTable.Columns.Add("Timestamp", typeof(DateTime));
            dataTable.Columns.Add("Data", typeof(double));
        }

        /// <summary>
        /// Items are expected in the order site ID, channel, site reference, timestamp, value.
        /// </summary>
        public static BulkUploadToSql Load(List<object[]> newRecordItems)
        {
            BulkUploadToSql bulk = new BulkUploadToSql();

            foreach (object[] item in newRecordItems)
            {
                try
                {
                    double data = Convert.ToDouble(item[4]);
                    // Double.Equals treats NaN as equal to NaN, so readings with no value are
                    // dropped here.
                    if (!data.Equals(Double.NaN))
                    {
                        // A site ID outside Int32 or a channel outside Int16 throws
                        // OverflowException, which skips only this item.
                        outputRecord outRec = new outputRecord(Convert.ToInt32(item[0]), Convert.ToInt16(item[1]), item[2].ToString(), (DateTime)item[3], data);
                        bulk.internalStore.Add(outRec);
                    }
                }
                catch (OverflowException)
                {
                    PmacLogManager.LogWriter.LogDebug("EnterprisePmac.AccessDataConnection.BulkUploadToSql.Load - Could not add item to SQL; The Site ID or Channel is too large.");
                }
            }    

            return bulk;
        }

        public void Flush(SqlConnection accessConn)
        {
            PmacLogManager.LogWriter.LogDebug("ClassicPmac.AccessDataConnection.BulkUploadToSql starting.");
            if (0 < internalStore.Count)
            {
                PmacLogManager.LogWriter.LogDebug("ClassicPmac.AccessDataConnection.BulkUploadToSql found " + internalStore.Count + " records ( batch size " + commitBatchSize + " )");
                foreach (outputRecord record in internalStore)
                {
                    PopulateDataTable(record);

                    // With 2500 records and a batch size of 1000, this writes at rows 1000 and
                    // 2000, and the block after the loop writes the last 500.
                    if (recordCount >= commitBatchSize)
                    {
                        try
                        {
                            WriteToDatabase(accessConn);
                        }
                        catch (SqlException ex)
                        {
                            // The whole table goes to the server in one internal transaction, so
                            // on failure none of its rows are kept and dataTable still holds them
                            // for the row-by-row retry.
                            if (ex.Number == 2627)
                            {
                                WriteToDatabaseIndividually(accessConn);
                            }
                            else
                            {
                                throw ex;
                            }
                        }
                    }
                }

                // Writes the final partial batch, which never reached commitBatchSize inside the
                // loop.
                if (recordCount > 0)
                {
                    try
                    {
                        WriteToDatabase(accessConn);
                    }
                    catch (SqlException ex)
                    {
                        if (ex.Number == 2627)
                        {
                            WriteToDatabaseIndividually(accessConn);
                        }
                        else
                        {
                            throw ex;
                        }
                    }
                }
            }
            PmacLogManager.LogWriter.LogDebug("ClassicPmac.AccessDataConnection.BulkUploadToSql finished.");
        }

        private void PopulateDataTable(outputRecord record)
        {
            // A row that fails to build is dropped without being counted.
            try
            {
                DataRow drCurrent;
                drCurrent = dataTable.NewRow();
                drCurrent[0] = record.SiteID;
                drCurrent[1] = record.Channel;
                drCurrent[2] = record.SiteRef;
                drCurrent[3] = record.Timestamp;
                drCurrent[4] = record.Data;
                dataTable.Rows.Add(drCurrent);
                recordCount++;
            }
            catch (Exception)
            {
                // Continue processing.
            }
        }

        private void WriteToDatabase(SqlConnection accessConn)
        {
            // WriteToServer is given no batch size, so each call sends the whole table in one
            // internal transaction.
            using (SqlBulkCopy bulkCopy = new SqlBulkCopy(accessConn, SqlBulkCopyOptions.TableLock | SqlBulkCopyOptions.FireTriggers | SqlBulkCopyOptions.UseInternalTransaction, null))
            {
                bulkCopy.DestinationTableName = tableName;
                bulkCopy.WriteToServer(dataTable);
                // Only reached on success; on an exception the rows stay in the table for Flush's
                // fallback.
                dataTable.Clear();
                recordCount = 0;
            }
        }

        private void WriteToDatabaseIndividually(SqlConnection accessConn)
        {
            const string sqlTemplate = "INSERT INTO {0} (SiteId, Channel, SiteRef, TimeStamp, Data) VALUES (@sn, @c, @sr, @ts, @d)";
            String cmdSql;
            // The table name is placed into the SQL text, and the values are passed as parameters.
            cmdSql = String.Format(sqlTemplate, tableName);
            foreach (DataRow record in dataTable.AsEnumerable())
            {
                using (SqlCommand cmd = new SqlCommand(cmdSql, accessConn))
                {
                    cmd.Parameters.AddWithValue("@sn", record[0]);      // SiteId
                    cmd.Parameters.AddWithValue("@c", record[1]);       // Channel
                    cmd.Parameters.AddWithValue("@sr", record[2]);      // SiteRef
                    // The timestamp is sent as the DateTime itself, as the bulk copy sends it.
                    cmd.Parameters.AddWithValue("@ts", record[3]);      // Timestamp
                    cmd.Parameters.AddWithValue("@d", record[4]);       // Data
                    try
                    {
                        cmd.ExecuteNonQuery();
                    }

                    catch (SqlException ex)
                    {
                        // The duplicate row is skipped and the loop goes on with the next row; any
                        // other error stops the insert.
                        if (ex.Number == 2627)      // Duplicate key; unique constraint violated
                        {
                            cmd.Parameters.Clear();
                        }
                        else
                        {
                            throw ex;
                        }
                    }
                }
            }
            // Resets the buffer the same way WriteToDatabase does, so Flush can keep filling it
            // for the next batch.
            dataTable.Clear();
            recordCount = 0;
         }
     }
}
