/*
 * Tests for the Classic PMAC backend made by PmacFactory. Each test gets a new instance and so a
 * new folder of channel files, a site database with sites and alarms, an output database and
 * settings. The tests read sites, channels and lines from the file names, and decode 8-bit, 16-bit
 * and statistical samples with their scaling and missing marks. They also check attributes,
 * alarms, deduplicated output rows, request items written to the current user's registry,
 * configuration checks and logging.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Tellano.PmacOPC.PmacConnection;
using Tellano.PmacOPC.PmacConnection.Interfaces;
using Xunit;

namespace PmacOPC.Tests
{
    public class ClassicPmacTests
    {
        /// <summary>
        /// Each test has its own folder, since xUnit builds the class again for every test.
        /// </summary>
        private readonly string folder = TestEnv.NewFolder();
        private readonly string output;

        public ClassicPmacTests()
        {
            string dat = Directory.CreateDirectory(Path.Combine(folder, "dat")).FullName;
            TestEnv.Dat(Path.Combine(dat, "0012_01.dat"), "Flow North", 2, TestEnv.Start, 600, "l/s", "0", 254, 10, new byte[] { 0, 127, 255, 254 });
            TestEnv.Dat(Path.Combine(dat, "0012_02.dat"), "Pressure", 8, TestEnv.Start, 600, "m", "-20", 100, -20, TestEnv.Shorts(0, 16383, 32767, 16255, 32766));
            TestEnv.Dat(Path.Combine(dat, "0012_03.dat"), "Stats", 3, TestEnv.Start, 600, "l/s", "0", 254, 0, new byte[] { 200, 10, 100, 5, 255, 255, 255, 255, 210, 20, 110, 6 });
            // The channel number "1" is not zero-padded, yet it still counts as a channel of site
            // 0034.
            TestEnv.Dat(Path.Combine(dat, "0034_1.dat"), "Level", 2, TestEnv.Start, 600, "m", "0", 254, 0, new byte[] { 1 });
            // Neither file has a numeric channel after an underscore, so neither shows up in the
            // channel data below.
            File.WriteAllText(Path.Combine(dat, "0034_x.dat"), "not a channel");
            File.WriteAllText(Path.Combine(dat, "notes.dat"), "no underscore");
            string site = TestEnv.Database(Path.Combine(folder, "site.db"), "Tellano.PmacOPC.PmacConnection/sql/ClassicSite.sql",
                "INSERT INTO SiteList VALUES (12, 'North', ''), (34, 'South', '')",
                "INSERT INTO ALARMLOG VALUES (12, '20261201001500', '20261201001600', 'High flow', 1), (34, '', '20261201020000', 'Low level', 0), (12, '20261130230000', '20261130230500', 'Old', 0)");
            output = TestEnv.Database(Path.Combine(folder, "output.db"), "Tellano.PmacOPC.PmacConnection/sql/Output.sql");
            TestEnv.Settings(new Dictionary<string, string>
            {
                { "PmacType", "Classic" },
                { "PmacDatabase", site },
                { "PmacDataFolder", dat },
                { "PmacLGRFolder", folder },
                { "IniFile", Path.Combine(folder, "pmac.ini") },
                { "OutputConnectionString", "Data Source=" + output },
                { "RefreshRate", "10" },
                { "WriteToDatabase", "true" },
                { "TimeStampFormat", "Unix" },
            });
        }

        private static DateTime At(int minutes)
        {
            // Decoded timestamps are UTC, so the expected times are converted the same way.
            return TestEnv.Start.AddMinutes(minutes).ToUniversalTime();
        }

        [Fact]
        public void SitesAndChannels()
        {
            IPmac pmac = PmacFactory.Create();
            Assert.Equal(new[] { "0012", "0034" }, pmac.GetSiteList());
            // Channels are returned as written in the file names, padded, while lookups below also
            // accept "1" and "3" unpadded.
            Assert.Equal(new[] { "01", "02", "03" }, pmac.GetChannels("0012").OrderBy(c => c));
            Assert.Empty(pmac.GetChannels("0099"));
            Assert.Equal(new[] { "0012 1", "0012 2", "0012 3", "0034 1" }, pmac.GetChannelData().Select(c => c[0] + " " + c[1]).OrderBy(c => c));
            Assert.Equal(new[] { "Data" }, pmac.GetChannelLines("0012", "1"));
            Assert.Equal(new[] { "Min", "Max", "Mean", "Standard Deviation" }, pmac.GetChannelLines("0012", "03"));
            // A line query for a channel with no file throws rather than returning an empty list.
            Assert.Throws<FileNotFoundException>(() => pmac.GetChannelLines("0012", "7"));
        }

        [Fact]
        public void DataDecodersScaleAndSkipMissingSamples()
        {
            IPmac pmac = PmacFactory.Create();
            // 8-bit: value * range / 254 + offset, 255 missing.
            var eight = pmac.GetData("0012", "1", "Data", TestEnv.Start, TestEnv.Start.AddMinutes(3));
            Assert.Equal(new[] { At(0), At(1), At(3) }, eight.Select(p => p.Timestamp));
            // With range 254 and offset 10: 0 → 10, 127 → 137 and 254 → 264. The 255 at minute 2
            // is dropped, so its timestamp is missing from the list above.
            Assert.Equal(new[] { 10f, 137f, 264f }, eight.Select(p => p.Value));
            // 16-bit: value * range / 32766 + offset, 32767 and 16255 missing.
            var sixteen = pmac.GetData("0012", "02", "Data", TestEnv.Start, TestEnv.Start.AddMinutes(4));
            Assert.Equal(new[] { At(0), At(1), At(4) }, sixteen.Select(p => p.Timestamp));
            Assert.Equal(-20f, sixteen[0].Value);
            // 16383 × 100 / 32766 − 20 = 30, and the last sample 32766 gives 100 − 20 = 80. The
            // two missing marks fall on minutes 2 and 3.
            Assert.Equal(30f, sixteen[1].Value, 3);
            Assert.Equal(80f, sixteen[2].Value, 3);
            // Statistical: four bytes a sample, the line picks one, 255 missing.
            Assert.Equal(new[] { 200f, 210f }, pmac.GetData("0012", "3", "Max", TestEnv.Start, TestEnv.Start.AddMinutes(2)).Select(p => p.Value));
            Assert.Equal(new[] { 10f, 20f }, pmac.GetData("0012", "3", "Min", TestEnv.Start, TestEnv.Start.AddMinutes(2)).Select(p => p.Value));
            Assert.Equal(new[] { 100f, 110f }, pmac.GetData("0012", "3", "Mean", TestEnv.Start, TestEnv.Start.AddMinutes(2)).Select(p => p.Value));
            Assert.Equal(new[] { 5f, 6f }, pmac.GetData("0012", "3", "Standard Deviation", TestEnv.Start, TestEnv.Start.AddMinutes(2)).Select(p => p.Value));
        }

        [Fact]
        public void DataWindowIsWidenedByOneSampleEachSide()
        {
            IPmac pmac = PmacFactory.Create();
            var points = pmac.GetData("0012", "1", "Data", TestEnv.Start.AddMinutes(1), TestEnv.Start.AddMinutes(2));
            // A request for minutes 1 to 2 is widened to take one more sample on each side. With
            // minute 2 missing, it returns minutes 0, 1 and 3.
            Assert.Equal(new[] { At(0), At(1), At(3) }, points.Select(p => p.Timestamp));
            Assert.Empty(pmac.GetData("0012", "1", "Data", TestEnv.Start.AddDays(1), TestEnv.Start.AddDays(2)));
            Assert.Throws<FileNotFoundException>(() => pmac.GetData("0012", "9", "Data", TestEnv.Start, TestEnv.Start.AddMinutes(1)));
        }

        [Fact]
        public void Attributes()
        {
            // A second file of the same channel does not stop the attributes.
            File.Copy(Path.Combine(folder, "dat", "0012_02.dat"), Path.Combine(folder, "dat", "0012_2.dat"));
            var attributes = PmacFactory.Create().GetAttributes("0012", "2", TestEnv.Start)[TestEnv.Start];
            Assert.Equal("m", attributes[2]);
            Assert.Equal("-20", attributes[3]);
            Assert.Equal("False", attributes[4]);
            Assert.Equal("Pressure", attributes[9]);
            // High limit = range 100 + offset -20, given as text like every attribute here.
            // Attribute 12 is the offset itself.
            Assert.Equal("80", attributes[11]);
            Assert.Equal("-20", attributes[12]);
        }

        [Fact]
        public void AlarmsAfterTheStartTime()
        {
            var alarms = PmacFactory.Create().GetAlarms(TestEnv.Start);
            Assert.Equal(2, alarms.Count);
            PmacAlarm high = alarms.Single(a => a.Description == "High flow");
            Assert.Equal(12, high.PmacId);
            Assert.Equal(new DateTime(2026, 12, 1, 0, 15, 0), high.AlarmTime);
            PmacAlarm low = alarms.Single(a => a.Description == "Low level");
            // With no alarm time recorded, the entry time takes its place.
            Assert.Equal(low.EntryTime, low.AlarmTime);
        }

        [Fact]
        public void OutputRowsSkipDuplicatesOneByOne()
        {
            IPmac pmac = PmacFactory.Create();
            // The site reference holds a single quote, so the insert must quote the text for it to
            // survive.
            pmac.InsertNewOutputData(new List<object[]> { new object[] { 12, 1, "O'Neil", TestEnv.Start, 1.5 } });
            pmac.InsertNewOutputData(new List<object[]>
            {
                new object[] { 12, 1, "0012", TestEnv.Start, 9.0 },
                new object[] { 12, 1, "O'Neil", TestEnv.Start.AddMinutes(1), 2.5 },
                new object[] { 12, 2, "0012", TestEnv.Start, double.NaN },
            });
            var rows = TestEnv.Query(output, "SELECT Channel, Timestamp, Data, SiteRef FROM CelloData ORDER BY Timestamp");
            Assert.Equal(2, rows.Count);
            // The duplicate's 9.0 did not overwrite the first row's 1.5, and its site reference
            // did not replace O'Neil.
            Assert.Equal(1.5, rows[0][2]);
            // Timestamps are stored as text in date-space-time form, to the second.
            Assert.Equal("2026-12-01 00:01:00", rows[1][1]);
            Assert.All(rows, r => Assert.Equal("O'Neil", r[3]));
        }

        [Fact]
        public void RequestItemsAreEncodedIntoTheRegistry()
        {
            IPmac pmac = PmacFactory.Create();
            int id = pmac.InsertNewRequest("0012", "2", TestEnv.Start, "Cello");
            // 0x1A3 needs two bytes, which is why this item's key below spans two addresses and
            // stores A3 01.
            pmac.InsertNewRequestItem("2", "2", id, 0x1A3);
            pmac.InsertNewRequestItem("1", "6", id, 1);
            pmac.InsertNewRequestItem("1", "7", id, 0);
            pmac.InsertNewRequestItem("9", "2", id, 5);
            pmac.UpdateRequestStatus(id, 3);
            RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\TellanoLtd\PMACPlusUpdate\MemUpdate" + id.ToString("X8"), false);
            // The site "0012" is stored as the number 12. The key name carries the request id as
            // eight hex digits.
            Assert.Equal(12, key.GetValue("PMACID", null));
            // Values go least significant byte first: 0x1A3 is A3 01.
            Assert.Equal(Convert.FromHexString("0202800214A301" + "030180020102" + "030180020101"), (byte[])key.GetValue("Message", null));
            // Four items were inserted but only three location keys exist, so one item adds
            // nothing to the registry.
            Assert.Equal(3, key.SubKeyCount);
            // Each item's location and value are on its own MemLocation key.
            RegistryKey first = key.OpenSubKey("MemLocation0001", false);
            Assert.Equal(532, first.GetValue("MemStart", null));
            Assert.Equal(533, first.GetValue("MemEnd", null));
            Assert.Equal(new byte[] { 0xA3, 0x01 }, (byte[])first.GetValue("MemoryNewValue", null));
            Assert.Equal(513, key.OpenSubKey("MemLocation0003", false).GetValue("MemStart", null));
            // Locations live only on the MemLocation subkeys, never on the request key itself.
            Assert.Null(key.GetValue("MemStart", null));
        }

        [Fact]
        public void ConfigurationReadsSettingsAndNamesMissingOnes()
        {
            Assert.Equal(10, ConfigurationManager.Configuration.RefreshRate);
            Assert.True(ConfigurationManager.Configuration.WriteToDatabase);
            ConfigurationManager.Configuration.CheckConfigFileFields();
            // Rewrites the settings to a Cloud type that lacks the web and output fields the check
            // needs for it.
            TestEnv.Settings(new Dictionary<string, string> { { "PmacType", "Cloud" }, { "RefreshRate", "1" }, { "WriteToDatabase", "true" }, { "TimeStampFormat", "Unix" }, { "PmacDatabase", "x" } });
            var error = Assert.Throws<ConfigurationErrorsException>(() => ConfigurationManager.Configuration.CheckConfigFileFields());
            // The message names every missing field in one list, not only the first.
            Assert.Contains("WebUseSSL, webUsername, webPassword, OutputConnectionString", error.Message);
            // With these settings, reading the LGR location throws instead of returning a default.
            Assert.Throws<InvalidOperationException>(() => ConfigurationManager.Configuration.PmacLGRLocation);
        }

        [Fact]
        public void LogWriterWritesThroughLog4net()
        {
            LogWriter.LogInfo("classic log line");
            LogWriter.LogDebug("below the INFO level");
            string log = File.ReadAllText(TestEnv.LogFile);
            Assert.Contains("INFO classic log line", log);
            // Only messages at INFO level or above reach the log file, so the debug line is
            // absent.
            Assert.DoesNotContain("below the INFO level", log);
        }
    }
}
