/*
 * Plain record of one reading for a site and channel, with its site reference, timestamp and value
 * as a double, filled field by field after the empty constructor or all at once.
 */
using System;

namespace Tellano.PmacOPC.PmacConnection.EnterprisePmac
{
    public class outputRecord
    {
        public int SiteID;
        public int Channel;
        public string SiteRef;
        public DateTime Timestamp;
        public double Data;
        public outputRecord() { }
        public outputRecord(int SiteID, int Channel, string SiteRef, DateTime Timestamp, double Data)
        {
            this.SiteID = SiteID;
            this.Channel = Channel;
            this.SiteRef = SiteRef;
            this.Timestamp = Timestamp;
            this.Data = Data;
        }            
    }
}
