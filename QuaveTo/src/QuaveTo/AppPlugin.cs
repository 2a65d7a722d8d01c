/*
 * Serves logger channel data as server items and, when the config enables it, copies new readings
 * into a database. CreateServerItems loads configuration, builds the shared PmacEventSource around
 * the static siteHandles table, registers items and starts RefreshThread. WriteItems passes
 * straight to that source. On each pass RefreshThread sleeps, reloads LastReadRefs.txt, and then
 * handles each site/channel in turn: it opens the LGR and DAT files, reads records newer than the
 * stored time, updates the channel, value and time items, inserts the records and rewrites the
 * refs file. ShutdownSignal sets the static shutdown flag and a ManualResetEvent, and the thread
 * checks both only at the end of a pass.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using ConfigurationManager;
using IniHelper;
using Tellano;
using tellano.PMAC;
using Tellano.PmacOPC;
using tellano.timeSeriesData;
using PMAC_LGR;

namespace QuaveTo
{
    public class AppPlugin : GenericServer
    {
        /// <summary>
        /// The refresh worker, created and started by CreateServerItems.
        /// </summary>
        private static Thread myThread;
        /// <summary>
        /// Null until ShutdownSignal creates it. RefreshThread reads it only after a full pass over
        /// all sites, sets it and returns, which releases the waiting ShutdownSignal.
        /// </summary>
        private static ManualResetEvent StopThread = null;
        /// <summary>
        /// Passed by ref to PmacEventSource when it is built. RefreshThread later looks up item
        /// handles here by site id, channel and data member number.
        /// </summary>
        private static PmacConnection.HandleToSite siteHandles = new PmacConnection.HandleToSite();
        /// <summary>
        /// Once true, RefreshThread stops pushing item values and returns at the end of the current
        /// pass. Other classes can read it through the Shutdown property.
        /// </summary>
        private static bool shutdown = false;
        
        // CreateServerItems
        public int CreateServerItems(string cmdParams)
        {
            PmacLogManager.LogWriter.LogInfo("AppPlugin.CreateServerItems cmdParams " + cmdParams);
            PmacLogManager.LogWriter.LogInfo("AppPlugin.CreateServerItems newversion 3");

            try
            {
                PmacLogManager.LogWriter.LogInfo("IniReader.Load");
                Configuration.CheckConfigFileFields();
                IniReader.Load();
                PmacLogManager.LogWriter.LogInfo("PmacEventSource()");
                PmacEventSource = new PmacEventSource(ref siteHandles);
                PmacLogManager.LogWriter.LogInfo("PmacEventSource.Load()");
                PmacEventSource.Load();
                PmacLogManager.LogWriter.LogInfo("PmacEventSource.CreateServerItems()");
                PmacEventSource.CreateServerItems(cbAddItem);
                AlarmEventServer.InitStaticDefs(this, '.');
                myThread = new Thread(this.RefreshThread);
                myThread.Name = "Item Update/Simulation";
                myThread.Priority = ThreadPriority.AboveNormal;
                myThread.Start();
            }
            catch (Exception e)
            {
                PmacLogManager.LogWriter.LogException("AppPlugin.CreateServerItems", e);
                // Rethrowing keeps the original stack for the host. If the failure happens before
                // myThread.Start, no refresh thread runs.
                throw;
            }

            return 0;
        }

        // ShutdownSignal
        public void ShutdownSignal()
        {
            PmacLogManager.LogWriter.LogInfo("AppPlugin.ShutdownSignal");
            shutdown = true;

            StopThread = new ManualResetEvent(false);
            // Waits at most 5 seconds. A pass that takes longer (sleep plus all sites) is not
            // waited for, and the event stays open for the thread to set when it gets there.
            if (StopThread.WaitOne(5000, true))
            {
                StopThread.Close();
                StopThread = null;
            }
        }

        // WriteItems
        public int WriteItems(DeviceItemValue[] values, out int[] errors)
        {
            PmacLogManager.LogWriter.LogInfo("AppPlugin.WriteItems values " + values);
            return PmacEventSource.WriteItems(values, out errors);
        }

        // RefreshItems
        public int RefreshItems(int[] appHandles)
        {
            PmacLogManager.LogWriter.LogInfo("AppPlugin.RefreshItems values " + appHandles);
            return 0;
        }

        // RefreshThread
        private void RefreshThread()
        {
            PmacLogManager.LogWriter.LogInfo("ServerAdapt.RefreshThread");

            // Initialize Variables:
            string curDir = Configuration.CurrentDirectory;
            // In milliseconds. The sleep comes before each pass, so the first pass starts one
            // interval after the thread starts.
            int refreshRatems = Configuration.RefreshRate;
            bool writeToDB = Configuration.WriteToDatabase;
            string timeFormat = Configuration.TimeStampFormat;

            PmacLogManager.LogWriter.LogInfo("ServerAdapt.RefreshThread: Setup");

            // One line per site/channel, in the form siteId_channel_yyyyMMddHHmmss. The ids are
            // written as raw, unpadded strings, exactly as they come from siteChannelData.
            string curFileName = @"LastReadRefs.txt";
            string curFilePath = Path.Combine(curDir, curFileName);
            IList<CurFileDatum> curDateFileContents = new List<CurFileDatum>();

            // DAT header strategy codes that are not processed. A file with one of these
            // strategies is rejected when its header is read.
            int[] nonUniformStrategies = {17, 18, 20, 24, 26, 33};

            Stopwatch insertWatch = new Stopwatch();
            Stopwatch updateWatch = new Stopwatch();
            StringBuilder sb = new StringBuilder();

            PmacLogManager.LogWriter.LogInfo("ServerAdapt.RefreshThread: Initial log file update");
            // Cleanup of old logs runs once here, then again after any pass that ends on a
            // different calendar day.
            DateTime previousTime = DateTime.Now.Date;
            LogFileUpdate(previousTime);

            while (true)
            {
                Thread.Sleep(refreshRatems);
                PmacLogManager.LogWriter.LogInfo("ServerAdapt.RefreshThread: Wake up");

                updateWatch.Reset();
                updateWatch.Start();
                
                // Refresh curFileContents args:               
                curDateFileContents.Clear();
                PmacLogManager.LogWriter.LogInfo("ServerAdapt.RefreshThread: Get site/channel data");
                // Each entry holds the site id at index 0 and the channel at index 1, both as
                // numeric strings.
                ReadOnlyCollection<string[]> siteChannelData = PmacEventSource.GetSiteChannelData();

                if (writeToDB)
                {
                    PmacLogManager.LogWriter.LogInfo("ServerAdapt.RefreshThread: Load LastReadRefs.txt");
                    if (File.Exists(curFilePath))
                    {
                        using (StreamReader curs = File.OpenText(curFilePath))
                        {
                            string line = string.Empty;
                            while ((line = curs.ReadLine()) != null)
                            {
                                // data[2] must hold at least 14 digits. A line with fewer than
                                // three underscore-separated parts, or with a shorter or
                                // non-numeric timestamp, throws here, and the exception is not
                                // caught within RefreshThread.
                                string[] data = line.Split('_');
                                string readDate = data[2];
                                CurFileDatum datum = new CurFileDatum(data[0], data[1],
                                    new DateTime(int.Parse(readDate.Substring(0, 4)), int.Parse(readDate.Substring(4, 2)),
                                        int.Parse(readDate.Substring(6, 2)), int.Parse(readDate.Substring(8, 2)), 
                                        int.Parse(readDate.Substring(10, 2)), int.Parse(readDate.Substring(12, 2))));

                                curDateFileContents.Add(datum);
                            }
                        }
                    }
                }

                foreach (string[] curDatum in siteChannelData)
                {
                    PmacLogManager.LogWriter.LogInfo("ServerAdapt.RefreshThread: Check data " + curDatum);

                    // Set up paddings:
                    string rawSiteId = curDatum[0];
                    // Convert.ToUInt32 and Convert.ToInt32 throw on non-numeric ids. For example,
                    // site "7" and channel "3" pad to "0007" and "03", which gives the files
                    // 0007_03.dat and 0007.lgr.
                    uint siteId = Convert.ToUInt32(rawSiteId);
                    string paddedSiteId = rawSiteId.PadLeft(4, '0');

                    string rawChannel = curDatum[1];
                    int curChannel = Convert.ToInt32(rawChannel);
                    string paddedChannel = rawChannel.PadLeft(2, '0');

                    // Get OPC handles:
                    int curChannelHandle = siteHandles.GetHandle(siteId, curChannel, (int)PMACSiteConfiguration.DataMember.Chl);
                    int curDateHandle = siteHandles.GetHandle(siteId, curChannel, (int)PMACSiteConfiguration.DataMember.RdTim);
                    // The channel's CurrentValue item (function 9), which holds the same value as
                    // the value item.
                    int curValueHandle = siteHandles.GetHandle(siteId, curChannel, 9);
                    int curSecHandle = siteHandles.GetHandle(siteId, curChannel, (int)PMACSiteConfiguration.DataMember.RdSecs);

                    double curDatumValue = 0;
                    // A placeholder only. It is overwritten from the DAT file before it is used.
                    DateTime lastReadTime = DateTime.UtcNow;
                    // The range start for a channel with no refs entry, so such a channel is read
                    // from this point onward.
                    DateTime lastReadDateJ1970 = new DateTime(1970, 1, 1, 0, 0, 0);
                    int datIndex = -1;
                    PMAC_LGR.LGR curLGRHandle;
                    string lgrSiteName;
                    string curStrategyFile, curLGRFile;
                    DatFileReader curDATHandle;
                    DataRecordCollection curChannelData;

                    // Update LastReadRefs.txt:       
                    PmacLogManager.LogWriter.LogInfo("ServerAdapt.RefreshThread: Check LastReadRefs.txt data");

                    // Matching compares exact strings, so "7" and "007" count as different
                    // channels. The start is moved 1 ms past the stored time, so a range that
                    // includes its start does not return the last stored record again.
                    for (int i = 0; i < curDateFileContents.Count; ++i)
                    {
                        if (rawSiteId.Equals(curDateFileContents[i].SiteId) && rawChannel.Equals(curDateFileContents[i].Channel))
                        {
                            lastReadDateJ1970 = curDateFileContents[i].LastReadDate.AddMilliseconds(1);
                            datIndex = i;
                            break;
                        }
                    }

                    PmacLogManager.LogWriter.LogInfo("ServerAdapt.RefreshThread: Load DAT/LGR directories");
                    // "Local" takes the ini directories as they are, and these are concatenated
                    // directly with the file names, so they need their own trailing separator. Any
                    // other type uses the config locations with a separator appended.
                    string pmacType = Configuration.PmacType;
                    string datFolder = string.Empty;
                    string lgrFolder = string.Empty;
                    if(pmacType != "Local")
                    {
                        datFolder = Configuration.PmacDataLocation + Path.DirectorySeparatorChar;
                        lgrFolder = Configuration.PmacLGRLocation + Path.DirectorySeparatorChar;
                    }
                    else
                    {
                        datFolder = IniReader.DatDir;
                        lgrFolder = IniReader.LgrDir;
                    }
                    PmacLogManager.LogWriter.LogInfo("ServerAdapt.RefreshThread: DAT folder: " + datFolder + "   LGR folder: " + lgrFolder);
                    curStrategyFile = datFolder + paddedSiteId + "_" + paddedChannel + ".dat";
                    curLGRFile = lgrFolder + paddedSiteId + ".lgr";

                    PmacLogManager.LogWriter.LogInfo("ServerAdapt.RefreshThread: Processing ID:" + rawSiteId + " channel:" + rawChannel);

                    // Get handle on LGR:
                    PmacLogManager.LogWriter.LogInfo("ServerAdapt.RefreshThread: Get LGR handle");
                    try
                    {
                        // A null handle is turned into an exception, so a missing file and a
                        // failed open are both logged and the channel is skipped.
                        curLGRHandle = LGR.Open(@"" + curLGRFile, false);
                        if (curLGRHandle == null)
                        {
                            throw new Exception("ServerAdapt.RefreshThread: Could not find LGR file for site " + paddedSiteId + ", channel " + paddedChannel + " file: \"" + curLGRFile + "\"");
                        }   
                    }
                    catch (Exception e){
                        //  Failed open on LGR, continue to next item in foreach loop
                        PmacLogManager.LogWriter.LogException("ServerAdapt.RefreshThread: There was an error locating/opening the LGR file for site " + paddedSiteId, e);
                        continue;
                    }

                    // Get handle on DAT:
                    PmacLogManager.LogWriter.LogInfo("ServerAdapt.RefreshThread: Get DAT handle");
                    try
                    {
                        // The header is read first, so a non-uniform strategy is rejected before a
                        // full reader is built. Every failure in this block closes the
                        // already-open LGR handle.
                        DatHeader curHeader = DatFileReader.ReadHeader(curStrategyFile);
                        if (nonUniformStrategies.Contains((int)curHeader.Strategy))
                        {
                            //  Do not process DAT files with non-uniform strategies
                            throw new Exception("ServerAdapt.RefreshThread: Ignoring DAT file with non-uniform strategy for site " + paddedSiteId + ", channel " + paddedChannel);
                        }

                        curDATHandle = new DatFileReader(curStrategyFile);
                        if (curDATHandle == null)
                        {
                            throw new Exception("ServerAdapt.RefreshThread: Could not find DAT file for site " + paddedSiteId + ", channel " + paddedChannel);
                        }
                    }
                    catch (Exception e)
                    {
                        //  Failed open on DAT, continue to next item in foreach loop
                        PmacLogManager.LogWriter.LogException("ServerAdapt.RefreshThread: There was an error locating/opening the DAT file for site " + paddedSiteId + ", channel " + paddedChannel, e);
                        curLGRHandle.Close();
                        continue;
                    }

                    curChannelData = null;

                    try
                    {
                        // Access DAT:
                        PmacLogManager.LogWriter.LogInfo("ServerAdapt.RefreshThread: Get last read time");
                        // This time becomes the end of the read range, the new refs time and the
                        // value shown in the time items.
                        lastReadTime = curDATHandle.Contents.GetLastReadTime();
                        PmacLogManager.LogWriter.LogInfo("ServerAdapt.RefreshThread: Get handle on the data");

                        // With the database on, every record from the stored start to the DAT's
                        // last read time is fetched. Without it, only the range at lastReadTime is
                        // asked for, just enough to refresh the items.
                        if (writeToDB)
                        {
                            curChannelData = curDATHandle.Contents.GetData(lastReadDateJ1970, lastReadTime);
                        }
                        else
                        {
                            curChannelData = curDATHandle.Contents.GetData(lastReadTime, lastReadTime);
                        }

                        // test for data available:
                        if ((curChannelData == null) || (curChannelData.Count == 0))
                        {
                            PmacLogManager.LogWriter.LogInfo("No new data on DAT file for site " + paddedSiteId + ", channel " + paddedChannel + " (DAT end: " + lastReadTime.ToLongTimeString() + " LAST: " + lastReadDateJ1970.ToLongTimeString()); 
                            //  No new data on DAT
                            // Cleanup DAT and LGR handles usage
                            curLGRHandle.Close();
                            curDATHandle = null;
                            continue;
                        }
                    }
                    catch (Exception e)
                    {
                        //  Failed open on DAT, continue to next item in foreach loop
                        PmacLogManager.LogWriter.LogException("ServerAdapt.RefreshThread: Unable to access data on the DAT file for site " + paddedSiteId + ", channel " + paddedChannel, e);
                        curLGRHandle.Close();
                        curDATHandle = null;
                        continue;
                    }

                    ///////////////////////////////////////////
                    //  Have a DAT/LGR Open and we
                    //  have some data to process
                    ///////////////////////////////////////////

                    lgrSiteName = string.Empty;
                    
                    //  Check if GPS
                    switch (curLGRHandle.DeviceType)
                    {
                        case Tellano.Device.Strain100x:
                        case Tellano.Device.WGP:
                        case Tellano.Device.Titan:
                        case Tellano.Device.Am335GPS:
                            {
                                lgrSiteName = ((PMAC_LGR.GPS.GPS_LGR) curLGRHandle).Header.SiteName.TrimEnd(' ');
                                break;
                            }
                        case Tellano.Device.Cello6:
                        case Tellano.Device.STP:
                            {
                                lgrSiteName = ((PMAC_LGR.Cello6.C6_LGR) curLGRHandle).Header.SiteName.TrimEnd(' ');
                                break;
                            }
                        case Tellano.Device.BGS:
                            {
                                lgrSiteName = ((PMAC_LGR.BGS.BGS_LGR) curLGRHandle).Header.SiteName.TrimEnd(' ');
                                break;
                            }
                    }

                    // Hold records in memory for the database write:
                    List<object[]> records = new List<Object[]>();

                    // Load Most Recent Data:
                    PmacLogManager.LogWriter.LogInfo("ServerAdapt.RefreshThread: Create objects for database write");
                    // curDatumValue is overwritten by each record, so the items receive the value
                    // of the last record in the collection.
                    foreach (IDataRecord curRecord in curChannelData)
                    {
                        if (nonUniformStrategies.Contains((int)curDATHandle.Contents.Header.Strategy))
                        {
                            PmacLogManager.LogWriter.LogInfo("Skipping record of strategy " + curDATHandle.Contents.Header.Strategy + " for site " + paddedSiteId + ", channel " + paddedChannel);
                            continue;
                        }

                        // RAW_WPT records take their third value; every other strategy takes the
                        // first.
                        curDatumValue = curDATHandle.Contents.Header.Strategy == Dat_Strategy.RAW_WPT ? curRecord.Values[2] : curRecord.Values[0];

                        // Only collect records for the database when set in the config file
                        if (writeToDB)
                        {
                            // Row layout: site, channel, site name, read time, value.
                            object[] dataObj = { rawSiteId, rawChannel, lgrSiteName, curRecord.ReadTime, curDatumValue };
                            records.Add(dataObj);
                        }
                    }

                    // Update items
                    PmacLogManager.LogWriter.LogInfo("ServerAdapt.RefreshThread: Update items");
                    if (curChannelData.Count > 0)
                    {
                        try
                        {
                            // Values are rounded to 3 places, so 12.34567 becomes 12.346. After
                            // shutdown is set, no items are touched, but the database write below
                            // still runs.
                            if (!shutdown)
                            {
                                PmacEventSource.UpdateItem(curChannelHandle, Math.Round(curDatumValue, 3), cbSetItemValue);
                                PmacEventSource.UpdateItem(curValueHandle, Math.Round(curDatumValue, 3), cbSetItemValue); 

                                string timeOfLastRead = string.Empty;
                                // "Unix" gives whole seconds since 1970-01-01, so 90.6 s becomes
                                // "91". Any other value is used as a DateTime format string. Both
                                // the date item and the seconds item receive the same string.
                                if (timeFormat.Equals("Unix"))
                                {
                                    timeOfLastRead = Math.Round((lastReadTime.Subtract(new DateTime(1970, 1, 1))).TotalSeconds, 0).ToString();
                                }
                                else
                                {
                                    timeOfLastRead = lastReadTime.ToString(timeFormat);
                                }
                                PmacEventSource.UpdateItem(curDateHandle, (timeOfLastRead), cbSetItemValue);
                                PmacEventSource.UpdateItem(curSecHandle, (timeOfLastRead), cbSetItemValue);
                            }
                        }
                        catch (NullReferenceException ex)
                        {
                            PmacLogManager.LogWriter.LogException("ServerAdapt.RefreshThread(): Client may have disconnected while the refresh thread was reading/writing items.", ex);
                        }
                        catch (AccessViolationException ex)
                        {
                            PmacLogManager.LogWriter.LogException("ServerAdapt.RefreshThread(): Client may have disconnected while the refresh thread was reading/writing items.", ex);
                        }
                    }

                    //  If we got not data then don't waste time in DB write and don't update the last read counter
                    if (0 < records.Count)
                    {
                        // insert new data into the database
                        PmacLogManager.LogWriter.LogInfo("ServerAdapt.RefreshThread: Inserting " + records.Count + " records");

                        insertWatch.Reset();
                        insertWatch.Start();
                        
                        try
                        {
                            PmacLogManager.LogWriter.LogInfo("ServerAdapt.RefreshThread: Write to database");
                            PmacEventSource.InsertNewOutputData(records);
                        }
                        catch (SqlException e)
                        {
                            PmacLogManager.LogWriter.LogException("ServerAdapt.RefreshThread: Failed to insert all data to output database for site " + paddedSiteId + ", " + paddedChannel, e);
                            // On an SQL failure the refs file is not advanced, so the same records
                            // are fetched and inserted again next pass.
                            curLGRHandle.Close();
                            continue;
                        }

                        insertWatch.Stop();

                        PmacLogManager.LogWriter.LogInfo("ServerAdapt.RefreshThread: Inserted " + records.Count + " records in " + insertWatch.Elapsed +
                                           " secs.");

                        // Update LastReadRefs.txt:
                        PmacLogManager.LogWriter.LogInfo("ServerAdapt.RefreshThread- update refs file");
                        // A datIndex of -1 means the file had no line for this channel, so one is
                        // appended.
                        if (-1 < datIndex)
                        {
                            curDateFileContents[datIndex].LastReadDate = lastReadTime;
                        } else
                        {
                            curDateFileContents.Add(new CurFileDatum(rawSiteId, rawChannel, lastReadTime));
                        }

                        // The whole file is rewritten from the list, including the lines for other
                        // channels loaded at the start of the pass. Times are stored to the
                        // second, so milliseconds are dropped.
                        sb.Clear();
                        PmacLogManager.LogWriter.LogInfo("ServerAdapt.RefreshThread: Update LastReadRefs.txt");
                        foreach (CurFileDatum datum in curDateFileContents)
                        {
                            sb.Append(datum.SiteId);
                            sb.Append("_");
                            sb.Append(datum.Channel);
                            sb.Append("_");
                            sb.Append(datum.LastReadDate.Year);
                            sb.Append(datum.LastReadDate.Month.ToString().PadLeft(2, '0'));
                            sb.Append(datum.LastReadDate.Day.ToString().PadLeft(2, '0'));
                            sb.Append(datum.LastReadDate.Hour.ToString().PadLeft(2, '0'));
                            sb.Append(datum.LastReadDate.Minute.ToString().PadLeft(2, '0'));
                            sb.Append(datum.LastReadDate.Second.ToString().PadLeft(2, '0'));
                            sb.Append(Environment.NewLine);
                        }

                        try
                        {
                            // On an IOException the file keeps its old contents. The list is
                            // reloaded from the file next pass, so those records are fetched and
                            // inserted again.
                            File.WriteAllText(curFilePath, sb.ToString());
                        }
                        catch (IOException e)
                        {
                            PmacLogManager.LogWriter.LogException("ServerAdapt.RefreshThread(): LastReadRefs.txt was being used by another process while the refresh thread was attempting to write to it", e);
                        }

                        PmacLogManager.LogWriter.LogInfo("ServerAdapt.RefreshThread: Channel data successfully uploaded to database for site " + paddedSiteId + ", channel " + paddedChannel);
                    }

                    // Cleanup DAT and LGR handles usage
                    curLGRHandle.Close();
                    curDATHandle = null;
                }

                updateWatch.Stop();
                PmacLogManager.LogWriter.LogInfo("ServerAdapt.RefreshThread: Finished checking/updating sites in " + updateWatch.Elapsed + " secs.");

                DateTime currentTime = DateTime.Now;
                // Comparing dates means cleanup runs once for each new local day.
                if (previousTime.Date != currentTime.Date)
                {
                    LogFileUpdate(currentTime);
                    previousTime = currentTime;
                }

                // Handle Disconnect:
                PmacLogManager.LogWriter.LogInfo("ServerAdapt.RefreshThread: Handle disconnect");
                // A non-null event means ShutdownSignal is waiting on it, and setting it releases
                // that wait.
                if (StopThread != null)
                {
                    StopThread.Set();
                    return;
                }
                else if (shutdown)
                {
                    PmacLogManager.LogWriter.LogInfo("ServerAdapt.RefreshThread: Thread shutting down safely");
                    return;
                }
                else
                {
                    // simple heartbeat log:
                    PmacLogManager.LogWriter.LogInfo("ServerAdapt.RefreshThread: No shutdown detected");
                }
            }
        }

        // Method for updating log files and removing old/aged log files
        private void LogFileUpdate(DateTime now)
        {
            PmacLogManager.LogWriter.LogInfo("LogFileUpdate()");

            string logDirectory = Path.Combine(Configuration.CurrentDirectory, "logs") + Path.DirectorySeparatorChar;
            int configFileDays = 0;
            if (!Int32.TryParse(Configuration.LogFileDays, out configFileDays))
            {
                PmacLogManager.LogWriter.LogWarning("ServerAdapt.LogFileUpdate - Cannot delete old log files. The value in the configuration file is invalid.");
                return;
            }

            // Loop to build log lists
            List<string> logFileList = new List<string>();
            // now is shifted back one day per iteration, so the month and year roll over
            // correctly.
            for (int i = 0; i < configFileDays; i++)
            {
                string logFile = logDirectory + now.Day.ToString().PadLeft(2, '0') + "." + now.Month.ToString().PadLeft(2, '0') + "." + now.Year.ToString().PadLeft(4, '0') + ".log";
                logFileList.Add(logFile);
                now = now.AddDays(-1);
            }

            // will hold the files in the logs directory   
            string[] files = new string[0];
            try
            {
                files = Directory.GetFiles(logDirectory);
            }
            catch (UnauthorizedAccessException ue)
            {
                PmacLogManager.LogWriter.LogException("ServerAdapt.LogFileUpdate - Cannot read log files. Unable to access files at directory: " + logDirectory, ue);
                return;
            }
            catch(DirectoryNotFoundException de)
            {
                PmacLogManager.LogWriter.LogException("ServerAdapt.LogFileUpdate - Log file directory: " + logDirectory + " could not be found.", de);
                return;
            }

            //look for files to delete
            foreach (string s in files)
            {
                // This is an exact, case-sensitive string match against the full paths from
                // GetFiles, so a file of any other name or extension is removed.
                if (!logFileList.Contains(s))
                {
                    try
                    {
                        File.Delete(s);
                    }
                    catch (UnauthorizedAccessException ue)
                    {
                        PmacLogManager.LogWriter.LogException("ServerAdapt.LogFileUpdate - Cannot delete log files. Unable to access files at directory: " + logDirectory, ue);
                        // Stops at the first file it cannot delete. Other exceptions, such as
                        // IOException for a file in use, pass to the caller.
                        return;
                    }
                }
            }
        }

        // Class to hold current file contents (Site #, Channel, Last Read Date)
        private class CurFileDatum
        {
            private string _siteId;
            private string _channel;
            private DateTime _lastReadDate;

            public CurFileDatum(string siteId, string channel, DateTime lastReadDate)
            {
                _siteId = siteId;
                _channel = channel;
                _lastReadDate = lastReadDate;
            }

            public string SiteId { get { return _siteId; } }
            public string Channel { get { return _channel; } }
            public DateTime LastReadDate { get { return _lastReadDate; } set { _lastReadDate = value; } }
        }
        
        /// <summary>
        /// Set once by CreateServerItems and shared as a static by every method here.
        /// </summary>
        internal static PmacEventSource PmacEventSource {get; private set;}

        /// <summary>
        /// The alarm-and-events servers the host registered after AlarmEventServer.Create.
        /// </summary>
        public static AEServerList AEServers = new AEServerList();
        /// <summary>
        /// Read-only view of the shutdown flag for other classes.
        /// </summary>
        public static bool Shutdown {get {return shutdown;}}
    } // AppPlugin
}
