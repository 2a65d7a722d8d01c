/*
 * Answers attribute reads for one item. It asks the pmac connection for time-stamped attribute
 * strings, converts each one to the type its id calls for and appends the results to the caller's
 * DataPointAttr slots. Four attributes (data type, node name, process name and item id) are
 * supplied locally for every timestamp the connection returns. The item name must be a dotted id
 * whose last three parts are site, channel and item, as GetItemID builds them.
 */
using System;
using System.Collections.Generic;

using System.Security.Principal;

using Tellano.PmacOPC.PmacConnection;
using Tellano.PmacOPC.PmacConnection.Interfaces;

namespace HDAPluginDBA
{
    public class DataAttributesDBA
    {
        /// <summary>
        /// Attribute ids that GetItemData answers locally instead of converting them from the
        /// connection's data.
        /// </summary>
        private const int AttrDataType = 1;
        private const int AttrNodeName = 7;
        private const int AttrProcessName = 8;
        private const int AttrItemId = 13;

        public DataAttributesDBA(
            HandleList itemHandList,
            DataRawDBA rawHnd) 
        {
            itemHandles = itemHandList;
            dataRawHnd = rawHnd;
        }

        /// <summary>
        /// Fills idat in place: for each timestamp, every entry whose attributeID matches gets one
        /// timestamp and one value appended, so the timestamp and val lists stay the same length.
        /// If two entries share an id, both receive the value.
        /// </summary>
        public int GetItemData(
            ItemInfo item,
            DataPointAttr[] idat,
            DateTime startTime,
            DateTime endTime)
        {
            try
            {
                LogWriter.LogInfo("DataAttributesDBA.GetItemData item:" + item.Name + " tag:" + item.Tag + " Start:" + startTime.ToString() + " End:" + endTime.ToString());

                Dictionary<DateTime, Dictionary<int, string>> dictA = GetPmacDataAttributes(item.Name, startTime, endTime);

                foreach (DateTime date in dictA.Keys)
                {
                    foreach (int id in dictA[date].Keys)
                    {
                        try
                        {
                            for (int ii = 0; ii < idat.Length; ii++)
                            {
                                var attr = idat[ii];
                                if (id == attr.attributeID)
                                {
                                    attr.timestamp.Add(date);
                                    attr.val.Add(ConvertVal(id, dictA[date][id]));
                                }

                            }

                        }
                        catch (Exception ex)
                        {
                            // A conversion error returns Fail at once and leaves whatever was
                            // already appended in idat.
                            LogWriter.LogException("DataAttributesDBA.GetItemData failed:" + ex.Message, ex);
                            return HRESULTS.Fail;
                        }
                    }

                    // These are appended once per timestamp, after the connection's attributes; if
                    // the connection also returns one of these ids, that entry gets two values for
                    // the same time. With no timestamps returned, these attributes get no values
                    // either.
                    for (int ii = 0; ii < idat.Length; ii++)
                    {
                        var attr = idat[ii];

                        if (idat[ii].attributeID == AttrDataType)
                        {
                            attr.timestamp.Add(date);
                            // Stored as the string "5" rather than run through ConvertVal.
                            attr.val.Add("5");
                        }

                        if (idat[ii].attributeID == AttrNodeName)
                        {
                            attr.timestamp.Add(date);
                            attr.val.Add(Environment.MachineName);
                        }

                        if (idat[ii].attributeID == AttrProcessName)
                        {
                            attr.timestamp.Add(date);
                            // Taken from the CurrServerProgID app setting, with the built-in name
                            // used when the setting is missing.
                            attr.val.Add(System.Configuration.ConfigurationManager.AppSettings["CurrServerProgID"] ?? "Tellano.PMAC.OPC.HDA");
                        }

                        if (idat[ii].attributeID == AttrItemId)
                        {
                            attr.timestamp.Add(date);
                            attr.val.Add(item.Name);
                        }
                    }
                }

            }
            catch (Exception e)
            {
                LogWriter.LogException("DataAttributesDBA.GetItemData failed:" + e.Message, e);
                throw;
            }


            return HRESULTS.Ok;
        }

        /// <summary>
        /// wrapper function that calls the interface method GetAttributes from the opc server
        /// and parses the pmacReference string into a array[] and uses the fields [length-3] -> Site and [length-2] -> vChannel
        /// for the call of GetAttributes
        /// </summary>
        /// <param name="pmacReference">
        /// OPC_DA string that is created in browser.GetItemID and ends with [site].[vChannel].[item]
        /// </param>
        /// <param name="startTime">
        /// start time
        /// </param>
        /// <param name="endTime">
        /// end time
        /// </param>
        /// <returns></returns>
        internal Dictionary<DateTime, Dictionary<int, string>> GetPmacDataAttributes(
            string pmacReference,
            DateTime startTime,
            DateTime endTime)
        {
            // Example: "Sites.S1.C2.Data" gives channelName "S1" and vChannel "C2". An id with
            // fewer than three parts throws IndexOutOfRangeException, which GetItemData logs and
            // rethrows.
            string[] pRef = pmacReference.Split(new char[] { '.' });

            string channelName = pRef[pRef.Length - 3].Trim();
            string vChannel = pRef[pRef.Length - 2].Trim();

            // Only startTime is passed to the connection.
            Dictionary<DateTime, Dictionary<int, string>> result = pmac.GetAttributes(channelName, vChannel, startTime);

            return result;
        }

        /// <summary>
        /// returns the obj specified by the attribute ID and sdat string
        /// </summary>
        private object ConvertVal(
            int id,
            string sdat)
        {
            try 
            {
                object tmp;
                switch (id)
                {
                    // Int16
                    case 1:
                    case 17:

                        tmp = Convert.ToInt16(sdat);
                        break;

                    // String
                    case 2:
                    case 3:
                    case 6:
                    case 7:
                    case 8:
                    case 9:
                    case 10:
                    case 13:
                        tmp = Convert.ToString(sdat);
                        break;

                    // Boolean
                    case 4:
                    case 5:
                        tmp = Convert.ToBoolean(sdat);
                        break;

                    // Double
                    case 11:
                    case 12:
                    case 14:
                    case 16:
                    case 18:
                    case 19:
                        tmp = Convert.ToDouble(sdat);
                        break;

                    // DateTime
                    case 15:
                        tmp = Convert.ToDateTime(sdat);
                        break;

                    default:
                        tmp = sdat;
                        break;
                }
                return tmp;
            }

            catch(Exception e)
            {
                // Wraps any conversion failure with the original as the inner exception, so the
                // message shows both the raw text and the id.
                throw new Exception("Could not convert " + sdat + " to type " + id.ToString(), e);
            }
        }

        private HandleList itemHandles;
        private DataRawDBA dataRawHnd;

        /// <summary>
        /// Made by its own PmacFactory.Create call, apart from Browser's static field.
        /// </summary>
        static IPmac pmac = PmacFactory.Create();
    }
}
