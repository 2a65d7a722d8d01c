// Does the OPC DA and AE host's part for the QuaveTo plug-in and no more: hands it the item
// callbacks, creates its items, lets the refresh thread run, writes items as a client would,
// and signals shutdown.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using QuaveTo;

/// <summary>
/// The two static dictionaries are filled by the plug-in's callbacks and read by Main and Handle,
/// so every access takes the lock on values.
/// </summary>
class Program
{
    /// <summary>
    /// Handle to item name, filled by the add callback. Handle searches it by name prefix, and the
    /// write and change reports print names from it.
    /// </summary>
    static readonly Dictionary<int, string> names = new Dictionary<int, string>();
    /// <summary>
    /// Last value the plug-in gave for each handle. It also serves as the lock object for both
    /// dictionaries, so a name and its value are always stored together.
    /// </summary>
    static readonly Dictionary<int, object> values = new Dictionary<int, object>();

    static void Main()
    {
        AppPlugin plugin = new AppPlugin();
        // Stores the item's name and first value and returns 0, which the AddItem delegate's
        // comment counts as added.
        plugin.cbAddItem = (handle, name, access, value, quality, time, scanRate) =>
        {
            lock (values)
            {
                names[handle] = name;
                values[handle] = value;
            }
            Console.WriteLine("Added " + handle + " " + name + " = " + value + " (access " + access + ", quality " + quality + ")");
            return 0;
        };
        plugin.cbSetItemValue = (handle, value, quality, time) =>
        {
            lock (values)
            {
                // A line is printed only when the value differs from the stored one, so a refresh
                // pass that sends the same values again stays silent. Object.Equals compares boxed
                // values by type and value: 1.0 equals 1.0, but a boxed double 1 does not equal a
                // boxed long 1. A handle the add callback never saw throws KeyNotFoundException
                // here.
                if (!Equals(values[handle], value))
                {
                    Console.WriteLine("Changed " + names[handle] + " = " + value);
                }
                values[handle] = value;
            }
            return 0;
        };
        // Both callbacks are assigned first. Handle later finds items only among the names
        // cbAddItem stored.
        plugin.CreateServerItems(string.Empty);

        // The sleep only guesses how long the refresh thread needs for a pass; nothing signals
        // that the pass has finished before LastReadRefs.txt is read.
        Thread.Sleep(1500);
        Console.WriteLine("First refresh pass done; LastReadRefs.txt: " + File.ReadAllText("LastReadRefs.txt").Trim().Replace(Environment.NewLine, " "));
        // FileMode.Append opens the file at its end, or creates it, so the two bytes follow the
        // existing data for the next pass to find.
        using (FileStream dat = new FileStream("data/dat/0101_01.dat", FileMode.Append))
        {
            dat.Write(new byte[] { 50, 61 }, 0, 2);
        }
        Console.WriteLine("Appended two samples to 0101_01.dat");
        Thread.Sleep(1000);
        Console.WriteLine("Second refresh pass done; LastReadRefs.txt: " + File.ReadAllText("LastReadRefs.txt").Trim().Replace(Environment.NewLine, " "));

        // Each handle comes from a prefix search, so each prefix must match an added item or First
        // throws. The list mixes doubles for thresholds and bools for enables across three sites.
        List<DeviceItemValue> writes = new List<DeviceItemValue>
        {
            new DeviceItemValue { Handle = Handle("0101.ParPAH001"), Value = 90.0 },
            new DeviceItemValue { Handle = Handle("0101.01 (Pressao Entrada).LowAlarm.Enable"), Value = false },
            new DeviceItemValue { Handle = Handle("0202.ParPAH001"), Value = 1800.0 },
            new DeviceItemValue { Handle = Handle("0202.EnPAL001"), Value = true },
            new DeviceItemValue { Handle = Handle("0303.ParPAH001"), Value = 400.0 },
            new DeviceItemValue { Handle = Handle("0303.EnPAL001"), Value = false },
            new DeviceItemValue { Handle = Handle("0101.PE001"), Value = 1.0 },
        };
        int[] errors;
        plugin.WriteItems(writes.ToArray(), out errors);
        // Reads errors[i] for each write, so it expects one code per entry, in the same order as
        // writes.
        for (int i = 0; i < writes.Count; i++)
        {
            Console.WriteLine("Write " + names[writes[i].Handle] + " = " + writes[i].Value + ": error " + errors[i]);
        }
        // Files are sorted by name so the output order is stable. Only lines naming thresholds,
        // alarm levels, enables, masks or dial-out settings are printed.
        foreach (string lgr in Directory.GetFiles("data/lgr", "*.lgr").OrderBy(f => f))
        {
            Console.WriteLine(Path.GetFileName(lgr) + ": " + string.Join(" ", File.ReadAllLines(lgr).Where(l => l.Contains("Threshold") || l.Contains("AlarmLevel") || l.Contains("Enabled") || l.Contains("Mask") || l.Contains("Dialout"))));
        }
        // Each request is a folder under this registry path kept on disk; its values are files
        // named after their registry types, read as plain text.
        foreach (string request in Directory.GetDirectories("registry/HKEY_CURRENT_USER/SOFTWARE/TellanoLtd/PMACPlusUpdate"))
        {
            Console.WriteLine("Request " + Path.GetFileName(request) + ": site " + File.ReadAllText(Path.Combine(request, "PMACID.DWord")) + ", message " + File.ReadAllText(Path.Combine(request, "Message.Binary")));
        }

        AlarmEventServer first = AlarmEventServer.Create();
        AlarmEventServer second = AlarmEventServer.Create();
        AppPlugin.AEServers.Add(first);
        AppPlugin.AEServers.Add(second);
        Console.WriteLine("AE servers registered: " + AlarmEventServer.GetAllServerInstances().Length + ", root area " + AlarmEventServer.RootEventArea.Name);
        // Giving the root as parent adds this area to the root's list, and each EventSource
        // constructor adds itself to its area, so FindSource on the root reaches them. If the root
        // has no parent, its FullName is empty and the sources' full names start with "Sites.",
        // e.g. "Sites.0303 Vazao".
        EventArea area = new EventArea("Sites", AlarmEventServer.RootEventArea);
        EventSource signal = new EventSource(area, "0101 Entrada", AlarmEventServer.CatValueChange, Handle("0101.PE001"));
        EventSource device = new EventSource(area, "0202 Filtro", AlarmEventServer.CatDeviceFailure, Handle("0202.PF001"));
        // This source is not kept in a variable; it is reached later only by its full name.
        new EventSource(area, "0303 Vazao", AlarmEventServer.CatLevel, Handle("0303.P001"));
        Console.WriteLine("Signal Change attributes (CV): " + string.Join(", ", AlarmEventServer.GetAttributeValues(signal)));
        Console.WriteLine("Device Failure attributes (CV, DEVICE NAME): " + string.Join(", ", AlarmEventServer.GetAttributeValues(device)));
        string[] itemIds, nodeNames;
        Guid[] clsids;
        // The three calls after this one each replace one argument (source, category id,
        // condition) with a value that matches nothing, and print the code returned. This line
        // indexes itemIds and clsids without checking rc.
        int rc = first.TranslateToItemIDs("Sites.0303 Vazao", 21, "PVLEVEL", "HI", new[] { 4 }, out itemIds, out nodeNames, out clsids);
        Console.WriteLine("TranslateToItemIDs Level: " + rc + ", CV item " + itemIds[0] + ", server " + clsids[0]);
        Console.WriteLine("Unknown source: " + first.TranslateToItemIDs("Sites.9999", 21, "PVLEVEL", null, new[] { 4 }, out itemIds, out nodeNames, out clsids));
        Console.WriteLine("Unknown category: " + first.TranslateToItemIDs("Sites.0303 Vazao", 99, "PVLEVEL", null, new[] { 4 }, out itemIds, out nodeNames, out clsids));
        Console.WriteLine("Unknown condition: " + first.TranslateToItemIDs("Sites.0303 Vazao", 21, "TRIP", null, new[] { 4 }, out itemIds, out nodeNames, out clsids));
        int mask, count;
        first.QueryAvailableFilters(out mask);
        Console.WriteLine("Available filters: 0x" + mask.ToString("X"));
        int[] categories;
        string[] descriptions;
        // Mask 7 is 1 | 2 | 4, so it covers all three EventType values: simple, tracking and
        // condition.
        Console.WriteLine("QueryEventCategories (base default): 0x" + first.QueryEventCategories(7, out count, out categories, out descriptions).ToString("X"));
        // The constructor enters the subscription in first's list; the object itself is not kept.
        new EventSubscription(first.Subscriptions);
        first.Remove();
        Console.WriteLine("After Remove of the server with a subscription: " + AlarmEventServer.GetAllServerInstances().Length + " server(s), " + first.Subscriptions.Count + " subscription(s) left on it");

        DateTime before = DateTime.Now;
        plugin.ShutdownSignal();
        // Shows how long ShutdownSignal took to return, then reads AppPlugin.Shutdown.
        Console.WriteLine("ShutdownSignal returned after " + (DateTime.Now - before).TotalSeconds.ToString("0.0") + " s; refresh thread stopped: " + AppPlugin.Shutdown);
    }

    /// <summary>
    /// Returns the handle of the first name starting with the prefix. Dictionary order is not
    /// guaranteed, so a prefix shared by several names can give any of them. No match throws
    /// InvalidOperationException from First.
    /// </summary>
    static int Handle(string prefix)
    {
        lock (values)
        {
            return names.First(n => n.Value.StartsWith(prefix)).Key;
        }
    }
}
