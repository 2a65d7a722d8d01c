// Stand-in tables of the logger-file library PMAC_LGR (see LGR.cs): the BGS analogue inputs, the
// GPS channels and the Cello6 alarm and installation tables, with the members their callers use.
using System;
using System.Linq;

namespace PMAC_LGR.BGS
{
    /// <summary>
    /// Wraps sections in typed tables whose properties get and set text values by key through
    /// LgrTable, so a setter changes the file only when LGR.Save runs. BGS files get analogue
    /// inputs and GPS files get channels built as GPS_RawChannel. C6_LGR adds alarm and
    /// installation tables to those channels, and its LogRate is read from the logger's own
    /// section. C6_AlarmTable copies its thresholds once, at load, so edits to them reach the
    /// sections only through Commit. ToRaw scales by 255 over Range: 5 with Offset 0 and Range 10
    /// gives Math.Round(127.5), which is 128.
    /// </summary>
    public class BGS_LGR : LGR
    {
        public BGS_AnalogInputTable[] AnalogInput { get; private set; }

        internal override void Load()
        {
            AnalogInput = Tables("AnalogInput", t => new BGS_AnalogInputTable(t));
        }
    }

    /// <summary>
    /// A high/low pair of flags stored under Prefix + "High" and Prefix + "Low".
    /// </summary>
    public class BGS_AlarmFlags
    {
        private readonly LgrTable table;
        private readonly string prefix;

        internal BGS_AlarmFlags(LgrTable table, string prefix)
        {
            this.table = table;
            this.prefix = prefix;
        }

        public bool AlarmHigh
        {
            get { return table.Flag(prefix + "High"); }
            set { table.Set(prefix + "High", value); }
        }

        public bool AlarmLow
        {
            get { return table.Flag(prefix + "Low"); }
            set { table.Set(prefix + "Low", value); }
        }
    }

    /// <summary>
    /// An analogue input; its raw values are bytes, 0 to 255 spanning Offset to Offset + Range.
    /// </summary>
    public class BGS_AnalogInputTable
    {
        private readonly LgrTable table;

        internal BGS_AnalogInputTable(LgrTable table)
        {
            this.table = table;
        }

        public string Measurand
        {
            get { return table.Text("Measurand"); }
        }

        public double AlarmLevelHigh
        {
            get { return table.Number("AlarmLevelHigh"); }
            set { table.Set("AlarmLevelHigh", value); }
        }

        public double AlarmLevelLow
        {
            get { return table.Number("AlarmLevelLow"); }
            set { table.Set("AlarmLevelLow", value); }
        }

        public BGS_AlarmFlags AlarmStatus
        {
            get { return new BGS_AlarmFlags(table, "AlarmStatus"); }
        }

        public BGS_AlarmFlags AlarmMask
        {
            get { return new BGS_AlarmFlags(table, "AlarmMask"); }
        }

        public BGS_AlarmFlags AlarmDialout
        {
            get { return new BGS_AlarmFlags(table, "AlarmDialout"); }
        }

        public int ToRaw(double engineering)
        {
            return (int)Math.Round((engineering - table.Number("Offset")) * 255 / table.Number("Range"));
        }
    }
}

namespace PMAC_LGR.GPS
{
    public class GPS_LGR : LGR
    {
        public GPS_Channel[] Channels { get; private set; }

        internal override void Load()
        {
            Channels = Tables<GPS_Channel>("Channel", t => new GPS_RawChannel(t));
        }
    }

    /// <summary>
    /// A channel; raw values run InputOffset to InputOffset + InputRange for engineering values
    /// OutputOffset to OutputOffset + OutputRange.
    /// </summary>
    public class GPS_Channel
    {
        internal readonly LgrTable Table;

        internal GPS_Channel(LgrTable table)
        {
            Table = table;
        }

        public string Name
        {
            get { return Table.Text("Name"); }
        }

        public double HighThresholdEngineering
        {
            get { return Table.Number("HighThresholdEngineering"); }
            set { Table.Set("HighThresholdEngineering", value); }
        }

        public double LowThresholdEngineering
        {
            get { return Table.Number("LowThresholdEngineering"); }
            set { Table.Set("LowThresholdEngineering", value); }
        }

        public double InputOffset
        {
            get { return Table.Number("InputOffset"); }
        }

        public double InputRange
        {
            get { return Table.Number("InputRange"); }
        }

        public double OutputOffset
        {
            get { return Table.Number("OutputOffset"); }
        }

        public double OutputRange
        {
            get { return Table.Number("OutputRange"); }
        }

        public int GetRawValue(double engineering)
        {
            return (int)Math.Round(InputOffset + (engineering - OutputOffset) * InputRange / OutputRange);
        }
    }

    public class GPS_RawChannel : GPS_Channel
    {
        internal GPS_RawChannel(LgrTable table)
            : base(table)
        {
        }

        public bool InputCurrentlyHigh
        {
            get { return Table.Flag("InputCurrentlyHigh"); }
        }

        public bool InputCurrentlyLow
        {
            get { return Table.Flag("InputCurrentlyLow"); }
        }

        public bool HighAlarmEnabled
        {
            get { return Table.Flag("HighAlarmEnabled"); }
            set { Table.Set("HighAlarmEnabled", value); }
        }

        public bool LowAlarmEnabled
        {
            get { return Table.Flag("LowAlarmEnabled"); }
            set { Table.Set("LowAlarmEnabled", value); }
        }
    }
}

namespace PMAC_LGR.Cello6
{
    public class C6_LGR : GPS.GPS_LGR
    {
        public C6_AlarmTable Alarms { get; private set; }
        public C6_Installation Installation { get; private set; }

        internal override void Load()
        {
            base.Load();
            Alarms = new C6_AlarmTable(Tables("Alarm", t => t));
            Installation = new C6_Installation(Logger, Tables("Installation", t => new C6_InstallationChannel(t)));
        }
    }

    /// <summary>
    /// Alarm thresholds in pulse counts per log interval. Changes are held until Commit puts them
    /// into the file's tables.
    /// </summary>
    public class C6_AlarmTable
    {
        private readonly LgrTable[] tables;

        internal C6_AlarmTable(LgrTable[] tables)
        {
            this.tables = tables;
            Channels = tables.Select(t => new C6_AlarmChannel
            {
                Index = (int)t.Number("Index"),
                HighThreshold = (ushort)t.Number("HighThreshold"),
                LowThreshold = (ushort)t.Number("LowThreshold"),
            }).ToArray();
        }

        public C6_AlarmChannel[] Channels { get; private set; }

        public void Commit()
        {
            for (int i = 0; i < tables.Length; i++)
            {
                tables[i].Set("HighThreshold", Channels[i].HighThreshold);
                tables[i].Set("LowThreshold", Channels[i].LowThreshold);
            }
        }
    }

    public class C6_AlarmChannel
    {
        public int Index { get; set; }
        public ushort HighThreshold { get; set; }
        public ushort LowThreshold { get; set; }
    }

    public class C6_Installation
    {
        private readonly LgrTable logger;

        internal C6_Installation(LgrTable logger, C6_InstallationChannel[] channels)
        {
            this.logger = logger;
            Channels = channels;
        }

        /// <summary>
        /// Seconds between logged samples.
        /// </summary>
        public int LogRate
        {
            get { return (int)logger.Number("LogRate"); }
        }

        public C6_InstallationChannel[] Channels { get; private set; }
    }

    public class C6_InstallationChannel
    {
        private readonly LgrTable table;

        internal C6_InstallationChannel(LgrTable table)
        {
            this.table = table;
        }

        public int ChannelIndex
        {
            get { return (int)table.Number("ChannelIndex"); }
        }

        public double VolumePerPulse
        {
            get { return table.Number("VolumePerPulse"); }
        }
    }
}
