using Newtonsoft.Json;

namespace Tellano.PmacOPC.PmacConnection.UtiliCore
{
  using System;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.IO;
  using System.Net;
  using Tellano.PmacOPC.PmacConnection.Interfaces;
  
  /// <summary>
  /// Provides and implementation of Pmac for UtiliCore
  /// </summary>
  public class Pmac : IPmac
  {
    /// <summary>
    /// A connection to the data source
    /// </summary>
    private IAccessDataConnection accessDataConnection;
    
    /// <summary>
    /// Stores the names and channels for sites (refreshed periodically)
    /// </summary>
    private Dictionary<string, List<string>> channelList;
    
    /// <summary>
    /// Last refresh date of the channel list
    /// </summary>
    private DateTime lastChannelRefresh;
    
    /// <summary>
    /// Make a web request
    /// </summary>
    /// <param name="webReq">The request URL</param>
    /// <returns>The response text</returns>
    private string UtiliCoreRequest(string webReq)
    {
      // This method never throws. Any failure is logged and an empty string is returned, so
      // callers check for an empty response instead of catching.
      string response = "";
      try
      {
        string url = "http" + (ConfigurationManager.Configuration.WebUseSSL ? "s" : "") + "://" + ConfigurationManager.Configuration.PmacDatabase;
        url += "/" + webReq;
        PmacLogManager.LogWriter.LogDebug("UtiliCoreRequest - request: " + url);
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);

        req.Credentials = new NetworkCredential(ConfigurationManager.Configuration.WebUsername, ConfigurationManager.Configuration.WebPassword);
        // GetResponse throws WebException on error status codes, so those also end in the
        // empty-string result.
        HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
        // ContentLength is -1 when the server sends no length header.
        PmacLogManager.LogWriter.LogDebug("UtiliCoreRequest - resp " + resp.ContentLength + " bytes");

        StreamReader sr = new StreamReader(resp.GetResponseStream());
        response = sr.ReadToEnd();
        sr.Close();
      }
      catch (Exception ex)
      {
        PmacLogManager.LogWriter.LogDebug("UtiliCoreRequest setup failed: " + ex.Message);
      }
      PmacLogManager.LogWriter.LogDebug("UtiliCoreRequest - resp: " + response);
      return response;
    }

    /// <summary>
    /// Site list request
    /// </summary>
    private class SiteList
    {
      /// <summary>
      /// Site number
      /// </summary>
      public int siteId;

      /// <summary>
      /// Channel number
      /// </summary>
      public int channelId;

      /// <summary>
      /// Active status
      /// </summary>
      public string active;
    }
    
    /// <summary>
    /// New Request response
    /// </summary>
    private class NewRequest
    {
      /// <summary>
      /// Success
      /// </summary>
      public int success;

      /// <summary>
      /// Requestid
      /// </summary>
      public int requestid;
    }

    /// <summary>
    /// Alarm list request
    /// </summary>
    private class AlarmList
    {
      /// <summary>
      /// Site number
      /// </summary>
      public int siteId;

      /// <summary>
      /// Site Name
      /// </summary>
      public string siteName;

      /// <summary>
      /// Entry Date
      /// </summary>
      public long entryDate;

      /// <summary>
      /// Alarm Date
      /// </summary>
      public long alarmDate;
      
      /// <summary>
      /// Acknowledged
      /// </summary>
      public int acknowledged;
      
      /// <summary>
      /// High Priority
      /// </summary>
      public int highPriority;

      /// <summary>
      /// Description
      /// </summary>
      public string description;

      /// <summary>
      /// Aap Name
      /// </summary>
      public string aapName;
      
      /// <summary>
      /// PRF Group
      /// </summary>
      public string prfGroup;
      
      /// <summary>
      /// Alarm Index
      /// </summary>
      public int alarmIndex;
      
      /// <summary>
      /// Channel Number
      /// </summary>
      public int channel;
      
      /// <summary>
      /// Measurand
      /// </summary>
      public string measurand;

    }

    /// <summary>
    /// Dat File Header request
    /// </summary>
    private class DatHeader
    {
      /// <summary>
      /// Site Name
      /// </summary>
      public string siteName;

      /// <summary>
      /// Strategy
      /// </summary>
      public int strategy;
      
      /// <summary>
      /// Year
      /// </summary>
      public int year;
      
      /// <summary>
      /// Month
      /// </summary>
      public int month;
      
      /// <summary>
      /// Day
      /// </summary>
      public int day;
      
      /// <summary>
      /// Hour
      /// </summary>
      public int hour;
      
      /// <summary>
      /// Minute
      /// </summary>
      public int minute;
      
      /// <summary>
      /// Second
      /// </summary>
      public int second;

      /// <summary>
      /// Rate
      /// </summary>
      public int rate;

      /// <summary>
      /// Measurand
      /// </summary>
      public string measurand;
      
      /// <summary>
      /// Unit
      /// </summary>
      public string unit;
      
      /// <summary>
      /// Range
      /// </summary>
      public float range;

      /// <summary>
      /// Offset
      /// </summary>
      public float offset;

      /// <summary>
      /// End Date
      /// </summary>
      public long endDate;
    }

    /// <summary>
    /// Timestamps exchanged with the service are milliseconds since this instant. No time-zone
    /// conversion is applied in either direction.
    /// </summary>
    private DateTime epoch = new DateTime(1970, 1, 1);

    /// <summary>
    /// Location lookup table
    /// </summary>
    private LocationItem[] locationLookup =
    {
      new LocationItem("1", "2", 528, 529),
      new LocationItem("1", "3", 530, 531),
      new LocationItem("1", "6", 513, 513),
      new LocationItem("1", "7", 513, 513),
      new LocationItem("2", "2", 532, 533),
      new LocationItem("2", "3", 534, 535),
      new LocationItem("2", "6", 514, 514),
      new LocationItem("2", "7", 514, 514),
      new LocationItem("3", "2", 536, 537),
      new LocationItem("3", "3", 538, 539),
      new LocationItem("3", "6", 515, 515),
      new LocationItem("3", "7", 515, 515),
      new LocationItem("4", "2", 540, 541),
      new LocationItem("4", "3", 542, 543),
      new LocationItem("4", "6", 516, 516),
      new LocationItem("4", "7", 516, 516),
      new LocationItem("5", "2", 544, 545),
      new LocationItem("5", "3", 546, 547),
      new LocationItem("5", "6", 517, 517),
      new LocationItem("5", "7", 517, 517),
      new LocationItem("6", "2", 548, 549),
      new LocationItem("6", "3", 550, 551),
      new LocationItem("6", "6", 518, 518),
      new LocationItem("6", "7", 518, 518),
      new LocationItem("7", "2", 552, 553),
      new LocationItem("7", "3", 554, 555),
      new LocationItem("7", "6", 519, 519),
      new LocationItem("7", "7", 519, 519),
      new LocationItem("8", "2", 556, 557),
      new LocationItem("8", "3", 558, 559),
      new LocationItem("8", "6", 520, 520),
      new LocationItem("8", "7", 520, 520)
    };
    
    /// <summary>
    /// Structure for request item locations
    /// </summary>
    private struct LocationItem
    {
      /// <summary>
      /// Channel
      /// </summary>
      private string _channel;

      /// <summary>
      /// Type
      /// </summary>
      private string _type;

      /// <summary>
      /// Start
      /// </summary>
      private int _start;

      /// <summary>
      /// End
      /// </summary>
      private int _end;


      /// <summary>
      /// Constructor
      /// </summary>
      /// <param name="channel">Channel</param>
      /// <param name="type">Type</param>
      /// <param name="start">Start</param>
      /// <param name="end">End</param>
      public LocationItem(string channel, string type, int start, int end)
      {
        this._channel = channel;
        this._type = type;
        this._start = start;
        this._end = end;
      }

      /// <summary>
      /// Gets the channel
      /// </summary>
      public string Channel
      {
        get { return this._channel; }
      }

      /// <summary>
      /// Gets the type
      /// </summary>
      public string Type
      {
        get { return this._type; }
      }

      /// <summary>
      /// Gets the start
      /// </summary>
      public int Start
      {
        get { return this._start; }
      }

      /// <summary>
      /// Gets the end
      /// </summary>
      public int End
      {
        get { return this._end; }
      }
    }

    /// <summary>
    /// Http Data item
    /// </summary>
    private class HTTPData
    {
      /// <summary>
      /// The measurement timestamp
      /// </summary>
      public long ts;
      
      /// <summary>
      /// The measured value
      /// </summary>
      public double v;
    }

    /// <summary>
    /// Initializes a new instance of the Pmac class
    /// </summary>
    /// <param name="accessDataConnection">The data acces connection</param>
    public Pmac(IAccessDataConnection accessDataConnection)
    {
      this.accessDataConnection = accessDataConnection;
    }
    
    /// <summary>
    /// Get a list of sites
    /// </summary>
    /// <returns>Collection of site ids</returns>
    public ReadOnlyCollection<string> GetSiteList()
    {
      List<string> sites = new List<string>();
      // The cache expires 10 minutes after the last refresh, and the first call always fetches. A
      // failed fetch still resets the timestamp, so the list stays empty until the next expiry.
      if (channelList == null || lastChannelRefresh < DateTime.Now.AddMinutes(-10))
      {
        RefreshChannelList();
      }
      foreach (KeyValuePair<string, List<string>> site in channelList)
      {
        sites.Add(site.Key);
      }
      return new ReadOnlyCollection<string>(sites);
    }

    /// <summary>
    /// Get a list of channels
    /// </summary>
    /// <returns>Collection of channel ids</returns>
    public ReadOnlyCollection<string[]> GetChannelData()
    {
      List<string[]> sites = new List<string[]>();
      PmacLogManager.LogWriter.LogDebug("Utilicore.GetChannelData");

      if (channelList == null || lastChannelRefresh < DateTime.Now.AddMinutes(-10))
      {
        PmacLogManager.LogWriter.LogDebug("Utilicore.GetChannelData, download site list");
        RefreshChannelList();
      }

      foreach (KeyValuePair<string, List<string>> site in channelList)
      {
        PmacLogManager.LogWriter.LogDebug("Utilicore.GetChannelData, site: " + site.Key);
        foreach (string channel in site.Value)
        {
          PmacLogManager.LogWriter.LogDebug("Utilicore.GetChannelData, channel: " + channel);
          // Each record is the four-digit site key and the channel without leading zeros, e.g.
          // ["0042", "5"]. Channel "00" becomes an empty string.
          string[] rec = new string[2];
          rec[0] = site.Key;
          rec[1] = channel.TrimStart('0');
          sites.Add(rec);
        }
      }

      PmacLogManager.LogWriter.LogDebug("Utilicore.GetChannelData, return sites and channels");
      return new ReadOnlyCollection<string[]>(sites);
    }

    /// <summary>
    /// Gets the new stored output data
    /// </summary>
    /// <param name="newRecordItems">A list of new data points</param>
    public void InsertNewOutputData(List<object[]> newRecordItems)
    {
      this.accessDataConnection.SimpleBulkInsert(newRecordItems);
    }

    /// <summary>
    /// Gets new update request id
    /// </summary>
    /// <param name="siteId">The site id</param>
    /// <param name="channel">The channel</param>
    /// <param name="requestDate">The request date</param>
    /// <param name="deviceType">The device type</param>
    /// <returns>The new request id</returns>
    public int InsertNewRequest(string siteId, string channel, DateTime requestDate, string deviceType)
    {
      int requestId = 0;
      try
      {
        // The date is built by hand as yyyy-MM-dd HH:mm:ss, so the result does not depend on the
        // current culture.
        string sRequestDate = requestDate.Year + "-" + requestDate.Month.ToString().PadLeft(2, '0') + "-" + requestDate.Day.ToString().PadLeft(2, '0') + " " +
          requestDate.Hour.ToString().PadLeft(2, '0') + ":" + requestDate.Minute.ToString().PadLeft(2, '0') + ":" + requestDate.Second.ToString().PadLeft(2, '0');
        // Values go into the query as given. The comment text after deviceType is already
        // percent-encoded.
        string resp = UtiliCoreRequest("External.ashx/NewUpdateMessage?requestappid=19&insertdate=" + sRequestDate + "&siteid=" + siteId + "&channel=" + channel + "&currentstep=1&comment=" + deviceType + " Alarm%20Update%20(OPC-DA)&status=0&statusname=");
        // The result is 0 when the request fails, the response is empty, or the JSON cannot be
        // read. Callers must treat 0 as "no request created".
        if (resp != null && 0 < resp.Length)
        {
          NewRequest newRequest = JsonConvert.DeserializeObject<NewRequest>(resp);
          requestId = newRequest.requestid;
        }
      }
      catch
      {
      }
      return requestId;
    }

    /// <summary>
    /// Inserts a new request item
    /// </summary>
    /// <param name="channel">The channel</param>
    /// <param name="type">The type</param>
    /// <param name="requestId">The request id</param>
    /// <param name="value">The value</param>
    public void InsertNewRequestItem(string channel, string type, int requestId, int value)
    {
      string svalue = "00";
      bool found = false;
      int start = 0;
      // This runs outside the try. A non-numeric type throws FormatException to the caller, while
      // a null type gives 0 and then matches no lookup entry.
      int itype = Convert.ToInt32(type);

      // Matching uses exact strings: channels "1" to "8" without leading zeros and types "2", "3",
      // "6" or "7". No match means nothing is sent. Only Start is read from the entry.
      foreach (LocationItem li in this.locationLookup)
      {
        if (li.Channel.Equals(channel) && li.Type.Equals(type))
        {
          start = li.Start;
          found = true;
          break;
        }
      }

      if (found)
      {
        try
        {
          // Types 6 and 7 ignore value and send fixed codes.
          if (itype == 6)
          {
            svalue = "02";
          }
          else if (itype == 7)
          {
            svalue = "01";
          }
          else
          {
            // Other types send value as uppercase hex, padded to whole bytes. With four or more
            // digits, the first two digit pairs are swapped, e.g. 4660 (0x1234) gives "3412" and
            // 419 (0x1A3) gives "A301". Negative values give eight digits.
            string hex = value.ToString("X");
            char[] chars = hex.PadLeft(hex.Length + hex.Length % 2, '0').ToCharArray();

            if (chars.Length >= 4)
            {
              char temp1 = chars[0];
              char temp2 = chars[1];
              chars[0] = chars[2];
              chars[1] = chars[3];
              chars[2] = temp1;
              chars[3] = temp2;
            }

            // The length is already even here, so this leaves the text as it is. For example, 10
            // gives "0A", and 0x12345 is padded to "012345" and swapped to "230145".
            svalue = new string(chars).PadLeft(((chars.Length % 2 == 0) ? 0 : chars.Length + 1), '0');
          }

          // Bank, line, field and step are fixed. The response is not checked, so a failed item
          // leaves only the debug log.
          UtiliCoreRequest("External.ashx/NewRequestItem?requestid=" + requestId + "&type=" + type + "&start=" + start + "&bank=128&line=0&field=0&step=1&newvalues=" + svalue);
        }
        catch
        {
        }
      }
    }

    /// <summary>
    /// Update Request Status
    /// </summary>
    /// <param name="requestId">The request id</param>
    /// <param name="status">The request status</param>
    public void UpdateRequestStatus(int requestId, int status)
    {
      try
      {
        // The response is ignored, and a failed status update does not reach the caller.
        UtiliCoreRequest("External.ashx/UpdateRequestProgress?requestid=" + requestId + "&status=" + status + "&statusname=");
      }
      catch
      {
      }
    }

    /// <summary>
    /// Gets the list of channels for a given pmac id
    /// </summary>
    /// <param name="pmacId">The pmac id</param>
    /// <returns>A list of channels</returns>
    public ReadOnlyCollection<string> GetChannels(string pmacId)
    {
      // pmacId must match the four-digit key, e.g. "0042". Returned channels keep their two-digit
      // padding, unlike GetChannelData. A null pmacId makes ContainsKey throw.
      if (channelList == null || lastChannelRefresh < DateTime.Now.AddMinutes(-10))
      {
        RefreshChannelList();
      }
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
    /// Gets the list of channel lines
    /// </summary>
    /// <param name="pmacId">The pmac id</param>
    /// <param name="channelNumber">The channel number</param>
    /// <returns>A list of channel lines</returns>
    public ReadOnlyCollection<string> GetChannelLines(string pmacId, string channelNumber)
    {
      try{
        // The stream id is "<pmacId>_<channelNumber>", sent as unencoded JSON in the query string.
        string resp = UtiliCoreRequest("Data.ashx/GetPMACDatHeader?{\"streamId\":\"" + pmacId + "_" + channelNumber + "\"}");
        if (resp != null && 0 < resp.Length)
        {
          DatHeader header = JsonConvert.DeserializeObject<DatHeader>(resp);
          // Strategy 3 gives four statistic lines whose names GetData maps to substreams. Any
          // other strategy gives the single line "Data".
          if (header.strategy == 3)
          {
            return new ReadOnlyCollection<string>(new List<string> { "Min", "Max", "Mean", "Standard Deviation" });
          }
          else
          {
            return new ReadOnlyCollection<string>(new List<string> { "Data" });
          }
        }
      }
      catch
      {
      }
      // This is reached on an empty response or any failure, including a null or unreadable
      // header. Every fetch problem therefore surfaces as FileNotFoundException.
      throw new FileNotFoundException("File not found for site " + pmacId + " channel " + channelNumber);
    }

    /// <summary>
    /// Gets the attributes for a channel
    /// </summary>
    /// <param name="pmacId">The pmac id</param>
    /// <param name="channelNumber">The channel number</param>
    /// <param name="startTime">The start time of the attributes</param>
    /// <returns>Key value pairs of attributes</returns>
    public Dictionary<DateTime, Dictionary<int, string>> GetAttributes(string pmacId, string channelNumber, DateTime startTime)
    {
      // Unlike GetChannelLines, failures here return an empty dictionary instead of throwing. All
      // attributes are stored under the single key startTime.
      Dictionary<DateTime, Dictionary<int, string>> attributes = new Dictionary<DateTime, Dictionary<int, string>>();
      try
      {
        string resp = UtiliCoreRequest("Data.ashx/GetPMACDatHeader?{\"streamId\":\"" + pmacId + "_" + channelNumber + "\"}");
        if (resp != null && 0 < resp.Length)
        {
          DatHeader header = JsonConvert.DeserializeObject<DatHeader>(resp);
          if (header != null)
          {
            attributes.Add(startTime, new Dictionary<int, string>());
            attributes[startTime].Add(2, header.measurand);
            attributes[startTime].Add(3, header.unit);
            // Key 4 holds "True" or "False" from bool.ToString.
            attributes[startTime].Add(4, (header.strategy == 3).ToString());
            attributes[startTime].Add(9, header.siteName);
            // Key 11 is offset plus range and key 12 is the offset. For example, offset -2 and
            // range 10 give "8" and "-2". Float text uses the current culture's decimal separator.
            attributes[startTime].Add(11, (header.offset + header.range).ToString());
            attributes[startTime].Add(12, header.offset.ToString());
          }
        }
      }
      catch
      {
      }
      return attributes;
    }

    /// <summary>
    /// Gets pmac data for a channel between two dates
    /// </summary>
    /// <param name="pmacId">The pmac id</param>
    /// <param name="channelNumber">The channel number</param>
    /// <param name="line">The line of data, e.g. max</param>
    /// <param name="startTime">The start time</param>
    /// <param name="endTime">The end time</param>
    /// <returns>A list of data points</returns>
    public ReadOnlyCollection<PmacDataPoint> GetData(string pmacId, string channelNumber, string line, DateTime startTime, DateTime endTime)
    {

      PmacLogManager.LogWriter.LogDebug("Pmac.GetData Site:" + pmacId + " Channel:" + channelNumber + " Line:" + line + " Start:" + startTime.ToString() + " End:" + endTime.ToString());
      List<PmacDataPoint> dataPoints = new List<PmacDataPoint>();

      // Ticks are 100 ns, so dividing by 10000 gives milliseconds, with sub-millisecond parts
      // dropped. One second after the epoch is 10,000,000 ticks, which gives 1000. Times are used
      // as given, with no UTC conversion.
      long start = (startTime.Ticks - this.epoch.Ticks) / 10000;
      long end = (endTime.Ticks - this.epoch.Ticks) / 10000;

      // Substreams are 0 Max, 1 Min, 2 Mean and 3 Standard Deviation. Any other line, including
      // "Data", reads substream 2.
      int substream = (line == "Max" ? 0 : line == "Min" ? 1 : line == "Mean" ? 2 : line == "Standard Deviation" ? 3 : 2);


      string resp = UtiliCoreRequest("Data.ashx/GetPMACData?streamId=" + pmacId + "_" + channelNumber +
                                     "&start=" + start + "&end=" + end +
                                     "&substream=" + substream);
      // An empty response, which every request failure also produces, throws
      // FileNotFoundException. A valid empty array returns an empty collection.
      if (resp != null && 0 < resp.Length)
      {
        HTTPData[] data = JsonConvert.DeserializeObject<HTTPData[]>(resp);
        foreach (HTTPData item in data)
        {
          // Narrowing the value from double to float can lose precision.
          dataPoints.Add(new PmacDataPoint(new DateTime(this.epoch.Ticks + (item.ts * 10000)), (float)item.v));
        }
      }
      else
      {
        throw new FileNotFoundException("File not found for site " + pmacId + " channel " + channelNumber);
      }

      return new ReadOnlyCollection<PmacDataPoint>(dataPoints);
    }

    /// <summary>
    /// Get Alarms
    /// </summary>
    /// <param name="startTime">The start time</param>
    /// <returns>The alarm collection</returns>
    public ReadOnlyCollection<PmacAlarm> GetAlarms(DateTime startTime)
    {
      List<PmacAlarm> alarms = new List<PmacAlarm>();

      // This is sent as lastExported. Unlike GetData, an empty response gives an empty collection
      // rather than an exception.
      long start = (startTime.Ticks - this.epoch.Ticks) / 10000;

      string resp = UtiliCoreRequest("DataSupportService.ashx/GetLatestAlarms?{\"lastExported\":" + start + "}");
      if (resp != null && 0 < resp.Length)
      {
        AlarmList[] alarmRecords = JsonConvert.DeserializeObject<AlarmList[]>(resp);
        foreach (AlarmList alarmRecord in alarmRecords)
        {
          DateTime alarmDate = new DateTime(this.epoch.Ticks + (alarmRecord.alarmDate * 10000));
          DateTime entryDate = new DateTime(this.epoch.Ticks + (alarmRecord.entryDate * 10000));

          // Descriptions get a prefix such as "Ch 3: " only when channel is above 0.
          PmacAlarm alarm = new PmacAlarm(
                alarmRecord.siteId,
                alarmRecord.channel,
                entryDate,
                alarmDate,
                ((alarmRecord.channel > 0) ? ("Ch " + alarmRecord.channel + ": ") : "") + alarmRecord.description
                );
          alarms.Add(alarm);
        }
      }

      return new ReadOnlyCollection<PmacAlarm>(alarms);
    }

    /// <summary>
    /// Update the local list of sites and channels
    /// </summary>
    private void RefreshChannelList()
    {
      // The list is built in a local and swapped in at the end, so readers never see it half
      // filled. Malformed JSON throws out of this method before the swap, leaving the old cache
      // and timestamp, so the next call retries.
      Dictionary<string,List<string>>channelList = new Dictionary<string ,List<string>>();

      string resp = UtiliCoreRequest("DataSupportService.ashx/GetAvailableChannelListForExport");
      if (resp != null && 0 < resp.Length)
      {
        SiteList[] sites = JsonConvert.DeserializeObject<SiteList[]>(resp);
        if (sites != null)
        {
          foreach (SiteList site in sites)
          {
            // Site 42 channel 5 becomes "0042" and "05", and longer ids are kept whole. Duplicate
            // site and channel pairs are stored once.
            string strSiteId = site.siteId.ToString().PadLeft(4, '0');
            string strChannelId = site.channelId.ToString().PadLeft(2, '0');
            if (!channelList.ContainsKey(strSiteId))
            {
              channelList.Add(strSiteId, new List<string>());
            }
            if (!channelList[strSiteId].Contains(strChannelId))
            {
              channelList[strSiteId].Add(strChannelId);
            }
          }
        }
        else
        {
          PmacLogManager.LogWriter.LogDebug("RefreshChannelList - deserialize failed.");
        }
      }
      this.channelList = channelList;
      this.lastChannelRefresh = DateTime.Now;
    }
    
  }
}
