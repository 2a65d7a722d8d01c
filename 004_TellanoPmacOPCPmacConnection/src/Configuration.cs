using System.Configuration;
using Tellano.PmacOPC.PmacConnection.Interfaces;

namespace Tellano.PmacOPC.PmacConnection
{
    /// <summary>
    /// Each property reads its key from appSettings on every access; nothing is cached here. If a
    /// key is missing from the config file, GetValue throws InvalidOperationException.
    /// </summary>
    public class Configuration : IConfiguration
    {
        public string PmacType
        {
            get
            {
                AppSettingsReader appSettingsReader = new AppSettingsReader();

                object config = appSettingsReader.GetValue("PmacType",typeof(string));
                return (string) config;
            }        
        }

        public string PmacSiteDatabaseLocation
        {
            get
            {
                AppSettingsReader appSettingsReader = new AppSettingsReader();

                // The key is "PmacDatabase", not the property name, so renaming either side breaks
                // the lookup. PmacDataLocation likewise reads "PmacDataFolder".
                object config = appSettingsReader.GetValue("PmacDatabase", typeof(string));
                return (string)config;
            }
        }

        public string PmacDataLocation
        {
            get
            {
                AppSettingsReader appSettingsReader = new AppSettingsReader();
                object config = appSettingsReader.GetValue("PmacDataFolder", typeof(string));
                return (string)config;
            }
        }

        public string webUsername
        {
            get
            {
                AppSettingsReader appSettingsReader = new AppSettingsReader();
                object config = appSettingsReader.GetValue("webUsername", typeof(string));
                return (string)config;
            }
        }

        /// <summary>
        /// Read from the config file as plain text, like the username.
        /// </summary>
        public string webPassword
        {
            get
            {
                AppSettingsReader appSettingsReader = new AppSettingsReader();
                object config = appSettingsReader.GetValue("webPassword", typeof(string));
                return (string)config;
            }
        }

        /// <summary>
        /// The time-conversion and daylight-saving options come back as raw strings; any conversion
        /// to a flag is left to callers.
        /// </summary>
        public string convertLocalSystemTime
        {
            get
            {
                AppSettingsReader appSettingsReader = new AppSettingsReader();
                object config = appSettingsReader.GetValue("convertLocalSystemTime", typeof(string));
                return (string)config;
            }
        }

        public string convertBaseSystemTime
        {
            get
            {
                AppSettingsReader appSettingsReader = new AppSettingsReader();
                object config = appSettingsReader.GetValue("convertBaseSystemTime", typeof(string));
                return (string)config;
            }
        }

        public string addDaylightSavingsOffset
        {
            get
            {
                AppSettingsReader appSettingsReader = new AppSettingsReader();
                object config = appSettingsReader.GetValue("addDaylightSavingsOffset", typeof(string));
                return (string)config;
            }
        }
    }
}
