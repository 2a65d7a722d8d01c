/*
 * Immutable record of one alarm for a pmac id and channel, holding the alarm text, the time the
 * alarm occurred and a separate entry time, all set only through the constructor.
 */
using System;

namespace Tellano.PmacOPC.PmacConnection
{
    public class PmacAlarm
    {
        public PmacAlarm(int pmacId, int channel, DateTime entryTime, DateTime alarmTime, string description)
        {
            this.PmacId = pmacId;
            this.Channel = channel;
            this.EntryTime = entryTime;
            this.AlarmTime = alarmTime;
            this.Description = description;
        }

        public int PmacId { get; private set; }
        public int Channel { get; private set; }
        public DateTime EntryTime { get; private set; }
        public DateTime AlarmTime { get; private set; }
        public string Description { get; private set; }
    }
}
