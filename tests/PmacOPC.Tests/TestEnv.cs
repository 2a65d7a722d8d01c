/*
 * Builds the per-test environment shared by the PMAC and plug-in tests. It provides a temporary
 * folder under a per-process root, the host's app config with app settings and a log4net file
 * appender, SQLite databases built from the repository's schema files, and binary .dat sample
 * files. Test classes call NewFolder first, then fill the folder with Database and Dat. They call
 * Settings before PmacFactory or the plug-in reads the config.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using Microsoft.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PmacOPC.Tests
{
    /// <summary>
    /// Settings, sample files and databases for one test. App settings are global to the test
    /// process, so each test writes the whole config file again and tests do not run in parallel.
    /// </summary>
    public static class TestEnv
    {
        /// <summary>
        /// Named after the process id, so separate test runs at the same moment do not share
        /// folders.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "pmacopc-tests-" + Environment.ProcessId);
        public static readonly string LogFile = Path.Combine(Root, "test.log");
        /// <summary>
        /// Kind is Unspecified, so tests that compare UTC timestamps call ToUniversalTime on it.
        /// </summary>
        public static readonly DateTime Start = new DateTime(2026, 12, 1, 0, 0, 0);

        public static string RepoFile(string relative)
        {
            DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test binaries to the folder that holds PmacOPC.slnx, then resolves
            // the relative path there.
            while (!File.Exists(Path.Combine(dir.FullName, "PmacOPC.slnx")))
            {
                dir = dir.Parent;
            }
            return Path.Combine(dir.FullName, relative);
        }

        /// <summary>
        /// A fresh folder for the test, and the settings in the test host's config file.
        /// </summary>
        public static string NewFolder()
        {
            string folder = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Each folder gets its own registry directory through PMAC_REGISTRY_DIR, which holds
            // for the whole process until the next call.
            Environment.SetEnvironmentVariable("PMAC_REGISTRY_DIR", Path.Combine(folder, "registry"));
            return folder;
        }

        public static void Settings(Dictionary<string, string> settings)
        {
            StringBuilder xml = new StringBuilder();
            xml.Append("<?xml version=\"1.0\"?><configuration><configSections><section name=\"log4net\" type=\"log4net.Config.Log4NetConfigurationSectionHandler, log4net\"/></configSections><appSettings>");
            foreach (KeyValuePair<string, string> setting in settings)
            {
                // Only values are escaped for XML; keys are written as given.
                xml.Append("<add key=\"" + setting.Key + "\" value=\"" + SecurityElement.Escape(setting.Value) + "\"/>");
            }
            xml.Append("</appSettings><log4net><appender name=\"File\" type=\"log4net.Appender.FileAppender\"><file value=\"" + LogFile + "\"/>");
            xml.Append("<layout type=\"log4net.Layout.PatternLayout\"><conversionPattern value=\"%level %message%newline\"/></layout></appender>");
            xml.Append("<root><level value=\"INFO\"/><appender-ref ref=\"File\"/></root></log4net></configuration>");
            // Overwrites the whole config file of the running test host, so any key left out of
            // settings disappears.
            File.WriteAllText(System.Configuration.ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath, xml.ToString());
            // Makes the next read of appSettings load the new file instead of the cached section.
            System.Configuration.ConfigurationManager.RefreshSection("appSettings");
        }

        /// <summary>
        /// A SQLite database made from a schema file of the project, then the given statements.
        /// </summary>
        public static string Database(string path, string schema, params string[] statements)
        {
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + path))
            {
                connection.Open();
                // The schema file's whole text runs as one command, followed by the extra
                // statements in order.
                foreach (string sql in new[] { File.ReadAllText(RepoFile(schema)) }.Concat(statements))
                {
                    using (SqliteCommand command = new SqliteCommand(sql, connection))
                    {
                        command.ExecuteNonQuery();
                    }
                }
            }
            // Clearing the pools closes pooled connections, so this helper does not keep the file
            // open.
            SqliteConnection.ClearAllPools();
            return path;
        }

        public static List<object[]> Query(string path, string sql)
        {
            List<object[]> rows = new List<object[]>();
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + path))
            {
                connection.Open();
                // Each row comes back as an object array in column order, with SQLite integers as
                // long and text as string.
                using (SqliteDataReader reader = new SqliteCommand(sql, connection).ExecuteReader())
                {
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                }
            }
            SqliteConnection.ClearAllPools();
            return rows;
        }

        /// <summary>
        /// A .dat file: 78-byte header (30-byte id, strategy, six 16-bit start fields, 16-bit rate in
        /// tenths of a second, 15-byte units, 10-byte scale text, float range, float offset), then the
        /// sample bytes as given.
        /// </summary>
        public static void Dat(string path, string id, byte strategy, DateTime start, int rate, string units, string scale, float range, float offset, byte[] samples)
        {
            // BinaryWriter writes little-endian. The header is 30+1+12+2+15+10+4+4 = 78 bytes.
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(Fixed(id, 30));
                writer.Write(strategy);
                // Each start field is written as an unsigned 16-bit value, year first.
                foreach (int field in new[] { start.Year, start.Month, start.Day, start.Hour, start.Minute, start.Second })
                {
                    writer.Write((ushort)field);
                }
                writer.Write((ushort)rate);
                writer.Write(Fixed(units, 15));
                writer.Write(Fixed(scale, 10));
                writer.Write(range);
                writer.Write(offset);
                writer.Write(samples);
            }
        }

        public static byte[] Shorts(params short[] values)
        {
            // Two bytes per value, in the machine's byte order as BitConverter gives them.
            return values.SelectMany(BitConverter.GetBytes).ToArray();
        }

        private static byte[] Fixed(string text, int length)
        {
            // Zero-padded to length; text longer than length makes CopyTo throw.
            byte[] bytes = new byte[length];
            Encoding.ASCII.GetBytes(text).CopyTo(bytes, 0);
            return bytes;
        }
    }
}
