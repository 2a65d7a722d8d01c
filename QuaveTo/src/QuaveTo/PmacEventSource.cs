/*
 * Builds a table of OPC-style server items from PMAC logger configuration (.lgr) and data (.dat)
 * files, and writes alarm settings back to those files. Load takes the site/channel rows from the
 * IPmac store, opens each site's LGR and each channel's DAT file, and fills Items with up to
 * sixteen ItemData per channel; IDToHandle supplies each item's handle. CreateServerItems then
 * registers the non-null items through a callback, so Load must run before it. WriteItems decodes
 * a written handle back into site, channel and function number, edits and saves the LGR, and
 * records a change request in the store. UpdateItem pushes new values for items already in the
 * table, and Items is the state all of these share.
 */
using System;
using System.Linq;
using System.Xml;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Threading;

using tellano;
using tellano.timeSeriesData;
using tellano.PMAC;

using Tellano;
using Tellano.PmacOPC.PmacConnection;
using Tellano.PmacOPC.PmacConnection.Interfaces;

using PMAC_LGR;
using PMAC_LGR.BGS;
using PMAC_LGR.GPS;
using PMAC_LGR.Cello6;

using ConfigBuilder;

namespace QuaveTo
{
    /// <summary>
    /// Item source for every site channel. Each channel's items are numbered by a function number
    /// from 1 to 16, and IDToHandle turns site, channel and function into a handle and back.
    /// </summary>
    class PmacEventSource
    {
        /// <summary>
        /// Handle map used in both directions: Load calls GetHandle(site, channel, function) to
        /// label items, and WriteItems calls GetDetails(handle) to recover site, channel and
        /// function. A write can only find its logger and setting if both directions agree.
        /// </summary>
        Tellano.PmacOPC.PmacConnection.HandleToSite IDToHandle;

        #region Fields

        /// <summary>
        /// Store behind the site/channel list and the change requests. Each public data method logs
        /// and then forwards to it; it is created once per instance when the field is initialized.
        /// </summary>
        private IPmac pmac = PmacFactory.Create();

        /// <summary>
        /// Number of times WriteItems tries to open an LGR for writing. It pauses one second after
        /// each failed try except the last, so a locked file is given up after about four seconds
        /// of waiting.
        /// </summary>
        int maxLgrOpenAttempts = 5;

        #endregion


        #region Constructors

        /// <summary>
        /// Create a DB event source.
        /// </summary>
        /// <param name="IDToHandleIN"></param>
        public PmacEventSource(ref Tellano.PmacOPC.PmacConnection.HandleToSite IDToHandleIN)
		{
            // Items starts as an empty array, so CreateServerItems, WriteItems and UpdateItem find
            // nothing until Load replaces it.
            PmacLogManager.LogWriter.LogInfo("PmacEventSource.Create");
            Items = new ItemData[0];
            IDToHandle = IDToHandleIN;
		}

		/// <summary>
		/// Flat table that Load fills in blocks of sixteen slots per channel. Slots can be null
		/// (failed or filtered channels, or unused space at the end), so every reader checks each
		/// entry for null.
		/// </summary>
		public ItemData[] Items { get; private set; }

        #endregion

        #region Channel Data Retrieval and Update

        /// <summary>
        /// Load reads each returned row as [0] = site ID and [1] = channel number, both as numeric
        /// strings.
        /// </summary>
        public ReadOnlyCollection<string[]> GetSiteChannelData()
        {
            PmacLogManager.LogWriter.LogInfo("PmacEventSource.GetSiteChannelData");
            return pmac.GetChannelData();
        }

        /// <summary>
        /// Passes the rows of output values straight to the store; nothing is checked here.
        /// </summary>
        public void InsertNewOutputData(List<object[]> newRecordItems)
        {
            PmacLogManager.LogWriter.LogInfo("PmacEventSource.InsertNewOutputData");
            pmac.InsertNewOutputData(newRecordItems);
        }

        /// <summary>
        /// Returns the request ID created by the store. Within one WriteItems call, that ID becomes
        /// the parent of every request item for the same site and channel.
        /// </summary>
        public int InsertNewRequest(string siteId, string channel, DateTime requestDate, string deviceType)
        {
            PmacLogManager.LogWriter.LogInfo("PmacEventSource.InsertNewRequest  siteId " + siteId + " channel " + channel + " requestDate " + requestDate+ " deviceType " + deviceType);
            return pmac.InsertNewRequest(siteId,channel,requestDate,deviceType);
        }

        /// <summary>
        /// Adds one change to a request. type is the function number folded into 1 to 8 by
        /// WriteItems, and value is the raw logger value, or 1/0 for an enable.
        /// </summary>
        public void InsertNewRequestItem(string channel, string type, int requestId, int value)
        {
            PmacLogManager.LogWriter.LogInfo("PmacEventSource.InsertNewRequestItem  requestId " + requestId + " value " + value);
            pmac.InsertNewRequestItem(channel,type,requestId,value);
        }

        /// <summary>
        /// WriteItems calls this with status 1 for each request it created, once all written values
        /// have been handled.
        /// </summary>
        public void UpdateRequestStatus(int requestId, int status)
        {
            PmacLogManager.LogWriter.LogInfo("PmacEventSource.InsertNewRequestItem  requestId " + requestId + " status " + status);
            pmac.UpdateRequestStatus(requestId,status);
        }

        #endregion

        #region Make Items List

        /// <summary>
        /// Pairs a site and channel with a last read time. Site and channel are fixed by the
        /// constructor; only the date can be changed afterwards.
        /// </summary>
        struct CurFileDatum
        {
            string _siteId;
            string _channel;
            DateTime _lastReadDate;

            public CurFileDatum( string siteId, string channel, DateTime lastReadDate )
            {
                _siteId = siteId;
                _channel = channel;
                _lastReadDate = lastReadDate;
            }

            public string SiteId
            {
                get { return _siteId; }
            }

            public string Channel
            {
                get { return _channel; }
            }

            public DateTime LastReadDate
            {
                get { return _lastReadDate; }
                set { _lastReadDate = value; }
            }
        }

		/// <summary>
		/// Load configuration.
		/// </summary>
        internal void Load()
		{
			//filter for dat files with these strategies
			int[] strategyFilter = { 17, 18, 20, 24, 26, 33 };

            // The codes in strategyFilter are DAT strategies that Load skips. A channel using one
            // of them gets sixteen null slots instead of items.
            PmacLogManager.LogWriter.LogInfo("PmacEventSource.Load");
            //We need to write TIMESTAMP for each EV value.
            string timestampFormat = ConfigurationManager.Configuration.TimeStampFormat;

            // Read once per call. The number of rows fixes the capacity of Items below.
            ReadOnlyCollection<string[]> curFiles = GetSiteChannelData();

            //number of derived data items from rawdata
            int numberOfValues = 16;

            // Sixteen slots for each site/channel row, one per function number; for example 3 rows
            // give 48 slots. Channels above 8 write nothing and do not advance itemCount, so later
            // channels' blocks move forward and the unused slots at the end stay null.
            Items = new ItemData[(curFiles.Count)*numberOfValues]; 

            // Next free slot in Items. Each failure path advances it by exactly numberOfValues, so
            // every later channel's block still starts on a sixteen-slot boundary.
            int itemCount = 0;

            foreach (string[] chanDatum in curFiles)
            {
                string siteIDstr = chanDatum[0];
                // Convert throws FormatException or OverflowException for a non-numeric or
                // out-of-range ID. It is not caught here, so Load ends.
                uint siteID = System.Convert.ToUInt32(siteIDstr);
                // The padded forms are used in file and item names. For example, site "17" and
                // channel "3" give "0017", "03" and "003", so the files opened are 0017.lgr and
                // 0017_03.dat.
                string siteIDStrPad = siteIDstr.PadLeft(4, '0');

                string channelStr = chanDatum[1];
                int channel = System.Convert.ToInt32(channelStr);
                string channelStrPad2 = channelStr.PadLeft(2, '0');
                string channelStrPad3 = channelStr.PadLeft(3, '0');

                // Placeholder only: the DAT file's last read time replaces it before any timestamp
                // item is built.
                DateTime lastReadDate = DateTime.UtcNow;                

                // Only channels 1 to 8 become items. For each of them, six ConfigDefs are built
                // that differ only in access right and data type. Each carries the padded site ID
                // as device ID and a scan rate of 1, which CreateServerItems passes to the server.
                if (channel <= 8)
                {
                    //Shared common item definitions.
                    ConfigDefs _sharedDefs_GoodReadR_FLT = new ConfigDefs()
                    {
                        quality = OPCQuality.GOOD,
                        activeDef = true,
                        accRightSpecified = true,
                        accRight = OPCAccess.READABLE,
                        dataTypeSpecified = true,
                        dataType = drvtypes.Type.FLOAT,
                        deviceAddrSpecified = true,
                        deviceAddr = String.Empty,
                        deviceIDSpecified = true,
                        deviceID = siteIDStrPad,

                        qualitySpecified = true,

                        scanRateSpecified = true,
                        scanRate = 1,
                        signalTypeSpecified = true,
                        signalType = SignalType.INTERN
                    };

                    // Read/write float definition, given to the threshold items (functions 2, 3,
                    // 10 and 11), which WriteItems accepts.
                    ConfigDefs _sharedDefs_GoodReadWriteR_FLT = new ConfigDefs()
                    {
                        quality = OPCQuality.GOOD,
                        activeDef = true,
                        accRightSpecified = true,
                        accRight = OPCAccess.READWRITEABLE,
                        dataTypeSpecified = true,
                        dataType = drvtypes.Type.FLOAT,
                        deviceAddrSpecified = true,
                        deviceAddr = String.Empty,
                        deviceIDSpecified = true,
                        deviceID = siteIDStrPad,

                        qualitySpecified = true,

                        scanRateSpecified = true,
                        scanRate = 1,
                        signalTypeSpecified = true,
                        signalType = SignalType.INTERN
                    };

                    // Read-only boolean definition, used for the alarm state and triggered flags
                    // (functions 4, 5, 12 and 13).
                    ConfigDefs _sharedDefs_GoodReadB = new ConfigDefs()
                    {
                        quality = OPCQuality.GOOD,
                        activeDef = true,
                        accRightSpecified = true,
                        accRight = OPCAccess.READABLE,
                        dataTypeSpecified = true,
                        dataType = drvtypes.Type.BOOLEAN,
                        deviceAddrSpecified = true,
                        deviceAddr = String.Empty,
                        deviceIDSpecified = true,
                        deviceID = siteIDStrPad,

                        qualitySpecified = true,

                        scanRateSpecified = true,
                        scanRate = 1,
                        signalTypeSpecified = true,
                        signalType = SignalType.INTERN
                    };

                    // Read/write boolean definition, used for the alarm enable items (functions 6,
                    // 7, 14 and 15).
                    ConfigDefs _sharedDefs_GoodReadWriteB = new ConfigDefs()
                    {
                        quality = OPCQuality.GOOD,
                        activeDef = true,
                        accRightSpecified = true,
                        accRight = OPCAccess.READWRITEABLE,
                        dataTypeSpecified = true,
                        dataType = drvtypes.Type.BOOLEAN,
                        deviceAddrSpecified = true,
                        deviceAddr = String.Empty,
                        deviceIDSpecified = true,
                        deviceID = siteIDStrPad,

                        qualitySpecified = true,

                        scanRateSpecified = true,
                        scanRate = 1,
                        signalTypeSpecified = true,
                        signalType = SignalType.INTERN
                    };

                    ConfigDefs _sharedDefs_GoodReadUI4 = new ConfigDefs()
                    {
                        quality = OPCQuality.GOOD,
                        activeDef = true,
                        accRightSpecified = true,
                        accRight = OPCAccess.READABLE,
                        dataTypeSpecified = true,
                        dataType = drvtypes.Type.LONG,
                        deviceAddrSpecified = true,
                        deviceAddr = String.Empty,
                        deviceIDSpecified = true,
                        deviceID = siteIDStrPad,

                        qualitySpecified = true,

                        scanRateSpecified = true,
                        scanRate = 1,
                        signalTypeSpecified = true,
                        signalType = SignalType.INTERN
                    };

                    // String type, because both timestamp items (functions 8 and 16) carry text
                    // that is already formatted.
                    ConfigDefs _sharedDefs_GoodReadTime = new ConfigDefs()
                    {
                        quality = OPCQuality.GOOD,
                        activeDef = true,
                        accRightSpecified = true,
                        accRight = OPCAccess.READABLE,
                        dataTypeSpecified = true,
                        dataType = drvtypes.Type.STRING,
                        deviceAddrSpecified = true,
                        deviceAddr = String.Empty,
                        deviceIDSpecified = true,
                        deviceID = siteIDStrPad,

                        qualitySpecified = true,

                        scanRateSpecified = true,
                        scanRate = 1,
                        signalTypeSpecified = true,
                        signalType = SignalType.INTERN
                    };
                   
                    //use the LGR class to determine its type
                    LGR lgr = null;

                    // Settings are read again for every channel. If PmacType is anything other
                    // than "Local", both folders come from app settings with a directory separator
                    // appended. Otherwise the INI directories are joined to the file names exactly
                    // as they are. GetValue throws if a key is missing.
                    AppSettingsReader appSettingsReader = new AppSettingsReader();
                    string pmacType = appSettingsReader.GetValue("PmacType", typeof(String)).ToString();
                    string pmacDataFolder = "";
                    string pmacLGRFolder = "";
                    if (pmacType != "Local")
                    {
                        pmacDataFolder = appSettingsReader.GetValue("PmacDataFolder", typeof(String)).ToString() + System.IO.Path.DirectorySeparatorChar;
                        pmacLGRFolder = appSettingsReader.GetValue("PmacLGRFolder", typeof(String)).ToString() + System.IO.Path.DirectorySeparatorChar;
                    }
                    else
                    {
                        pmacDataFolder = IniHelper.IniReader.DatDir;
                        pmacLGRFolder = IniHelper.IniReader.LgrDir;
                    }

                    PmacLogManager.LogWriter.LogInfo("Opening " + pmacLGRFolder + siteIDStrPad + ".lgr");
                    try
                    {
                        // Opened with false as the second argument. WriteItems passes true when it
                        // needs to change the file.
                        lgr = LGR.Open(pmacLGRFolder + siteIDStrPad + ".lgr", false);

                        // A null result is turned into an exception, so the single catch below
                        // handles both a failed open and a missing file.
                        if (lgr == null)
                        {
                            throw new Exception("Could not find LGR file for site " + siteIDStrPad);
                        }
                    }
                    catch (Exception ex)
                    {
                        PmacLogManager.LogWriter.LogException("There was an error locating/opening the LGR file for site " + siteIDStrPad, ex);
                        // Any LGR failure fills this channel's sixteen slots with null and skips
                        // to the next row. There is no open LGR to close on this path.
                        for (int i = 0; i < numberOfValues; i++)
                        {
                            Items[itemCount++] = null;
                        }
                        continue;
                    }

                    DatFileReader datFileReader;
                    IDataRecord dataRecord = null;

                    PmacLogManager.LogWriter.LogInfo("Opening " + pmacDataFolder + siteIDStrPad + "_" + channelStrPad2 + ".dat");
                    try
                    {
                        string datFile = pmacDataFolder + siteIDStrPad + "_" + channelStrPad2 + ".dat";

                        #region do not open dat file if strategy is not of interest
                        // Only the header is read at first, so a filtered strategy is rejected
                        // before the whole DAT file is loaded. The thrown exception goes to the
                        // catch below, which logs it as an error and nulls the slots.
                        DatHeader datHeader = DatFileReader.ReadHeader(datFile);
                        if (strategyFilter.Contains( (int)datHeader.Strategy ))
                            throw new Exception("AppPlugin.RefreshThread: Ignoring DAT file with non-uniform strategy for site " + siteIDStrPad + ", channel " + channelStrPad2);
                        #endregion

                        datFileReader = new DatFileReader(datFile);

                        if (datFileReader == null)
                        {
                            throw new Exception("Could not find DAT file for site " + siteIDStrPad + ", channel " + channelStrPad2);
                        }
                    }
                    catch (Exception ex)
                    {
                        // This path closes the LGR opened above before skipping the channel.
                        PmacLogManager.LogWriter.LogException("There was an error locating/opening the DAT file for site " + siteIDStrPad + ", channel " + channelStrPad2, ex);
                        for (int i = 0; i < numberOfValues; i++)
                        {
                            Items[itemCount++] = null;
                        }
                        lgr.Close();
                        continue;
                    }

                    PmacLogManager.LogWriter.LogInfo("Getting last record");

                    try
                    {
                        // Gets the newest record by asking for the range from the last read time
                        // to itself and taking element 0. Indexing an empty result throws, and the
                        // catch treats that the same as missing values.
                        lastReadDate = datFileReader.Contents.GetLastReadTime();
                        dataRecord = datFileReader.Contents.GetData(lastReadDate, lastReadDate)[0];

                        if (dataRecord == null || dataRecord.Values == null)
                        {
                            throw new Exception("Values unavailable on DAT file for site " + siteIDStrPad + ", channel " + channelStrPad2);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Same cleanup as the DAT open failure: sixteen null slots, close the LGR,
                        // drop the reader reference.
                        PmacLogManager.LogWriter.LogException("Unable to access data on DAT file for site " + siteIDStrPad + ", channel " + channelStrPad2, ex);
                        for (int i = 0; i < numberOfValues; i++)
                        {
                            Items[itemCount++] = null;
                        }
                        lgr.Close();
                        datFileReader = null;
                        continue;
                    }

                    // Checks the strategy again, this time on the header of the loaded contents. A
                    // match gives sixteen null slots without logging an error.
                    if (strategyFilter.Contains((int)datFileReader.Contents.Header.Strategy))
                    {
                        for (int i = 0; i < numberOfValues; i++)
                        {
                            Items[itemCount++] = null;
                        }
                        lgr.Close();
                        datFileReader = null;
                        continue;
                    }

                    #region data record -> rawValue
                    //get an accurate rawValue or else in the case of daily_last strategies we get weird averaged engineering values that
                    //when put back into the accumulator causes combinatorialy increasing and repeating spray style data and an accumulator value thats N order magnitude too big
                    //so just grab this, no questions asked, no redundant datfile open nessicary, no big code changes nessicary.
                    double rawValue;
                    // Files with the EVERY strategy use the third value rounded to three decimals
                    // (12.34567 becomes 12.346). All other strategies use the first value rounded
                    // to a whole number. Math.Round uses banker's rounding by default, so 2.5
                    // gives 2 and 3.5 gives 4.
                    if (datFileReader.Contents.Header.Strategy == Dat_Strategy.EVERY)
                      rawValue = Math.Round(dataRecord.Values[2], 3); //EV needs three decimals
                    else
                      rawValue = Math.Round(dataRecord.Values[0]); //other DAT files are nice whole numbers
                    #endregion

                    // Channel label that goes into every item name. It stays empty if the device
                    // branch below stops early.
                    string file_Desc = String.Empty;

                    // One variable per function-number role. Any that are non-null are stored in
                    // Items later, in function-number order from 1 to 16.
                    ItemData _proxyValueItemData = null;
                    ItemData _proxyAlarmHighItemData = null;
                    ItemData _proxyAlarmLowItemData = null;
                    ItemData _proxyAlarmStateHighItemData = null;
                    ItemData _proxyAlarmStateLowItemData = null;
                    ItemData _proxyEnableHighItemData = null;
                    ItemData _proxyEnableLowItemData = null;
                    ItemData _timestampItemData = null;
                    ItemData _proxyValueEUItemData = null;
                    ItemData _proxyAlarmHighEUItemData = null;
                    ItemData _proxyAlarmLowEUItemData = null;
                    ItemData _proxyValueTriggHighItemData = null;
                    ItemData _proxyValueTriggLowItemData = null;
                    ItemData _proxyValueEnableHighItemData = null;
                    ItemData _proxyValueEnableLowItemData = null;
                    ItemData _lastReadItemData = null;
                    string typ = string.Empty;

                    PmacLogManager.LogWriter.LogInfo("Processing ID: " + siteIDstr + " channel: " + channelStr);
                    // Reset before the switch. An unlisted device type or a null channel table
                    // entry leaves all of them null, so the channel adds nothing to Items.
                    _proxyValueItemData = null;
                    _proxyAlarmHighItemData = null;
                    _proxyAlarmLowItemData = null;
                    _proxyAlarmStateHighItemData = null;
                    _proxyAlarmStateLowItemData = null;
                    _proxyEnableHighItemData = null;
                    _proxyEnableLowItemData = null;
                    _timestampItemData = null;
                    _proxyValueEUItemData = null;
                    _proxyAlarmHighEUItemData = null;
                    _proxyAlarmLowEUItemData = null;
                    _proxyValueTriggHighItemData = null;
                    _proxyValueTriggLowItemData = null;
                    _proxyValueEnableHighItemData = null;
                    _proxyValueEnableLowItemData = null;
                    _lastReadItemData = null;

                    // Each branch reads the channel's label, thresholds, alarm states and enables
                    // from that device's LGR tables and builds fourteen items. The timestamp and
                    // last-read items are added after the switch.
                    switch (lgr.DeviceType)
                    {
                        case Device.BGS:
                            {
                                // Channel numbers start at 1 and the tables at 0, so channel 3
                                // reads AnalogInput[2].
                                BGS_AnalogInputTable ch = ((BGS_LGR)lgr).AnalogInput[int.Parse(channelStr) - 1];
                                if (ch == null)
                                {
                                    PmacLogManager.LogWriter.LogInfo("No alarm data for site " + siteIDStrPad + ", channel " + channelStrPad2);
                                    break;
                                }
                                // Tells the BGS branch apart from the others in the log.
                                PmacLogManager.LogWriter.LogInfo("Newlog 4 based");

                                // Trims leading and trailing spaces and removes every dot; for
                                // example " Entrada 1. " becomes "Entrada 1". The label is then
                                // matched by case-sensitive substring, and the first match picks
                                // the name prefix PE, PS or PF; no match gives P.
                                file_Desc = ch.Measurand.Trim(' ').Replace(".", string.Empty);

                                //normal rule below, input (inlet) is channel 1, output (outlet) channel 2, exception is a filter is put on in-line
                                if (-1 < file_Desc.IndexOf("Entrad"))
                                {
                                    // Handles for one channel are numbered by function: 1 value, 2
                                    // and 3 high and low thresholds, 4 and 5 alarm states, 6 and 7
                                    // enables, 8 timestamp. 9 to 15 repeat 1 to 7 under dotted
                                    // names, and 16 is the last read time.
                                    PmacLogManager.LogWriter.LogInfo("Inlet-CH1: Handle:" + IDToHandle.GetHandle(siteID, channel, 1));

                                    _proxyValueItemData = new ItemData()
                                    {
                                        name = siteIDStrPad + ".PE" + channelStrPad3 + " (" + file_Desc + ")",
                                        handle = IDToHandle.GetHandle(siteID, channel, 1),
                                        itemDefs = _sharedDefs_GoodReadR_FLT,
                                        Value = rawValue
                                    };
                                }
                                else if (-1 < file_Desc.IndexOf("Saida"))
                                {
                                    PmacLogManager.LogWriter.LogInfo("Outlet-CH2: Handle:" + IDToHandle.GetHandle(siteID, channel, 1));

                                    _proxyValueItemData = new ItemData()
                                    {
                                        name = siteIDStrPad + ".PS" + channelStrPad3 + " (" + file_Desc + ")",
                                        handle = IDToHandle.GetHandle(siteID, channel, 1),
                                        itemDefs = _sharedDefs_GoodReadR_FLT,
                                        Value = rawValue
                                    };
                                }
                                else if (-1 < file_Desc.IndexOf("Filtro"))
                                {
                                    PmacLogManager.LogWriter.LogInfo("Filter-CH3: Handle:" + IDToHandle.GetHandle(siteID, channel, 1));

                                    _proxyValueItemData = new ItemData()
                                    {
                                        name = siteIDStrPad + ".PF" + channelStrPad3 + " (" + file_Desc + ")",
                                        handle = IDToHandle.GetHandle(siteID, channel, 1),
                                        itemDefs = _sharedDefs_GoodReadR_FLT,
                                        Value = rawValue
                                    };
                                }
                                else
                                {
                                    PmacLogManager.LogWriter.LogInfo("SomethingElse: Handle:" + IDToHandle.GetHandle(siteID, channel, 1));

                                    _proxyValueItemData = new ItemData()
                                    {
                                        name = siteIDStrPad + ".P" + channelStrPad3 + " (" + file_Desc + ")",
                                        handle = IDToHandle.GetHandle(siteID, channel, 1),
                                        itemDefs = _sharedDefs_GoodReadR_FLT,
                                        Value = rawValue
                                    };
                                }

                                // ParPAH and ParPAL carry the thresholds from the BGS table. The
                                // same values appear again under handles 10 and 11.
                                _proxyAlarmHighItemData = new ItemData()
                                {
                                    name = siteIDStrPad + ".ParPAH" + channelStrPad3 + " (" + file_Desc + ")",
                                    handle = IDToHandle.GetHandle(siteID, channel, 2),
                                    itemDefs = _sharedDefs_GoodReadWriteR_FLT,
                                    Value = ch.AlarmLevelHigh
                                };

                                _proxyAlarmLowItemData = new ItemData()
                                {
                                    name = siteIDStrPad + ".ParPAL" + channelStrPad3 + " (" + file_Desc + ")",
                                    handle = IDToHandle.GetHandle(siteID, channel, 3),
                                    itemDefs = _sharedDefs_GoodReadWriteR_FLT,
                                    Value = ch.AlarmLevelLow
                                };

                                // AlarmPAH and AlarmPAL show the current alarm state flags from
                                // the channel's status.
                                _proxyAlarmStateHighItemData = new ItemData()
                                {
                                    name = siteIDStrPad + ".AlarmPAH" + channelStrPad3 + " (" + file_Desc + ")",
                                    handle = IDToHandle.GetHandle(siteID, channel, 4),
                                    itemDefs = _sharedDefs_GoodReadB,
                                    Value = ch.AlarmStatus.AlarmHigh
                                };

                                _proxyAlarmStateLowItemData = new ItemData()
                                {
                                    name = siteIDStrPad + ".AlarmPAL" + channelStrPad3 + " (" + file_Desc + ")",
                                    handle = IDToHandle.GetHandle(siteID, channel, 5),
                                    itemDefs = _sharedDefs_GoodReadB,
                                    Value = ch.AlarmStatus.AlarmLow
                                };

                                // An alarm counts as enabled only when both its mask flag and its
                                // dialout flag are set. WriteItems sets both flags together, so
                                // writing true makes this read true.
                                _proxyEnableHighItemData = new ItemData()
                                {
                                    name = siteIDStrPad + ".EnPAH" + channelStrPad3 + " (" + file_Desc + ")",
                                    handle = IDToHandle.GetHandle(siteID, channel, 6),
                                    itemDefs = _sharedDefs_GoodReadWriteB,
                                    Value = ch.AlarmMask.AlarmHigh && ch.AlarmDialout.AlarmHigh
                                };

                                _proxyEnableLowItemData = new ItemData()
                                {
                                    name = siteIDStrPad + ".EnPAL" + channelStrPad3 + " (" + file_Desc + ")",
                                    handle = IDToHandle.GetHandle(siteID, channel, 7),
                                    itemDefs = _sharedDefs_GoodReadWriteB,
                                    Value = ch.AlarmMask.AlarmLow && ch.AlarmDialout.AlarmLow
                                };

                                // From here on, names use the two-digit channel and a dotted
                                // hierarchy, for example "0017.03 (label).CurrentValue". Handles 9
                                // to 15 mirror 1 to 7.
                                _proxyValueEUItemData = new ItemData()
                                {
                                    name = siteIDStrPad + "." + channelStrPad2 + " (" + file_Desc + ").CurrentValue",
                                    handle = IDToHandle.GetHandle(siteID, channel, 9),
                                    itemDefs = _sharedDefs_GoodReadR_FLT,
                                    Value = rawValue
                                };

                                _proxyAlarmHighEUItemData = new ItemData()
                                {
                                    name = siteIDStrPad + "." + channelStrPad2 + " (" + file_Desc + ").HighAlarm.Threshold",
                                    handle = IDToHandle.GetHandle(siteID, channel, 10),
                                    itemDefs = _sharedDefs_GoodReadWriteR_FLT,
                                    Value = ch.AlarmLevelHigh
                                };

                                _proxyAlarmLowEUItemData = new ItemData()
                                {
                                    name = siteIDStrPad + "." + channelStrPad2 + " (" + file_Desc + ").LowAlarm.Threshold",
                                    handle = IDToHandle.GetHandle(siteID, channel, 11),
                                    itemDefs = _sharedDefs_GoodReadWriteR_FLT,
                                    Value = ch.AlarmLevelLow
                                };

                                _proxyValueTriggHighItemData = new ItemData()
                                {
                                    name = siteIDStrPad + "." + channelStrPad2 + " (" + file_Desc + ").HighAlarm.Triggered",
                                    handle = IDToHandle.GetHandle(siteID, channel, 12),
                                    itemDefs = _sharedDefs_GoodReadB,
                                    Value = ch.AlarmStatus.AlarmHigh
                                };

                                _proxyValueTriggLowItemData = new ItemData()
                                {
                                    name = siteIDStrPad + "." + channelStrPad2 + " (" + file_Desc + ").LowAlarm.Triggered",
                                    handle = IDToHandle.GetHandle(siteID, channel, 13),
                                    itemDefs = _sharedDefs_GoodReadB,
                                    Value = ch.AlarmStatus.AlarmLow
                                };

                                _proxyValueEnableHighItemData = new ItemData()
                                {
                                    name = siteIDStrPad + "." + channelStrPad2 + " (" + file_Desc + ").HighAlarm.Enable",
                                    handle = IDToHandle.GetHandle(siteID, channel, 14),
                                    itemDefs = _sharedDefs_GoodReadWriteB,
                                    Value = ch.AlarmMask.AlarmHigh && ch.AlarmDialout.AlarmHigh
                                };

                                _proxyValueEnableLowItemData = new ItemData()
                                {
                                    name = siteIDStrPad + "." + channelStrPad2 + " (" + file_Desc + ").LowAlarm.Enable",
                                    handle = IDToHandle.GetHandle(siteID, channel, 15),
                                    itemDefs = _sharedDefs_GoodReadWriteB,
                                    Value = ch.AlarmMask.AlarmLow && ch.AlarmDialout.AlarmLow
                                };
                                break;
                            }
                        // A Cello6 LGR is also read through its GPS_LGR view for the channel list.
                        // Its thresholds come from the Cello6 alarm table, converted below.
                        case Device.Cello6:
                        case Device.Cello6LT:
                            {
                                C6_LGR c6lgr = (C6_LGR)lgr;
                                GPS_Channel ch = ((GPS_LGR)c6lgr).Channels[int.Parse(channelStr) - 1];
                                // A missing channel or a missing alarm table ends the branch with
                                // no items.
                                if (ch == null || c6lgr.Alarms == null)
                                {
                                    PmacLogManager.LogWriter.LogInfo("No alarm data for site " + siteIDStrPad + ", channel " + channelStrPad2);
                                    break;
                                }

                                // Converts each alarm channel's threshold counts to engineering
                                // units: count × volume per pulse × (60 / log rate). For example,
                                // volume 0.5 and log rate 15 give a factor of 0.5 × 4 = 2, so a
                                // count of 10 reads as 20. WriteItems applies the inverse.
                                var alarmChannels = c6lgr.Alarms.Channels.Select(ach =>
                                {
                                    double ccvol = 0.0;
                                    int logRate = 0;

                                    if(c6lgr.Installation != null)
                                    {
                                        logRate = c6lgr.Installation.LogRate;

                                        // An installation channel matches when its zero-based
                                        // ChannelIndex plus one equals the alarm channel's Index.
                                        // If there is no installation or no match, the volume
                                        // stays 0 and logRate keeps its last assignment.
                                        var ccs = c6lgr.Installation.Channels.Where(ich => ich.ChannelIndex + 1 == ach.Index);

                                        if (ccs.Count() > 0)
                                            ccvol = ccs.First().VolumePerPulse;
                                    }

                                    return new C6AlarmChannel()
                                    {
                                        HighThreshold = ach.HighThreshold * (ccvol * (60.0 / logRate)),
                                        LowThreshold = ach.LowThreshold * (ccvol * (60.0 / logRate))
                                    };
                                }).ToArray();

                                // Tells the Cello6 branch apart in the log.
                                PmacLogManager.LogWriter.LogInfo("Cello 6 based");

                                // Cello6 takes the label from the channel's Name rather than a BGS
                                // measurand, and cleans it the same way.
                                file_Desc = ch.Name.Trim(' ').Replace(".", string.Empty);

                                //normal rule below, input (inlet) is channel 1, output (outlet) channel 2, exception is a filter is put on in-line
                                if (-1 < file_Desc.IndexOf("Entrad"))
                                {
                                    PmacLogManager.LogWriter.LogInfo("Inlet-CH1: Handle:" + IDToHandle.GetHandle(siteID, channel, 1));

                                    _proxyValueItemData = new ItemData()
                                    {
                                        name = siteIDStrPad + ".PE" + channelStrPad3 + " (" + file_Desc + ")",
                                        handle = IDToHandle.GetHandle(siteID, channel, 1),
                                        itemDefs = _sharedDefs_GoodReadR_FLT,
                                        Value = rawValue
                                    };
                                }
                                else if (-1 < file_Desc.IndexOf("Saida"))
                                {
                                    PmacLogManager.LogWriter.LogInfo("Outlet-CH2: Handle:" + IDToHandle.GetHandle(siteID, channel, 1));

                                    _proxyValueItemData = new ItemData()
                                    {
                                        name = siteIDStrPad + ".PS" + channelStrPad3 + " (" + file_Desc + ")",
                                        handle = IDToHandle.GetHandle(siteID, channel, 1),
                                        itemDefs = _sharedDefs_GoodReadR_FLT,
                                        Value = rawValue
                                    };
                                }
                                else if (-1 < file_Desc.IndexOf("Filtro"))
                                {
                                    PmacLogManager.LogWriter.LogInfo("Filter-CH3: Handle:" + IDToHandle.GetHandle(siteID, channel, 1));

                                    _proxyValueItemData = new ItemData()
                                    {
                                        name = siteIDStrPad + ".PF" + channelStrPad3 + " (" + file_Desc + ")",
                                        handle = IDToHandle.GetHandle(siteID, channel, 1),
                                        itemDefs = _sharedDefs_GoodReadR_FLT,
                                        Value = rawValue
                                    };
                                }
                                else
                                {
                                    PmacLogManager.LogWriter.LogInfo("SomethingElse: Handle:" + IDToHandle.GetHandle(siteID, channel, 1));

                                    _proxyValueItemData = new ItemData()
                                    {
                                        name = siteIDStrPad + ".P" + channelStrPad3 + " (" + file_Desc + ")",
                                        handle = IDToHandle.GetHandle(siteID, channel, 1),
                                        itemDefs = _sharedDefs_GoodReadR_FLT,
                                        Value = rawValue
                                    };
                                }

                                // alarmChannels is indexed by channel - 1. This assumes the alarm
                                // table lists channels in channel order, starting at 1.
                                _proxyAlarmHighItemData = new ItemData()
                                {
                                    name = siteIDStrPad + ".ParPAH" + channelStrPad3 + " (" + file_Desc + ")",
                                    handle = IDToHandle.GetHandle(siteID, channel, 2),
                                    itemDefs = _sharedDefs_GoodReadWriteR_FLT,
                                    Value = alarmChannels[channel - 1].HighThreshold
                                };

                                _proxyAlarmLowItemData = new ItemData()
                                {
                                    name = siteIDStrPad + ".ParPAL" + channelStrPad3 + " (" + file_Desc + ")",
                                    handle = IDToHandle.GetHandle(siteID, channel, 3),
                                    itemDefs = _sharedDefs_GoodReadWriteR_FLT,
                                    Value = alarmChannels[channel - 1].LowThreshold
                                };

                                // Alarm states and enables are read through the channel's
                                // GPS_RawChannel view, the same as in the GPS branch.
                                _proxyAlarmStateHighItemData = new ItemData()
                                {
                                    name = siteIDStrPad + ".AlarmPAH" + channelStrPad3 + " (" + file_Desc + ")",
                                    handle = IDToHandle.GetHandle(siteID, channel, 4),
                                    itemDefs = _sharedDefs_GoodReadB,
                                    Value = ((GPS_RawChannel)ch).InputCurrentlyHigh
                                };

                                _proxyAlarmStateLowItemData = new ItemData()
                                {
                                    name = siteIDStrPad + ".AlarmPAL" + channelStrPad3 + " (" + file_Desc + ")",
                                    handle = IDToHandle.GetHandle(siteID, channel, 5),
                                    itemDefs = _sharedDefs_GoodReadB,
                                    Value = ((GPS_RawChannel)ch).InputCurrentlyLow
                                };

                                _proxyEnableHighItemData = new ItemData()
                                {
                                    name = siteIDStrPad + ".EnPAH" + channelStrPad3 + " (" + file_Desc + ")",
                                    handle = IDToHandle.GetHandle(siteID, channel, 6),
                                    itemDefs = _sharedDefs_GoodReadWriteB,
                                    Value = ((GPS_RawChannel)ch).HighAlarmEnabled
                                };

                                _proxyEnableLowItemData = new ItemData()
                                {
                                    name = siteIDStrPad + ".EnPAL" + channelStrPad3 + " (" + file_Desc + ")",
                                    handle = IDToHandle.GetHandle(siteID, channel, 7),
                                    itemDefs = _sharedDefs_GoodReadWriteB,
                                    Value = ((GPS_RawChannel)ch).LowAlarmEnabled
                                };

                                // The Cello6 threshold items under handles 10 and 11 reuse the
                                // converted values from alarmChannels, as handles 2 and 3 do.
                                _proxyValueEUItemData = new ItemData()
                                {
                                    name = siteIDStrPad + "." + channelStrPad2 + " (" + file_Desc + ").CurrentValue",
                                    handle = IDToHandle.GetHandle(siteID, channel, 9),
                                    itemDefs = _sharedDefs_GoodReadR_FLT,
                                    Value = rawValue
                                };

                                _proxyAlarmHighEUItemData = new ItemData()
                                {
                                    name = siteIDStrPad + "." + channelStrPad2 + " (" + file_Desc + ").HighAlarm.Threshold",
                                    handle = IDToHandle.GetHandle(siteID, channel, 10),
                                    itemDefs = _sharedDefs_GoodReadWriteR_FLT,
                                    Value = alarmChannels[channel - 1].HighThreshold
                                };

                                _proxyAlarmLowEUItemData = new ItemData()
                                {
                                    name = siteIDStrPad + "." + channelStrPad2 + " (" + file_Desc + ").LowAlarm.Threshold",
                                    handle = IDToHandle.GetHandle(siteID, channel, 11),
                                    itemDefs = _sharedDefs_GoodReadWriteR_FLT,
                                    Value = alarmChannels[channel - 1].LowThreshold
                                };

                                _proxyValueTriggHighItemData = new ItemData()
                                {
                                    name = siteIDStrPad + "." + channelStrPad2 + " (" + file_Desc + ").HighAlarm.Triggered",
                                    handle = IDToHandle.GetHandle(siteID, channel, 12),
                                    itemDefs = _sharedDefs_GoodReadB,
                                    Value = ((GPS_RawChannel)ch).InputCurrentlyHigh
                                };

                                _proxyValueTriggLowItemData = new ItemData()
                                {
                                    name = siteIDStrPad + "." + channelStrPad2 + " (" + file_Desc + ").LowAlarm.Triggered",
                                    handle = IDToHandle.GetHandle(siteID, channel, 13),
                                    itemDefs = _sharedDefs_GoodReadB,
                                    Value = ((GPS_RawChannel)ch).InputCurrentlyLow
                                };

                                _proxyValueEnableHighItemData = new ItemData()
                                {
                                    name = siteIDStrPad + "." + channelStrPad2 + " (" + file_Desc + ").HighAlarm.Enable",
                                    handle = IDToHandle.GetHandle(siteID, channel, 14),
                                    itemDefs = _sharedDefs_GoodReadWriteB,
                                    Value = ((GPS_RawChannel)ch).HighAlarmEnabled
                                };

                                _proxyValueEnableLowItemData = new ItemData()
                                {
                                    name = siteIDStrPad + "." + channelStrPad2 + " (" + file_Desc + ").LowAlarm.Enable",
                                    handle = IDToHandle.GetHandle(siteID, channel, 15),
                                    itemDefs = _sharedDefs_GoodReadWriteB,
                                    Value = ((GPS_RawChannel)ch).LowAlarmEnabled
                                };

                                break;
                            }
                        // GPS-family loggers: thresholds are read directly in engineering units
                        // from the channel's own properties.
                        case Device.GPS_LT: //GPS-LT suport
                        case Device.GPS_AV_N2: //Newlog 2.Detect
                        case Device.GPSR_AV_N3: //Newlog 3
                        case Device.GPSR_AV_N4:
                            {
                                // Same 1-based channel to 0-based table index as the other
                                // branches.
                                GPS_Channel ch = ((GPS_LGR)lgr).Channels[int.Parse(channelStr) - 1];
                                if ( ch == null)
                                {
                                    PmacLogManager.LogWriter.LogInfo("No alarm data for site " + siteIDStrPad + ", channel " + channelStrPad2);
                                    break;
                                }
                                PmacLogManager.LogWriter.LogInfo("Newlog 3 based");

                                // Label cleaned as in the other branches. In this branch an
                                // unmatched label falls through to the CUR prefix below instead of
                                // a final else.
                                file_Desc = ch.Name.Trim(' ').Replace(".", string.Empty);

                                //normal rule below, input (inlet) is channel 1, output (outlet) channel 2, exception is a filter is put on in-line
                                if (-1 < file_Desc.IndexOf("Entrad"))
                                {
                                    PmacLogManager.LogWriter.LogInfo("Inlet-CH1: Handle:" +  IDToHandle.GetHandle(siteID, channel, 1));

                                    _proxyValueItemData = new ItemData()
                                    {
                                        name = siteIDStrPad + ".PE" + channelStrPad3 + " (" + file_Desc + ")",
                                        handle = IDToHandle.GetHandle(siteID, channel, 1),
                                        itemDefs = _sharedDefs_GoodReadR_FLT,
                                        Value = rawValue
                                    };
                                }
                                else if (-1 < file_Desc.IndexOf("Saida"))
                                {
                                    PmacLogManager.LogWriter.LogInfo("Outlet-CH2: Handle:" + IDToHandle.GetHandle(siteID, channel, 1));
                                    
                                    _proxyValueItemData = new ItemData()
                                    {
                                        name = siteIDStrPad + ".PS" + channelStrPad3 + " (" + file_Desc + ")",
                                        handle = IDToHandle.GetHandle(siteID, channel, 1),
                                        itemDefs = _sharedDefs_GoodReadR_FLT,
                                        Value = rawValue
                                    };
                                }
                                else if (-1 < file_Desc.IndexOf("Filtro"))
                                {
                                    PmacLogManager.LogWriter.LogInfo("Filter-CH3: Handle:" + IDToHandle.GetHandle(siteID, channel, 1));
                                    
                                    _proxyValueItemData = new ItemData()
                                    {
                                        name = siteIDStrPad + ".PF" + channelStrPad3 + " (" + file_Desc + ")",
                                        handle = IDToHandle.GetHandle(siteID, channel, 1),
                                        itemDefs = _sharedDefs_GoodReadR_FLT,
                                        Value = rawValue
                                    };
                                }

                                // Logs the thresholds, and the input/output offsets and ranges
                                // they depend on, to help diagnose threshold conversion.
                                PmacLogManager.LogWriter.LogInfo("High Alarm: " + ch.HighThresholdEngineering + " Low Alarm: " + ch.LowThresholdEngineering);
                                PmacLogManager.LogWriter.LogInfo("Input Offset: " + ch.InputOffset + " Input Range: " + ch.InputRange + " Output Offset: " + ch.OutputOffset + " Output Range: " + ch.OutputRange);

                                // If no label matched, the value item gets the CUR prefix and typ
                                // stays empty. The alarm items are then named like ".ParAH003"
                                // instead of ".ParPAH003".
                                if (_proxyValueItemData == null)
                                {
                                    PmacLogManager.LogWriter.LogInfo("SomethingElse: Handle:" + IDToHandle.GetHandle(siteID, channel, 1));

                                    _proxyValueItemData = new ItemData()
                                    {
                                        name = siteIDStrPad + ".CUR" + channelStrPad3 + " (" + file_Desc + ")",
                                        handle = IDToHandle.GetHandle(siteID, channel, 1),
                                        itemDefs = _sharedDefs_GoodReadR_FLT,
                                        Value = rawValue
                                    };
                                    typ = "";
                                }
                                else
                                {
                                    typ = "P";
                                }

                                // typ is inserted between the role and AH/AL in the names for
                                // handles 2 to 7.
                                _proxyAlarmHighItemData = new ItemData()
                                {
                                    name = siteIDStrPad + ".Par" + typ + "AH" + channelStrPad3 + " (" + file_Desc + ")",
                                    handle = IDToHandle.GetHandle(siteID, channel, 2),
                                    itemDefs = _sharedDefs_GoodReadWriteR_FLT,
                                    Value = ch.HighThresholdEngineering
                                };

                                _proxyAlarmLowItemData = new ItemData()
                                {
                                    name = siteIDStrPad + ".Par" + typ + "AL" + channelStrPad3 + " (" + file_Desc + ")",
                                    handle = IDToHandle.GetHandle(siteID, channel, 3),
                                    itemDefs = _sharedDefs_GoodReadWriteR_FLT,
                                    Value = ch.LowThresholdEngineering
                                };

                                // State and enable flags come from the GPS_RawChannel view, the
                                // same as the Cello6 branch.
                                _proxyAlarmStateHighItemData = new ItemData()
                                {
                                    name = siteIDStrPad + ".Alarm" + typ + "AH" + channelStrPad3 + " (" + file_Desc + ")",
                                    handle = IDToHandle.GetHandle(siteID, channel, 4),
                                    itemDefs = _sharedDefs_GoodReadB,
                                    Value = ((GPS_RawChannel)ch).InputCurrentlyHigh
                                };

                                _proxyAlarmStateLowItemData = new ItemData()
                                {
                                    name = siteIDStrPad + ".Alarm" + typ + "AL" + channelStrPad3 + " (" + file_Desc + ")",
                                    handle = IDToHandle.GetHandle(siteID, channel, 5),
                                    itemDefs = _sharedDefs_GoodReadB,
                                    Value = ((GPS_RawChannel)ch).InputCurrentlyLow
                                };

                                _proxyEnableHighItemData = new ItemData()
                                {
                                    name = siteIDStrPad + ".En" + typ + "AH" + channelStrPad3 + " (" + file_Desc + ")",
                                    handle = IDToHandle.GetHandle(siteID, channel, 6),
                                    itemDefs = _sharedDefs_GoodReadWriteB,
                                    Value = ((GPS_RawChannel)ch).HighAlarmEnabled
                                };

                                _proxyEnableLowItemData = new ItemData()
                                {
                                    name = siteIDStrPad + ".En" + typ + "AL" + channelStrPad3 + " (" + file_Desc + ")",
                                    handle = IDToHandle.GetHandle(siteID, channel, 7),
                                    itemDefs = _sharedDefs_GoodReadWriteB,
                                    Value = ((GPS_RawChannel)ch).LowAlarmEnabled
                                };

                                _proxyValueEUItemData = new ItemData()
                                {
                                    name = siteIDStrPad + "." + channelStrPad2 + " (" + file_Desc + ").CurrentValue",
                                    handle = IDToHandle.GetHandle(siteID, channel, 9),
                                    itemDefs = _sharedDefs_GoodReadR_FLT,
                                    Value = rawValue
                                };

                                _proxyAlarmHighEUItemData = new ItemData()
                                {
                                    name = siteIDStrPad + "." + channelStrPad2 + " (" + file_Desc + ").HighAlarm.Threshold",
                                    handle = IDToHandle.GetHandle(siteID, channel, 10),
                                    itemDefs = _sharedDefs_GoodReadWriteR_FLT,
                                    Value = ch.HighThresholdEngineering
                                };

                                _proxyAlarmLowEUItemData = new ItemData()
                                {
                                    name = siteIDStrPad + "." + channelStrPad2 + " (" + file_Desc + ").LowAlarm.Threshold",
                                    handle = IDToHandle.GetHandle(siteID, channel, 11),
                                    itemDefs = _sharedDefs_GoodReadWriteR_FLT,
                                    Value = ch.LowThresholdEngineering
                                };

                                _proxyValueTriggHighItemData = new ItemData()
                                {
                                    name = siteIDStrPad + "." + channelStrPad2 + " (" + file_Desc + ").HighAlarm.Triggered",
                                    handle = IDToHandle.GetHandle(siteID, channel, 12),
                                    itemDefs = _sharedDefs_GoodReadB,
                                    Value = ((GPS_RawChannel)ch).InputCurrentlyHigh
                                };

                                _proxyValueTriggLowItemData = new ItemData()
                                {
                                    name = siteIDStrPad + "." + channelStrPad2 + " (" + file_Desc + ").LowAlarm.Triggered",
                                    handle = IDToHandle.GetHandle(siteID, channel, 13),
                                    itemDefs = _sharedDefs_GoodReadB,
                                    Value = ((GPS_RawChannel)ch).InputCurrentlyLow
                                };

                                _proxyValueEnableHighItemData = new ItemData()
                                {
                                    name = siteIDStrPad + "." + channelStrPad2 + " (" + file_Desc + ").HighAlarm.Enable",
                                    handle = IDToHandle.GetHandle(siteID, channel, 14),
                                    itemDefs = _sharedDefs_GoodReadWriteB,
                                    Value = ((GPS_RawChannel)ch).HighAlarmEnabled
                                };

                                _proxyValueEnableLowItemData = new ItemData()
                                {
                                    name = siteIDStrPad + "." + channelStrPad2 + " (" + file_Desc + ").LowAlarm.Enable",
                                    handle = IDToHandle.GetHandle(siteID, channel, 15),
                                    itemDefs = _sharedDefs_GoodReadWriteB,
                                    Value = ((GPS_RawChannel)ch).LowAlarmEnabled
                                };

                                break;
                            }
                    }

                    // The timestamp items are built only when a value item exists, that is, when a
                    // switch branch ran to the end. Both carry the same formatted text.
                    if (_proxyValueItemData != null)
                    {
                        string tmstmpstr = String.Empty;

                        // With "Unix", the text is whole seconds since 1970-01-01, rounded; for
                        // example 1970-01-02 00:00:30 gives "86430". Any other setting is used as
                        // a DateTime format string, and an invalid pattern throws FormatException.
                        if (timestampFormat.Equals("Unix"))
                        {
                            tmstmpstr = Math.Round(lastReadDate.Subtract(new DateTime(1970, 1, 1)).TotalSeconds).ToString();
                        }
                        else
                        {
                            tmstmpstr = lastReadDate.ToString(timestampFormat);
                        }

                        // Handle 8 is the short-named timestamp; handle 16 below is its dotted
                        // LastReadTime twin.
                        _timestampItemData = new ItemData()
                        {
                            name = siteIDStrPad + ".TIMESTAMP" + channelStrPad3 + " (" + file_Desc + ")",
                            handle = IDToHandle.GetHandle(siteID, channel, 8),
                            itemDefs = _sharedDefs_GoodReadTime,
                            Value = tmstmpstr
                        };

                        _lastReadItemData = new ItemData()
                        {
                            name = siteIDStrPad + "." + channelStrPad2 + " (" + file_Desc + ").LastReadTime",
                            handle = IDToHandle.GetHandle(siteID, channel, 16),
                            itemDefs = _sharedDefs_GoodReadTime,
                            Value = tmstmpstr
                        };
                    }

                    // Stores the non-null items in function-number order. When a branch ran to the
                    // end, all sixteen are present and fill exactly one block.
                    if (_proxyValueItemData != null)
                    {
                        this.Items[itemCount++] = _proxyValueItemData;
                    }
                    if (_proxyAlarmHighItemData != null)
                    {
                        this.Items[itemCount++] = _proxyAlarmHighItemData;
                    }
                    if (_proxyAlarmLowItemData != null)
                    {
                        this.Items[itemCount++] = _proxyAlarmLowItemData;
                    }
                    if (_proxyAlarmStateHighItemData != null)
                    {
                        this.Items[itemCount++] = _proxyAlarmStateHighItemData;
                    }
                    if (_proxyAlarmStateLowItemData != null)
                    {
                        this.Items[itemCount++] = _proxyAlarmStateLowItemData;
                    }
                    if (_proxyEnableHighItemData != null)
                    {
                        this.Items[itemCount++] = _proxyEnableHighItemData;
                    }
                    if (_proxyEnableLowItemData != null)
                    {
                        this.Items[itemCount++] = _proxyEnableLowItemData;
                    }
                    if (_timestampItemData != null)
                    {
                        this.Items[itemCount++] = _timestampItemData;
                    }
                    if (_proxyValueEUItemData != null)
                    {
                        this.Items[itemCount++] = _proxyValueEUItemData;
                    }
                    if (_proxyAlarmHighEUItemData != null)
                    {
                        this.Items[itemCount++] = _proxyAlarmHighEUItemData;
                    }
                    if (_proxyAlarmLowEUItemData != null)
                    {
                        this.Items[itemCount++] = _proxyAlarmLowEUItemData;
                    }
                    if (_proxyValueTriggHighItemData != null)
                    {
                        this.Items[itemCount++] = _proxyValueTriggHighItemData;
                    }
                    if (_proxyValueTriggLowItemData != null)
                    {
                        this.Items[itemCount++] = _proxyValueTriggLowItemData;
                    }
                    if (_proxyValueEnableHighItemData != null)
                    {
                        this.Items[itemCount++] = _proxyValueEnableHighItemData;
                    }
                    if (_proxyValueEnableLowItemData != null)
                    {
                        this.Items[itemCount++] = _proxyValueEnableLowItemData;
                    }
                    if (_lastReadItemData != null)
                    {
                        this.Items[itemCount++] = _lastReadItemData;
                    }

                    // Closes the read-only LGR opened for this channel. The DAT reader has no
                    // close call and is only dereferenced.
                    lgr.Close();
                    datFileReader = null;

                    // Logged only when the channel reached the end of the loop body, even if the
                    // switch added no items.
                    PmacLogManager.LogWriter.LogInfo("Channel data added successfully for site " + siteIDStrPad + ", channel " + channelStrPad2);
                }
			}
		}

        /// <summary>
        /// Cello6 thresholds converted to engineering units, indexed by channel - 1 in Load.
        /// </summary>
        class C6AlarmChannel
        {
            public double HighThreshold { get; set; }
            public double LowThreshold { get; set; }
        }

        /// <summary>
        /// Registers each non-null item with the server through cbAddItem. Load must run first,
        /// because this reads the table Load builds.
        /// </summary>
        internal void CreateServerItems(AddItem cbAddItem)
        {
            PmacLogManager.LogWriter.LogInfo("PmacEventSource.CreateServerItems cbAddItem " + cbAddItem);

            foreach (ItemData itemData in this.Items)
            {
                if (itemData != null)
                {
                    // -1 is passed to the server when the definition does not specify a scan rate.
                    int scanRate = -1;
                    if (itemData.itemDefs.scanRateSpecified)
                    {
                        scanRate = itemData.itemDefs.scanRate;
                    }

                    // A null value is replaced by a typed default, so the server gets a value of
                    // the declared type. A scalar gets CreateObject's zero, an array type gets a
                    // one-element array holding that zero (double[] becomes { 0.0 }), and an item
                    // with no data type gets an empty string.
                    if (itemData.Value == null)
                    {
                        if (itemData.itemDefs.dataTypeSpecified)
                        {
                            System.Type nativeType = drvtypes.Type.GetSystemType(itemData.itemDefs.dataType);

                            if (nativeType.IsArray)
                            {
                                System.Type elementType = nativeType.GetElementType();
                                object value = CreateObject(elementType);

                                ArrayList elements = new ArrayList();
                                elements.Add(value);

                                itemData.Value = elements.ToArray(elementType);
                            }
                            else
                            {
                                itemData.Value = CreateObject(nativeType);
                            }


                        }
                        else
                        {
                            itemData.Value = String.Empty;
                        }

                    }

                    PmacLogManager.LogWriter.LogInfo("PmacEventSource.CreateServerItems Handle:" + itemData.handle + " name: " + itemData.name + " value: " + itemData.Value);
                    // Quality is set to GOOD for every registered item, whatever it was before.
                    itemData.Quality = OPCQuality.GOOD;

                    int error = 0;
                    // During shutdown the callback is skipped and error stays 0, so nothing is
                    // recorded.
                    if (!AppPlugin.Shutdown)
                        error = cbAddItem(itemData.handle, itemData.name, (short)itemData.itemDefs.accRight, itemData.Value, (short)itemData.Quality, DateTime.UtcNow, scanRate);

                    if (error != 0)
                    {
                        // A nonzero callback result is kept on the item. A zero result leaves any
                        // earlier Error value unchanged.
                        itemData.Error = error;
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Write items to the logger files and record the change requests
        /// </summary>
        /// <param name="values">An array of values to write</param>
        /// <param name="errors">Contains errors from the writes</param>
        /// <returns>The status of the write</returns>
		internal int WriteItems(DeviceItemValue[] values, out int[] errors)
		{
            PmacLogManager.LogWriter.LogInfo( "PmacEventSource.WriteItems" );
            // Maps the text of channel followed by site ID to the request ID created in this call,
            // so all writes to one site/channel share a single request. For example, channel 2 at
            // site 17 gives the key "217".
            Dictionary<string, int> lookupArray = new Dictionary<string, int>();
            AppSettingsReader appSettingsReader = new AppSettingsReader();
            // LGR folder chosen the same way as in Load.
            string pmacType = appSettingsReader.GetValue("PmacType", typeof(String)).ToString();
            
            string pmacLGRFolder = "";
            if (pmacType != "Local")
            {
                pmacLGRFolder = appSettingsReader.GetValue("PmacLGRFolder", typeof(String)).ToString() + System.IO.Path.DirectorySeparatorChar;
            }
            else
            {
                pmacLGRFolder = IniHelper.IniReader.LgrDir;
            }

			// One slot per written value, with 0 meaning success. A value whose handle matches no
			// item keeps 0.
			errors = new int[ values.Length ];
            for (int j = 0; j < values.Length; j++)
			{
				errors[ j ] = 0;
			}

			for (int i = 0; i < values.Length; i++)
			{
                PmacLogManager.LogWriter.LogInfo("PmacEventSource.WriteItems (handle: " + values[i].Handle + ", value: " + values[i].Value + ")");
				// Linear search for the item with the written handle. Every break below ends this
				// search and moves on to the next value.
				foreach( ItemData item in Items )
				{
					if( item != null )
					{
						if( item.handle == values[ i ].Handle )
						{
                            PmacLogManager.LogWriter.LogInfo("PmacEventSource.WriteItems (found item)");

                            // Decodes the handle back into site, channel and function number.
                            // Functions 9 to 16 are dotted-name twins of 1 to 8, as laid out in
                            // Load.
                            IDMAP idmap = IDToHandle.GetDetails( item.handle );
							uint siteID = idmap.GetSiteID();

                            int functionID = idmap.GetFunction();                            

							int channel = idmap.getChannel();
                            string siteIDStrPad = siteID.ToString().PadLeft(4, '0');

                            double valueIN = 0;
                            bool enableIN = false;
                            int rawValue = -1;
                            PmacLogManager.LogWriter.LogInfo("PmacEventSource.WriteItems (ID:" + siteID + ", channel:" + channel + ", type:" + functionID + ")");
							// A threshold write must carry a boxed double. Unboxing any other type
							// throws InvalidCastException outside the try below, which ends the
							// call. Values above Int32.MaxValue get an error code instead.
							if( ( 2 == functionID ) || ( 3 == functionID ) || ( 10 == functionID ) || ( 11 == functionID ))//must be an alarm value
							{
                                PmacLogManager.LogWriter.LogInfo("PmacEventSource.WriteItems (threshold)");
                                valueIN = (double)values[i].Value;
                                if (valueIN > Int32.MaxValue)
                                {
                                    errors[i] = -2147024809; //"The parameter is incorrect"
                                    PmacLogManager.LogWriter.LogWarning("The value being assigned is too large.");
                                    break;
                                }
                            }
							else if( ( 6 == functionID ) || ( 7 == functionID ) || ( 14 == functionID ) || ( 15 == functionID ))
							{
                                // An enable write must carry a boxed bool.
                                PmacLogManager.LogWriter.LogInfo("PmacEventSource.WriteItems (alarm enable)");
                                enableIN = (bool)values[i].Value;
							}
                            // Functions that Load publishes as read-only are refused with an error
                            // code, and the LGR is never opened for them.
                            if( (1 == functionID) || (4 == functionID) || (5 == functionID) || (8 == functionID) || (9 == functionID) || (12 == functionID) || (13 == functionID) || (16 == functionID))
							{
								errors[ i ] = -2147024809; //"The parameter is incorrect"
                                PmacLogManager.LogWriter.LogWarning("This item is read-only and cannot be written to.");
								break;
							}
                            LGR lgr = null;

                            int nn;
                            for (nn = 0; nn < maxLgrOpenAttempts; nn++)
							{
								// Opened with true for changes. A null result is retried up to
								// maxLgrOpenAttempts times. After the last failure the whole call
								// returns that code at once: later values are not processed and
								// requests already made get no status update.
								lgr = PMAC_LGR.LGR.Open( pmacLGRFolder + siteIDStrPad + ".lgr" , true );
								if( lgr != null )
								{
									break;
								}
								if( nn == maxLgrOpenAttempts-1 )
								{
                                    PmacLogManager.LogWriter.LogInfo("Failed to attain write lock on LGR after 5 attempts for LGR " + siteIDStrPad);
									return -2147467259;
								}
								Thread.Sleep(1000);
							}

							// Any exception during the edit, including the range checks below, is
							// logged, the LGR is closed and the value gets an error code. No
							// request is recorded for that value.
							try
							{
                                PmacLogManager.LogWriter.LogInfo("PmacEventSource.WriteItems (LGR open)");
								switch( lgr.DeviceType )
								{
									case Device.GPS_LT:
								    case Device.GPS_AV_N2: //Newlog 2.Detect
									case Device.GPSR_AV_N3: //Newlog 3
									case Device.GPSR_AV_N4:
										{
                                            PmacLogManager.LogWriter.LogInfo("PmacEventSource.WriteItems (Cello 4 family)");
											// Same 1-based channel to 0-based table index as in
											// Load.
											GPS_Channel ch = ((GPS_LGR)lgr).Channels[channel - 1];
											if( 2 == functionID || 3 == functionID  || 10 == functionID || 11 == functionID)
											{
                                                PmacLogManager.LogWriter.LogInfo("PmacEventSource.WriteItems (threshold - again)");
												// For GPS channels the raw value must fit 0 to
												// 65535. It is also the number the request item
												// records for a threshold.
												rawValue = ch.GetRawValue( valueIN );
												if( rawValue < 0 || rawValue > 65535 )
												{
													throw new Exception( "Cannot write engineering value "+valueIN+" to GPS channel "+channel+" at site "+siteIDStrPad+". Value outside range" );
												}

												if( 2 == functionID || 10 == functionID)
												{
													ch.HighThresholdEngineering = valueIN;
												}
												else if( 3 == functionID || 11 == functionID)
												{
													ch.LowThresholdEngineering = valueIN;
												}
											}
											else
											{
                                                    PmacLogManager.LogWriter.LogInfo("PmacEventSource.WriteItems (enable - again)");
								
                                                    // An enable is recorded in the request as raw 1 or
                                                    // 0.
                                                    rawValue = (enableIN?1:0);
												if( 6 == functionID || 14 == functionID)
												{
													((GPS_RawChannel)ch).HighAlarmEnabled = enableIN;
												}
												else if( 7 == functionID || 15 == functionID)
												{
													((GPS_RawChannel)ch).LowAlarmEnabled = enableIN;
												}
											}
											break;
										}
									case Device.Cello6:
                                    case Device.Cello6LT:
										{
                                            PmacLogManager.LogWriter.LogInfo("PmacEventSource.WriteItems (Cello 6 family)");
											C6_LGR clgr6 = (C6_LGR)lgr;
											GPS_Channel chc6 = ((GPS_LGR)clgr6).Channels[channel - 1];
											if( 2 == functionID || 3 == functionID  || 10 == functionID || 11 == functionID)
											{
                                                PmacLogManager.LogWriter.LogInfo("PmacEventSource.WriteItems (threshold - again)");
												// Same raw range check as GPS. The Cello6 alarm
												// table is then updated in counts as well as in
												// engineering units.
												rawValue = chc6.GetRawValue( valueIN );
												if( rawValue < 0 || rawValue > 65535 )
												{
													throw new Exception( "Cannot write engineering value "+valueIN+" to C6 channel "+channel+" at site "+siteIDStrPad );
												}

												// Supplies the 60 / logRate factor used in the count
												// conversion below.
												int logRate = clgr6.Installation.LogRate;

												// The volume per pulse is taken from the
												// installation channel of the channel being
												// written (zero-based index). Single throws unless
												// exactly one such channel exists.
												double volumePerPulse = clgr6.Installation.Channels.Single( ch => ch.ChannelIndex == channel - 1 ).VolumePerPulse;
												// Inverse of Load's conversion: count = round((value
												// / volume per pulse) / (60 / log rate)). For
												// example, value 20 with volume 0.5 and log rate 15
												// gives (20 / 0.5) / 4 = 10.
												if( 2 == functionID || 10 == functionID )
												{
													// We need to convert the EU threshold -> rate -> count
													ushort count = (ushort)Math.Round( ( valueIN / volumePerPulse ) / ( 60.0 / logRate ));

													chc6.HighThresholdEngineering = valueIN;
													clgr6.Alarms.Channels[channel-1].HighThreshold = count;
												}
												else if( 3 == functionID || 11 == functionID)
												{
													// We need to convert the EU threshold -> rate -> count
													ushort count = (ushort)Math.Round( ( valueIN / volumePerPulse ) / ( 60.0 / logRate ));

													chc6.LowThresholdEngineering = valueIN;
													clgr6.Alarms.Channels[channel-1].LowThreshold = count;
												}
												// Commits the alarm table itself before lgr.Save
												// writes the rest of the LGR.
												clgr6.Alarms.Commit();
											}
											else
											{
                                                    PmacLogManager.LogWriter.LogInfo("PmacEventSource.WriteItems (enable - again)");
								
                                                    // An enable is recorded in the request as raw 1 or
                                                    // 0.
                                                    rawValue = (enableIN?1:0);
												if( 6 == functionID || 14 == functionID )
												{
													((GPS_RawChannel)chc6).HighAlarmEnabled = enableIN;
												}
												else if( 7 == functionID || 15 == functionID)
												{
													((GPS_RawChannel)chc6).LowAlarmEnabled = enableIN;
												}
											}
											break;
										}
									case Device.BGS:
										{
                                            PmacLogManager.LogWriter.LogInfo("PmacEventSource.WriteItems (Newlog 4 family)");
											BGS_AnalogInputTable ch = ((BGS_LGR)lgr).AnalogInput[channel - 1];
											if( 2 == functionID || 3 == functionID  || 10 == functionID || 11 == functionID)
											{
                                                PmacLogManager.LogWriter.LogInfo("PmacEventSource.WriteItems (threshold - again)");
												// BGS raw values are limited to 0 to 255.
												rawValue = ch.ToRaw( valueIN );
												if( rawValue < 0 || rawValue > 255 )
												{
													throw new Exception( "Cannot write engineering value "+valueIN+" to BGS channel "+channel+" at site "+siteIDStrPad );
												}

												if( 2 == functionID || 10 == functionID)
												{
													ch.AlarmLevelHigh = valueIN;
												}
												else if( 3 == functionID || 11 == functionID)
												{
													ch.AlarmLevelLow = valueIN;
												}
											}
											else
											{
                                                    PmacLogManager.LogWriter.LogInfo("PmacEventSource.WriteItems (enable - again)");
								
                                                    rawValue = (enableIN?1:0);
												// Sets both mask and dialout, matching Load, which
												// reports an alarm as enabled only when both flags
												// are true.
												if( 6 == functionID || 14 == functionID)
												{
													ch.AlarmMask.AlarmHigh = enableIN;
													ch.AlarmDialout.AlarmHigh = enableIN;
												}
												else if( 7 == functionID || 15 == functionID)
												{
													ch.AlarmMask.AlarmLow = enableIN;
													ch.AlarmDialout.AlarmLow = enableIN;
												}
											}
											break;
										}
								}
								// Saves the edits made in the switch. An unlisted device type
								// saves the file unchanged and still goes on to record a request
								// with rawValue -1.
								lgr.Save();		

								lgr.Close();

							}
							catch( Exception ex )
							{
                                PmacLogManager.LogWriter.LogException("Unable to write value to logger channel" , ex);
                                lgr.Close();
								errors[ i ] = -2147467259;
								break;
							}



							int reqID = -1;
							bool alreadyMade = false;
							// Scans the map for this site/channel key. A hit reuses that request
							// ID.
							foreach(KeyValuePair<string,int> w in lookupArray)
							{
								if(w.Key.Equals(channel.ToString()+siteID.ToString()))
								{
									reqID = w.Value;
									alreadyMade = true;
									break;
								}

							}

							if(!alreadyMade)
							{//per site/channel create a new request in the DB
                                PmacLogManager.LogWriter.LogInfo("PmacEventSource.WriteItems (inserting request)");
                                // The request is stamped with the current UTC time and the
                                // logger's device type name.
                                reqID = InsertNewRequest(siteID.ToString(), channel.ToString(), DateTime.UtcNow, lgr.DeviceType.ToString());
								lookupArray.Add(channel.ToString()+siteID.ToString(),reqID);
							}

                            // Functions 9 to 16 are folded onto 1 to 8, so both names of a setting
                            // give the same type. Function 10 is recorded as "2" and 15 as "7".
                            InsertNewRequestItem(channel.ToString(), functionID > 8 ? (functionID-8).ToString() : functionID.ToString(), reqID, rawValue);
							// Updates the cached value of the matched item only.
							item.Value = values[ i ].Value;
                            
                            lgr.Close();
                            PmacLogManager.LogWriter.LogInfo("Site " + siteIDStrPad + ", channel " + channel + " value successfully updated to " + item.Value);
							break;
						}
					}
				}
			}

            // Each request created in this call is marked with status 1 after all values have been
            // handled.
            foreach (KeyValuePair<string, int> req in lookupArray)
            {
                UpdateRequestStatus(req.Value, 1);
            }

            // Returns 0 even when some values failed; the result for each value is in errors.
            return 0;
		}

		/// <summary>
		/// Update an item with a new value.
		/// </summary>
		/// <param name="handle">The handle to the item being written</param>
		/// <param name="value">The new value</param>
        internal void UpdateItem(int handle, object value, SetItemValue cbSetItemValue)
		{
            PmacLogManager.LogWriter.LogInfo("PmacEventSource.UpdateItem  " + handle + " val: " + value);
			// Only the first item with the given handle is changed and pushed. An unknown handle
			// is ignored.
			foreach( ItemData item in Items )
			{
                if (item != null){
				    if( item.handle == handle )
				    {
					    item.Value = value;
					    // The new value is stamped with the current UTC time before it is pushed.
					    item.Timestamp = DateTime.UtcNow;

                            // Shutdown skips the push, but the cached value and timestamp are
                            // still changed.
                            if (!AppPlugin.Shutdown)
                            cbSetItemValue(item.handle, item.Value, (short)item.Quality, item.Timestamp);

                            PmacLogManager.LogWriter.LogInfo("PmacEventSource.UpdateItem updated " + item.name);
					    return;
				    }
                }
			}
		}

		/// <summary>
		/// Create an object based on a type
		/// </summary>
		/// <param name="typ">The type</param>
		/// <returns>An object based on the type</returns>
		private object CreateObject( System.Type typ )
		{
            PmacLogManager.LogWriter.LogInfo("PmacEventSource.CreateObject typ " + typ);
			// Returns the zero or empty default for each listed type, with DateTime.MinValue for
			// DateTime. Any unlisted type gets null, which CreateServerItems then passes on as the
			// item's value.
			if( typ == typeof( Object ) )
				return new Object();
			else if( typ == typeof( sbyte ) )
				return (sbyte)0;
			else if( typ == typeof( byte ) )
				return (byte)0;
			else if( typ == typeof( short ) )
				return (short)0;
			else if( typ == typeof( ushort ) )
				return (ushort)0;
			else if( typ == typeof( int ) )
				return 0;
			else if( typ == typeof( uint ) )
				return (uint)0;
			else if( typ == typeof( long ) )
				return (long)0;
			else if( typ == typeof( ulong ) )
				return (ulong)0;
			else if( typ == typeof( float ) )
				return (float)0;
			else if( typ == typeof( double ) )
				return (double)0;
			else if( typ == typeof( decimal ) )
				return decimal.Zero;
			else if( typ == typeof( DateTime ) )
				return DateTime.MinValue;
			else if( typ == typeof( TimeSpan ) )
				return TimeSpan.Zero;
			else if( typ == typeof( bool ) )
				return false;
			else if( typ == typeof( string ) )
				return String.Empty;
			else if( typ == typeof( XmlQualifiedName ) )
				return new System.Xml.XmlQualifiedName();
			else
				return null;
		}

    }
}
