/*
 * Sets up a fake DA host for the plug-in tests. It writes sample .dat and .lgr files for several
 * logger types, an ini, an output database and the Classic settings. It then starts AppPlugin with
 * callbacks that record every item it adds and every value it sets. Tests construct it, call
 * Start, look items up by name through Handle and Value, and use WaitFor to poll until the refresh
 * thread has pushed values. The lock on Values guards Names, Values and Updates together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using PmacOPC.Tests;
using QuaveTo;
using Xunit;

namespace QuaveTo.Tests
{
    /// <summary>
    /// Plays the DA host: sample sites, the plug-in's settings, callbacks that keep item values.
    /// The plug-in keeps its shutdown flag in a static, so each start clears it as a new host
    /// process would have it.
    /// </summary>
    public sealed class DaHost : IDisposable
    {
        public readonly string Folder = TestEnv.NewFolder();
        public readonly string Dat;
        public readonly string Lgr;
        public readonly string Output;
        public readonly Dictionary<string, string> Settings;
        /// <summary>
        /// Item names and latest values, keyed by handle.
        /// </summary>
        public readonly Dictionary<int, string> Names = new Dictionary<int, string>();
        public readonly Dictionary<int, object> Values = new Dictionary<int, object>();
        /// <summary>
        /// Each value set, kept as 'name=value' in arrival order.
        /// </summary>
        public readonly List<string> Updates = new List<string>();
        public AppPlugin Plugin;

        public DaHost()
        {
            Dat = Directory.CreateDirectory(Path.Combine(Folder, "dat")).FullName;
            Lgr = Directory.CreateDirectory(Path.Combine(Folder, "lgr")).FullName;
            Output = TestEnv.Database(Path.Combine(Folder, "output.db"), "Tellano.PmacOPC.PmacConnection/sql/Output.sql");
            TestEnv.Dat(Path.Combine(Dat, "0101_01.dat"), "Entrada", 2, TestEnv.Start, 150, "m", "0", 254, 0, new byte[] { 40, 42, 45 });
            TestEnv.Dat(Path.Combine(Dat, "0101_02.dat"), "Saida", 2, TestEnv.Start, 150, "m", "0", 254, 0, new byte[] { 30 });
            TestEnv.Dat(Path.Combine(Dat, "0101_09.dat"), "Nine", 2, TestEnv.Start, 150, "m", "0", 254, 0, new byte[] { 1 });
            // A copy under the unpadded channel number 6, next to the padded names.
            File.Copy(Path.Combine(Dat, "0101_02.dat"), Path.Combine(Dat, "0101_6.dat"));
            // Strategy 8 with 16-bit samples and range 32766.
            TestEnv.Dat(Path.Combine(Dat, "0202_01.dat"), "Filtro", 8, TestEnv.Start, 150, "m", "0", 32766, 0, TestEnv.Shorts(1200, 1250));
            TestEnv.Dat(Path.Combine(Dat, "0202_02.dat"), "Hyp", 17, TestEnv.Start, 150, "m", "0", 100, 0, new byte[] { 1 });
            TestEnv.Dat(Path.Combine(Dat, "0202_03.dat"), "Nivel", 2, TestEnv.Start, 150, "m", "0", 254, 0, new byte[] { 7 });
            TestEnv.Dat(Path.Combine(Dat, "0303_01.dat"), "Vazao", 3, TestEnv.Start, 150, "l/s", "0", 254, 0, new byte[] { 90, 10, 50, 3, 95, 12, 55, 4 });
            // Site 0404 has a .dat file but no .lgr file.
            TestEnv.Dat(Path.Combine(Dat, "0404_01.dat"), "No logger", 2, TestEnv.Start, 150, "m", "0", 254, 0, new byte[] { 1 });
            // Logger files are key=value text with sections: the first line names the device type,
            // and Bgs and Gps build the per-channel sections.
            File.WriteAllText(Path.Combine(Lgr, "0101.lgr"), "Device=BGS\nSiteName=Norte\n" + Bgs(1, "Pressao Entrada.") + Bgs(2, "Pressao Saida") + Bgs(9, "Nine"));
            File.WriteAllText(Path.Combine(Lgr, "0202.lgr"), "Device=GPSR_AV_N3\nSiteName=Sul\n" + Gps(1, "Filtro Principal") + Gps(2, "Hyp") + Gps(3, "Nivel"));
            // The Cello6 site adds a log rate, an installation section and an alarm section for
            // its single channel.
            File.WriteAllText(Path.Combine(Lgr, "0303.lgr"), "Device=Cello6\nSiteName=Leste\nLogRate=15\n" + Gps(1, "Vazao")
                + "[Installation 1]\nChannelIndex=0\nVolumePerPulse=10\n[Alarm 1]\nIndex=1\nHighThreshold=20\nLowThreshold=2\n");
            // This ini has no sections, and its folder paths end with '/'.
            File.WriteAllText(Path.Combine(Folder, "pmac.ini"), "DatDir=" + Dat + "/\nLgrDir=" + Lgr + "/\n");
            Settings = new Dictionary<string, string>
            {
                { "PmacType", "Classic" }, { "PmacDatabase", Path.Combine(Folder, "site.db") }, { "PmacDataFolder", Dat }, { "PmacLGRFolder", Lgr },
                { "IniFile", Path.Combine(Folder, "pmac.ini") }, { "OutputConnectionString", "Data Source=" + Output },
                { "RefreshRate", "100" }, { "WriteToDatabase", "true" }, { "TimeStampFormat", "Unix" }, { "LogFileDays", "2" },
            };
            // Changes the current directory of the whole test process to this folder.
            Environment.CurrentDirectory = Folder;
        }

        private static string Bgs(int n, string measurand)
        {
            return "[AnalogInput " + n + "]\nMeasurand=" + measurand + "\nRange=100\nOffset=0\nAlarmLevelHigh=80\nAlarmLevelLow=10\nAlarmStatusHigh=false\nAlarmStatusLow=true\n"
                + "AlarmMaskHigh=true\nAlarmMaskLow=true\nAlarmDialoutHigh=true\nAlarmDialoutLow=false\n";
        }

        private static string Gps(int n, string name)
        {
            return "[Channel " + n + "]\nName=" + name + "\nInputOffset=0\nInputRange=65535\nOutputOffset=0\nOutputRange=2000\nHighThresholdEngineering=1500\n"
                + "LowThresholdEngineering=100\nInputCurrentlyHigh=true\nInputCurrentlyLow=false\nHighAlarmEnabled=true\nLowAlarmEnabled=false\n";
        }

        public void Start()
        {
            TestEnv.Settings(Settings);
            // The field name must match AppPlugin's private static. If it is renamed, GetField
            // returns null and this line throws.
            typeof(AppPlugin).GetField("shutdown", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            Plugin = new AppPlugin();
            // The callbacks are set before CreateServerItems so that every item added there gets
            // recorded.
            Plugin.cbAddItem = (handle, name, access, value, quality, time, rate) =>
            {
                lock (Values)
                {
                    Names[handle] = name;
                    Values[handle] = value;
                }
                return 0;
            };
            Plugin.cbSetItemValue = (handle, value, quality, time) =>
            {
                lock (Values)
                {
                    Values[handle] = value;
                    // Names[handle] throws if a value arrives for a handle that was never added.
                    Updates.Add(Names[handle] + "=" + value);
                }
                return 0;
            };
            // Item creation gets an empty string and must return 0.
            Assert.Equal(0, Plugin.CreateServerItems(string.Empty));
        }

        public int Handle(string name)
        {
            lock (Values)
            {
                // Single throws when no item, or more than one item, has this name.
                return Names.Single(n => n.Value == name).Key;
            }
        }

        public object Value(string name)
        {
            lock (Values)
            {
                // Handle takes the same lock again, which the monitor allows on the same thread.
                return Values[Handle(name)];
            }
        }

        /// <summary>
        /// Waits up to ten seconds for the refresh thread to bring the condition about.
        /// </summary>
        public void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                // Polls every 50 ms and fails the test once ten seconds pass without the condition
                // holding.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), "the refresh thread did not get there in time");
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            // Skips the signal when Start was never called or the plug-in has already shut down.
            if (Plugin != null && !AppPlugin.Shutdown)
            {
                Plugin.ShutdownSignal();
            }
        }
    }
}
