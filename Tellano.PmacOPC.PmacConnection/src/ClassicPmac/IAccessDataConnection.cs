/*
 * Data access contract for the classic back end: parameterised queries returned as a DataTable,
 * plus bulk inserts of object-array rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;

namespace Tellano.PmacOPC.PmacConnection.ClassicPmac
{
    public interface IAccessDataConnection
    {
        DataTable PopulateDataTable(string query, Dictionary<string, Object> parameters, Boolean outputConn = false);
        void SimpleBulkInsert(List<Object[]> newRecordItems, Boolean outputConn = false);
    }
}
