using System;

using Tellano.PmacOPC.PmacConnection;

namespace HDAPluginDBA
{
    /// <summary>
    /// Reduces raw points to one aggregated point per interval for the average and count
    /// aggregates, and fetches raw data through the shared raw reader.
    /// </summary>
    public class DataProcessedDBA
    {
        HandleList itemHandles;
        DataRawDBA dataRawHnd;

        public DataProcessedDBA(HandleList itemHandList, DataRawDBA rawHnd)
        {
            itemHandles = itemHandList;
            dataRawHnd = rawHnd;
        }

        /// <summary>
        /// Reads raw points straight from the logger source on each call, so the result already
        /// covers the whole requested range.
        /// </summary>
        public DataPoint[] GetItemData(ItemInfo item, DateTime startTime, DateTime endTime)
        {
            try
            {
                LogWriter.LogInfo("DataProcessedDBA.GetItemData item:" + item.Name + " tag:" + item.Tag + " Start:" + startTime.ToString() + " End:" + endTime.ToString());
                return dataRawHnd.GetPmacData(item.Name, startTime, endTime);
            }
            catch (Exception ex)
            {
                LogWriter.LogException("DataProcessedDBA.GetItemData failed:" + ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// Precondition: rawDataIndex points at the first raw value inside the interval. On return
        /// it points at the first value past the interval, or before it when reverse is true, so
        /// the caller can pass it on to the next interval. Returns 0 on success, or an error code
        /// with dp left null.
        /// </summary>
        public int ProcessDatapoint(DataPoint[] rawData, bool reverse, int aggregate, int datapointQuality,
            ref int rawDataIndex, DateTime intervalStart, DateTime intervalEnd,
            out DataPoint dp)
        {
            LogWriter.LogInfo("DataProcessedDBA.ProcessDatapoint data points:" + rawData.Length + " reverse:" + reverse.ToString() +
                " aggregate:" + aggregate.ToString() + " rawDataIndex:" + rawDataIndex.ToString()+ " Start:" + intervalStart.ToString() + " End:" + intervalEnd.ToString());
            dp = null;
            int hr = 0;

            switch (aggregate)
            {
                // The start point is counted without a check. Later points are counted while their
                // timestamp has not yet passed intervalEnd in the read direction. Example:
                // forward, timestamps 10, 20, 30 with intervalEnd 25 and index 0 gives 2, and the
                // index ends at 2.
                case (int)AggregateType.OPCHDA_COUNT:
                    // count the raw values in the interval

                    // initialize count
                    // first value is the value in the retrieved interval
                    int valueCount = 1;

                    // count the number of values in the retrieval direction
                    while (true) // for all raw values in the aggregation predicate
                    {

                        // decrement/increment index to read next point
                        if (reverse) rawDataIndex--;
                        else       rawDataIndex++;

                        // test if still in bounderies and if still in interval
                        if ((rawDataIndex >= 0) && (rawDataIndex < rawData.Length) &&
                            InInterval(rawData[rawDataIndex].timestamp, intervalEnd, reverse))
                        {
                            valueCount++;
                        }
                        else  // index out of rawData or point is out of interval
                        {
                            break;
                        }
                    }

                    // take datapoint that first was found from first point in interval
                    dp = new DataPoint();
                    // The count is stored in val and stamped with the interval start, not with the
                    // time of any raw value.
                    dp.val = valueCount;
                    dp.quality = datapointQuality;
                    dp.timestamp = intervalStart;

                    break;
                // Reading rawData[rawDataIndex] before the loop throws when the array is empty or
                // the index is out of range, so the caller must supply at least one value.
                case (int)AggregateType.OPCHDA_AVERAGE:
                    double average = Convert.ToDouble(rawData[rawDataIndex].val);
                    int count = 1;

                    while (true) // for all raw values in the aggregation vicinity
                    {
                        // decrement/increment index to read next point
                        if (reverse) rawDataIndex--;
                        else rawDataIndex++;

                        // test if still in bounderies and if still in interval
                        if ((rawDataIndex >= 0) && (rawDataIndex < rawData.Length) &&
                            InInterval(rawData[rawDataIndex].timestamp, intervalEnd, reverse))
                        {
                            average += Convert.ToDouble(rawData[rawDataIndex].val);
                            count++;
                        }
                        else // index of raw point is out of aggregation interval
                        {
                            break;
                        }
                        
                    }

                    // normalize sum of values to count
                    dp = new DataPoint();
                    // count is at least 1, so this never divides by zero. Example: values 2, 4 and
                    // 9 in the interval give 15 / 3 = 5.
                    dp.val = average / count;
                    dp.quality = datapointQuality;
                    dp.timestamp = intervalStart;
                    break;
                // Any other aggregate returns this failure code. Setting rawDataIndex to -1 tells
                // the caller that no position in the raw data is left to continue from.
                default:
                    hr = HRESULTS.OpcInvalidAggregate;
                    rawDataIndex = -1;
                    break;
            } // switch
            
            return hr;
        }

        /// <summary>
        /// The interval end is inclusive in both directions: a point stamped exactly at endTime
        /// counts as inside.
        /// </summary>
        bool InInterval(DateTime dat, DateTime endTime, bool reverse)
        {
            // check if raw value is in interval, depending on direction

            if (reverse)
            {
                if (dat < endTime)
                    return false;
            }
            else
            {
                if (dat > endTime)
                    return false;
            }

            return true;
        }
    }
}
