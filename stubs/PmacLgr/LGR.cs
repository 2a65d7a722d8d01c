// Stand-in for the logger-file library PMAC_LGR, which is not to be had here. Each site's logger
// tables are kept in a plain text file: "key=value" lines, the logger's own first (Device,
// SiteName, LogRate), then one "[Table n]" section a table (AnalogInput, Channel, Alarm,
// Installation). Tables read and set their section; Save writes the file back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Tellano
{
    /// <summary>
    /// Parses a logger file into sections of text values, picking BGS_LGR, C6_LGR or GPS_LGR from
    /// the Device value in the unnamed section that holds the lines before the first header. Open
    /// hands all sections to that class's Load and only then marks the full path as held. While a
    /// path is held, every other Open of it gives null, whether for reading or writing, until Close
    /// removes it. Save writes the sections back in their read order. Tables places each "[name n]"
    /// section at index n - 1 and leaves null where a number is absent.
    /// </summary>
    public enum Device
    {
        BGS,
        GPS_LT,
        GPS_AV_N2,
        GPSR_AV_N3,
        GPSR_AV_N4,
        Cello6,
        Cello6LT,
        STP,
        Strain100x,
        WGP,
        Titan,
        Am335GPS,
    }
}

namespace PMAC_LGR
{
    /// <summary>
    /// One section of the file: its values by key, as text.
    /// </summary>
    public class LgrTable
    {
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>();

        internal string Text(string key)
        {
            string value;
            return Values.TryGetValue(key, out value) ? value : string.Empty;
        }

        internal double Number(string key)
        {
            return double.Parse(Values[key], CultureInfo.InvariantCulture);
        }

        internal bool Flag(string key)
        {
            return bool.Parse(Values[key]);
        }

        internal void Set(string key, object value)
        {
            Values[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    public class LgrHeader
    {
        private readonly LgrTable table;

        internal LgrHeader(LgrTable table)
        {
            this.table = table;
        }

        public string SiteName
        {
            get { return table.Text("SiteName"); }
        }
    }

    public abstract class LGR
    {
        private static readonly HashSet<string> heldForWriting = new HashSet<string>();
        private string path;
        private bool forWriting;
        internal LgrTable Logger;
        internal List<KeyValuePair<string, LgrTable>> Sections;

        public Tellano.Device DeviceType { get; private set; }

        public LgrHeader Header
        {
            get { return new LgrHeader(Logger); }
        }

        /// <summary>
        /// Null when the file is missing or another caller holds it for writing.
        /// </summary>
        public static LGR Open(string path, bool forWriting)
        {
            string full = Path.GetFullPath(path);
            lock (heldForWriting)
            {
                if (!File.Exists(full) || heldForWriting.Contains(full))
                {
                    return null;
                }
                List<KeyValuePair<string, LgrTable>> sections = new List<KeyValuePair<string, LgrTable>> { new KeyValuePair<string, LgrTable>(string.Empty, new LgrTable()) };
                foreach (string raw in File.ReadAllLines(full))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        sections.Add(new KeyValuePair<string, LgrTable>(line.Substring(1, line.Length - 2), new LgrTable()));
                    }
                    else if (line.Contains("="))
                    {
                        sections[sections.Count - 1].Value.Values[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
                    }
                }
                Tellano.Device device = (Tellano.Device)Enum.Parse(typeof(Tellano.Device), sections[0].Value.Text("Device"));
                LGR lgr = device == Tellano.Device.BGS ? new BGS.BGS_LGR()
                    : device == Tellano.Device.Cello6 || device == Tellano.Device.Cello6LT || device == Tellano.Device.STP ? new Cello6.C6_LGR() : (LGR)new GPS.GPS_LGR();
                lgr.path = full;
                lgr.forWriting = forWriting;
                lgr.DeviceType = device;
                lgr.Logger = sections[0].Value;
                lgr.Sections = sections;
                lgr.Load();
                if (forWriting)
                {
                    heldForWriting.Add(full);
                }
                return lgr;
            }
        }

        /// <summary>
        /// Lets a file held for writing be opened again; closing twice does nothing more.
        /// </summary>
        public void Close()
        {
            lock (heldForWriting)
            {
                if (forWriting)
                {
                    heldForWriting.Remove(path);
                    forWriting = false;
                }
            }
        }

        public void Save()
        {
            if (!forWriting)
            {
                throw new InvalidOperationException("The logger file was not opened for writing: " + path);
            }
            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, LgrTable> section in Sections)
            {
                if (section.Key.Length > 0)
                {
                    lines.Add("[" + section.Key + "]");
                }
                lines.AddRange(section.Value.Values.Select(v => v.Key + "=" + v.Value));
            }
            File.WriteAllLines(path, lines);
        }

        internal abstract void Load();

        /// <summary>
        /// The sections named "[name n]", indexed by n - 1.
        /// </summary>
        internal T[] Tables<T>(string name, Func<LgrTable, T> make) where T : class
        {
            List<KeyValuePair<string, LgrTable>> found = Sections.Where(s => s.Key.StartsWith(name + " ")).ToList();
            T[] tables = new T[found.Count == 0 ? 0 : found.Max(s => int.Parse(s.Key.Substring(name.Length + 1)))];
            foreach (KeyValuePair<string, LgrTable> section in found)
            {
                tables[int.Parse(section.Key.Substring(name.Length + 1)) - 1] = make(section.Value);
            }
            return tables;
        }
    }
}
