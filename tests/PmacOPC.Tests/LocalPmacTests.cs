/*
 * Runs the Local flavour of the PMAC connection, which finds its .dat folder and site database
 * through an ini file. It is tested against three sample channels and a SQLite site database
 * seeded with sites and alarm log rows. The constructor writes the files, the ini and the app
 * settings with every time conversion off. Each test then creates IPmac through PmacFactory, and
 * the time test turns conversions on one at a time, rewriting the settings before each new
 * instance. InsertTwiceSkipsTheDuplicate is public and static so the cloud tests reuse it on their
 * own output database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tellano.PmacOPC.PmacConnection;
using Tellano.PmacOPC.PmacConnection.Interfaces;
using Xunit;

namespace PmacOPC.Tests
{
    public class LocalPmacTests
    {
        private readonly string folder = TestEnv.NewFolder();
        private readonly string dat;
        private readonly string database;
        private readonly string output;
        private readonly Dictionary<string, string> settings;

        public LocalPmacTests()
        {
            dat = Directory.CreateDirectory(Path.Combine(folder, "dat")).FullName;
            TestEnv.Dat(Path.Combine(dat, "0012_01.dat"), "Flow North", 2, TestEnv.Start, 600, "l/s", "0", 254, 10, new byte[] { 0, 127, 255, 254 });
            // Strategy 10 stores 16-bit samples. With range 100 and offset -20, the value 0 reads
            // as -20 and 16383 reads as 30.
            TestEnv.Dat(Path.Combine(dat, "0012_02.dat"), "Pressure", 10, TestEnv.Start, 600, "m", "-20", 100, -20, TestEnv.Shorts(0, 16383, 32767));
            // A name without zero padding. It is listed as site 0012's channel 03, but channel
            // data keeps '12' and '3'.
            TestEnv.Dat(Path.Combine(dat, "12_3.dat"), "Stats", 3, TestEnv.Start, 600, "l/s", "0", 254, 0, new byte[] { 200, 10, 100, 5, 210, 20, 110, 6 });
            // Three alarm rows: one on channel 3 with an alarm time, one on channel 0 with a NULL
            // alarm time, and one entered an hour before Start.
            database = TestEnv.Database(Path.Combine(folder, "local.db"), "Tellano.PmacOPC.PmacConnection/sql/Local.sql",
                "INSERT INTO SiteList VALUES (12, 'North', ''), (34, 'South', '')",
                "INSERT INTO ALARMLOG VALUES (12, 3, '2026-12-01 00:15:00', '2026-12-01 00:16:00', 'High flow', 1), (34, 0, NULL, '2026-12-01 02:00:00', 'Low level', 0), (12, 1, NULL, '2026-11-30 23:00:00', 'Old', 0)");
            output = TestEnv.Database(Path.Combine(folder, "output.db"), "Tellano.PmacOPC.PmacConnection/sql/Output.sql");
            string ini = Path.Combine(folder, "pmac.ini");
            // The ini has [Folders] and [Database] sections with a ';' comment line between them,
            // and the reader is given all of it.
            File.WriteAllLines(ini, new[] { "[Folders]", "DatDir=" + dat, "LgrDir=" + folder, "; the site database", "[Database]", "ConnStr=Data Source=" + database });
            // All three time settings start false, so readings keep the file's own times. The time
            // test turns them on one by one.
            settings = new Dictionary<string, string>
            {
                { "PmacType", "Local" },
                { "IniFile", ini },
                { "OutputConnectionString", "Data Source=" + output },
                { "convertBaseSystemTime", "false" },
                { "convertLocalSystemTime", "false" },
                { "addDaylightSavingsOffset", "false" },
            };
            TestEnv.Settings(settings);
        }

        [Fact]
        public void SitesChannelsAndLinesFromTheIniFolder()
        {
            // A copy under another name adds a second site, 0034, with channel 10.
            File.Copy(Path.Combine(dat, "0012_01.dat"), Path.Combine(dat, "0034_10.dat"));
            IPmac pmac = PmacFactory.Create();
            Assert.Equal(new[] { "0012", "0034" }, pmac.GetSiteList());
            Assert.Equal(new[] { "01", "02", "03" }, pmac.GetChannels("0012").OrderBy(c => c));
            Assert.Equal(new[] { "0012 1", "0012 2", "0034 10", "12 3" }, pmac.GetChannelData().Select(c => c[0] + " " + c[1]).OrderBy(c => c));
            Assert.Equal(new[] { "Data" }, pmac.GetChannelLines("0012", "1"));
            Assert.Equal(4, pmac.GetChannelLines("12", "3").Count);
        }

        [Fact]
        public void DataAndAttributes()
        {
            IPmac pmac = PmacFactory.Create();
            // The window runs to minute 10, past the last of four samples. The 255 sample gives no
            // point, which leaves three.
            var eight = pmac.GetData("0012", "1", "Data", TestEnv.Start, TestEnv.Start.AddMinutes(10));
            Assert.Equal(new[] { 10f, 137f, 264f }, eight.Select(p => p.Value));
            // Timestamps come back in UTC: the file's local minute three, converted with
            // ToUniversalTime.
            Assert.Equal(TestEnv.Start.AddMinutes(3).ToUniversalTime(), eight[2].Timestamp);
            var sixteen = pmac.GetData("0012", "2", "Data", TestEnv.Start, TestEnv.Start.AddMinutes(10));
            // Values are rounded to three decimals so float scaling error cannot fail the match.
            // The third sample, 32767, gives no point.
            Assert.Equal(new[] { -20f, 30f }, sixteen.Select(p => (float)Math.Round(p.Value, 3)));
            // A one-instant window at minute 2 returns only the second record's Min, which is 20.
            Assert.Equal(new[] { 20f }, pmac.GetData("12", "3", "Min", TestEnv.Start.AddMinutes(2), TestEnv.Start.AddMinutes(2)).Select(p => p.Value));
            Assert.Throws<FileNotFoundException>(() => pmac.GetData("0012", "5", "Data", TestEnv.Start, TestEnv.Start.AddMinutes(1)));
            // A second file of the same channel does not stop the attributes.
            File.Copy(Path.Combine(dat, "0012_02.dat"), Path.Combine(dat, "0012_2.dat"));
            // The copy means 0012_2.dat and 0012_02.dat both name site 0012, channel 2.
            Assert.NotEmpty(pmac.GetAttributes("0012", "2", TestEnv.Start));
        }

        [Fact]
        public void AlarmsCarryTheirChannel()
        {
            var alarms = PmacFactory.Create().GetAlarms(TestEnv.Start);
            // 'Old' was entered before Start and is left out. The channel-0 row gets no 'Ch'
            // prefix.
            Assert.Equal(new[] { "Ch 3: High flow", "Low level" }, alarms.Select(a => a.Description).OrderBy(d => d));
            PmacAlarm low = alarms.Single(a => a.PmacId == 34);
            // That row has a NULL alarm time, and AlarmTime then equals EntryTime.
            Assert.Equal(low.EntryTime, low.AlarmTime);
        }

        [Fact]
        public void OutputRowsSkipDuplicates()
        {
            InsertTwiceSkipsTheDuplicate(output);
        }

        /// <summary>
        /// A batch whose first row is already stored: that row is skipped and the rest inserted,
        /// with the same time and site reference as the batch path stores, whatever the culture.
        /// </summary>
        public static void InsertTwiceSkipsTheDuplicate(string output)
        {
            // Query results are joined into strings with the current culture, so en-US fixes the
            // decimal point in '1.5'.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("en-US");
            IPmac pmac = PmacFactory.Create();
            // The apostrophe in the site reference has to come back as given, as the expected
            // strings show.
            List<object[]> rows = new List<object[]> { new object[] { 12, 1, "O'Neil", TestEnv.Start, 1.5 } };
            pmac.InsertNewOutputData(rows);
            rows.Add(new object[] { 12, 1, "O'Neil", TestEnv.Start.AddMinutes(1), 2.5 });
            // The whole list is passed again. Its first row is already stored and is skipped, so
            // only the minute-one row is added.
            pmac.InsertNewOutputData(rows);
            // Timestamps are stored as 'yyyy-MM-dd HH:mm:ss' text.
            Assert.Equal(new[] { "2026-12-01 00:00:00 1.5 O'Neil", "2026-12-01 00:01:00 2.5 O'Neil" },
                TestEnv.Query(output, "SELECT Timestamp, Data, SiteRef FROM CelloData ORDER BY Timestamp").Select(r => string.Join(" ", r)));
        }

        [Fact]
        public void RequestsItemsAndStatusGoToTheDatabase()
        {
            IPmac pmac = PmacFactory.Create();
            int id = pmac.InsertNewRequest("0012", "2", new DateTime(2026, 12, 1, 8, 5, 9), "Cello");
            // Request ids are consecutive, so the second insert returns id + 1.
            Assert.Equal(id + 1, pmac.InsertNewRequest("0034", "1", TestEnv.Start, "GPS"));
            // Type ids are mapped: 2 and 3 become 0, 6 becomes 8 and 7 becomes 9. At 514, value 1
            // is stored as 02 and 0 as 01. The item whose first argument is 01 adds no row.
            pmac.InsertNewRequestItem("2", "2", id, 0x1A3);
            pmac.InsertNewRequestItem("2", "6", id, 1);
            pmac.InsertNewRequestItem("2", "7", id, 0);
            pmac.InsertNewRequestItem("2", "3", id, 0x12);
            pmac.InsertNewRequestItem("01", "2", id, 1);
            pmac.UpdateRequestStatus(id, 3);
            object[] request = TestEnv.Query(database, "SELECT RequestAppId, RequestDate, SiteId, Channel, Description, StatusId FROM Request WHERE ID = " + id).Single();
            // The site '0012' is stored as the number 12, the date as 'yyyyMMdd HH:mm:ss', and
            // RequestAppId as 19. SQLite integers read back as long.
            Assert.Equal(new object[] { 19L, "20261201 08:05:09", 12L, 2L, "Cello Alarm Update (OPC-DA)", 3L }, request);
            var items = TestEnv.Query(database, "SELECT TypeId, Location, NewValue FROM Request_Item WHERE RequestId = " + id + " ORDER BY rowid");
            Assert.Equal(new[] { "0 532 A301", "8 514 02", "9 514 01", "0 534 12" }, items.Select(r => string.Join(" ", r)));
            // A failing statement is logged and gives -1.
            TestEnv.Query(database, "DROP TABLE Request");
            Assert.Equal(-1, pmac.InsertNewRequest("0012", "2", TestEnv.Start, "Cello"));
            // UpdateRequestStatus on the dropped table has to return without throwing for the test
            // to pass.
            pmac.UpdateRequestStatus(id, 2);
        }

        [Fact]
        public void TimeSettingsShiftTheWindowAndTheReadings()
        {
            // TZ is saved so the finally block can put it back.
            string zone = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "Europe/Berlin");
            // Clears the cached zone data so TimeZoneInfo.Local reflects the new TZ.
            TimeZoneInfo.ClearCachedData();
            try
            {
                DateTime july = new DateTime(2026, 7, 1, 10, 0, 0);
                // Overwrites channel 01 with 100 one-minute samples whose bytes equal their minute
                // index, so each value read is its minute after july.
                TestEnv.Dat(Path.Combine(dat, "0012_01.dat"), "Flow", 2, july, 600, "", "", 254, 0, Enumerable.Range(0, 100).Select(i => (byte)i).ToArray());
                // A one-instant window at minute 4 returns minutes 3, 4 and 5. With no conversion,
                // the values are therefore 3, 4 and 5.
                Func<IEnumerable<float>> read = () => PmacFactory.Create().GetData("0012", "1", "Data", july.AddMinutes(4), july.AddMinutes(4)).Select(p => p.Value);
                Assert.Equal(new[] { 3f, 4f, 5f }, read());
                settings["convertBaseSystemTime"] = "true";
                TestEnv.Settings(settings);
                // Base conversion adds the zone's standard offset, one hour here.
                Assert.Equal(new[] { 63f, 64f, 65f }, read());
                // Local conversion adds the zone's offset now, in December one hour too.
                settings["convertBaseSystemTime"] = "false";
                settings["convertLocalSystemTime"] = "true";
                TestEnv.Settings(settings);
                Assert.Equal(new[] { 63f, 64f, 65f }, read());
                settings["convertLocalSystemTime"] = "false";
                settings["addDaylightSavingsOffset"] = "true";
                TestEnv.Settings(settings);
                var shifted = PmacFactory.Create().GetData("0012", "1", "Data", july, july);
                // With the daylight saving option, the reading at july is stamped one hour later
                // and returned in UTC.
                Assert.Equal(july.AddHours(1).ToUniversalTime(), shifted[0].Timestamp);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", zone);
                // The cache is cleared again so later tests see the restored zone.
                TimeZoneInfo.ClearCachedData();
            }
        }
    }
}
