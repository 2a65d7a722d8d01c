/*
 * Reads site, channel, alarm and sample data for an OPC server from three sources, and queues
 * memory-write requests in the registry. Site lists and alarms come from SQL queries through the
 * injected data connection. Channel lists, attributes and samples come from ".dat" files in the
 * configured data folder. Each file is named "<site>_<channel>" and has a 78-byte header followed
 * by fixed-width samples. InsertNewRequest must run before InsertNewRequestItem, because the item
 * call opens the registry key that the request call creates and looks it up by the returned ID.
 * GetChannels caches its site-to-channel map for ten minutes in shared instance state.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Tellano.PmacOPC.PmacConnection.Interfaces;

namespace Tellano.PmacOPC.PmacConnection.ClassicPmac
{
    /// <summary>
    /// Holds no state beyond the two injected services and the channel cache, so every file read
    /// lists the data folder again.
    /// </summary>
    public class Pmac : IPmac
    {
        /// <summary>
        /// Source of the SiteList and ALARMLOG queries, and the sink for bulk output inserts.
        /// </summary>
        IAccessDataConnection accessDataConnection;
        /// <summary>
        /// Lists the data folder and opens each ".dat" file as a stream.
        /// </summary>
        IFileManager fileManager;
        /// <summary>
        /// Cache of site id (padded to 4 digits) to channel ids (padded to 2 digits), built by
        /// RefreshChannelList. It stays null until the first GetChannels call.
        /// </summary>
        Dictionary<string, List<string>> channelList;
        /// <summary>
        /// Time of the last cache rebuild, compared against now minus ten minutes in GetChannels.
        /// </summary>
        DateTime lastChannelRefresh;
        /// <summary>
        /// One row of the memory-address table: a channel and request type (both strings) and the
        /// inclusive address range they map to.
        /// </summary>
        private struct LocationItem {
            private string _channel;
            private string _type;
            private int _start, _end;

            public LocationItem(string channel,string type,int start,int end) {
                _channel = channel;
                _type = type;
                _start = start;
                _end = end;
            }
            public string Channel { get { return _channel; } }
            public string Type { get { return _type; } }
            public int Start { get { return _start; } }
            public int End { get { return _end; } }
        }
        /// <summary>
        /// For channel n, type 2 covers 528+4(n-1) and the next address, type 3 covers 530+4(n-1)
        /// and the next address, and types 6 and 7 share the single address 512+n. For example,
        /// channel 3 gives 536-537, 538-539 and 515. Channels and types are matched as exact
        /// strings, so "01" will not find channel "1".
        /// </summary>
        private LocationItem[] locationLookup = {
            new LocationItem("1","2",528,529),
            new LocationItem("1","3",530,531),
            new LocationItem("1","6",513,513),
            new LocationItem("1","7",513,513),
            new LocationItem("2","2",532,533),
            new LocationItem("2","3",534,535),
            new LocationItem("2","6",514,514),
            new LocationItem("2","7",514,514),
            new LocationItem("3","2",536,537),
            new LocationItem("3","3",538,539),
            new LocationItem("3","6",515,515),
            new LocationItem("3","7",515,515),
            new LocationItem("4","2",540,541),
            new LocationItem("4","3",542,543),
            new LocationItem("4","6",516,516),
            new LocationItem("4","7",516,516),
            new LocationItem("5","2",544,545),
            new LocationItem("5","3",546,547),
            new LocationItem("5","6",517,517),
            new LocationItem("5","7",517,517),
            new LocationItem("6","2",548,549),
            new LocationItem("6","3",550,551),
            new LocationItem("6","6",518,518),
            new LocationItem("6","7",518,518),
            new LocationItem("7","2",552,553),
            new LocationItem("7","3",554,555),
            new LocationItem("7","6",519,519),
            new LocationItem("7","7",519,519),
            new LocationItem("8","2",556,557),
            new LocationItem("8","3",558,559),
            new LocationItem("8","6",520,520),
            new LocationItem("8","7",520,520),
        };

        public Pmac(IAccessDataConnection accessDataConnection, IFileManager fileManager)
        {
            this.accessDataConnection = accessDataConnection;
            this.fileManager = fileManager;
        }

        /// <summary>
        /// Returns the numeric site ids in Id order, each formatted as four digits.
        /// </summary>
        public ReadOnlyCollection<string> GetSiteList()
        {
            DataTable results = accessDataConnection.PopulateDataTable("SELECT Id, Name, Tel FROM SiteList ORDER BY Id", new Dictionary<string, object>(), false);
            List<string> sites = new List<string>();

            foreach (DataRow row in results.Rows)
            {
                // Round-tripping through int strips any stored padding before re-padding, so "12"
                // and "012" both become "0012"; values that are not integers make int.Parse throw.
                sites.Add(int.Parse(row["Id"].ToString()).ToString().PadLeft(4, '0'));
            }

            return new ReadOnlyCollection<string>(sites);
        }

        /// <summary>
        /// Returns one [site, channel] pair for every ".dat" file in the data folder whose name has
        /// exactly two numeric parts.
        /// </summary>
        public ReadOnlyCollection<string[]> GetChannelData()
        {
            string path = ConfigurationManager.Configuration.PmacDataLocation;
            PmacLogManager.LogWriter.LogDebug("Pmac.GetChannelData, folder: " + path);
            ReadOnlyCollection<FileInfo> files = fileManager.GetFileList(path, "dat");
            PmacLogManager.LogWriter.LogDebug("Pmac.GetChannelData, files found: " + files.Count);
            List<string[]> channels = new List<string[]>();

            foreach (FileInfo file in files)
            {
                PmacLogManager.LogWriter.LogDebug("Pmac.GetChannelData, file: " + file.Name);
                // Takes the text before the first dot and splits it on underscores, so
                // "0012_03.dat" gives "0012" and "03".
                string[] fileSplit = file.Name.Split(new char[] { '.' })[0].Split(new char[] { '_' });

                if (fileSplit.Length == 2)
                {
                    string[] item = new string[2];
                    item[0] = fileSplit[0];
                    item[1] = fileSplit[1];
                    // Channel numbers will have been padded with zeros to two characters in the 
                    // file. We don't need to include them in the OPC model so strip the leading
                    // zeros instead.
                    item[1] = item[1].TrimStart('0');

                    // The site part keeps its padding and only the channel is trimmed, so
                    // "0012_03" yields {"0012","3"}. An all-zero channel such as "00" trims to an
                    // empty string, which still passes this check because All is true on an empty
                    // sequence.
                    if (item[0].All(char.IsDigit) && item[1].All(char.IsDigit))
                    {
                        channels.Add(item);
                    }
                }
            }
            PmacLogManager.LogWriter.LogDebug("Pmac.GetChannelData, channels: " + channels.Count);
            return new ReadOnlyCollection<string[]>(channels);
        }

        public void InsertNewOutputData(List<object[]> newRecordItems)
        {
            this.accessDataConnection.SimpleBulkInsert(newRecordItems, true);
        }

        /// <summary>
        /// Creates an empty request key under HKEY_CURRENT_USER and returns its ID. Callers pass
        /// that ID to InsertNewRequestItem to append commands to the key.
        /// </summary>
        public int InsertNewRequest(string siteId, string channel, DateTime requestDate, string deviceType)
        {
            // Generate random ID
            Random RNG = new Random();
            byte[] RandomNumber = new byte[4];
            RNG.NextBytes(RandomNumber);
            // The ID is the tick count plus the four random bytes weighted as shown. The long
            // product is truncated by the int cast, and the sum wraps in the default unchecked
            // context, so the ID can be negative.
            int RequestID = System.Environment.TickCount;
            RequestID += (int)(RandomNumber[0] * 0xFF000000L) +
                                            RandomNumber[1] * 0x00FF0000 +
                                            RandomNumber[2] * 0x0000FF00 +
                                            RandomNumber[3] * 0xFF;
            // Request is stored in the registry in 
            // HKEY_CURRENT_USER, SOFTWARE, TellanoLtd, PMACPlusUpdate, MemUpdate<ID>
            // with PMACID DWORD Entry containing site ID and Message where each request adds
            // Binary data to retrieve.
            RegistryKey RK = Registry.CurrentUser;
            // "X8" always gives eight hex digits, including the two's-complement form of a
            // negative ID, so the key name has a fixed length.
            string idName = RequestID.ToString("X8");
            RegistryKey SK = RK.CreateSubKey(@"SOFTWARE\TellanoLtd\PMACPlusUpdate\MemUpdate" + idName);
            // Convert.ToInt32 turns a padded id such as "0012" into 12 and throws on text that is
            // not numeric.
            SK.SetValue("PMACID", Convert.ToInt32(siteId));
            // Starts the message empty; InsertNewRequestItem reads it back and appends one command
            // per item.
            SK.SetValue("Message", new byte[0], Microsoft.Win32.RegistryValueKind.Binary);
            SK.Close();
            RK.Close();
            return RequestID;
        }

        /// <summary>
        /// Converts each pair of hex digits into one byte, so "A301" becomes {0xA3, 0x01}. The
        /// input must have even length, because an odd final character makes Substring throw.
        /// </summary>
        private static byte[] StringToByteArray(String hex)
        {
            int NumberChars = hex.Length;
            byte[] bytes = new byte[NumberChars / 2];
            for (int i = 0; i < NumberChars; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            return bytes;
        }

        /// <summary>
        /// Appends one command to an existing request key and records its address range in a new
        /// MemLocation subkey. The key must already exist from InsertNewRequest with the same ID,
        /// or OpenSubKey returns null.
        /// </summary>
        public void InsertNewRequestItem(string channel, string type, int requestId, int value)
        {
            // Request is stored in the registry in 
            // HKEY_CURRENT_USER, SOFTWARE, TellanoLtd, PMACPlusUpdate, MemUpdate<ID>
            // with PMACID DWORD Entry containing site ID and Message where each request adds
            // Binary data to retrieve.
            RegistryKey RK = Registry.CurrentUser;
            string idName = requestId.ToString("X8");
            int start = 0;
            int end = 0;
            bool found = false;
            string cmd = "";
            string request = "00";
            // This conversion runs before the lookup, so a non-numeric type throws even when no
            // table row would match.
            int requestType = Convert.ToInt32(type);
            // The first row whose channel and type both match wins. With no match, found stays
            // false and nothing is written to the registry.
            foreach (LocationItem loc in locationLookup)
            {
                if (loc.Channel.Equals(channel) && loc.Type.Equals(type))
                {
                    start = loc.Start;
                    end = loc.End;
                    found = true;
                    break;
                }
            }
            if (found)
            {
                // 6 and 7 are set and clear requests so use bytes 1 and 2
                if (requestType == 6)
                {
                    request = "02";
                    // Builds a six-byte command with the start address as four hex digits. For
                    // channel 1 type 6 (address 513 = 0x0201) the command is "030180020102"; type
                    // 7 differs only in its final byte, "01".
                    cmd = cmd + @"030180" + start.ToString("X4") + "02";
                }
                else if (requestType == 7)
                {
                    request = "01";
                    cmd = cmd + @"030180" + start.ToString("X4") + "01";
                }
                else
                {
                    // Everything else is a bit value so make sure there are the right number of bytes
                    string hex = value.ToString("X");
                    // The value is padded to an even number of hex digits before conversion,
                    // because StringToByteArray needs full pairs.
                    var bytes = StringToByteArray(hex.PadLeft(hex.Length + hex.Length % 2, '0'));
                    Array.Reverse(bytes);
                    // Padded to whole bytes, which go least significant first: 0x1A3 becomes
                    // "01A3" and then "A301", and 0x12 stays "12".
                    request = Convert.ToHexString(bytes);
                    // For channel 1 type 2 (start 528 = 0x0210) and value 0x1A3, the command is
                    // "0202800210A301".
                    cmd = cmd + @"020280" + start.ToString("X4") + request;
                }
                // Opened writable because both the Message value and a new subkey are written
                // through it.
                RegistryKey SK = RK.OpenSubKey(@"SOFTWARE\TellanoLtd\PMACPlusUpdate\MemUpdate" + idName, true);
                // Get the command message already stored
                byte[] oldMessage = (byte[])SK.GetValue("Message", new byte[0]);
                // Add another request onto the end
                byte[] newMessage = new byte[oldMessage.Length + cmd.Length / 2];
                oldMessage.CopyTo(newMessage, 0);
                StringToByteArray(cmd).CopyTo(newMessage, oldMessage.Length);
                SK.SetValue("Message", newMessage);
                // Create a key for this request so PLC knows what to retrieve
                RegistryKey IK = SK.CreateSubKey("MemLocation" + (SK.SubKeyCount + 1).ToString("X4"));
                IK.SetValue("Progress", 0, RegistryValueKind.DWord);
                IK.SetValue("MemStart", start, RegistryValueKind.DWord);
                IK.SetValue("MemEnd", end, RegistryValueKind.DWord);
                // Stores the same bytes sent in the command's trailing value: {0x02} for type 6,
                // {0x01} for type 7, otherwise the byte-reversed value.
                IK.SetValue("MemoryNewValue", StringToByteArray(request), RegistryValueKind.Binary);
                IK.Close();
                SK.Close();
            }
            // Runs whether or not a table row matched, so the root handle is closed on both paths.
            RK.Close();
        }

        /// <summary>
        /// Has no body, so status values are not stored anywhere.
        /// </summary>
        public void UpdateRequestStatus(int requestId, int status)
        {
            // Not required for PMAC OPC
        }

        /// <summary>
        /// Looks up a site's channels in the cached map and rebuilds the cache when it is missing
        /// or more than ten minutes old. The pmacId must be in the 4-digit padded form used as the
        /// cache key; an unknown site gets an empty collection. Returned channels are 2-digit
        /// padded, unlike GetChannelData's trimmed ones.
        /// </summary>
        public ReadOnlyCollection<string> GetChannels(string pmacId)
        {
            if (channelList == null || lastChannelRefresh < DateTime.Now.AddMinutes(-10))
            {
                this.RefreshChannelList();
            }
            if (channelList.ContainsKey(pmacId))
            {
                return new ReadOnlyCollection<string>(channelList[pmacId]);
            }
            return new ReadOnlyCollection<string>(new List<string>());
        }

        /// <summary>
        /// Chooses the line names for a channel from the mode byte of its most recently written
        /// file. Mode 3 gives the four statistical lines and any other mode gives a single "Data"
        /// line. It throws FileNotFoundException when no file matches.
        /// </summary>
        public ReadOnlyCollection<string> GetChannelLines(string pmacId, string channelNumber)
        {
            ReadOnlyCollection<FileInfo> files = fileManager.GetFileList(ConfigurationManager.Configuration.PmacDataLocation, "dat");
            List<FileInfo> validFiles = new List<FileInfo>();
            foreach (FileInfo file in files)
            {
                string[] nameItems = file.Name.Split(new char[] { '.' })[0].Split(new char[] { '_' });
                // The site must match exactly, while the channel is compared after both sides are
                // padded to two characters, so "3" matches a file named "0012_03".
                if (nameItems.Length > 1 && nameItems[0] == pmacId && nameItems[1].PadLeft(2, '0') == channelNumber.PadLeft(2, '0'))
                {
                    validFiles.Add(file);
                }
            }
            if (validFiles.Count > 0)
            {
                FileInfo theFile = null;
                // Keeps the file with the latest LastWriteTime; on equal times the first one
                // listed is kept.
                foreach (FileInfo file in validFiles)
                {
                    if (theFile == null || file.LastWriteTime > theFile.LastWriteTime)
                    {
                        theFile = file;
                    }
                }
                int mode = 0;
                string units = string.Empty;
                //Get the mode from the file
                using (Stream stream = fileManager.GetReadFile(theFile.FullName))
                {
                    // Offset 30 is the mode byte, right after the 30-byte description. A file of
                    // 31 bytes or fewer is read from offset 0 instead.
                    if (stream.Length > 31)
                    {
                        stream.Position = 30;
                    }
                    mode = stream.ReadByte();
                    // Moves from offset 31 past the 12-byte start date and 2-byte rate to the
                    // 15-byte units field at offset 45, dropping zero bytes.
                    stream.Position += 14;
                    List<byte> bytes = new List<byte>();
                    for (int i = 0; i < 15; i++)
                    {
                        byte b = (byte)stream.ReadByte();
                        if (b > 0)
                        {
                            bytes.Add(b);
                        }
                    }
                    string channelUnits = System.Text.Encoding.ASCII.GetString(bytes.ToArray());
                }
                // These line names are the ones GetStatisticalReadings selects by. "Standard
                // Deviation", like any other unmatched name, reads the fourth byte of each sample.
                if (mode == 3)
                {
                    return new ReadOnlyCollection<string>(new List<string>(new[] { "Min", "Max", "Mean", "Standard Deviation" }));
                }
                else
                {
                    return new ReadOnlyCollection<string>(new List<string>(new[] { "Data" }));
                }
            }
            else
            {
                throw new FileNotFoundException("File not found for site " + pmacId + " channel " + channelNumber);
            }
        }

        /// <summary>
        /// Parses every matching file's header into a map of fixed attribute ids to strings, keyed
        /// by the startTime argument rather than by the file's own start date. It returns an empty
        /// map when no files match.
        /// </summary>
        public Dictionary<DateTime, Dictionary<int, string>> GetAttributes(string pmacId, string channelNumber, DateTime startTime)
        {
            PmacLogManager.LogWriter.LogDebug("GetAttributes for site:" + pmacId + " channel:" + channelNumber + " Start:" + startTime.ToString());
            List<FileInfo> files = GetChannelFiles(pmacId, channelNumber);
            Dictionary<DateTime, Dictionary<int, string>> attributes = new Dictionary<DateTime, Dictionary<int, string>>();
            if (files.Count > 0)
            {
                foreach (FileInfo file in files)
                {
                    int mode = 0;
                    string scale = string.Empty;
                    //Get the attributes from the file                
                    using (Stream stream = fileManager.GetReadFile(file.FullName))
                    {
                        string description = string.Empty;
                        // The header is read in order: 30-byte description, mode, six 16-bit date
                        // parts, 2-byte rate, 15-byte units, 10-byte min-scale text, and two
                        // floats. This ends at offset 78, where the samples begin.
                        List<byte> bytes = new List<byte>();
                        // Get Description
                        for (int i = 0; i < 30; i++)
                        {
                            byte b = (byte)stream.ReadByte();
                            if (b > 0)
                            {
                                bytes.Add(b);
                            }
                        }
                        description = System.Text.Encoding.ASCII.GetString(bytes.ToArray());
                        mode = stream.ReadByte();
                        byte[] b2 = new byte[12];
                        for (int i = 0; i < 12; i++)
                        {
                            b2[i] = (byte)stream.ReadByte();
                        }
                        // Each date part is a little-endian 16-bit value, low byte first, in the
                        // order year, month, day, hour, minute, second. Out-of-range parts make
                        // the DateTime constructor throw.
                        DateTime startDate = new DateTime(0x100 * b2[1] + b2[0], 0x100 * b2[3] + b2[2], 0x100 * b2[5] + b2[4],
                            0x100 * b2[7] + b2[6], 0x100 * b2[9] + b2[8], 0x100 * b2[11] + b2[10]);
                        byte b0 = (byte)stream.ReadByte();
                        byte b1 = (byte)stream.ReadByte();
                        // Little-endian like the date parts; every reader treats one sample as
                        // rate × 100 milliseconds.
                        int rate = 0x100 * b1 + b0;
                        bytes = new List<byte>();
                        for (int i = 0; i < 15; i++)
                        {
                            byte b = (byte)stream.ReadByte();
                            if (b > 0)
                            {
                                bytes.Add(b);
                            }
                        }
                        scale = System.Text.Encoding.ASCII.GetString(bytes.ToArray());

                        // Get Min Scale Value
                        bytes = new List<byte>();
                        for (int i = 0; i < 10; i++)
                        {
                            byte b = (byte)stream.ReadByte();
                            if (b > 0)
                            {
                                bytes.Add(b);
                            }
                        }
                        string minScaleText = System.Text.Encoding.ASCII.GetString(bytes.ToArray());

                        byte[] bytes1 = new byte[4];
                        for (int i = 0; i < 4; i++)
                        {
                            bytes1[i] = (byte)stream.ReadByte();
                        }
                        // BitConverter reads in machine byte order, which matches the file's
                        // layout on little-endian hosts.
                        float minValue = BitConverter.ToSingle(bytes1, 0);
                        byte[] bytes2 = new byte[4];
                        for (int i = 0; i < 4; i++)
                        {
                            bytes2[i] = (byte)stream.ReadByte();
                        }
                        float offsetValue = BitConverter.ToSingle(bytes2, 0);
                        // Sample width in bytes: 4 for mode 3, 1 for mode 2, 2 for any other mode.
                        // With rate 10 and mode 8, a file of 78 + 7200 bytes holds 3600 samples,
                        // so count is 3,600,000 ms.
                        int size = mode == 3 ? 4 : (mode == 2 ? 1 : 2);
                        long count = rate * 100 * (stream.Length - 78) / size;
                        startDate.AddMilliseconds(count);
                        // Attribute ids are fixed numbers: 2 units text, 3 minimum-scale text, 4
                        // "True" or "False" for statistical mode, 9 description, 11 offset plus
                        // the first float, 12 offset.
                        // Every matching file is keyed by startTime, so the last one's attributes
                        // are returned.
                        attributes[startTime] = new Dictionary<int, string>();
                        attributes[startTime].Add(2, scale);
                        attributes[startTime].Add(3, minScaleText);
                        attributes[startTime].Add(4, (mode == 3).ToString()); //Statistics
                        attributes[startTime].Add(9, description);
                        attributes[startTime].Add(11, (offsetValue + minValue).ToString()); // High Limit
                        attributes[startTime].Add(12, offsetValue.ToString()); // Low Limit
                    }
                }
            }
            return attributes;
        }
        /// <summary>
        /// Returns one line's samples between startTime and endTime from the first matching file
        /// whose span overlaps that window, scaled with the header's two floats. It throws
        /// FileNotFoundException when no file matches. When files match but none overlap, it
        /// returns an empty collection.
        /// </summary>
        public ReadOnlyCollection<PmacDataPoint> GetData(string pmacId, string channelNumber, string line, DateTime startTime, DateTime endTime)
        {
            PmacLogManager.LogWriter.LogDebug("Pmac.GetData Site:" + pmacId + " Channel:" + channelNumber + " Line:" + line + " Start:" + startTime.ToString() + " End:" + endTime.ToString());
            List<FileInfo> files = GetChannelFiles(pmacId, channelNumber);
            if (files.Count > 0)
            {
                foreach (FileInfo file in files)
                {
                    int mode = 0;
                    string units = string.Empty;
                    //Get the attributes from the file
                    using (Stream stream = fileManager.GetReadFile(file.FullName))
                    {
                        // Skips the 30-byte description; like GetChannelLines, a file of 31 bytes
                        // or fewer is read from offset 0.
                        if (stream.Length > 31)
                        {
                            stream.Position = 30;
                        }
                        mode = stream.ReadByte();
                        byte[] b2 = new byte[12];
                        for (int i = 0; i < 12; i++)
                        {
                            b2[i] = (byte)stream.ReadByte();
                        }
                        DateTime startDate = new DateTime(0x100 * b2[1] + b2[0], 0x100 * b2[3] + b2[2], 0x100 * b2[5] + b2[4],
                            0x100 * b2[7] + b2[6], 0x100 * b2[9] + b2[8], 0x100 * b2[11] + b2[10]);
                        byte b0 = (byte)stream.ReadByte();
                        byte b1 = (byte)stream.ReadByte();
                        int rate = 0x100 * b1 + b0;
                        List<byte> bytes = new List<byte>();
                        for (int i = 0; i < 15; i++)
                        {
                            byte b = (byte)stream.ReadByte();
                            if (b > 0)
                            {
                                bytes.Add(b);
                            }
                        }
                        string channelUnits = System.Text.Encoding.ASCII.GetString(bytes.ToArray());
                        // Skips the 10-byte min-scale text to reach the two floats at offset 70.
                        stream.Position += 10;

                        byte[] bytes1 = new byte[4];
                        for (int i = 0; i < 4; i++)
                        {
                            bytes1[i] = (byte)stream.ReadByte();
                        }
                        float range = BitConverter.ToSingle(bytes1, 0);
                        byte[] bytes2 = new byte[4];
                        for (int i = 0; i < 4; i++)
                        {
                            bytes2[i] = (byte)stream.ReadByte();
                        }
                        float offset = BitConverter.ToSingle(bytes2, 0);

                        int size = mode == 3 ? 4 : (mode == 2 ? 1 : 2);
                        long count = rate * 100 * (stream.Length - 78) / size;
                        // Widens the requested window by one sample interval on each side, so rate
                        // 10 moves a start of 12:00:00 to 11:59:59.
                        DateTime windowStart = startTime.AddMilliseconds(-rate * 100);
                        DateTime windowEnd = endTime.AddMilliseconds(rate * 100);
                        // The last sample is one interval before the end of the span the samples cover.
                        DateTime fileEndTime = startDate.AddMilliseconds(count - rate * 100);
                        // The file is used only when the widened window overlaps the span from
                        // startDate to its last sample.
                        if (windowStart <= fileEndTime && windowEnd > startDate)
                        {
                            // Clamps the window to the file's span, so readers never start before
                            // the first sample or run past the last one.
                            DateTime realStartTime = windowStart < startDate ? startDate : windowStart;
                            DateTime realEndTime = windowEnd > fileEndTime ? fileEndTime : windowEnd;
                            // The readers skip from the file's start to realStartTime themselves.
                            stream.Position = 78;
                            // Each mode has a different data format
                            switch (mode)
                            {
                                case 3:
                                    return GetStatisticalReadings(stream, startDate, realStartTime, realEndTime, rate, range, offset, line);
                                case 8:
                                    return Get16BitReadings(stream, startDate, realStartTime, realEndTime, rate, range, offset);
                                case 10:
                                    return Get16BitReadings(stream, startDate, realStartTime, realEndTime, rate, range, offset);
                                default:
                                    return Get8BitReadings(stream, startDate, realStartTime, realEndTime, rate, range, offset);
                            }
                        }
                    }
                }
            }
            else
            {
                throw new FileNotFoundException("File not found for site " + pmacId + " channel " + channelNumber);
            }
            // Reached when files exist but none overlap the window.
            return new ReadOnlyCollection<PmacDataPoint>(new List<PmacDataPoint>());
        }

        /// <summary>
        /// Returns every alarm whose entry time is later than startTime. Ids are 0 when empty, and
        /// alarm times fall back to the entry time.
        /// </summary>
        public ReadOnlyCollection<PmacAlarm> GetAlarms(DateTime startTime)
        {
            // Times are stored as fixed-width yyyyMMddHHmmss text, so comparing them as strings
            // orders them the same way as comparing the times.
            DataTable results = accessDataConnection.PopulateDataTable("SELECT ALARMLOG.Id, ALARMLOG.AlarmTme, ALARMLOG.EntryTme, ALARMLOG.Descript, ALARMLOG.Priority FROM ALARMLOG LEFT JOIN SITELIST ON ALARMLOG.Id = SITELIST.Id WHERE ALARMLOG.EntryTme > '" + startTime.ToString("yyyyMMddHHmmss") + "'", new Dictionary<string, object>(), false);
            List<PmacAlarm> alarms = new List<PmacAlarm>();
            foreach (DataRow row in results.Rows)
            {
                // Empty database values come back as DBNull, whose ToString is empty, so the
                // IsNullOrEmpty test is what triggers the fallback to EntryTme. DataTable column
                // lookup ignores case, so "ALARMTME" finds AlarmTme.
                DateTime alarmTime = row["ALARMTME"] == null || string.IsNullOrEmpty(row["ALARMTME"].ToString()) ? FormatPmacTime(row["ENTRYTME"].ToString()) : FormatPmacTime(row["ALARMTME"].ToString());
                PmacAlarm alarm = new PmacAlarm(row["Id"] == null || string.IsNullOrEmpty(row["Id"].ToString()) ? 0 : int.Parse(row["Id"].ToString()), // Id
                                      0, // Category - not required by client apps
                                      FormatPmacTime(row["ENTRYTME"].ToString()), // Entry Time
                                      alarmTime, // Alarm Time
                                      row["DESCRIPT"].ToString()); // Description
                alarms.Add(alarm);
            }

            return new ReadOnlyCollection<PmacAlarm>(alarms);
        }

        /// <summary>
        /// Pmac time is stored as a string. Parse it back into a date time value
        /// </summary>
        private static DateTime FormatPmacTime(string pmacTime)
        {
            // Expects at least 14 digits in yyyyMMddHHmmss order. Shorter text makes Substring
            // throw, and non-digits make int.Parse throw.
            return new DateTime(
                int.Parse(pmacTime.Substring(0, 4)),
                int.Parse(pmacTime.Substring(4, 2)),
                int.Parse(pmacTime.Substring(6, 2)),
                int.Parse(pmacTime.Substring(8, 2)),
                int.Parse(pmacTime.Substring(10, 2)),
                int.Parse(pmacTime.Substring(12, 2)));
        }

        /// <summary>
        /// Same filter as GetChannelLines, with results in the order the file manager lists them.
        /// Padding does not truncate, so a channel "003" will not match a file channel "03".
        /// </summary>
        private List<FileInfo> GetChannelFiles(string pmacId, string channelNumber)
        {
            ReadOnlyCollection<FileInfo> files = fileManager.GetFileList(ConfigurationManager.Configuration.PmacDataLocation, "dat");
            List<FileInfo> validFiles = new List<FileInfo>();
            foreach (FileInfo file in files)
            {
                // The file name will have padded zeros, check we have the right site and channel
                string[] nameItems = file.Name.Split(new char[] { '.' })[0].Split(new char[] { '_' });
                if (nameItems.Length > 1 && nameItems[0] == pmacId && nameItems[1].PadLeft(2, '0') == channelNumber.PadLeft(2, '0'))
                {
                    validFiles.Add(file);
                }
            }
            return validFiles;
        }

        /// <summary>
        /// Reads one byte per sample from the data start until dataEndTime inclusive, stepping the
        /// timestamp by rate × 100 ms.
        /// </summary>
        private ReadOnlyCollection<PmacDataPoint> Get8BitReadings(Stream stream, DateTime fileStartTime, DateTime dataStartTime, DateTime dataEndTime, int rate, float range, float offset)
        {
            List<PmacDataPoint> collectedData = new List<PmacDataPoint>();
            DateTime currentTime = dataStartTime;
            // The fractional sample count is truncated when cast, so timestamps start at
            // dataStartTime rather than on the sample grid. With a 1000 ms interval and a 2.5 s
            // gap, 2 bytes are skipped and the first point is stamped 2.5 s in.
            double bytesToSkip = (dataStartTime - fileStartTime).TotalMilliseconds / (100 * rate);
            // Skip any data that is definately not in our time window
            stream.Position += (long)bytesToSkip;
            while (currentTime <= dataEndTime)
            {
                int value = stream.ReadByte();
                // A byte of 255 produces no point, but the time still advances, so later samples
                // keep their timestamps.
                if (value != 255)
                {
                    // Raw 0 maps to offset and 254 maps to offset + range. Times go through
                    // ToUniversalTime, which treats the header's unspecified-kind date as local
                    // time.
                    collectedData.Add(new PmacDataPoint(currentTime.ToUniversalTime(), value * range / 254f + offset));
                }
                currentTime = currentTime.AddMilliseconds(100 * rate);
            }
            return new ReadOnlyCollection<PmacDataPoint>(collectedData);
        }

        /// <summary>
        /// Like Get8BitReadings, but each sample is four bytes, and line selects byte 0 for "Max",
        /// 1 for "Min", 2 for "Mean" and 3 for anything else.
        /// </summary>
        private ReadOnlyCollection<PmacDataPoint> GetStatisticalReadings(Stream stream, DateTime fileStartTime, DateTime dataStartTime, DateTime dataEndTime, int rate, float range, float offset, string line)
        {
            PmacLogManager.LogWriter.LogDebug("Pmac.GetStatisticalReadings FileStartTime:" + fileStartTime.ToString() + " DataStartTime:" + dataStartTime.ToString() + " DataEndTime:" + dataEndTime.ToString() + " Rate:" + rate.ToString() + " Range:" + range.ToString() + " Offset:" + offset.ToString() + " Line:" + line);
            List<PmacDataPoint> collectedData = new List<PmacDataPoint>();
            DateTime currentTime = dataStartTime;
            double bytesToSkip = (dataStartTime - fileStartTime).TotalMilliseconds / (100 * rate);
            // Skip any data that is definately not in our time window
            stream.Position += (long)(bytesToSkip * 4);
            while (currentTime <= dataEndTime)
            {
                byte[] value = new byte[] { (byte)stream.ReadByte(), (byte)stream.ReadByte(), (byte)stream.ReadByte(), (byte)stream.ReadByte() };
                // Which line has been selected
                byte v = line == "Max" ? value[0] : (line == "Min" ? value[1] : (line == "Mean" ? value[2] : value[3]));
                // 255 in the selected byte is dropped exactly as in the 8-bit reader; the scaling
                // divides by 254 the same way.
                if (v != 255)
                {
                    collectedData.Add(new PmacDataPoint(currentTime.ToUniversalTime(), v * range / 254f + offset));
                }
                currentTime = currentTime.AddMilliseconds(100 * rate);
            }
            PmacLogManager.LogWriter.LogDebug("Pmac.GetStatisticalReadings Data Length:" + collectedData.Count.ToString());
            return new ReadOnlyCollection<PmacDataPoint>(collectedData);
        }

        /// <summary>
        /// Like Get8BitReadings, but with two-byte signed samples scaled by range / 32766.
        /// </summary>
        private ReadOnlyCollection<PmacDataPoint> Get16BitReadings(Stream stream, DateTime fileStartTime, DateTime dataStartTime, DateTime dataEndTime, int rate, float range, float offset)
        {
            List<PmacDataPoint> collectedData = new List<PmacDataPoint>();
            DateTime currentTime = dataStartTime;
            double bytesToSkip = (dataStartTime - fileStartTime).TotalMilliseconds / (100 * rate);
            // Skip any data that is definately not in our time window
            stream.Position += (long)(bytesToSkip * 2);
            while (currentTime <= dataEndTime)
            {
                // BitConverter combines the two bytes in machine order, which is low byte first on
                // little-endian hosts.
                short value = BitConverter.ToInt16(new byte[] { (byte)stream.ReadByte(), (byte)stream.ReadByte() }, 0);
                // The raw values 32767 and 16255 produce no point, but the time still advances
                // past them.
                if (value != 32767 && value != 16255)
                {
                    collectedData.Add(new PmacDataPoint(currentTime.ToUniversalTime(), value * range / 32766f + offset));
                }
                currentTime = currentTime.AddMilliseconds(100 * rate);
            }
            return new ReadOnlyCollection<PmacDataPoint>(collectedData);
        }

        /// <summary>
        /// Rebuilds the site-to-channel cache from the file names in the data folder.
        /// </summary>
        private void RefreshChannelList()
        {
            ReadOnlyCollection<FileInfo> files = fileManager.GetFileList(ConfigurationManager.Configuration.PmacDataLocation, "dat");
            Dictionary<string, List<string>> newChannels = new Dictionary<string, List<string>>();
            foreach (FileInfo file in files)
            {
                try
                {
                    // A name without an underscore makes nameElements[1] throw, and the empty
                    // catch below skips that file.
                    string[] nameElements = file.Name.Split(new char[] { '.' })[0].Split(new char[] { '_' });
                    // Both ids are padded (site to 4, channel to 2), so "12_3" and "0012_03" land
                    // on the same key and channel. The Contains check keeps duplicates out.
                    string siteId = nameElements[0].PadLeft(4, '0');
                    string channelId = nameElements[1].PadLeft(2, '0');
                    if (!newChannels.ContainsKey(siteId))
                    {
                        newChannels.Add(siteId, new List<string>());
                    }
                    if (!newChannels[siteId].Contains(channelId))
                    {
                        newChannels[siteId].Add(channelId);
                    }
                }
                catch { }
            }
            // The map is built completely before it replaces the old one, so GetChannels never
            // sees a half-filled map from this method.
            channelList = newChannels;
            lastChannelRefresh = DateTime.Now;
        }
    }
}
