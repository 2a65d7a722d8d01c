// Does the OPC HDA host's part for the plug-in and no more: creates its classes, browses, takes
// item handles and reads raw, processed, attribute and modified data, then releases the handles.
using System;
using System.Collections.Generic;
using HDAPluginDBA;

class Program
{
    static void Main()
    {
        // The instance is discarded; only the static Aggregates and ItemAttributes are read after
        // it is built.
        new DBAPlugin();
        foreach (DefAggregate aggregate in DBAPlugin.Aggregates)
        {
            Console.WriteLine("Aggregate " + aggregate.Id + " " + aggregate.Name);
        }
        Console.WriteLine("Item attributes: " + string.Join(", ", DBAPlugin.ItemAttributes.Keys));

        Browser browser = new Browser();
        int[] errors;
        // The three arrays are parallel, one entry per filter. Here there is a single filter:
        // attribute 3 compared with OPCHDA_EQUAL against "l/s".
        int rtc = browser.CreateBrowser(new[] { 3 }, new[] { Browser.OperatorCodes.OPCHDA_EQUAL }, new object[] { "l/s" }, out errors);
        Console.WriteLine("CreateBrowser: " + rtc);
        // Each DOWN moves one level, and Browse's where argument is only a printed label, so the
        // labels must be kept in step with the moves by hand.
        Browse(browser, Browser.BrowseType.OPCHDA_BRANCH, "root");
        browser.ChangeBrowsePosition(Browser.BrowseDirection.OPCHDA_BROWSE_DOWN, "Sites");
        Browse(browser, Browser.BrowseType.OPCHDA_BRANCH, "Sites");
        browser.ChangeBrowsePosition(Browser.BrowseDirection.OPCHDA_BROWSE_DOWN, "0012");
        Browse(browser, Browser.BrowseType.OPCHDA_BRANCH, "Sites.0012");
        browser.ChangeBrowsePosition(Browser.BrowseDirection.OPCHDA_BROWSE_DOWN, "01");
        Browse(browser, Browser.BrowseType.OPCHDA_ITEMS, "Sites.0012.01");
        string itemId, position;
        browser.GetItemID("Data", out itemId);
        browser.GetBranchPosition(out position);
        Console.WriteLine("Item id: " + itemId + ", branch position: " + position);
        // DIRECT goes straight to a full path. The UP that follows should land on Sites.0012, as
        // the label of the flat listing assumes.
        browser.ChangeBrowsePosition(Browser.BrowseDirection.OPCHDA_BROWSE_DIRECT, "Sites.0012.03");
        Browse(browser, Browser.BrowseType.OPCHDA_LEAF, "Sites.0012.03");
        browser.ChangeBrowsePosition(Browser.BrowseDirection.OPCHDA_BROWSE_UP, null);
        Browse(browser, Browser.BrowseType.OPCHDA_FLAT, "flat below Sites.0012");

        HandleList handles = new HandleList();
        int[] serverHandles;
        // Client handles 101 and 102 pair by position with the two item ids. serverHandles and
        // errors come back in that same order, and each server handle indexes the HandleList.
        browser.GetItemHandles(handles, new[] { itemId, "Sites.0012.02.Data" }, new[] { 101, 102 }, out serverHandles, out errors);
        Console.WriteLine("Server handles: " + string.Join(", ", serverHandles));
        // The cast throws if the entry at this server handle is not an ItemInfo.
        ItemInfo item = (ItemInfo)handles[serverHandles[0]];
        DateTime start = new DateTime(2026, 12, 1, 0, 0, 0);
        DateTime end = start.AddMinutes(8);

        DataRawDBA raw = new DataRawDBA(handles);
        DataPoint[] points = raw.GetItemData(item, start, end);
        foreach (DataPoint point in points)
        {
            Console.WriteLine("Raw " + point.timestamp.ToString("s") + " " + point.val + " quality 0x" + point.quality.ToString("X"));
        }

        DataProcessedDBA processed = new DataProcessedDBA(handles, raw);
        DataPoint[] rawData = processed.GetItemData(item, start, end);
        // Each aggregate cuts the window into 3-minute intervals starting at 00:00, 00:03 and
        // 00:06. Only an interval's start is checked against end, so the last one runs to 00:09,
        // past end at 00:08.
        foreach (int aggregate in new[] { (int)AggregateType.OPCHDA_AVERAGE, (int)AggregateType.OPCHDA_COUNT })
        {
            int index = 0;
            for (DateTime interval = start; interval < end; interval = interval.AddMinutes(3))
            {
                // The host moves to the first raw value of the interval and passes the index on.
                while (index < rawData.Length && rawData[index].timestamp < interval)
                {
                    index++;
                }
                // An interval with no raw point inside it is reported and skipped without calling
                // ProcessDatapoint.
                if (index >= rawData.Length || rawData[index].timestamp >= interval.AddMinutes(3))
                {
                    Console.WriteLine("Aggregate " + aggregate + " " + interval.ToString("s") + " no data");
                    continue;
                }
                DataPoint dp;
                // The end passed is one tick before the next interval starts, so a point exactly
                // on a boundary falls only in the next interval. index is passed by ref, so the
                // search for the next interval begins wherever ProcessDatapoint leaves it.
                processed.ProcessDatapoint(rawData, false, aggregate, (int)OPCHDAQuality.GOOD, ref index, interval, interval.AddMinutes(3).AddTicks(-1), out dp);
                Console.WriteLine("Aggregate " + aggregate + " " + dp.timestamp.ToString("s") + " " + dp.val);
            }
        }

        DataAttributesDBA attributes = new DataAttributesDBA(handles, raw);
        List<DataPointAttr> wanted = new List<DataPointAttr>();
        foreach (int id in new[] { 1, 2, 3, 4, 9, 11, 12, 13 })
        {
            wanted.Add(new DataPointAttr { attributeID = id });
        }
        // Attributes are asked for the second handle, Sites.0012.02.Data, while raw, processed and
        // modified data use the first.
        attributes.GetItemData((ItemInfo)handles[serverHandles[1]], wanted.ToArray(), start, end);
        foreach (DataPointAttr attr in wanted)
        {
            Console.WriteLine("Attribute " + attr.attributeID + " = " + string.Join(", ", attr.val));
        }

        DataModifiedDBA modified = new DataModifiedDBA(handles, raw);
        foreach (DataPointModified dp in modified.GetItemData(item, start, end))
        {
            Console.WriteLine("Modified " + dp.timestamp.ToString("s") + " " + dp.val + " quality 0x" + dp.quality.ToString("X") + " at " + dp.modificationTime.ToString("s") + " edit " + dp.editType + " by " + dp.user);
        }

        Console.WriteLine("Release: " + browser.ReleaseItemHandles(handles, serverHandles, out errors));
    }

    static void Browse(Browser browser, Browser.BrowseType type, string where)
    {
        int count;
        string[] nodes;
        int rtc = browser.GetEnum(type, out count, out nodes);
        // A null node list prints as empty; the return code follows in parentheses.
        Console.WriteLine(type + " at " + where + ": " + string.Join(", ", nodes ?? new string[0]) + " (" + rtc + ")");
    }
}
