/*
 * Picks the IPmac implementation from the configured PmacType. "Cloud" builds the UtiliCore one,
 * which fetches data over HTTP and takes no FileManager. "Local" builds the EnterprisePmac one,
 * and any other value, including null, falls back to ClassicPmac. Both of those get a new
 * FileManager for file access.
 */
namespace Tellano.PmacOPC.PmacConnection
{
  using Tellano.PmacOPC.PmacConnection.ClassicPmac;
  using Tellano.PmacOPC.PmacConnection.EnterprisePmac;
  using Tellano.PmacOPC.PmacConnection.Interfaces;
  using Tellano.PmacOPC.PmacConnection.UtiliCore;
  
  /// <summary>
  /// Pmac connection factory
  /// </summary>
  public static class PmacFactory
  {
    /// <summary>
    /// Create object connection
    /// </summary>
    /// <returns>The pmac connection</returns>
    public static IPmac Create()
    {
      // The comparisons are exact and case-sensitive, so "cloud" or "LOCAL" reach the ClassicPmac
      // branch.
      if (ConfigurationManager.Configuration.PmacType == "Cloud")
      {
        return new UtiliCore.Pmac(new UtiliCore.AccessDataConnection());
      }
      else if (ConfigurationManager.Configuration.PmacType == "Local")
      {
        EnterprisePmac.AccessDataConnection accessDataConnection = new EnterprisePmac.AccessDataConnection();
        FileManager fileManager = new FileManager();
        return new EnterprisePmac.Pmac(accessDataConnection, fileManager);
      }
      else
      {
        ClassicPmac.AccessDataConnection accessDataConnection = new ClassicPmac.AccessDataConnection();
        FileManager fileManager = new FileManager();
        return new ClassicPmac.Pmac(accessDataConnection, fileManager);
      }
    }
  }
}
