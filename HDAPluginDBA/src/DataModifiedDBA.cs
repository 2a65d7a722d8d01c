/*
 * Reads the modification history of one item from the "MOD" data of its FileName through
 * DataRawDBA and turns each comma-separated line into a DataPointModified. A line that fails to
 * parse is logged and skipped, so the result holds only the lines that parsed; a null read returns
 * null.
 */
using System;
using System.Collections.Generic;

using System.Security.Principal;

using Tellano.PmacOPC.PmacConnection;


namespace HDAPluginDBA
{
    public class DataModifiedDBA
    {
        public DataModifiedDBA(
            HandleList itemHandList,
            DataRawDBA rawHnd) 
        {
            itemHandles = itemHandList;
            dataRawHnd = rawHnd;
        }

        public DataPointModified[] GetItemData(
            ItemInfo item,
            DateTime startTime,
            DateTime endTime)
        {
            LogWriter.LogInfo("DataModifiedDBA.GetItemData item:" + item.Name + " tag:" + item.Tag + " Start:" + startTime.ToString() + " End:" + endTime.ToString());

            // FileName is the item id set by GetItemHandles, or null after ReleaseItemHandles.
            List<string> dat = dataRawHnd.ReadDataFile(item.FileName, "MOD");


            if (dat == null)
                return null;

            List<DataPointModified> idat = new List<DataPointModified>();


            foreach (string s in dat)
            {
                try
                {
                    char[] del1 = new char[] { ',' };
                    // Fields by position: 1 timestamp, 2 value, 3 quality, 4 modification time, 5
                    // edit type, 6 user. Field 0 is not read, and a line with fewer than seven
                    // fields throws and is skipped.
                    string[] s1 = s.Split(del1);

                    DataPointModified dp = new DataPointModified();
                    dp.val = Convert.ToDouble(s1[2], System.Globalization.CultureInfo.InvariantCulture);
                    // Quality is hex after a two-character prefix: "0x00C0" gives 192.
                    dp.quality = Convert.ToInt32(s1[3].Substring(2), 16);

                    // make sure a String is converted while > AdjustToUniversal is performed!
                    // because Variant does return a UTC converted String
                    if (s1[1].EndsWith("Z"))
                    {
                        // remove ending "Z"
                        string time = s1[1].Remove(s1[1].Length - 1, 1);
                        // remove "T" inbetween date and time
                        time = time.Replace("T", " ");

                        dp.timestamp = DateTime.Parse(time, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);
                    }
                    else
                        dp.timestamp = DateTime.Parse(s1[1], null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);


                    // Gets the same Z handling as the timestamp; AssumeUniversal with
                    // AdjustToUniversal gives both values Kind Utc.
                    if (s1[4].EndsWith("Z"))
                    {
                        string time = s1[4].Remove(s1[4].Length - 1, 1);
                        time = time.Replace("T", " ");
                        dp.modificationTime = DateTime.Parse(time, null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);

                    }
                    else
                    {
                        dp.modificationTime = DateTime.Parse(s1[4], null, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);

                    }
                    
                    // The value is parsed with the invariant culture, but the edit type is parsed
                    // as a decimal integer with the current culture.
                    dp.editType = Convert.ToInt32(s1[5]);
                    dp.user = s1[6];

                    idat.Add(dp);

                }
                catch (Exception e) 
                {
                    LogWriter.LogException("DataModifiedDBA.GetItemData failed:" + e.Message, e);
                }
            }

            return idat.ToArray();
        }

        private HandleList itemHandles;
        private DataRawDBA dataRawHnd;
    }
}
