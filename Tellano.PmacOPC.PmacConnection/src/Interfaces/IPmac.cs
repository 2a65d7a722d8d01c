/*
 * Contract for a data source browsed from sites to channels to lines. Readings, attributes and
 * alarms are fetched by time, and output rows and requests are written back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Tellano.PmacOPC.PmacConnection.Interfaces
{
    public interface IPmac
    {
        ReadOnlyCollection<String> GetSiteList();

        ReadOnlyCollection<String> GetChannels(String pmacId);
        ReadOnlyCollection<String[]> GetChannelData();

        ReadOnlyCollection<String> GetChannelLines(String pmacId, String channelNumber);

        ReadOnlyCollection<PmacDataPoint> GetData(String pmacId, String channelNumber, String line, DateTime startTime, DateTime endTime);

        /// <summary>
        /// Attributes are grouped by timestamp, and each group maps an integer key to a string
        /// value.
        /// </summary>
        Dictionary<DateTime, Dictionary<int, String>> GetAttributes(String pmacId, String channelNumber, DateTime startTime);

        ReadOnlyCollection<PmacAlarm> GetAlarms(DateTime startTime);

        void InsertNewOutputData(List<Object[]> newRecordItems);

        /// <summary>
        /// Returns an int id, which the item and status calls below take as requestId.
        /// </summary>
        int InsertNewRequest(String siteId, String channel, DateTime requestDate, String deviceType);
        void InsertNewRequestItem(String channel, String type, int requestId, int value);
        void UpdateRequestStatus(int requestId, int status);
    }
}
