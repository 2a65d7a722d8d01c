/*
 * Reads the application's appSettings through AppSettingsReader, with one static property per key
 * and no caching here, so every access creates a new reader and looks the key up again. The older
 * properties repeat the reader code inline, and the later ones share the generic Read<T> helper,
 * which also converts text to bool or int. CheckConfigFileFields builds the list of required keys
 * from the PmacType value and the WriteToDatabase flag. Calling it first reports every missing key
 * in one error, where a getter would throw on its own key alone.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using Tellano.PmacOPC.PmacConnection.Interfaces;

namespace ConfigurationManager
{
    public static class Configuration
    {
        /// <summary>
        /// AppSettingsReader throws InvalidOperationException when the key is absent; for a string
        /// target the stored text is returned without conversion.
        /// </summary>
        public static string PmacType
        {
            get
            {
                AppSettingsReader appSettingsReader = new AppSettingsReader();

                object config = appSettingsReader.GetValue("PmacType",typeof(string));
                return (string) config;
            }        
        }

        public static string PmacDatabase
        {
            get
            {
                AppSettingsReader appSettingsReader = new AppSettingsReader();

                // PmacDataLocation reads "PmacDataFolder" and PmacLGRLocation "PmacLGRFolder".
                object config = appSettingsReader.GetValue("PmacDatabase", typeof(string));
                return (string)config;
            }
        }

        public static string PmacDataLocation
        {
            get
            {
                AppSettingsReader appSettingsReader = new AppSettingsReader();
                object config = appSettingsReader.GetValue("PmacDataFolder", typeof(string));
                return (string)config;
            }
        }

        /// <summary>
        /// The key is the lowercase "webUsername", the same spelling CheckConfigFileFields requires
        /// when PmacType is Cloud.
        /// </summary>
        public static string WebUsername
        {
            get
            {
                AppSettingsReader appSettingsReader = new AppSettingsReader();
                object config = appSettingsReader.GetValue("webUsername", typeof(string));
                return (string)config;
            }
        }

        public static string WebPassword
        {
            get
            {
                AppSettingsReader appSettingsReader = new AppSettingsReader();
                object config = appSettingsReader.GetValue("webPassword", typeof(string));
                return (string)config;
            }
        }

        /// <summary>
        /// Returned as raw text for the caller to interpret; CheckConfigFileFields requires it only
        /// when PmacType is exactly "Local".
        /// </summary>
        public static string ConvertLocalSystemTime
        {
            get
            {
                AppSettingsReader appSettingsReader = new AppSettingsReader();
                object config = appSettingsReader.GetValue("convertLocalSystemTime", typeof(string));
                return (string)config;
            }
        }

        public static string ConvertBaseSystemTime
        {
            get
            {
                AppSettingsReader appSettingsReader = new AppSettingsReader();
                object config = appSettingsReader.GetValue("convertBaseSystemTime", typeof(string));
                return (string)config;
            }
        }

        public static string AddDaylightSavingsOffset
        {
            get
            {
                AppSettingsReader appSettingsReader = new AppSettingsReader();
                object config = appSettingsReader.GetValue("addDaylightSavingsOffset", typeof(string));
                return (string)config;
            }
        }
            /// <summary>
            /// CheckConfigFileFields requires this key only when PmacType is neither "Cloud" nor
            /// "Local".
            /// </summary>
            public static string PmacLGRLocation
        {
            get { return Read<string>("PmacLGRFolder"); }
        }

        /// <summary>
        /// Path of the INI file that IniHelper.IniReader reads (DatDir, LgrDir, ConnStr).
        /// </summary>
        public static string IniFile
        {
            get { return Read<string>("IniFile"); }
        }

        public static string OutputConnectionString
        {
            get { return Read<string>("OutputConnectionString"); }
        }

        /// <summary>
        /// Conversion accepts "true" or "false" in any letter case; any other text makes GetValue
        /// throw.
        /// </summary>
        public static bool WebUseSSL
        {
            get { return Read<bool>("WebUseSSL"); }
        }

        /// <summary>
        /// Milliseconds the refresh thread sleeps between passes.
        /// </summary>
        public static int RefreshRate
        {
            // For example, "1000" becomes 1000; text that is not an integer makes GetValue throw.
            get { return Read<int>("RefreshRate"); }
        }

        public static bool WriteToDatabase
        {
            get { return Read<bool>("WriteToDatabase"); }
        }

        /// <summary>
        /// "Unix" or a DateTime format string for the timestamp items.
        /// </summary>
        public static string TimeStampFormat
        {
            get { return Read<string>("TimeStampFormat"); }
        }

        /// <summary>
        /// Returned as text and not parsed here.
        /// </summary>
        public static string LogFileDays
        {
            get { return Read<string>("LogFileDays"); }
        }

        /// <summary>
        /// The folder that holds the logs folder and LastReadRefs.txt.
        /// </summary>
        public static string CurrentDirectory
        {
            // The process working directory at the moment of access, which need not be the
            // executable's folder.
            get { return Environment.CurrentDirectory; }
        }

        /// <summary>
        /// Throws ConfigurationErrorsException naming every setting that the chosen PmacType needs
        /// and the config file lacks.
        /// </summary>
        public static void CheckConfigFileFields()
        {
            // Inside the namespace ConfigurationManager that simple name resolves to the
            // namespace, so the class needs its full name.
            NameValueCollection settings = System.Configuration.ConfigurationManager.AppSettings;
            // These five keys are required whatever PmacType is.
            List<string> required = new List<string> { "PmacType", "IniFile", "RefreshRate", "WriteToDatabase", "TimeStampFormat" };
            string type = settings["PmacType"];
            // The comparison is exact and case-sensitive, so any other value, and an absent
            // PmacType, falls through to the final branch.
            if (type == "Cloud")
            {
                required.AddRange(new[] { "PmacDatabase", "WebUseSSL", "webUsername", "webPassword" });
            }
            else if (type == "Local")
            {
                required.AddRange(new[] { "convertBaseSystemTime", "convertLocalSystemTime", "addDaylightSavingsOffset" });
            }
            else
            {
                required.AddRange(new[] { "PmacDatabase", "PmacDataFolder", "PmacLGRFolder" });
            }
            // Only the exact lowercase "true" adds OutputConnectionString, while the
            // WriteToDatabase getter would also read "True" as true.
            if (settings["WriteToDatabase"] == "true")
            {
                required.Add("OutputConnectionString");
            }
            // FindAll keeps the order of the list. With PmacType "Local", WriteToDatabase "true"
            // and only the five base keys present, the message lists convertBaseSystemTime,
            // convertLocalSystemTime, addDaylightSavingsOffset, OutputConnectionString.
            List<string> missing = required.FindAll(key => settings[key] == null);
            if (missing.Count > 0)
            {
                throw new ConfigurationErrorsException("Missing app settings: " + string.Join(", ", missing));
            }
        }

        /// <summary>
        /// GetValue returns the value already converted to T and boxed, so the cast only unboxes
        /// it; T must be a type GetValue can convert text into.
        /// </summary>
        private static T Read<T>(string key)
        {
            AppSettingsReader appSettingsReader = new AppSettingsReader();
            return (T)appSettingsReader.GetValue(key, typeof(T));
        }
    }
}
