// The library's caller: makes the backend that App.config (or the config file named as the first
// argument) selects through PmacFactory, and calls each IPmac method on the sample data.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Tellano.PmacOPC.PmacConnection;
using Tellano.PmacOPC.PmacConnection.Interfaces;

class Program
{
    static void Main(string[] args)
    {
        if (args.Length > 0)
        {
            // GetFullPath resolves a relative path against the current directory. The setting is
            // made before PmacFactory.Create, so it is in place when the configuration is first
            // read.
            AppDomain.CurrentDomain.SetData("APP_CONFIG_FILE", Path.GetFullPath(args[0]));
        }
        // The Local and Cloud output paths read timestamps as day/month/year text, as the UK
        // machines the program runs on write them.
        CultureInfo.CurrentCulture = new CultureInfo("en-GB");
        IPmac pmac = PmacFactory.Create();
        Console.WriteLine("Backend: " + pmac.GetType().FullName);
        Console.WriteLine("Sites: " + string.Join(", ", pmac.GetSiteList()));
        Console.WriteLine("Channels of 0012: " + string.Join(", ", pmac.GetChannels("0012")));
        foreach (string[] channel in pmac.GetChannelData())
        {
            Console.WriteLine("Channel data: site " + channel[0] + " channel " + channel[1]);
        }
        Console.WriteLine("Lines of 0012/3: " + string.Join(", ", pmac.GetChannelLines("0012", "3")));
        // All reads below use this five-minute window.
        DateTime start = new DateTime(2026, 12, 1, 0, 0, 0);
        DateTime end = start.AddMinutes(5);
        // The third argument picks the value kind: "Data" for channels 1 and 2, and "Max" and
        // "Mean" for channel 3.
        Print("8-bit 0012/1", pmac.GetData("0012", "1", "Data", start, end));
        Print("16-bit 0012/2", pmac.GetData("0012", "2", "Data", start, end));
        Print("Max 0012/3", pmac.GetData("0012", "3", "Max", start, end));
        Print("Mean 0012/3", pmac.GetData("0012", "3", "Mean", start, end));
        // Each timestamp maps attribute ids to text; only the ids and texts are printed, not the
        // timestamps.
        foreach (KeyValuePair<DateTime, Dictionary<int, string>> at in pmac.GetAttributes("0012", "2", start))
        {
            foreach (KeyValuePair<int, string> attribute in at.Value)
            {
                Console.WriteLine("Attribute " + attribute.Key + " = " + attribute.Value);
            }
        }
        foreach (PmacAlarm alarm in pmac.GetAlarms(start))
        {
            Console.WriteLine("Alarm site " + alarm.PmacId + " at " + alarm.AlarmTime.ToString("s") + " entered " + alarm.EntryTime.ToString("s") + ": " + alarm.Description);
        }
        List<object[]> rows = new List<object[]>();
        foreach (PmacDataPoint point in pmac.GetData("0012", "1", "Data", start, end))
        {
            // Each row holds the site as the number 12, channel 1, the site id as text, the
            // point's timestamp and its value as a double.
            rows.Add(new object[] { 12, 1, "0012", point.Timestamp, (double)point.Value });
        }
        pmac.InsertNewOutputData(rows);
        Console.WriteLine("Output rows inserted: " + rows.Count);
        // The same rows are inserted again. The message printed next is a fixed string; nothing
        // here checks that duplicates were skipped.
        pmac.InsertNewOutputData(rows);
        Console.WriteLine("Same rows inserted again: duplicates skipped");
        // The returned id ties both request items and the status update to this request.
        int requestId = pmac.InsertNewRequest("0012", "2", start, "Cello");
        pmac.InsertNewRequestItem("2", "2", requestId, 0x1A3);
        pmac.InsertNewRequestItem("2", "6", requestId, 1);
        pmac.UpdateRequestStatus(requestId, 3);
        Console.WriteLine("Request " + requestId + " with two items, status 3");
    }

    static void Print(string name, IEnumerable<PmacDataPoint> points)
    {
        foreach (PmacDataPoint point in points)
        {
            Console.WriteLine(name + " " + point.Timestamp.ToString("s") + " " + point.Value);
        }
    }
}
