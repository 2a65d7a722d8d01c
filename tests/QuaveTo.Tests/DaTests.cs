/*
 * Drives the plugin end to end through a DaHost. Each test builds a host over its own folder of
 * logger .lgr and .dat files, may first change its Settings or files, then calls Start. It then
 * reads items by full name through Handle and Value, waits for refresh passes, and checks
 * LastReadRefs.txt, the CelloData table, the logger files and the registry requests. Each host is
 * disposed at the end of its using block, and no test reuses another's host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using PmacOPC.Tests;
using QuaveTo;
using Xunit;

namespace QuaveTo.Tests
{
    public class DaTests
    {
        /// <summary>
        /// Signed 32-bit forms of the COM HRESULTs E_INVALIDARG and E_FAIL, which WriteItems
        /// reports per item in its errors array.
        /// </summary>
        private const int InvalidArgument = -2147024809;
        private const int Fail = -2147467259;

        [Fact]
        public void CreateServerItemsAddsEachLoggerChannelAndSkipsTheRest()
        {
            using (DaHost host = new DaHost())
            {
                host.Start();
                string[] names = host.Names.Values.ToArray();
                // Exactly 80 names are expected, so an extra item from a skipped channel or file,
                // or a missing alias, changes this count.
                Assert.Equal(16 * 5, names.Length);
                Assert.Equal(45.0, host.Value("0101.PE001 (Pressao Entrada)"));
                Assert.Equal(30.0, host.Value("0101.PS002 (Pressao Saida)"));
                Assert.Equal(80.0, host.Value("0101.ParPAH001 (Pressao Entrada)"));
                Assert.Equal(true, host.Value("0101.01 (Pressao Entrada).LowAlarm.Triggered"));
                Assert.Equal(false, host.Value("0101.EnPAL001 (Pressao Entrada)"));
                Assert.Equal(1250.0, host.Value("0202.PF001 (Filtro Principal)"));
                // A GPS channel without a keyword is a CUR item and its alarm items lose the P.
                Assert.Equal(7.0, host.Value("0202.CUR003 (Nivel)"));
                Assert.Equal(1500.0, host.Value("0202.ParAH003 (Nivel)"));
                // Cello6 thresholds are pulse counts: 20 * 10 l a pulse * 60 / 15 s.
                Assert.Equal(55.0, host.Value("0303.P001 (Vazao)"));
                Assert.Equal(800.0, host.Value("0303.ParPAH001 (Vazao)"));
                // The timestamp item holds a string of digits, not a number.
                Assert.Equal("1796083215", host.Value("0303.TIMESTAMP001 (Vazao)"));
                // The TIMESTAMP and CurrentValue names are separate items with their own handles,
                // as are the LastReadTime and P names.
                Assert.NotEqual(host.Handle("0303.TIMESTAMP001 (Vazao)"), host.Handle("0303.01 (Vazao).CurrentValue"));
                Assert.NotEqual(host.Handle("0303.01 (Vazao).LastReadTime"), host.Handle("0303.P001 (Vazao)"));
                // Channel 17's value and channel 1's high limit share a hash code, not a handle.
                Tellano.PmacOPC.PmacConnection.HandleToSite handles = new Tellano.PmacOPC.PmacConnection.HandleToSite();
                Assert.NotEqual(handles.GetHandle(303, 17, 1), handles.GetHandle(303, 1, 2));
                // Channel 9, the strategy-17 file, the site without a logger file and the file
                // not named with two channel digits add nothing.
                Assert.DoesNotContain(names, n => n.Contains("009") || n.StartsWith("0404") || n.Contains("(Hyp)") || n.Contains("006"));
            }
        }

        [Fact]
        public void RefreshPassesPublishNewSamplesAndWriteThemOut()
        {
            using (DaHost host = new DaHost())
            {
                host.Start();
                string refs = Path.Combine(host.Folder, "LastReadRefs.txt");
                // The checks that follow rely on site 101's ref and rows being written by the time
                // a 0202 ref appears.
                host.WaitFor(() => File.Exists(refs) && File.ReadAllText(refs).Contains("0202_1_"));
                Assert.Contains("0101_1_20261201000030", File.ReadAllText(refs));
                // Three rows already exist for this channel: 40, 42 and 45, the first values in
                // the list checked at the end of this method.
                Assert.Equal(3, TestEnv.Query(host.Output, "SELECT * FROM CelloData WHERE SiteID = 101 AND Channel = 1").Count);
                using (FileStream dat = new FileStream(Path.Combine(host.Dat, "0101_01.dat"), FileMode.Append))
                {
                    // The two appended bytes become two new samples, 50 and 61. The ref moves from
                    // ...000030 to ...000100 and the table grows from three rows to five.
                    dat.Write(new byte[] { 50, 61 }, 0, 2);
                }
                host.WaitFor(() => File.ReadAllText(refs).Contains("0101_1_20261201000100"));
                // double.Equals(object) is true only for a boxed double, so the item must hold
                // 61.0 as a double, not as an int or a string.
                host.WaitFor(() => 61.0.Equals(host.Value("0101.PE001 (Pressao Entrada)")));
                Assert.Equal("1796083260", host.Value("0101.01 (Pressao Entrada).LastReadTime"));
                // The CurrentValue item follows the value; the timestamp item only ever holds times.
                Assert.Equal(61.0, host.Value("0101.01 (Pressao Entrada).CurrentValue"));
                // Updates holds entries in the name=value form of this literal; this checks that
                // no update put the value into the timestamp item.
                Assert.DoesNotContain("0101.TIMESTAMP001 (Pressao Entrada)=61", host.Updates);
                var rows = TestEnv.Query(host.Output, "SELECT Timestamp, Data, SiteRef FROM CelloData WHERE SiteID = 101 AND Channel = 1 ORDER BY Timestamp");
                Assert.Equal(new object[] { 40.0, 42.0, 45.0, 50.0, 61.0 }, rows.Select(r => r[1]));
                // The first row carries the site reference Norte.
                Assert.Equal("Norte", rows[0][2]);
            }
        }

        [Fact]
        public void LastReadRefsLimitTheRowsAndWriteToDatabaseOffWritesNone()
        {
            using (DaHost host = new DaHost())
            {
                // A ref seeded before the first pass keeps earlier samples from being written;
                // with this ref only 45 of 40, 42 and 45 remains for site 101 channel 1.
                File.WriteAllText(Path.Combine(host.Folder, "LastReadRefs.txt"), "0101_1_20261201000015\n");
                host.Start();
                // Waiting for a ref from site 303 gives the pass time to finish site 101 before
                // the query.
                host.WaitFor(() => File.ReadAllText(Path.Combine(host.Folder, "LastReadRefs.txt")).Contains("0303_1_"));
                Assert.Equal(new object[] { 45.0 }, TestEnv.Query(host.Output, "SELECT Data FROM CelloData WHERE SiteID = 101 AND Channel = 1").Select(r => r[0]));
            }
            using (DaHost host = new DaHost())
            {
                // With WriteToDatabase off, items still update, but no refs file is created and no
                // rows are inserted.
                host.Settings["WriteToDatabase"] = "false";
                host.Start();
                // An update on site 303's timestamp item shows that a refresh pass ran, so the
                // absence checks below mean something.
                host.WaitFor(() => host.Updates.Any(u => u.StartsWith("0303.TIMESTAMP001")));
                Assert.False(File.Exists(Path.Combine(host.Folder, "LastReadRefs.txt")));
                Assert.Empty(TestEnv.Query(host.Output, "SELECT * FROM CelloData"));
            }
        }

        [Fact]
        public void OldLogFilesArePrunedToLogFileDays()
        {
            using (DaHost host = new DaHost())
            {
                string logs = Directory.CreateDirectory(Path.Combine(host.Folder, "logs")).FullName;
                // Four names, from today back to three days ago, in the dd.MM.yyyy.log form.
                string[] days = Enumerable.Range(0, 4).Select(d => DateTime.Now.AddDays(-d).ToString("dd.MM.yyyy") + ".log").ToArray();
                foreach (string day in days.Concat(new[] { "other.txt" }))
                {
                    File.WriteAllText(Path.Combine(logs, day), "log");
                }
                host.Start();
                // Only today's and yesterday's logs remain; other.txt is removed as well, which
                // leaves two files.
                host.WaitFor(() => Directory.GetFiles(logs).Length == 2);
                Assert.Equal(days.Take(2).OrderBy(d => d), Directory.GetFiles(logs).Select(Path.GetFileName).OrderBy(d => d));
            }
        }

        [Fact]
        public void WriteItemsSetsTheLoggerFilesAndRecordsRequests()
        {
            using (DaHost host = new DaHost())
            {
                // Copying site 303's data file and appending channel 2 sections gives a second
                // Cello6 channel with its own VolumePerPulse of 5.
                File.Copy(Path.Combine(host.Dat, "0303_01.dat"), Path.Combine(host.Dat, "0303_02.dat"));
                File.AppendAllText(Path.Combine(host.Lgr, "0303.lgr"), "[Channel 2]\nName=Caudal\nInputOffset=0\nInputRange=65535\nOutputOffset=0\nOutputRange=2000\n"
                    + "HighThresholdEngineering=1500\nLowThresholdEngineering=100\nInputCurrentlyHigh=false\nInputCurrentlyLow=false\nHighAlarmEnabled=true\nLowAlarmEnabled=false\n"
                    + "[Installation 2]\nChannelIndex=1\nVolumePerPulse=5\n[Alarm 2]\nIndex=2\nHighThreshold=3\nLowThreshold=1\n");
                host.Start();
                DeviceItemValue[] values =
                {
                    new DeviceItemValue { Handle = host.Handle("0101.ParPAH001 (Pressao Entrada)"), Value = 90.0 },
                    new DeviceItemValue { Handle = host.Handle("0101.01 (Pressao Entrada).LowAlarm.Enable"), Value = false },
                    new DeviceItemValue { Handle = host.Handle("0202.01 (Filtro Principal).LowAlarm.Threshold"), Value = 200.0 },
                    new DeviceItemValue { Handle = host.Handle("0202.EnPAL001 (Filtro Principal)"), Value = true },
                    new DeviceItemValue { Handle = host.Handle("0303.ParPAH001 (Vazao)"), Value = 400.0 },
                    new DeviceItemValue { Handle = host.Handle("0101.PE001 (Pressao Entrada)"), Value = 1.0 },
                    new DeviceItemValue { Handle = host.Handle("0101.TIMESTAMP001 (Pressao Entrada)"), Value = "x" },
                    new DeviceItemValue { Handle = host.Handle("0101.01 (Pressao Entrada).LastReadTime"), Value = "x" },
                };
                int[] errors;
                // WriteItems returns 0 for the whole call and reports each item's result in
                // errors, in the same order as values.
                Assert.Equal(0, host.Plugin.WriteItems(values, out errors));
                // The five threshold and enable writes succeed. The value, timestamp and
                // LastReadTime items are refused with InvalidArgument.
                Assert.Equal(new[] { 0, 0, 0, 0, 0, InvalidArgument, InvalidArgument, InvalidArgument }, errors);
                string bgs = File.ReadAllText(Path.Combine(host.Lgr, "0101.lgr"));
                Assert.Contains("AlarmLevelHigh=90", bgs);
                // Setting LowAlarm.Enable to false writes both AlarmMaskLow and AlarmDialoutLow as
                // False.
                Assert.Contains("AlarmMaskLow=False", bgs);
                Assert.Contains("AlarmDialoutLow=False", bgs);
                string gps = File.ReadAllText(Path.Combine(host.Lgr, "0202.lgr"));
                Assert.Contains("LowThresholdEngineering=200", gps);
                Assert.Contains("LowAlarmEnabled=True", gps);
                // 400 l/s back to pulse counts: 400 / 10 / (60 / 15) = 10.
                string cello = File.ReadAllText(Path.Combine(host.Lgr, "0303.lgr"));
                Assert.Contains("HighThreshold=10", cello);
                Assert.Contains("HighThresholdEngineering=400", cello);
                RegistryKey updates = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\TellanoLtd\PMACPlusUpdate", false);
                // Three subkeys are expected: site 0101's two writes and site 0202's two are each
                // merged into one request, and site 0303 has one.
                Assert.Equal(3, updates.SubKeyCount);
                // The request messages are read from files under the host folder, laid out by the
                // same registry path. They are sorted so that the order in which they were created
                // does not matter.
                string[] messages = Directory.GetDirectories(Path.Combine(host.Folder, "registry", "HKEY_CURRENT_USER", "SOFTWARE", "TellanoLtd", "PMACPlusUpdate"))
                    .Select(k => File.ReadAllText(Path.Combine(k, "Message.Binary"))).OrderBy(m => m).ToArray();
                // One request a site and channel. Cello6: raw 13107 (3333) of 400; BGS: 90 of 100 is
                // raw 230 (E6), then the low enable (7, 01); GPS: low threshold (3) raw 6554 (199A,
                // sent low byte first), then the low enable.
                Assert.Equal(new[] { "02028002103333", "0202800210E6030180020101", "02028002129A19030180020101" }, messages);
                // Cello6 channel 2 takes its own volume per pulse: 400 / 5 / (60 / 15) = 20.
                host.Plugin.WriteItems(new[] { new DeviceItemValue { Handle = host.Handle("0303.ParPAH002 (Caudal)"), Value = 400.0 } }, out errors);
                cello = File.ReadAllText(Path.Combine(host.Lgr, "0303.lgr"));
                // Line endings are normalized, so the check holds whether the file is saved with
                // CRLF or LF.
                Assert.Contains("[Alarm 2]\nIndex=2\nHighThreshold=20\n", cello.Replace("\r\n", "\n"));
            }
        }

        [Fact]
        public void ThresholdsOutOfRangeAreRefusedAndTheFileLeftUnsaved()
        {
            using (DaHost host = new DaHost())
            {
                host.Start();
                string before = File.ReadAllText(Path.Combine(host.Lgr, "0101.lgr"));
                int[] errors;
                // Both values are out of range: 300 for the 0101 low threshold and -5 for the 0202
                // high threshold.
                host.Plugin.WriteItems(new[]
                {
                    new DeviceItemValue { Handle = host.Handle("0101.ParPAL001 (Pressao Entrada)"), Value = 300.0 },
                    new DeviceItemValue { Handle = host.Handle("0202.ParPAH001 (Filtro Principal)"), Value = -5.0 },
                }, out errors);
                Assert.Equal(new[] { Fail, Fail }, errors);
                // A refused write leaves 0101.lgr byte for byte as it was, and 0202 keeps its high
                // threshold of 1500.
                Assert.Equal(before, File.ReadAllText(Path.Combine(host.Lgr, "0101.lgr")));
                Assert.Contains("HighThresholdEngineering=1500", File.ReadAllText(Path.Combine(host.Lgr, "0202.lgr")));
            }
        }

        [Fact]
        public void ShutdownSignalStopsTheRefreshThread()
        {
            using (DaHost host = new DaHost())
            {
                host.Start();
                host.WaitFor(() => host.Updates.Count > 0);
                // ShutdownSignal sets the static AppPlugin.Shutdown flag, which the refresh thread
                // stops on.
                host.Plugin.ShutdownSignal();
                Assert.True(AppPlugin.Shutdown);
                int seen = host.Updates.Count;
                using (FileStream dat = new FileStream(Path.Combine(host.Dat, "0101_01.dat"), FileMode.Append))
                {
                    dat.Write(new byte[] { 99 }, 0, 1);
                }
                // Half a second with new data appended would give a running refresh time to
                // publish it, so the update count and the value must stay as they were.
                System.Threading.Thread.Sleep(500);
                Assert.Equal(seen, host.Updates.Count);
                Assert.Equal(45.0, host.Value("0101.PE001 (Pressao Entrada)"));
            }
        }
    }
}
