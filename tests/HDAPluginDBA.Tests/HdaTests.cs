/*
 * Tests for the DBA history plug-in, run against one shared set of sample channel files, a site
 * database and settings built by HdaFixture. Every test class in the "HDA" collection gets that
 * fixture before it runs, so the plug-in's static backend and definitions exist first. The tests
 * drive the browser through positions, filters and item handles. They then check the raw,
 * processed, attribute and modified readers against values that follow from the sample bytes.
 * NewBrowser resets the static tree so that browse tests start from the root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HDAPluginDBA;
using PmacOPC.Tests;
using Xunit;

namespace HDAPluginDBA.Tests
{
    /// <summary>
    /// The plug-in keeps its backend, browse tree and definitions in statics, so the sample data and
    /// settings are made once, before any plug-in class is touched, as a host process would.
    /// </summary>
    public class HdaFixture
    {
        /// <summary>
        /// xUnit builds this once for the whole "HDA" collection, so the settings and files written
        /// here are what every test in HdaTests reads.
        /// </summary>
        public HdaFixture()
        {
            string folder = TestEnv.NewFolder();
            string dat = Directory.CreateDirectory(Path.Combine(folder, "dat")).FullName;
            // Byte 255 is the missing-sample mark in the channel data tests, so this channel gives
            // the points 2, 4, 9, 10 and 20, one a minute with minute 3 absent. The processed read
            // relies on that gap.
            TestEnv.Dat(Path.Combine(dat, "0012_01.dat"), "Flow North", 2, TestEnv.Start, 600, "l/s", "0", 254, 0, new byte[] { 2, 4, 9, 255, 10, 20 });
            // Statistical channel: four bytes make one sample, so these four bytes are a single
            // sample whose lines are Min, Max, Mean and Standard Deviation.
            TestEnv.Dat(Path.Combine(dat, "0012_03.dat"), "Stats", 3, TestEnv.Start, 600, "l/s", "0", 254, 0, new byte[] { 200, 10, 100, 5 });
            // A 16-bit channel with offset -20 and range 100, which gives the attribute read its
            // 80.0 high and -20.0 low limits.
            TestEnv.Dat(Path.Combine(dat, "0034_01.dat"), "Level", 8, TestEnv.Start, 600, "m", "-20", 100, -20, TestEnv.Shorts(0));
            string site = TestEnv.Database(Path.Combine(folder, "site.db"), "Tellano.PmacOPC.PmacConnection/sql/ClassicSite.sql", "INSERT INTO SiteList VALUES (12, 'North', ''), (34, 'South', '')");
            TestEnv.Settings(new Dictionary<string, string> { { "PmacType", "Classic" }, { "PmacDatabase", site }, { "PmacDataFolder", dat }, { "OutputConnectionString", "Data Source=" + Path.Combine(folder, "out.db") } });
            // Only the first two rows count as modifications: the third has an unreadable time and
            // the fourth is not a MOD row, so the modified read returns two points. The second
            // row's times have no zone marker.
            File.WriteAllLines(Path.Combine(folder, "Sites.0012.01.Data"), new[]
            {
                "MOD,2026-12-01T00:01:00Z,55.5,0xC0,2026-12-02T09:30:00Z,2,operator",
                "MOD,2026-12-01 00:02:00,60,0x40,2026-12-02 09:31:00,1,engineer",
                "MOD,not a time,1,0xC0,2026-12-02T09:32:00Z,2,operator",
                "VAL,2026-12-01T00:03:00Z,1,0xC0",
            });
            // The item file above lies at the root of this folder and is named after the item id,
            // so the modified read finds it here.
            Environment.CurrentDirectory = folder;
            // Building the plug-in once fills its static aggregates, attributes and backend from
            // the settings written above.
            new DBAPlugin();
        }
    }

    [CollectionDefinition("HDA")]
    public class HdaCollection : ICollectionFixture<HdaFixture>
    {
    }

    [Collection("HDA")]
    public class HdaTests
    {
        private static readonly DateTime Start = TestEnv.Start;

        /// <summary>
        /// A browser over a tree that starts again from the root alone, as in a new host process.
        /// </summary>
        private static Browser NewBrowser()
        {
            // Clears the private static tree so that this browser starts from the root alone. All
            // browsers share that field, as the star-filter test shows.
            typeof(Browser).GetField("root", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            Browser browser = new Browser();
            int[] errors;
            // No filters gives 0 and leaves the tree at its root, with only the Sites branch known
            // until positions are changed.
            Assert.Equal(0, browser.CreateBrowser(new int[0], new Browser.OperatorCodes[0], new object[0], out errors));
            return browser;
        }

        private static string[] Enum(Browser browser, Browser.BrowseType type)
        {
            int count;
            string[] nodes;
            browser.GetEnum(type, out count, out nodes);
            return nodes;
        }

        private static ItemInfo Item(string id)
        {
            // Both the name and the file name are the item id. The readers find the data by this,
            // and a null FileName marks a released handle.
            return new ItemInfo { Name = id, FileName = id };
        }

        [Fact]
        public void PluginDefinesAverageCountAndTheAttributes()
        {
            // A second plug-in in the same process defines them again, once.
            new DBAPlugin();
            // Aggregate ids 3 and 5 are the average and count used by ProcessDatapoint below.
            // Listing each id once shows the second plug-in does not add duplicates.
            Assert.Equal(new[] { 3, 5 }, DBAPlugin.Aggregates.Select(a => a.Id));
            Assert.Equal(new[] { 1, 2, 3, 4, 7, 8, 9, 11, 12, 13 }, DBAPlugin.ItemAttributes.Keys.OrderBy(k => k));
        }

        [Fact]
        public void BrowseSitesChannelsAndLines()
        {
            Browser browser = NewBrowser();
            Assert.Equal(new[] { "Sites" }, Enum(browser, Browser.BrowseType.OPCHDA_BRANCH));
            Assert.Equal(HRESULTS.Ok, browser.ChangeBrowsePosition(Browser.BrowseDirection.OPCHDA_BROWSE_DOWN, "Sites"));
            Assert.Equal(new[] { "0012", "0034" }, Enum(browser, Browser.BrowseType.OPCHDA_BRANCH));
            browser.ChangeBrowsePosition(Browser.BrowseDirection.OPCHDA_BROWSE_DOWN, "0012");
            Assert.Equal(new[] { "01", "03" }, Enum(browser, Browser.BrowseType.OPCHDA_BRANCH).OrderBy(c => c));
            browser.ChangeBrowsePosition(Browser.BrowseDirection.OPCHDA_BROWSE_DOWN, "03");
            // The statistical channel exposes four leaves instead of the single Data leaf of plain
            // channels.
            Assert.Equal(new[] { "Min", "Max", "Mean", "Standard Deviation" }, Enum(browser, Browser.BrowseType.OPCHDA_LEAF));
            string id, position;
            Assert.Equal(HRESULTS.Ok, browser.GetItemID("Mean", out id));
            Assert.Equal("Sites.0012.03.Mean", id);
            browser.GetBranchPosition(out position);
            Assert.Equal("Sites.0012.03", position);
            // A leaf missing at the current position gives Fail and no id.
            Assert.Equal(HRESULTS.Fail, browser.GetItemID("Median", out id));
            browser.ChangeBrowsePosition(Browser.BrowseDirection.OPCHDA_BROWSE_UP, null);
            // The flat listing gives names relative to the site, so the channel prefix is joined
            // to the leaf name and GetItemID turns it into a full id.
            Assert.Contains("03.Max", Enum(browser, Browser.BrowseType.OPCHDA_FLAT));
            Assert.Equal(HRESULTS.Ok, browser.GetItemID("03.Max", out id));
            Assert.Equal("Sites.0012.03.Max", id);
            browser.ChangeBrowsePosition(Browser.BrowseDirection.OPCHDA_BROWSE_DIRECT, "Sites.0012.01");
            int count;
            string[] nodes;
            Assert.Equal(HRESULTS.Ok, browser.GetEnum(Browser.BrowseType.OPCHDA_ITEMS, out count, out nodes));
            Assert.Equal(new[] { "Data" }, nodes);
            // A site holds no items: an empty list and False.
            browser.ChangeBrowsePosition(Browser.BrowseDirection.OPCHDA_BROWSE_DIRECT, "Sites.0034.01");
            browser.ChangeBrowsePosition(Browser.BrowseDirection.OPCHDA_BROWSE_UP, null);
            // Going up from a channel lands on the site, which has branches but no items.
            Assert.Equal(HRESULTS.False, browser.GetEnum(Browser.BrowseType.OPCHDA_ITEMS, out count, out nodes));
        }

        [Fact]
        public void BrowseErrorsAndTheRootBounds()
        {
            Browser browser = NewBrowser();
            Assert.Equal(HRESULTS.Fail, browser.ChangeBrowsePosition(Browser.BrowseDirection.OPCHDA_BROWSE_DOWN, "Nowhere"));
            // Direct moves fail for a site with no data files, just as downward moves fail for an
            // unknown name.
            Assert.Equal(HRESULTS.Fail, browser.ChangeBrowsePosition(Browser.BrowseDirection.OPCHDA_BROWSE_DIRECT, "Sites.9999"));
            // Going up at the root still gives Ok and stays at the root, whose position is the
            // empty string.
            Assert.Equal(HRESULTS.Ok, browser.ChangeBrowsePosition(Browser.BrowseDirection.OPCHDA_BROWSE_UP, null));
            string position;
            browser.GetBranchPosition(out position);
            Assert.Equal(string.Empty, position);
            int[] errors;
            // Each filter gets its own error: attribute 99 is unknown and attribute 1 rejects a
            // string, while attribute 2 accepts it. A partial failure returns 1, not 0.
            Assert.Equal(1, new Browser().CreateBrowser(new[] { 99, 1, 2 }, new Browser.OperatorCodes[3], new object[] { "text", "text", "text" }, out errors));
            Assert.Equal(new[] { HRESULTS.OpcUnknownAttribute, HRESULTS.OpcInvalidDataType, 0 }, errors);
            // A null filter is no filter.
            Assert.Equal(0, new Browser().CreateBrowser(new[] { 13 }, new Browser.OperatorCodes[1], new object[] { null }, out errors));
        }

        [Fact]
        public void StarFilterLoadsTheWholeTree()
        {
            Browser earlier = NewBrowser();
            Browser browser = new Browser();
            int[] errors;
            // A "*" filter on attribute 13 loads every site, channel and line into the shared
            // static tree at once.
            Assert.Equal(0, browser.CreateBrowser(new[] { 13 }, new Browser.OperatorCodes[1], new object[] { "*" }, out errors));
            int count;
            string[] nodes;
            browser.GetEnum(Browser.BrowseType.OPCHDA_FLAT, out count, out nodes);
            // With the whole tree loaded, the flat listing gives full ids.
            Assert.Equal(new[] { "Sites.0012.01.Data", "Sites.0012.03.Data", "Sites.0034.01.Data" }, nodes.OrderBy(n => n));
            // A browser made before browses the same filled tree.
            earlier.ChangeBrowsePosition(Browser.BrowseDirection.OPCHDA_BROWSE_DOWN, "Sites");
            Assert.Equal(new[] { "0012", "0034" }, Enum(earlier, Browser.BrowseType.OPCHDA_BRANCH));
        }

        [Fact]
        public void ItemHandlesAreTakenValidatedAndReleased()
        {
            Browser browser = NewBrowser();
            HandleList handles = new HandleList();
            int[] serverHandles, errors;
            Assert.Equal(HRESULTS.Ok, browser.GetItemHandles(handles, new[] { "Sites.0012.01.Data", "Sites.0034.01.Data" }, new[] { 7, 8 }, out serverHandles, out errors));
            // Server handles are given in request order from zero, and the client handles 7 and 8
            // are kept beside them for Find.
            Assert.Equal(new[] { 0, 1 }, serverHandles);
            Assert.Equal(1, handles.Find("Sites.0034.01.Data", 8));
            Assert.Equal(HRESULTS.Ok, browser.ValidateItemIDs(handles, new[] { "Sites.0012.01.Data" }, out errors));
            // Releasing handle 1 succeeds, but 5 was never given, so the call returns 1 with
            // InvalidArgument for that entry. Released entries stay in the list with a null
            // FileName, so index 0 keeps its item.
            Assert.Equal(1, browser.ReleaseItemHandles(handles, new[] { 1, 5 }, out errors));
            Assert.Equal(new[] { 0, HRESULTS.InvalidArgument }, errors);
            Assert.Null(((ItemInfo)handles[1]).FileName);
            Assert.Equal("Sites.0012.01.Data", ((ItemInfo)handles[0]).FileName);
        }

        [Fact]
        public void RawReadGivesGoodRawPoints()
        {
            DataPoint[] points = new DataRawDBA(new HandleList()).GetItemData(Item("Sites.0012.01.Data"), Start, Start.AddMinutes(2));
            // The window from minute 0 to minute 2 holds the bytes 2, 4 and 9, scaled by range 254
            // over 254 with offset 0, so they keep their values as floats. The 255 at minute 3
            // lies outside this window.
            Assert.Equal(new object[] { 2f, 4f, 9f }, points.Select(p => p.val));
            // Raw timestamps come back in UTC, so the expected local time is converted before
            // comparing.
            Assert.Equal(Start.AddMinutes(2).ToUniversalTime(), points[2].timestamp);
            Assert.All(points, p => Assert.Equal((int)(OPCHDAQuality.RAW | OPCHDAQuality.GOOD), p.quality));
        }

        [Fact]
        public void ProcessedReadAveragesAndCountsEachInterval()
        {
            DataRawDBA raw = new DataRawDBA(new HandleList());
            DataProcessedDBA processed = new DataProcessedDBA(new HandleList(), raw);
            DataPoint[] data = processed.GetItemData(Item("Sites.0012.01.Data"), Start, Start.AddMinutes(5));
            // From minute 0 to minute 5 there are five points, at minutes 0, 1, 2, 4 and 5,
            // because minute 3 is missing.
            Assert.Equal(5, data.Length);
            int index = 0;
            DataPoint dp;
            // The interval end is inclusive: the point at exactly 00:02 is counted.
            Assert.Equal(0, processed.ProcessDatapoint(data, false, (int)AggregateType.OPCHDA_AVERAGE, 192, ref index, data[0].timestamp, data[2].timestamp, out dp));
            // Points 0 to 2 are 2, 4 and 9, so the mean is 15 / 3 = 5, and index moves past them
            // to 3.
            Assert.Equal(5.0, dp.val);
            Assert.Equal(3, index);
            // The aggregate point is stamped with the interval's start.
            Assert.Equal(data[0].timestamp, dp.timestamp);
            processed.ProcessDatapoint(data, false, (int)AggregateType.OPCHDA_COUNT, 192, ref index, data[3].timestamp, data[4].timestamp, out dp);
            // Points 3 and 4 are 10 and 20, so the count is 2 and index ends one past the data, at
            // 5.
            Assert.Equal(2, dp.val);
            Assert.Equal(5, index);
            // Reverse: from the last point back to an inclusive end at 00:04.
            index = 4;
            processed.ProcessDatapoint(data, true, (int)AggregateType.OPCHDA_COUNT, 192, ref index, data[4].timestamp, data[3].timestamp, out dp);
            // Going back from index 4 counts points 4 and 3 and leaves index at 2, one before the
            // interval.
            Assert.Equal(2, dp.val);
            Assert.Equal(2, index);
            // Maximum is not one of the two defined aggregates. With a zero-length interval, the
            // call returns this failure code, sets index to -1 and gives no point.
            Assert.Equal(unchecked((int)0xC0041004), processed.ProcessDatapoint(data, false, (int)AggregateType.OPCHDA_MAXIMUM, 192, ref index, Start, Start, out dp));
            Assert.Equal(-1, index);
            Assert.Null(dp);
        }

        [Fact]
        public void AttributeReadConvertsTheSourceAttributes()
        {
            DataPointAttr[] wanted = new[] { 1, 2, 4, 9, 11, 12, 13 }.Select(id => new DataPointAttr { attributeID = id }).ToArray();
            // No handle list entries or processed reader are needed: the item alone names the
            // source channel.
            Assert.Equal(HRESULTS.Ok, new DataAttributesDBA(new HandleList(), null).GetItemData(Item("Sites.0034.01.Data"), wanted, Start, Start.AddHours(1)));
            // The limits follow from the Level channel: high = range 100 + offset -20 = 80.0, and
            // low = offset -20.0. Attribute 13 echoes the item id and attribute 4 is a boolean
            // false.
            Assert.Equal(new object[] { "5", "m", false, "Level", 80.0, -20.0, "Sites.0034.01.Data" }, wanted.Select(a => a.val.Single()));
            // Every attribute value is stamped with the request start.
            Assert.All(wanted, a => Assert.Equal(Start, a.timestamp.Single()));
        }

        [Fact]
        public void ModifiedReadParsesTheItemFile()
        {
            DataModifiedDBA modified = new DataModifiedDBA(new HandleList(), new DataRawDBA(new HandleList()));
            // The file's values have a decimal point whatever the server's culture.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            DataPointModified[] points = modified.GetItemData(Item("Sites.0012.01.Data"), Start, Start.AddHours(1));
            Assert.Equal(2, points.Length);
            Assert.Equal(55.5, points[0].val);
            Assert.Equal(0xC0, points[0].quality);
            // A time ending in Z is read as UTC, while the second row's unmarked modification time
            // below stays unzoned.
            Assert.Equal(new DateTime(2026, 12, 1, 0, 1, 0, DateTimeKind.Utc), points[0].timestamp);
            Assert.Equal(new DateTime(2026, 12, 2, 9, 31, 0), points[1].modificationTime);
            Assert.Equal("engineer", points[1].user);
            Assert.Equal(1, points[1].editType);
            // No modification file exists for this item, and a released item has no file name.
            // Both give null, not an empty array.
            Assert.Null(modified.GetItemData(Item("Sites.0034.01.Data"), Start, Start));
            Assert.Null(modified.GetItemData(new ItemInfo { Name = "released" }, Start, Start));
        }
    }
}
