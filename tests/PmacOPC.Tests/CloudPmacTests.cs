/*
 * Runs the Cloud flavour of the PMAC connection against a local Service on a free loopback port.
 * The Service serves two sample .dat files and a SQLite database holding two Alarm rows. The
 * constructor builds the files, the service and the app settings that point PmacFactory at it.
 * Each test then creates its own IPmac through the factory, so the settings must be written before
 * that call. Dispose releases the service after every test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Tellano.PmacOPC.PmacConnection;
using Tellano.PmacOPC.PmacConnection.Interfaces;
using UtiliCoreService;
using Xunit;

namespace PmacOPC.Tests
{
    public class CloudPmacTests : IDisposable
    {
        private readonly string folder = TestEnv.NewFolder();
        private readonly string dat;
        private readonly string database;
        private readonly string output;
        private readonly Dictionary<string, string> settings;
        private readonly Service service;

        public CloudPmacTests()
        {
            dat = Directory.CreateDirectory(Path.Combine(folder, "dat")).FullName;
            // Rate 600 is in tenths of a second, so samples are one minute apart. With range 254
            // and offset 10, each byte reads as itself plus 10; for example, 127 gives 137.
            TestEnv.Dat(Path.Combine(dat, "0012_01.dat"), "Flow North", 2, TestEnv.Start, 600, "l/s", "0", 254, 10, new byte[] { 0, 127, 255, 254 });
            // Strategy 3 keeps records of four bytes, so the eight bytes make two records. The
            // first reads back as Max 200, Min 10, Mean 100 and Standard Deviation 5.
            TestEnv.Dat(Path.Combine(dat, "0012_03.dat"), "Stats", 3, TestEnv.Start, 600, "l/s", "0", 254, 0, new byte[] { 200, 10, 100, 5, 210, 20, 110, 6 });
            // Only a path is chosen here. The file is handed to the Service, and the Alarm rows
            // below are written into it after the service is built.
            database = Path.Combine(folder, "cloud.db");
            output = TestEnv.Database(Path.Combine(folder, "output.db"), "Tellano.PmacOPC.PmacConnection/sql/Output.sql");
            // Binding to port 0 lets the system pick an unused loopback port. The listener is
            // stopped at once so the Service can take that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            service = new Service(port, dat, database, "pmac", "secret");
            // Milliseconds since 1970 for 16 minutes after Start. The first alarm's other time,
            // entry minus 60000, is 15 minutes after Start, which the alarm test expects as
            // AlarmTime.
            long entry = (long)(TestEnv.Start.AddMinutes(16) - new DateTime(1970, 1, 1)).TotalMilliseconds;
            // The second row lies one day (86400000 ms) before Start, so a query from Start keeps
            // only the first row, whose 3 shows up as the 'Ch 3' prefix.
            TestEnv.Query(database, "INSERT INTO Alarm VALUES (12, 'North', " + entry + ", " + (entry - 60000) + ", 1, 'High flow', 3), (34, 'South', " + (entry - 86400000) + ", 0, 0, 'Old', 0)");
            // The credentials match those given to the Service. The wrong-credentials test changes
            // only the password and writes the settings again.
            settings = new Dictionary<string, string>
            {
                { "PmacType", "Cloud" },
                { "PmacDatabase", "127.0.0.1:" + port },
                { "WebUseSSL", "false" },
                { "webUsername", "pmac" },
                { "webPassword", "secret" },
                { "OutputConnectionString", "Data Source=" + output },
            };
            // Written to the test host's config now, so that every PmacFactory.Create in the tests
            // sees these values.
            TestEnv.Settings(settings);
        }

        public void Dispose()
        {
            service.Dispose();
        }

        [Fact]
        public void SitesChannelsAndLinesFromTheService()
        {
            IPmac pmac = PmacFactory.Create();
            Assert.Equal(new[] { "0012" }, pmac.GetSiteList());
            Assert.Equal(new[] { "01", "03" }, pmac.GetChannels("0012").OrderBy(c => c));
            // Channel data drops the leading zero of the file name's channel, so '01' becomes '1'.
            // The lists are sorted because their order is not asserted.
            Assert.Equal(new[] { "0012 1", "0012 3" }, pmac.GetChannelData().Select(c => c[0] + " " + c[1]).OrderBy(c => c));
            // A strategy-2 channel has the single line Data, while the strategy-3 channel has four
            // lines.
            Assert.Equal(new[] { "Data" }, pmac.GetChannelLines("0012", "1"));
            Assert.Equal(4, pmac.GetChannelLines("0012", "3").Count);
            // The channel list is kept for ten minutes: a new file is seen by a new instance only.
            TestEnv.Dat(Path.Combine(dat, "0034_02.dat"), "Level", 2, TestEnv.Start, 600, "m", "0", 254, 0, new byte[] { 1 });
            Assert.Equal(new[] { "0012" }, pmac.GetSiteList());
            Assert.Equal(new[] { "0012", "0034" }, PmacFactory.Create().GetSiteList());
        }

        [Fact]
        public void DataByLineAndAttributes()
        {
            IPmac pmac = PmacFactory.Create();
            var data = pmac.GetData("0012", "1", "Data", TestEnv.Start, TestEnv.Start.AddMinutes(3));
            // The samples 0, 127, 255, 254 give three points. The 255 at minute two yields none,
            // so the third point, 264, carries minute three.
            Assert.Equal(new[] { 10f, 137f, 264f }, data.Select(p => p.Value));
            Assert.Equal(TestEnv.Start.AddMinutes(3), data[2].Timestamp);
            // Each line is read from a one-instant window at Start, which gives the first record.
            // On this stats channel, Data gives 100, the same as Mean.
            Func<string, float> first = line => pmac.GetData("0012", "3", line, TestEnv.Start, TestEnv.Start)[0].Value;
            Assert.Equal(new[] { 200f, 10f, 100f, 5f, 100f }, new[] { "Max", "Min", "Mean", "Standard Deviation", "Data" }.Select(first));
            var attributes = pmac.GetAttributes("0012", "1", TestEnv.Start)[TestEnv.Start];
            // For the flow channel, 264 equals range plus offset and 10 is the offset. Key 4 comes
            // back as the text False.
            Assert.Equal(new[] { "l/s", "0", "False", "Flow North", "264", "10" }, new[] { 2, 3, 4, 9, 11, 12 }.Select(k => attributes[k]));
            // A channel with no .dat file throws FileNotFoundException instead of returning an
            // empty list.
            Assert.Throws<FileNotFoundException>(() => pmac.GetData("0012", "7", "Data", TestEnv.Start, TestEnv.Start));
        }

        [Fact]
        public void AlarmsSinceTheStart()
        {
            var alarms = PmacFactory.Create().GetAlarms(TestEnv.Start);
            PmacAlarm alarm = Assert.Single(alarms);
            Assert.Equal("Ch 3: High flow", alarm.Description);
            Assert.Equal(TestEnv.Start.AddMinutes(15), alarm.AlarmTime);
        }

        [Fact]
        public void OutputRowsSkipDuplicates()
        {
            // The same duplicate check as the local tests, run against this class's output
            // database.
            LocalPmacTests.InsertTwiceSkipsTheDuplicate(output);
        }

        [Fact]
        public void RequestsAndEncodedItemsReachTheService()
        {
            IPmac pmac = PmacFactory.Create();
            // The date is stored as 'yyyy-MM-dd HH:mm:ss' text, and 'Cello' is stored expanded
            // into the comment checked below.
            int id = pmac.InsertNewRequest("0012", "2", new DateTime(2026, 12, 1, 8, 5, 9), "Cello");
            Assert.True(id > 0);
            // Values are stored as hex bytes, low byte first for two-byte values: 0x1234 becomes
            // 3412 and 0x1A3 becomes A301. The value 10 becomes the single byte 0A.
            pmac.InsertNewRequestItem("2", "2", id, 0x1234);
            pmac.InsertNewRequestItem("2", "3", id, 10);
            pmac.InsertNewRequestItem("2", "2", id, 0x12345);
            pmac.InsertNewRequestItem("2", "3", id, 0x1A3);
            // Type 6 with value 1 is stored as 02 at 514.
            pmac.InsertNewRequestItem("2", "6", id, 1);
            // The call with first argument 9 adds no row, so six calls leave five rows.
            pmac.InsertNewRequestItem("9", "2", id, 1);
            pmac.UpdateRequestStatus(id, 2);
            Assert.Equal(new object[] { "2026-12-01 08:05:09", "0012", "Cello Alarm Update (OPC-DA)", 2L },
                TestEnv.Query(database, "SELECT insertDate, siteId, comment, status FROM Request WHERE requestId = " + id).Single());
            // Ordering by rowid keeps the rows in the order they were inserted.
            var items = TestEnv.Query(database, "SELECT type, start, newValues FROM RequestItem WHERE requestId = " + id + " ORDER BY rowid");
            Assert.Equal(new[] { "2 532 3412", "3 534 0A", "2 532 230145", "3 534 A301", "6 514 02" }, items.Select(r => string.Join(" ", r)));
        }

        [Fact]
        public void WrongCredentialsGiveEmptyAnswers()
        {
            // Only the password differs from the Service's, and the settings must be written again
            // before the factory call.
            settings["webPassword"] = "wrong";
            TestEnv.Settings(settings);
            IPmac pmac = PmacFactory.Create();
            // Listing calls come back empty and InsertNewRequest gives 0. Channel lines and data,
            // however, throw FileNotFoundException, as they do for a missing file.
            Assert.Empty(pmac.GetSiteList());
            Assert.Empty(pmac.GetAlarms(TestEnv.Start));
            Assert.Empty(pmac.GetAttributes("0012", "1", TestEnv.Start));
            Assert.Equal(0, pmac.InsertNewRequest("0012", "2", TestEnv.Start, "Cello"));
            Assert.Throws<FileNotFoundException>(() => pmac.GetChannelLines("0012", "1"));
            Assert.Throws<FileNotFoundException>(() => pmac.GetData("0012", "1", "Data", TestEnv.Start, TestEnv.Start));
        }
    }
}
