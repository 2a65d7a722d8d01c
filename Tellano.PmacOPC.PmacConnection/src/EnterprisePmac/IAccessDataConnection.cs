/*
 * Data access contract for the enterprise back end: adds parameterised updates and unparameterised
 * queries to the read and bulk-insert calls.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Data;

namespace Tellano.PmacOPC.PmacConnection.EnterprisePmac
{
    public interface IAccessDataConnection
    {
        DataTable PopulateDataTable(string query, Dictionary<string, Object> parameters, Boolean outputConn = false);
        /// <summary>
        /// Returns Object so a single call can either just execute or, with returnQueryValue set,
        /// hand back a value from the query.
        /// </summary>
        Object UpdateTable(string query, Dictionary<string, Object> parameters, Boolean returnQueryValue = false, Boolean outputConn = false);
        void SimpleBulkInsert(List<Object[]> newRecordItems, Boolean outputConn = false);
        Object ExecSimpleQuery(string query, Boolean returnQueryValue = false, Boolean outputConn = false);
    }
}
