using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;

using Tellano.PmacOPC.PmacConnection;
using Tellano.PmacOPC.PmacConnection.Interfaces;

namespace HDAPluginDBA
{
    public class DataRawDBA
    {
        /// <summary>
        /// One logger connection is shared by every instance, because the field is static and is
        /// created when the type is first used.
        /// </summary>
        static IPmac pmac = Tellano.PmacOPC.PmacConnection.PmacFactory.Create();

        /// <summary>
        /// Serialises reads of the data file across threads. The mutex is unnamed, so it does not
        /// lock out other processes.
        /// </summary>
        internal Mutex fileLock;

        HandleList itemHandles;
        public DataRawDBA(HandleList itemHandList)
        {
            itemHandles = itemHandList;
            fileLock = new Mutex();
        }

        public DataPoint[] GetItemData(ItemInfo item, DateTime startTime, DateTime endTime)
        {
            // do not buffer raw data because of dynamically new data
            // client can take datata from timestamps out of server buffer
            // So life read alway the data and caller are requested to buffer the return datapoints

            try
            {
                LogWriter.LogInfo("DataRawDBA.GetItemData item:" + item.Name + " tag:" + item.Tag + " Start:" + startTime.ToString() + " End:" + endTime.ToString());
                // get from PMAC
                return GetPmacData(item.Name, startTime, endTime);
            }
            catch (Exception ex)
            {
                LogWriter.LogException("DataRawDBA.GetItemData failed:" + ex.Message, ex);
                throw;
            }
        }

        //==============
        internal DataPoint[] GetPmacData(string pmacReference, DateTime startTime, DateTime endTime)
        {
            // Parse PMAC address from DisplayReference. ID structure is "PMAC.DATA_FILES.DATA-V1-LIWRP.referencetime"
            string[] sa = pmacReference.Split('.');
            // Only the last three dot-separated parts are used, as link, device and variable. A
            // reference with fewer than three parts throws IndexOutOfRangeException.
            string link = sa[sa.Length - 3].Trim();
            string dev = sa[sa.Length - 2].Trim();
            string variable = sa[sa.Length - 1].Trim();

            // Retrieve raw data points
            ReadOnlyCollection<Tellano.PmacOPC.PmacConnection.PmacDataPoint> pmacData = pmac.GetData(link, dev, variable, startTime, endTime);

            // Convert to HDA data point format.
            List<DataPoint> dataPoints = new List<DataPoint>();

            foreach (Tellano.PmacOPC.PmacConnection.PmacDataPoint row in pmacData)
            {
                // Every point read from the logger is marked as raw with good quality, whatever
                // its source state.
                dataPoints.Add(new DataPoint()
                {
                    timestamp = row.Timestamp,
                    quality = (int)(OPCHDAQuality.RAW | OPCHDAQuality.GOOD),
                    val = row.Value
                });
            }

            return dataPoints.ToArray();
        }


        // read hda data from file
        //==============
        internal List<string> ReadDataFile(string filename, string lineType)
        // lineType: V = data wogh (value), Q = data quality, T = data timestamp
        {
            List<string> readList = new List<string>();

            // The mutex is released after the try/catch rather than in a finally block. Any
            // exception that the catch handles still reaches the release.
            fileLock.WaitOne(); // wait for locking data file

            try
            {
                using (StreamReader sr = File.OpenText(filename))
                {
                    string s;

                    while ((s = sr.ReadLine()) != null)
                    {                        
                        // The match is case-insensitive only on the file side: the line is
                        // upper-cased, but lineType is not, so lineType must be given in upper
                        // case. A null lineType returns every line.
                        if (lineType != null)
                        {
                            if (s.ToUpper().StartsWith(lineType))
                                readList.Add(s);
                        }
                        else
                        {
                            readList.Add(s);
                        }
                    }


                }
            }
            catch
            {
                // Any read failure, such as a missing file, is reported to the caller as null and
                // not as an exception.
                readList = null;
            }
            fileLock.ReleaseMutex();    // release file
            return readList;

        }
    }
}
