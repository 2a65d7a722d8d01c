/*
 * UtiliCore data access contract, offering only a bulk insert of object-array rows.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Tellano.PmacOPC.PmacConnection.UtiliCore
{
    public interface IAccessDataConnection
    {
        void SimpleBulkInsert(List<Object[]> newRecordItems);
    }
}
