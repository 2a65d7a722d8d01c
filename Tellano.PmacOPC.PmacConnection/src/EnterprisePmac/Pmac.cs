/*
 * Serves site, channel, alarm and reading data from two sources: a database reached through
 * IAccessDataConnection (site list, alarm log, request tables) and binary .dat files in
 * IniHelper.IniReader.DatDir, listed and opened through IFileManager. A .dat file name of the form
 * site_channel.ext identifies its site and channel. GetData, GetChannelLines and GetAttributes
 * parse a fixed header: 30-byte site id, type byte at 30, start time at 31, rate at 43, 15-byte
 * site name at 45, 10-byte channel name at 60, range at 70, offset at 74, samples from 78. GetData
 * then hands the stream to one of three decoders that walk samples in steps of 100 * rate
 * milliseconds. GetChannels serves a cached site-to-channel map rebuilt at most every ten minutes.
 * InsertNewRequest returns the id that InsertNewRequestItem attaches its row to.
 */
namespace Tellano.PmacOPC.PmacConnection.EnterprisePmac
{
    using Interfaces;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Collections.ObjectModel;
    using System.Data;
    using System.Linq;
    using System.Text;

    public class Pmac : IPmac
    {
        /// <summary>
        /// Database access for the site list, request tables and alarm log; assigned once in the
        /// constructor and never replaced.
        /// </summary>
        private IAccessDataConnection accessDataConnection;
        /// <summary>
        /// Lists the .dat files in the data folder and opens their read streams; every file-based
        /// method goes through it.
        /// </summary>
        private IFileManager fileManager;
        /// <summary>
        /// Cache keyed by the site id zero-padded to four digits, holding that site's channels
        /// padded to two digits; null until the first GetChannels call and replaced as a whole by
        /// RefreshChannelList.
        /// </summary>
        private Dictionary<string, List<string>> channelList;
        /// <summary>
        /// Time of the last channel-list rebuild, compared against the current time minus ten
        /// minutes in GetChannels.
        /// </summary>
        private DateTime lastChannelRefresh;
        /// <summary>
        /// Maps a (channel, type) string pair to the Location value written by
        /// InsertNewRequestItem; matching is exact string equality, so "01" does not find the "1"
        /// rows, and types "6" and "7" share one address per channel.
        /// </summary>
        private LocationItem[] locationLookup = new LocationItem[] {
            new LocationItem("1", "2", "528"),
            new LocationItem("1", "3", "530"),
            new LocationItem("1", "6", "513"),
            new LocationItem("1", "7", "513"),
            new LocationItem("2", "2", "532"),
            new LocationItem("2", "3", "534"),
            new LocationItem("2", "6", "514"),
            new LocationItem("2", "7", "514"),
            new LocationItem("3", "2", "536"),
            new LocationItem("3", "3", "538"),
            new LocationItem("3", "6", "515"),
            new LocationItem("3", "7", "515"),
            new LocationItem("4", "2", "540"),
            new LocationItem("4", "3", "542"),
            new LocationItem("4", "6", "516"),
            new LocationItem("4", "7", "516"),
            new LocationItem("5", "2", "544"),
            new LocationItem("5", "3", "546"),
            new LocationItem("5", "6", "517"),
            new LocationItem("5", "7", "517"),
            new LocationItem("6", "2", "548"),
            new LocationItem("6", "3", "550"),
            new LocationItem("6", "6", "518"),
            new LocationItem("6", "7", "518"),
            new LocationItem("7", "2", "552"),
            new LocationItem("7", "3", "554"),
            new LocationItem("7", "6", "519"),
            new LocationItem("7", "7", "519"),
            new LocationItem("8", "2", "556"),
            new LocationItem("8", "3", "558"),
            new LocationItem("8", "6", "520"),
            new LocationItem("8", "7", "520")
        };

        /// <summary>
        /// Only stores the two dependencies; no database or file access happens until a method is
        /// called.
        /// </summary>
        public Pmac(IAccessDataConnection accessDataConnection, IFileManager fileManager)
        {
            this.accessDataConnection = accessDataConnection;
            this.fileManager = fileManager;
        }

        /// <summary>
        /// Reads every SiteList row ordered by Id and returns each Id as a four-digit string, the
        /// same padding RefreshChannelList uses for its site keys; a non-numeric Id makes
        /// Int32.Parse throw.
        /// </summary>
        public ReadOnlyCollection<string> GetSiteList()
        {
            PmacLogManager.LogWriter.LogDebug("EnterprisePmac.Pmac.GetSiteList");
            // do sql
            DataTable sites = accessDataConnection.PopulateDataTable("SELECT Id, Name, Tel FROM SiteList ORDER BY Id", new Dictionary<string, object>(), false);
            // populate siteList
            List<string> retVal = new List<string>();
            foreach (DataRow row in sites.Rows)
            {
                // Parsing then re-formatting normalises the Id: "7" and "007" both become "0007",
                // and "12345" stays "12345" because PadLeft never truncates.
                retVal.Add(Int32.Parse(row["Id"].ToString()).ToString().PadLeft(4, '0'));
            }
            // return value
            return new ReadOnlyCollection<string>(retVal);
        }

        /// <summary>
        /// Builds a [site, channel] pair for each .dat file whose name before the first dot has
        /// exactly two underscore parts, both all digits; unlike GetSiteList the site part is
        /// returned unpadded.
        /// </summary>
        public ReadOnlyCollection<string[]> GetChannelData()
        {
            // get folder path
            string folder = IniHelper.IniReader.DatDir;
            PmacLogManager.LogWriter.LogDebug("EnterprisePmac.Pmac.GetChannelData, folder: " + folder);
            // get list of files
            ReadOnlyCollection<FileInfo> files = fileManager.GetFileList(folder, "dat");
            PmacLogManager.LogWriter.LogDebug("EnterprisePmac.GetChannelData, files found: " + files.Count);
            // populate channelList
            List<string[]> channels = new List<string[]>();
            // go through files and select site and channel
            foreach (FileInfo file in files)
            {
                PmacLogManager.LogWriter.LogDebug("EnterprisePmac.GetChannelData, file: " + file.Name);
                // Only text before the first dot is used, so "12_3.old.dat" reads as "12_3"; a
                // name with a third part such as "12_3_x" gives three parts and is skipped.
                string[] name = file.Name.Split('.')[0].Split('_');
                if (2 == name.Length)
                {
                    string[] entry = new string[2];
                    entry[0] = name[0];
                    entry[1] = name[1];
                    // Leading zeros are trimmed from the channel part. For example, "003"
                    // becomes "3" and "10" stays "10".
                    entry[1] = entry[1].TrimStart(new char[] { '0' });
                    // Rejects names such as "12_ab"; a channel of only zeros, such as "00", trims
                    // to an empty string, which All accepts, so the pair is kept with an empty
                    // channel.
                    if (entry[0].All(Char.IsDigit) && entry[1].All(Char.IsDigit))
                    {
                        channels.Add(entry);
                    }
                }
            }
            PmacLogManager.LogWriter.LogDebug("EnterprisePmac.GetChannelData, channels: " + channels.Count);
            // return value
            return new ReadOnlyCollection<string[]>(channels);
        }

        /// <summary>
        /// Passes the rows straight to SimpleBulkInsert; the row layout and target table are
        /// decided there.
        /// </summary>
        public void InsertNewOutputData(List<object[]> newRecordItems)
        {
            accessDataConnection.SimpleBulkInsert(newRecordItems, true);
        }

        public int InsertNewRequest(string siteId, string channel, DateTime requestDate, string deviceType)
        {
            PmacLogManager.LogWriter.LogInfo("EnterprisePmac.Pmac.InsertNewRequest siteId " + siteId + " channel " + channel + " requestDate " + requestDate + " deviceType " + deviceType);

            string query = "INSERT INTO Request (RequestAppId, RequestDate, SiteId, Channel, CurrentStep, Description, StatusId, StatusDate, UserId) " +
                "VALUES (@RequestAppId, @RequestDate, @SiteId, @Channel, @CurrentStep, @Description, @StatusId, @StatusDate, @UserId); " +
                "SELECT @@IDENTITY AS Id;";

            // Builds the timestamp by hand as year, two-digit month and day, a space, then
            // two-digit hour, minute and second, so 9:05:07 is written as "09:05:07"; the year is
            // not padded and the same string is used for StatusDate.
            string requestDateStr = requestDate.Year + requestDate.Month.ToString().PadLeft(2, '0') + requestDate.Day.ToString().PadLeft(2, '0') + " " +
                requestDate.Hour.ToString().PadLeft(2, '0') + ":" + requestDate.Minute.ToString().PadLeft(2, '0') + ":" + requestDate.Second.ToString().PadLeft(2, '0');

            // RequestAppId and CurrentStep are fixed values; the Description always ends with "
            // Alarm Update (OPC-DA)" after the device type.
            Dictionary<string, object> parameters = new Dictionary<string, object>()
            {
                { "@RequestAppId", 19 },
                { "@RequestDate", requestDateStr },
                { "@SiteId", siteId },
                { "@Channel", channel },
                { "@CurrentStep", 1 },
                { "@Description", deviceType + " Alarm Update (OPC-DA)" },
                { "@StatusId", 0 },  // Pending
                { "@StatusDate", requestDateStr },
                { "@UserId", 0 }  // This is system usage
            };

            return Convert.ToInt32(accessDataConnection.UpdateTable(query, parameters, true));
        }

        /// <summary>
        /// Adds one Request_Item row to an existing request: finds the location for the channel and
        /// type, chooses TypeId and NewValue from the type, and inserts only when a location was
        /// found, otherwise it only logs.
        /// </summary>
        public void InsertNewRequestItem(string channel, string type, int requestId, int value)
        {
            string typeId = "0";
            string newValue = "00";

            PmacLogManager.LogWriter.LogInfo("EnterprisePmac.Pmac.InsertNewRequestItem channel " + channel + " type " + type + " requestId " + requestId + " value " + value);

            // map the incoming values
            string location = "-1";
            // Gates the insert; location keeps "-1" when nothing matches, but that value is never
            // written.
            bool locationFound = false;

            // search the lookup table
            foreach (LocationItem item in locationLookup)
            {
                // The first matching entry wins; both comparisons are ordinal and case-sensitive.
                if (item.Channel.Equals(channel) && item.Type.Equals(type))
                {
                    location = item.Address;
                    locationFound = true;
                    break;
                }
            }

            // The conversion runs before the location check, so a non-numeric type throws
            // FormatException even when no location would have matched.
            int enumValue = Convert.ToInt32(type);

            // actual channel/type map
            if (6 == enumValue)  // Disable/enable alarms channel
            {
                // A value of 1 selects "8" and every other value "9"; type 6 writes "02" while
                // type 7 writes "01", with the same TypeId rule.
                typeId = value == 1 ? "8" : "9";
                newValue = "02";
            }
            else if (7 == enumValue)  // Disable/enable Complete Retrieval alarm
            {
                typeId = value == 1 ? "8" : "9";
                newValue = "01";
            }
            else
            {
                // convert the incoming value to a hex string, padded to whole bytes
                string hexValue = value.ToString("X");
                // An odd-length hex string gets one leading zero so FromHexString receives whole
                // bytes: 0x1A3 gives "1A3", then "01A3", then bytes 01 A3; 0 gives "00"; a
                // negative value gives eight digits, so -1 becomes FF FF FF FF.
                byte[] newValueArray = Convert.FromHexString(hexValue.PadLeft(hexValue.Length + hexValue.Length % 2, '0'));
                // Reversing gives least significant byte first before the bytes are turned back
                // into text.
                Array.Reverse(newValueArray);

                // return the hex string, least significant byte first: 0x1A3 gives "A301"
                newValue = Convert.ToHexString(newValueArray);
            }

            if (locationFound)
            {
                // Insert request item that is associated with request record
                string query = "INSERT INTO Request_Item (RequestId, TypeId, Location, Bank, Line, NewValue, Step) " +
                    "VALUES (@RequestId, @TypeId, @Location, @Bank, @Line, @NewValue, @Step)";

                // Bank is fixed at 128, Line is stored as NULL and Step is always 1.
                Dictionary<string, object> parameters = new Dictionary<string, object>()
                {
                    { "@RequestId", requestId },
                    { "@TypeId", typeId },
                    { "@Location", location },
                    { "@Bank", 128 },
                    { "@Line", DBNull.Value },
                    { "@NewValue", newValue },
                    { "@Step", 1 }
                };

                // Called with two arguments here, unlike the three-argument call in
                // InsertNewRequest, and its result is discarded.
                accessDataConnection.UpdateTable(query, parameters);
            }
            else 
            {
                PmacLogManager.LogWriter.LogInfo("EnterprisePmac.Pmac.InsertNewRequestItem Skipping request item. No suitable location value found.");
            }
        }

        /// <summary>
        /// Sets one request's StatusId; both integers are concatenated into the SQL text rather
        /// than passed as parameters, and no row count is checked.
        /// </summary>
        public void UpdateRequestStatus(int requestId, int status)
        {
            //status 0: Pending
            //status 1: Executed, No Response
            //status 2: Executed, Error
            //status 3: Completed
            string query = "Update Request SET StatusId=" + status + " WHERE ID=" + requestId;

            PmacLogManager.LogWriter.LogInfo("EnterprisePmac.Pmac.UpdateRequestStatus sending query: " + query);

            // Any failure or empty match is left to ExecSimpleQuery.
            accessDataConnection.ExecSimpleQuery(query, false);
        }

        /// <summary>
        /// Converts both bounds with GetAsLocalTime, then opens each file named for the site and
        /// channel in list order and returns the readings of the first file whose time span
        /// overlaps the requested window. It throws when no file name matches and returns an empty
        /// list when files match but none overlaps.
        /// </summary>
        public ReadOnlyCollection<PmacDataPoint> GetData(string pmacId, string channelNumber, string line, DateTime startTime, DateTime endTime)
        {
            PmacLogManager.LogWriter.LogInfo("Pmac.GetData pmacId " + pmacId + " channelNumber " + channelNumber + " line " + line + " startTime " + startTime + " endTime " + endTime);

            DateTime start = GetAsLocalTime(startTime);
            DateTime end = GetAsLocalTime(endTime);

            // find the file
            List<FileInfo> files = GetChannelFiles(pmacId, channelNumber);
            if (0 < files.Count)
            {
                // open file
                foreach (FileInfo file in files)
                {
                    int strategy = 0;
                    string channelName = string.Empty;
                    using (Stream fstream = fileManager.GetReadFile(file.FullName))
                    {
                        // The type byte sits at offset 30; on a stream of 31 bytes or fewer the
                        // position is left unchanged and the header fields are read from wherever
                        // it stands.
                        if (fstream.Length > 31)
                            fstream.Position = 30;

                        // read data type
                        strategy = fstream.ReadByte();

                        // read start time
                        byte[] dateBytes = new byte[12];
                        for (int counter = 0; counter < 12; counter++)
                        {
                            dateBytes[counter] = (byte)fstream.ReadByte();
                        }
                        // Each field is a 16-bit little-endian value, low byte first, so month
                        // bytes 0C 00 give 12; an out-of-range field makes the DateTime
                        // constructor throw ArgumentOutOfRangeException.
                        DateTime fileStartTime = new DateTime(256 * dateBytes[1] + dateBytes[0],
                            256 * dateBytes[3] + dateBytes[2],
                            256 * dateBytes[5] + dateBytes[4],
                            256 * dateBytes[7] + dateBytes[6],
                            256 * dateBytes[9] + dateBytes[8],
                            256 * dateBytes[11] + dateBytes[10]);

                        // read data rate
                        byte rate1 = (byte)fstream.ReadByte();
                        byte rate2 = (byte)fstream.ReadByte();
                        // A 16-bit little-endian rate; one sample spans rate * 100 milliseconds,
                        // so a rate of 10 means one sample per second, and the same step is used
                        // by every decoder.
                        int dataRate = 256 * rate2 + rate1;

                        // read site name
                        List<byte> nameBytes = new List<byte>();
                        for (int counter = 0; counter < 15; counter++)
                        {
                            byte readByte = (byte)fstream.ReadByte();
                            if (0 < readByte)
                            {
                                nameBytes.Add(readByte);
                            }
                        }
                        // Zero bytes are dropped rather than ending the string; past the end of
                        // the stream ReadByte returns -1, which the byte cast turns into 255, so
                        // it is kept as a character.
                        string siteName = System.Text.Encoding.ASCII.GetString(nameBytes.ToArray());

                        // Move position by 10 to get to range
                        fstream.Position = fstream.Position + 10;

                        byte[] rangeBytes = new byte[4];
                        for (int counter = 0; counter < 4; counter++)
                        {
                            rangeBytes[counter] = (byte)fstream.ReadByte();
                        }

                        // read range
                        Single range = BitConverter.ToSingle(rangeBytes, 0);

                        byte[] offsetBytes = new byte[4];
                        for (int counter = 0; counter < 4; counter++)
                        {
                            offsetBytes[counter] = (byte)fstream.ReadByte();
                        }

                        // read offset
                        Single offset = BitConverter.ToSingle(offsetBytes, 0);

                        // calculate sample size (index format is always 4 bytes)
                        int sampleSize = 2;  // Statistical, and 8-bit
                        // sampleSize only feeds the file-end estimate below; the decoders use
                        // their own step of 1, 2 or 4 bytes per sample.
                        if (3 == strategy)  // Statistical data has 4 bytes
                        {
                            sampleSize = 4;
                        }
                        else if (2 == strategy) // 16-bit values have 2 bytes
                        {
                            sampleSize = 1;
                        }

                        // Gives the file's time span in milliseconds, multiplying before dividing
                        // in long arithmetic: 1078 bytes, rate 10 and sampleSize 2 give 10 * 100 *
                        // 1000 / 2 = 500000 ms.
                        long fileRecordsCount = dataRate * 100 * (fstream.Length - 78) / sampleSize;

                        //make computations based off the assumption that the Start and End times are going to be in the file.
                        DateTime windowStart = start.AddMilliseconds(0 - (dataRate * 100));
                        DateTime windowEnd = end.AddMilliseconds(dataRate * 100);

                        DateTime fileEndTime = fileStartTime.AddMilliseconds(fileRecordsCount);

                        //check and see if this file has the correct time data.
                        if (windowStart <= fileEndTime && windowEnd > fileStartTime)
                        {

                            //we have to get the range based off the data range.

                            //set Request Start (dataStartTime)
                            DateTime dataStartTime = (windowStart < fileStartTime) ? fileStartTime : windowStart;

                            // set Request End (dataEndTime)
                            DateTime dataEndTime = (windowEnd > fileEndTime) ? fileEndTime : windowEnd;
                            PmacLogManager.LogWriter.LogInfo("Request start: " + start.ToString()
                                + " rate:" + dataRate + " range: " + range + " offset: " + offset);

                            // Move position by 78 to get to start data
                            fstream.Position = 78;
                            // Type 3 is statistical, 8 and 10 are 16-bit, and every other type,
                            // including 2, is decoded one byte per sample; each decoder builds its
                            // full list before returning, so disposing the stream afterwards is
                            // harmless.
                            switch (strategy)
                            {
                                case 3:
                                    // With the end set to the start, the loop runs for the one
                                    // sample at or just before dataStartTime, so at most one point
                                    // is returned.
                                    return GetStatisticalReadings(fstream, fileStartTime, dataStartTime, dataStartTime, dataRate, range,
                                        offset, line);  // For Statistical reading we already move stream to dataStartTime 
                                                        // and specify max allowed dataEndTime as dataStartTime
                                case 8:
                                    return Get16BitReadings(fstream, fileStartTime, dataStartTime, dataEndTime, dataRate, range, offset);
                                case 10:
                                    return Get16BitReadings(fstream, fileStartTime, dataStartTime, dataEndTime, dataRate, range, offset);
                                default:
                                    return Get8BitReadings(fstream, fileStartTime, dataStartTime, dataEndTime, dataRate, range, offset);
                            }
                        }
                    }
                }
            }
            else
            {
                // Raised only when no file name matches; matching files that do not cover the
                // window lead to the empty result below instead.
                throw new FileNotFoundException("File not found for site " + pmacId + " channel " + channelNumber);
            }
            PmacLogManager.LogWriter.LogInfo("Pmac.GetData returning empty");
            // Reached when matching files exist but none overlaps the widened window.
            return new ReadOnlyCollection<PmacDataPoint>(new List<PmacDataPoint>());
        }

        /// <summary>
        /// Returns the cached channel list for a site, or an empty list; pmacId must already be
        /// four digits, since the cache keys are padded, so "12" finds nothing where "0012" does.
        /// </summary>
        public ReadOnlyCollection<string> GetChannels(string pmacId)
        {
            PmacLogManager.LogWriter.LogDebug("EnterprisePmac.Pmac.GetChannels pmacId " + pmacId);
            // populate channelList (if need be)
            if ((channelList == null) || (lastChannelRefresh < DateTime.Now.AddMinutes(-10)))
                RefreshChannelList();

            // return the proper file list
            if (channelList.ContainsKey(pmacId))
            {
                return new ReadOnlyCollection<string>(channelList[pmacId]);
            }
            else
            {
                return new ReadOnlyCollection<string>(new List<string>());
            }
        }

        /// <summary>
        /// Returns the line names for a channel, taken from the type byte of the most recently
        /// written matching file: the four statistical lines for type 3, which
        /// GetStatisticalReadings expects, otherwise a single "Data"; throws when no file matches.
        /// </summary>
        public ReadOnlyCollection<string> GetChannelLines(string pmacId, string channelNumber)
        {
            PmacLogManager.LogWriter.LogDebug("EnterprisePmac.Pmac.GetChannelLines pmacId " + pmacId + " channelNumber " + channelNumber);

            // get folder path
            string folder = IniHelper.IniReader.DatDir;
            // get list of files
            ReadOnlyCollection<FileInfo> files = fileManager.GetFileList(folder, "dat");

            List<FileInfo> matchingFiles = new List<FileInfo>();

            foreach (FileInfo file in files)
            {
                string[] name = file.Name.Split('.')[0].Split('_');
                // The site part must equal pmacId exactly, while both channel strings are padded
                // to two digits, so "3" matches "03" but "003" does not match "3".
                if (name.Length > 1)
                    if (name[0] == pmacId)
                        if (name[1].PadLeft(2, '0') == channelNumber.PadLeft(2, '0'))
                            matchingFiles.Add(file);
            }

            if (matchingFiles.Count > 0)
            {
                //Check for most recent file and assume that one is being most actively written to
                FileInfo selectedFile = null;
                // Keeps the file with the latest write time; on a tie the earlier file in the list
                // stays selected.
                foreach (FileInfo matchingFile in matchingFiles)
                    if (null == selectedFile)
                        selectedFile = matchingFile;
                    else if (matchingFile.LastWriteTime > selectedFile.LastWriteTime)
                        selectedFile = matchingFile;

                int strategy = 0;
                string siteName = string.Empty;
                using (Stream fstream = fileManager.GetReadFile(selectedFile.FullName))
                {
                    if (fstream.Length > 31)
                        fstream.Position = 30;

                    // read data type
                    strategy = fstream.ReadByte();

                    // Move position by 14 to get to site name
                    fstream.Position = fstream.Position + 14;

                    // read site name
                    List<byte> nameBytes = new List<byte>();
                    for (int counter = 0; counter < 15; counter++)
                    {
                        byte readByte = (byte)fstream.ReadByte();
                        if (0 < readByte)
                        {
                            nameBytes.Add(readByte);
                        }
                    }
                    siteName = System.Text.Encoding.ASCII.GetString(nameBytes.ToArray());
                }
                if (strategy == 3)
                    return new ReadOnlyCollection<string>(new List<string> { "Min", "Max", "Mean", "Standard Deviation" });
                else
                    return new ReadOnlyCollection<string>(new List<string> { "Data" });
            }
            else
            {
                throw new FileNotFoundException("File not found for site " + pmacId + " channel " + channelNumber);
            }
        }

        /// <summary>
        /// Reads the full header of each matching file and returns attributes keyed by the
        /// converted startTime; unlike GetData, no matching file gives an empty dictionary rather
        /// than an exception.
        /// </summary>
        public Dictionary<DateTime, Dictionary<int, string>> GetAttributes(string pmacId, string channelNumber, DateTime startTime)
        {
            PmacLogManager.LogWriter.LogInfo("EnterprisePmac.Pmac.GetAttributes pmacId " + pmacId + " channelNumber " + channelNumber + " startTime " + startTime);

            DateTime currentTime = GetAsLocalTime(startTime);

            // find the file
            List<FileInfo> files = GetChannelFiles(pmacId, channelNumber);

            Dictionary<DateTime, Dictionary<int, string>> retAttributes = new Dictionary<DateTime, Dictionary<int, string>>();

            if (0 < files.Count)
            {
                // open file
                foreach (FileInfo file in files)
                {
                    int strategy = 0;
                    string siteName = string.Empty;
                    using (Stream fstream = fileManager.GetReadFile(file.FullName))
                    {
                        // read site id
                        string siteId = string.Empty;
                        List<byte> idBytes = new List<byte>();
                        // The header is read from the stream's current position with no seek, so
                        // the 30-byte site id is consumed first and the type byte follows it.
                        for (int counter = 0; counter < 30; counter++)
                        {
                            byte readByte = (byte)fstream.ReadByte();
                            if (0 < readByte)
                            {
                                idBytes.Add(readByte);
                            }
                        }
                        siteId = System.Text.Encoding.ASCII.GetString(idBytes.ToArray());

                        // read data type
                        strategy = fstream.ReadByte();

                        // read start time
                        byte[] dateBytes = new byte[12];
                        for (int counter = 0; counter < 12; counter++)
                        {
                            dateBytes[counter] = (byte)fstream.ReadByte();
                        }
                        // Same little-endian date layout as in GetData; invalid fields throw from
                        // the DateTime constructor.
                        DateTime fileStartTime = new DateTime(256 * dateBytes[1] + dateBytes[0],
                            256 * dateBytes[3] + dateBytes[2],
                            256 * dateBytes[5] + dateBytes[4],
                            256 * dateBytes[7] + dateBytes[6],
                            256 * dateBytes[9] + dateBytes[8],
                            256 * dateBytes[11] + dateBytes[10]);

                        // read data rate
                        byte rate1 = (byte)fstream.ReadByte();
                        byte rate2 = (byte)fstream.ReadByte();
                        int dataRate = 256 * rate2 + rate1;

                        // read site name
                        List<byte> nameBytes = new List<byte>();
                        for (int counter = 0; counter < 15; counter++)
                        {
                            byte readByte = (byte)fstream.ReadByte();
                            if (0 < readByte)
                            {
                                nameBytes.Add(readByte);
                            }
                        }
                        siteName = System.Text.Encoding.ASCII.GetString(nameBytes.ToArray());


                        // read chanel name
                        List<byte> channelBytes = new List<byte>();
                        for (int counter = 0; counter < 10; counter++)
                        {
                            byte readByte = (byte)fstream.ReadByte();
                            if (0 < readByte)
                            {
                                channelBytes.Add(readByte);
                            }
                        }
                        string channelName = System.Text.Encoding.ASCII.GetString(channelBytes.ToArray());

                        // read range
                        byte[] rangeBytes = new byte[4];
                        for (int counter = 0; counter < 4; counter++)
                        {
                            rangeBytes[counter] = (byte)fstream.ReadByte();
                        }
                        Single range = BitConverter.ToSingle(rangeBytes, 0);

                        // read offset
                        byte[] offsetBytes = new byte[4];
                        for (int counter = 0; counter < 4; counter++)
                        {
                            offsetBytes[counter] = (byte)fstream.ReadByte();
                        }
                        Single offset = BitConverter.ToSingle(offsetBytes, 0);

                        // calculate sample size (index format is always 4 bytes)
                        int sampleSize = 2;  // Statistical, and 8-bit
                        if (strategy == 3)  // Statistical data has 4 bytes
                        {
                            sampleSize = 4;
                        }
                        else if (strategy == 2) // 16-bit values have 2 bytes
                        {
                            sampleSize = 1;
                        }

                        long fileRecordsCount = dataRate * 100 * (fstream.Length - 78) / sampleSize;

                        DateTime fileEndTime = fileStartTime.AddMilliseconds(fileRecordsCount);

                        // Every file is keyed by the same currentTime, so the last matching file's
                        // attributes are returned.
                        retAttributes[currentTime] = new Dictionary<int, string>();
                        // Attribute 2 is the site name, 3 the channel name, 4 "True" or "False"
                        // for the statistical type, 9 the site id, 11 range plus offset and 12 the
                        // offset.
                        retAttributes[currentTime].Add(2, siteName);
                        retAttributes[currentTime].Add(3, channelName);
                        retAttributes[currentTime].Add(4, (strategy == 3).ToString());
                        retAttributes[currentTime].Add(9, siteId);
                        // Range plus offset is the top of scale the decoders produce for a
                        // full-scale raw value; range 100 and offset -10 give "90" and "-10",
                        // formatted with the current culture.
                        retAttributes[currentTime].Add(11, (offset + range).ToString());
                        retAttributes[currentTime].Add(12, offset.ToString());

                    }
                }
            }

            return retAttributes;
        }

        /// <summary>
        /// Returns every ALARMLOG row whose EntryTime is after the converted start, which is
        /// written into the SQL text as yyyy-MM-dd HH:mm:ss; the joined SITELIST contributes no
        /// selected column.
        /// </summary>
        public ReadOnlyCollection<PmacAlarm> GetAlarms(DateTime startTime)
        {
            PmacLogManager.LogWriter.LogInfo("EnterprisePmac.Pmac.GetAlarms startTime " + startTime);

            DateTime start = GetAsLocalTime(startTime);

            DataTable resultTable = accessDataConnection.PopulateDataTable("SELECT ALARMLOG.Id, ALARMLOG.Channel, ALARMLOG.AlarmTime, ALARMLOG.EntryTime, ALARMLOG.Description, ALARMLOG.HighPriority " +
                "FROM ALARMLOG LEFT JOIN SITELIST ON ALARMLOG.Id = SITELIST.Id " +
                "WHERE ALARMLOG.EntryTime > '" + start.ToString("yyyy-MM-dd HH:mm:ss") + "'", new Dictionary<string, object>(), false);

            List<PmacAlarm> alarms = new List<PmacAlarm>();
            foreach (DataRow row in resultTable.Rows)
            {
                // A DBNull cell is not null but its ToString is empty, so IsNullOrEmpty catches
                // it; a missing AlarmTime falls back to EntryTime.
                DateTime AlarmTime = ((row["AlarmTime"] == null) || (string.IsNullOrEmpty(row["AlarmTime"].ToString())) ? Convert.ToDateTime(row["EntryTime"]) : Convert.ToDateTime(row["AlarmTime"]));
                // An empty Id or Channel becomes 0; any other non-numeric text makes Int32.Parse
                // throw.
                int id = ((row["Id"] == null) || (string.IsNullOrEmpty(row["Id"].ToString())) ? 0 : Int32.Parse(row["Id"].ToString()));

                int Channel = ((row["Channel"] == null) || (string.IsNullOrEmpty(row["Channel"].ToString())) ? 0 : Int32.Parse(row["Channel"].ToString()));
                // A positive channel prefixes the description, so channel 4 with description X
                // gives "Ch 4: X"; the second constructor argument is always 0.
                if (Channel > 0)
                {
                    PmacAlarm a = new PmacAlarm(id, 0, Convert.ToDateTime(row["EntryTime"]), AlarmTime, "Ch " + Channel + ": " + row["Description"].ToString());
                    alarms.Add(a);
                }
                else
                {
                    PmacAlarm a = new PmacAlarm(id, 0, Convert.ToDateTime(row["EntryTime"]), AlarmTime, row["Description"].ToString());
                    alarms.Add(a);
                }
            }
            // return value
            return new ReadOnlyCollection<PmacAlarm>(alarms);
        }

        /// <summary>
        /// Parses a 14-character digit string as year (4), month, day, hour, minute and second (2
        /// each); a shorter string makes Substring throw ArgumentOutOfRangeException.
        /// </summary>
        private static DateTime FormatPmacTime(string pmacTime)
        {
            PmacLogManager.LogWriter.LogInfo("EnterprisePmac.Pmac.FormatPmacTime pmacTime " + pmacTime);

            return new DateTime(Int32.Parse(pmacTime.Substring(0, 4)), Int32.Parse(pmacTime.Substring(4, 2)),
                Int32.Parse(pmacTime.Substring(6, 2)), Int32.Parse(pmacTime.Substring(8, 2)),
                Int32.Parse(pmacTime.Substring(10, 2)), Int32.Parse(pmacTime.Substring(12, 2)));
        }

        /// <summary>
        /// Adds one hour when the setting is exactly "true", compared case-sensitively, and the
        /// local time zone reports daylight saving time for this reading's time; each decoder calls
        /// it per point before ToUniversalTime.
        /// </summary>
        private DateTime AdjustTimeForDaylightSavings(DateTime currentReadingTime)
        {
            PmacLogManager.LogWriter.LogInfo("EnterprisePmac.Pmac.AdjustTimeForDaylightSavings currentReadingTime " + currentReadingTime);

            DateTime retVal = currentReadingTime;
            if (ConfigurationManager.Configuration.AddDaylightSavingsOffset.Equals("true"))
            {
                if (TimeZoneInfo.Local.IsDaylightSavingTime(currentReadingTime))
                {
                    TimeSpan delta = new TimeSpan(1, 0, 0);
                    retVal = retVal + delta;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Shifts a requested time by a configured offset before it is compared with file times;
        /// ConvertBaseSystemTime takes precedence over ConvertLocalSystemTime, each must be exactly
        /// "true", and otherwise the input is returned unchanged.
        /// </summary>
        private DateTime GetAsLocalTime(DateTime inputTime)
        {
            PmacLogManager.LogWriter.LogInfo("EnterprisePmac.Pmac.GetAsLocalTime inputTime " + inputTime);

            DateTime retVal = DateTime.MinValue;

            if (ConfigurationManager.Configuration.ConvertBaseSystemTime.Equals("true"))
            {
                PmacLogManager.LogWriter.LogInfo("Converting:" + inputTime.ToString());
                // BaseUtcOffset is the zone's standard offset without daylight saving, so a UTC+10
                // zone always adds ten hours.
                TimeSpan Difference = TimeZoneInfo.Local.BaseUtcOffset;
                PmacLogManager.LogWriter.LogInfo("Difference:" + Difference.ToString());
                retVal = inputTime + Difference;
                PmacLogManager.LogWriter.LogInfo("Converted:" + retVal.ToString());
            }
            else if (ConfigurationManager.Configuration.ConvertLocalSystemTime.Equals("true"))
            {
                PmacLogManager.LogWriter.LogInfo("Converting:" + inputTime.ToString());
                DateTime now = DateTime.Now;
                // The difference between local and universal now is today's full UTC offset,
                // including daylight saving, applied to inputTime whatever season inputTime falls
                // in.
                TimeSpan Difference = now.ToLocalTime() - now.ToUniversalTime();
                PmacLogManager.LogWriter.LogInfo("Difference:" + Difference.ToString());
                retVal = inputTime + Difference;
                PmacLogManager.LogWriter.LogInfo("Converted:" + retVal.ToString());
            }
            else
            {
                PmacLogManager.LogWriter.LogInfo("(no conversion)");
                retVal = inputTime;
            }
            return retVal;
        }

        /// <summary>
        /// Returns the .dat files whose site part equals pmacId exactly and whose channel matches
        /// after padding both sides to two digits, in the order GetFileList gives; GetData and
        /// GetAttributes both use it.
        /// </summary>
        private List<FileInfo> GetChannelFiles(string pmacId, string channelNumber)
        {
            PmacLogManager.LogWriter.LogInfo("EnterprisePmac.Pmac.GetChannelFiles pmacId " + pmacId + " channelNumber " + channelNumber);

            // get folder path
            string folder = IniHelper.IniReader.DatDir;
            // get list of files
            ReadOnlyCollection<FileInfo> files = fileManager.GetFileList(folder, "dat");

            List<FileInfo> matchingFiles = new List<FileInfo>();

            foreach (FileInfo file in files)
            {
                string[] name = file.Name.Split('.')[0].Split('_');
                if (name.Length > 1)
                    if (name[0] == pmacId)
                        if (name[1].PadLeft(2, '0') == channelNumber.PadLeft(2, '0'))
                            matchingFiles.Add(file);
            }
            return matchingFiles;
        }

        /// <summary>
        /// Decodes one byte per sample starting at the stream's position. offsetFromStart counts
        /// whole sample intervals to dataStartTime: at rate 10 (1000 ms) a start 5.5 s into the
        /// file gives 5, a 5-byte seek and a first readTime 5 s after the file start. A rate of 0
        /// makes the division throw DivideByZeroException.
        /// </summary>
        private ReadOnlyCollection<PmacDataPoint> Get8BitReadings(Stream stream, DateTime fileStartTime, DateTime dataStartTime, DateTime dataEndTime,
            int rate, Single range, Single offset)
        {
            PmacLogManager.LogWriter.LogInfo("EnterprisePmac.Pmac.Get8BitReadings stream " + stream + " fileStartTime " + fileStartTime + " dataStartTime " +
                dataStartTime + " dataEndTime " + dataEndTime + " rate " + rate + " range " + range + " offset " + offset);

            List<PmacDataPoint> retVal = new List<PmacDataPoint>();
            //Get beginning offset
            long offsetFromStart = (long)(dataStartTime - fileStartTime).TotalMilliseconds / (100 * rate);
            //Set stream position based off offsetFromStart
            stream.Position = stream.Position + offsetFromStart;
            //Set initial readTime from beginning of the file.
            DateTime readTime = fileStartTime.AddMilliseconds(offsetFromStart * (100 * rate));

            PmacLogManager.LogWriter.LogInfo("Returning Values:");
            // Stops once readTime passes dataEndTime or the stream ends, whichever comes first.
            while (readTime <= dataEndTime)
            {
                int readByte = stream.ReadByte();
                if (-1 == readByte)
                    break;  //that's all that's there now... please try again later
                else if (255 != readByte)
                {
                    // A byte of 255 yields no point, but readTime still advances, so later samples
                    // keep their times.
                    DateTime t = AdjustTimeForDaylightSavings(readTime);
                    PmacLogManager.LogWriter.LogInfo(t.ToUniversalTime().ToShortTimeString() + " : " + ((readByte * range) / 254 + offset));
                    // A raw 127 with range 100 and offset 0 gives 127 * 100 / 254 + 0 = 50; the
                    // time is daylight-adjusted and then converted to UTC, treating it as local
                    // time.
                    retVal.Add(new PmacDataPoint(t.ToUniversalTime(), (readByte * range) / 254 + offset));
                }
                readTime = readTime.AddMilliseconds(100 * rate);
            }
            PmacLogManager.LogWriter.LogInfo("Returning Values Done");
            // return value
            return new ReadOnlyCollection<PmacDataPoint>(retVal);
        }

        /// <summary>
        /// Decodes 4-byte records read in the order max, min, mean, standard deviation, seeking
        /// four bytes per skipped interval. The line name selects one of the four values; an
        /// unknown name falls back to mean. Scaling matches the 8-bit decoder.
        /// </summary>
        private ReadOnlyCollection<PmacDataPoint> GetStatisticalReadings(Stream stream, DateTime fileStartTime, DateTime dataStartTime, DateTime dataEndTime,
            int rate, Single range, Single offset, string line)
        {
            PmacLogManager.LogWriter.LogInfo("EnterprisePmac.Pmac.GetStatisticalReadings stream " + stream + " fileStartTime " + fileStartTime + " dataStartTime " +
                dataStartTime + " dataEndTime " + dataEndTime + " rate " + rate + " range " + range + " offset " + offset + " line " + line);

            int lineIndex = 2;
            switch (line)
            {
                case "Min":
                    lineIndex = 0;
                    break;
                case "Max":
                    lineIndex = 1;
                    break;
                case "Mean":
                    lineIndex = 2;
                    break;
                case "Standard Deviation":
                    lineIndex = 3;
                    break;
            }

            List<PmacDataPoint> retVal = new List<PmacDataPoint>();
            //Get beginning offset
            long offsetFromStart = (long)(dataStartTime - fileStartTime).TotalMilliseconds / (100 * rate);
            //Set initial readTime from beginning of the file.
            DateTime readTime = fileStartTime.AddMilliseconds(offsetFromStart * (100 * rate));
            //Set stream position based off offsetFromStart
            stream.Position = stream.Position + (offsetFromStart * 4);

            while (readTime <= dataEndTime)
            {
                int maxByte = 0;
                int minByte = 0;
                int meanByte = 0;
                int sdByte = 0;
                // A whole record is consumed before a value is chosen, so a partial record at the
                // end of the stream stops the loop without producing a point.
                if (-1 == (maxByte = stream.ReadByte()))
                    break;  //that's all that's there now... please try again later
                if (-1 == (minByte = stream.ReadByte()))
                    break;  //that's all that's there now... please try again later
                if (-1 == (meanByte = stream.ReadByte()))
                    break;  //that's all that's there now... please try again later
                if (-1 == (sdByte = stream.ReadByte()))
                    break;  //that's all that's there now... please try again later

                Byte readByte = 0;
                if (1 == lineIndex)
                    readByte = (byte)maxByte;
                else if (0 == lineIndex)
                    readByte = (byte)minByte;
                else if (3 == lineIndex)
                    readByte = (byte)sdByte;
                else
                    readByte = (byte)meanByte;
                // Only the selected byte is checked against 255; the other three values do not
                // affect whether a point is returned.
                if (255 != readByte)
                {
                    DateTime t = AdjustTimeForDaylightSavings(readTime);
                    retVal.Add(new PmacDataPoint(t.ToUniversalTime(), (readByte * range) / 254 + offset));
                }
                readTime = readTime.AddMilliseconds(100 * rate);
            }
            // return value
            return new ReadOnlyCollection<PmacDataPoint>(retVal);
        }

        /// <summary>
        /// Decodes signed 16-bit samples, low byte first, seeking two bytes per skipped interval. A
        /// raw value is scaled by range / 32766 plus offset: raw 16383 with range 100 and offset 0
        /// gives 50, and raw -32766 gives offset - range.
        /// </summary>
        private ReadOnlyCollection<PmacDataPoint> Get16BitReadings(Stream stream, DateTime fileStartTime, DateTime dataStartTime, DateTime dataEndTime,
            int rate, Single range, Single offset)
        {
            PmacLogManager.LogWriter.LogInfo("EnterprisePmac.Pmac.Get16BitReadings stream " + stream + " fileStartTime " + fileStartTime + " dataStartTime " +
                dataStartTime + " dataEndTime " + dataEndTime + " rate " + rate + " range " + range + " offset " + offset);

            List<PmacDataPoint> retVal = new List<PmacDataPoint>();
            //Get beginning offset
            long offsetFromStart = (long)(dataStartTime - fileStartTime).TotalMilliseconds / (100 * rate);
            //Set stream position based off offsetFromStart
            stream.Position = stream.Position + (offsetFromStart * 2);
            //Set initial readTime from beginning of the file.
            DateTime readTime = fileStartTime.AddMilliseconds(offsetFromStart * (100 * rate));

            PmacLogManager.LogWriter.LogInfo("Returning Values (range:" + range + ")(offset: " + offset + ")(file offset: " + offsetFromStart + ") (start: " +
                readTime + "):");

            while (readTime <= dataEndTime)
            {
                int lowByte = 0;
                int highByte = 0;
                if (-1 == (lowByte = stream.ReadByte()))
                    break;  //that's all that's there now... please try again later
                if (-1 == (highByte = stream.ReadByte()))
                    break;  //that's all that's there now... please try again later

                // BitConverter uses the host byte order; on little-endian hosts the first byte
                // read is the low byte.
                Int16 readValue = BitConverter.ToInt16(new byte[2] { (byte)lowByte, (byte)highByte }, 0);

                // These two raw values produce no point, but the time still advances by one
                // interval.
                if ((32767 != readValue) && (16255 != readValue))
                {
                    DateTime t = AdjustTimeForDaylightSavings(readTime);
                    PmacLogManager.LogWriter.LogInfo(t.ToUniversalTime().ToString() + " : raw:" + readValue + " eng:" + ((readValue * range) / 32766 + offset));
                    retVal.Add(new PmacDataPoint(t.ToUniversalTime(), (readValue * range) / 32766 + offset));
                }
                readTime = readTime.AddMilliseconds(100 * rate);
            }
            PmacLogManager.LogWriter.LogInfo("Returning Values Done");
            // return value
            return new ReadOnlyCollection<PmacDataPoint>(retVal);
        }

        /// <summary>
        /// Rebuilds the site-to-channel map from the file names and swaps it in whole, so
        /// GetChannels never sees a half-built map. "12_3.dat" files under "0012" with channel
        /// "03"; PadLeft never trims, so "003" stays "003", unlike the trimming in GetChannelData.
        /// Duplicate channels are added once.
        /// </summary>
        private void RefreshChannelList()
        {
            PmacLogManager.LogWriter.LogInfo("EnterprisePmac.Pmac.RefreshChannelList");

            // get folder path
            string folder = IniHelper.IniReader.DatDir;
            // get list of files
            ReadOnlyCollection<FileInfo> files = fileManager.GetFileList(folder, "dat");
            // populate channelList
            Dictionary<string, List<string>> newChannelList = new Dictionary<string, List<string>>();
            // go through files and select site and channel
            foreach (FileInfo file in files)
            {
                // A name without an underscore makes name[1] throw IndexOutOfRangeException; the
                // empty catch skips that file and keeps the rest of the scan going.
                try
                {
                    string[] name = file.Name.Split('.')[0].Split('_');
                    string siteId = name[0].PadLeft(4, '0');
                    string channel = name[1].PadLeft(2, '0');
                    // set empty if needed
                    if (!newChannelList.ContainsKey(siteId))
                        newChannelList.Add(siteId, new List<string>());
                    if (!newChannelList[siteId].Contains(channel))
                        newChannelList[siteId].Add(channel);
                }
                catch
                {
                }
            }
            // set new channel list
            channelList = newChannelList;
            // Set only after the new map is in place, so the ten-minute window is counted from the
            // end of a completed rebuild.
            lastChannelRefresh = DateTime.Now;
        }

        /// <summary>
        /// Immutable lookup entry: the three strings are set only by the constructor and exposed
        /// through read-only properties.
        /// </summary>
        private struct LocationItem
        {
            private string _channel;
            private string _type;
            private string _address;

            public LocationItem(string channel, string type, string address)
            {
                _channel = channel;
                _type = type;
                _address = address;
            }

            public string Channel
            {
                get { return _channel; }
            }

            public string Type
            {
                get { return _type; }
            }

            public string Address
            {
                get { return _address; }
            }
        }
    }
}
