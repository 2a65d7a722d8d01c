using System.Collections.Generic;
using System.IO;

namespace IniHelper
{
    /// <summary>
    /// Reads the INI file that the app setting "IniFile" names. Lines are key=value; [section]
    /// headers and lines starting with ';' are passed over, so a key is found in any section.
    /// </summary>
    public static class IniReader
    {
        private static Dictionary<string, string> values;
        private static string loadedFile;

        /// <summary>
        /// Reads the file again; the properties load it on first use when Load was not called, and
        /// when the setting names another file.
        /// </summary>
        public static void Load()
        {
            string file = ConfigurationManager.Configuration.IniFile;
            Dictionary<string, string> read = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (string line in File.ReadAllLines(file))
            {
                string text = line.Trim();
                int equals = text.IndexOf('=');
                if (equals > 0 && !text.StartsWith(";") && !text.StartsWith("["))
                {
                    read[text.Substring(0, equals).Trim()] = text.Substring(equals + 1).Trim();
                }
            }
            values = read;
            loadedFile = file;
        }

        public static string DatDir
        {
            get { return Get("DatDir"); }
        }

        public static string LgrDir
        {
            get { return Get("LgrDir"); }
        }

        /// <summary>
        /// Connection string of the site, alarm and request database.
        /// </summary>
        public static string ConnStr
        {
            get { return Get("ConnStr"); }
        }

        private static string Get(string key)
        {
            if (values == null || loadedFile != ConfigurationManager.Configuration.IniFile)
            {
                Load();
            }
            string value;
            return values.TryGetValue(key, out value) ? value : null;
        }
    }
}
