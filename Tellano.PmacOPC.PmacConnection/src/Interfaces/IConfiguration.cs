/*
 * Read-only string settings for the PMAC connection: the PMAC type, the site database and data
 * locations, the web credentials and three time-conversion values.
 */
using System.Data.SqlClient;

namespace Tellano.PmacOPC.PmacConnection.Interfaces
{
    public interface IConfiguration
    {
        string PmacType { get; }
        string PmacSiteDatabaseLocation { get; }
        string PmacDataLocation { get; }
        string webUsername { get;}
        string webPassword { get;}
        string convertLocalSystemTime { get; }
        string convertBaseSystemTime { get; }
        string addDaylightSavingsOffset { get; }
    }
}
