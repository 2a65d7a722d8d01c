/*
 * Catalogues the OPC HDA item attributes and aggregates as static arrays, and a static constructor
 * indexes the aggregate array into lookup dictionaries by id and by name. The enums give the
 * numeric codes that the rest of the plug-in uses as keys and results. DBAPlugin's constructor
 * reads AggregatesOPCbyID with AggregateType values cast to int, and it copies
 * ItemAttributesOPCdef into its own attribute table. DataProcessedDBA switches on the same
 * aggregate ints, and DataRawDBA stamps raw points with combined OPCHDAQuality bits.
 */
using System.Collections.Generic;
using System.Diagnostics;

namespace HDAPluginDBA
{
    public class Definitions
    {
        public static Dictionary<int, DefItemAttribute> ItemAttributesOPCbyID =
        new Dictionary<int, DefItemAttribute>();

        public static Dictionary<string, DefItemAttribute> ItemAttributesOPCbyName =
             new Dictionary<string, DefItemAttribute>();

        /// <summary>
        /// Ten attributes with ids 1–4, 7–9 and 11–13. The gaps are allowed, but ids must stay
        /// unique, because DBAPlugin adds each entry to a dictionary keyed by Id and a repeated id
        /// would make that constructor throw. The Type argument gives the .NET type of the
        /// attribute's value.
        /// </summary>
        public static DefItemAttribute[] ItemAttributesOPCdef =
        {
            new DefItemAttribute(  1, "OPCHDA_DATA_TYPE",
                "Data type for the item"
                ,typeof(short)),
            new DefItemAttribute(  2, "OPCHDA_DESCRIPTION",
                "Item Description."
                ,typeof(string)),
            new DefItemAttribute(  3, "OPCHDA_ENG_UNITS",
                "Label to use in displays to define the units for the item."
                ,typeof(string)),
           new DefItemAttribute(  4, "OPCHDA_STEPPED",
                "Specifies whether data from the history repository should be displayed as interpolated or stepped data." 
                ,typeof(bool)),

            new DefItemAttribute(  7, "OPCHDA_NODE_NAME",
                "Machine which is the source for the item.  This is intended to be the broadest category for defining sources."
                ,typeof(string)),
            new DefItemAttribute(  8, "OPCHDA_PROCESS_NAME",
                "Process which is the source for the item."
                ,typeof(string)),
            new DefItemAttribute(  9, "OPCHDA_SOURCE_NAME",
                "Name of the item on the source.  For an OPC DA server, this is the ItemID."
                ,typeof(string)),


            new DefItemAttribute( 11, "OPCHDA_NORMAL_MAXIMUM",
                "Upper limit for the normal value range for the item."
                ,typeof(double)),
            new DefItemAttribute( 12, "OPCHDA_NORMAL_MINIMUM",
                "Lower limit for the normal value range for the item."
                ,typeof(double)),
           new DefItemAttribute( 13, "OPCHDA_ITEMID",
                "Item id. This is used to allow filtering in the CreateBrowse method."
                ,typeof(string))
       };

        public static Dictionary<int, DefAggregate> AggregatesOPCbyID =
        new Dictionary<int, DefAggregate>();

        public static Dictionary<string, DefAggregate> AggregatesOPCbyName =
             new Dictionary<string, DefAggregate>();

        /// <summary>
        /// Each Id here must equal the AggregateType value of the same name. Callers look entries
        /// up by casting the enum, so OPCHDA_AVERAGE becomes key 3 and OPCHDA_COUNT becomes key 5.
        /// The order of the array does not affect lookups.
        /// </summary>
        public static DefAggregate[] AggregatesOPCdef =
        {
			    new DefAggregate(  1, "OPCHDA_INTERPOLATIVE",
                "Do not retrieve an AggregateType.  This is used for retrieving interpolated values."),
			    new DefAggregate(  2, "OPCHDA_TOTAL",
                "Retrieve the totalized  value (time integral) of the data over the resample interval."),
			    new DefAggregate(  3, "OPCHDA_AVERAGE",
                "Retrieve the average data over the resample interval."),
			    new DefAggregate(  4, "OPCHDA_TIMEAVERAGE",
                "Retrieve the time weighted average data over the resample interval."),
			    new DefAggregate(  5, "OPCHDA_COUNT",
                "Retrieve the number of raw values over the resample interval."),
			    new DefAggregate(  6, "OPCHDA_STDEV",
                "Retrieve the standard deviation over the resample interval."),
			    new DefAggregate(  7, "OPCHDA_MINIMUMACTUALTIME",
                "Retrieve the minimum value in the resample interval and the timestamp of the minimum value."),
			    new DefAggregate(  8, "OPCHDA_MINIMUM",
                "Retrieve the minimum value in the resample interval."),
			    new DefAggregate(  9, "OPCHDA_MAXIMUMACTUALTIME",
                "Retrieve the maximum value in the resample interval and the timestamp of the maximum value."),
			    new DefAggregate( 10, "OPCHDA_MAXIMUM",
                "Retrieve the maximum value in the resample interval."),
			    new DefAggregate( 11, "OPCHDA_START",
                "Retrieve the value at the beginning of the resample interval. The time stamp is the time stamp of the beginning of the interval."),
			    new DefAggregate( 12, "OPCHDA_END",
                "Retrieve the value at the end of the resample interval. The time stamp is the time stamp of the end of the interval."),
			    new DefAggregate( 13, "OPCHDA_DELTA",
                "Retrieve the difference between the first and last value in the resample interval."),
			    new DefAggregate( 14, "OPCHDA_REGSLOPE",
                "Retrieve the slope of the regression line over the resample interval."),
			    new DefAggregate( 15, "OPCHDA_REGCONST",
                "Retrieve the intercept of the regression line over the resample interval. This is the value of the regression line at the start of the interval."),
			    new DefAggregate( 16, "OPCHDA_REGDEV",
                "Retrieve the standard deviation of the regression line over the resample interval."),
			    new DefAggregate( 17, "OPCHDA_VARIANCE",
                "Retrieve the variance over the sample interval ."),
			    new DefAggregate( 18, "OPCHDA_RANGE",
                "Retrieve the difference between the minimum and maximum value over the sample interval."),
			    new DefAggregate( 19, "OPCHDA_DURATIONGOOD",
                "Retrieve the duration (in seconds) of time in the interval during which the data is good."),
			    new DefAggregate( 20, "OPCHDA_DURATIONBAD",
                "Retrieve the duration (in seconds) of time in the interval during which the data is bad."),
			    new DefAggregate( 21, "OPCHDA_PERCENTGOOD",
                "Retrieve the percent of data (1 equals 100 percent) in the interval which has good quality."),
			    new DefAggregate( 22, "OPCHDA_PERCENTBAD",
                "Retrieve the percent of data (1 equals 100 percent) in the interval which has bad quality."),
			    new DefAggregate( 23, "OPCHDA_WORSTQUALITY",
                "Retrieve the worst quality of data in the interval."),
			    new DefAggregate( 24, "OPCHDA_ANNOTATIONS",
                "Retrieve the number of annotations in the interval.")
        };

        /// <summary>
        /// Static field initializers run in text order before this body, so both dictionaries
        /// already exist when the loop fills them. This runs once, on first use of Definitions.
        /// </summary>
        static Definitions()
        {
            foreach (DefAggregate agg in AggregatesOPCdef)
            {
                // A repeated Id or Name in AggregatesOPCdef makes Add throw here. The type
                // initializer then fails, and every later use of Definitions throws
                // TypeInitializationException.
                AggregatesOPCbyID.Add(agg.Id, agg);
                AggregatesOPCbyName.Add(agg.Name, agg);
            }

        }
    }
    /// <summary>
    /// Value 0 has no entry in AggregatesOPCdef, so looking OPCHDA_NOAGGREGATE up in
    /// AggregatesOPCbyID throws KeyNotFoundException. DataProcessedDBA.ProcessDatapoint handles
    /// only AVERAGE and COUNT. For every other value it returns HRESULTS.OpcInvalidAggregate and
    /// sets the raw index to -1.
    /// </summary>
    public enum AggregateType
    {
        OPCHDA_NOAGGREGATE = 0,
        OPCHDA_INTERPOLATIVE = 1,
        OPCHDA_TOTAL = 2,
        OPCHDA_AVERAGE = 3,
        OPCHDA_TIMEAVERAGE = 4,
        OPCHDA_COUNT = 5,
        OPCHDA_STDEV = 6,
        OPCHDA_MINIMUMACTUALTIME = 7,
        OPCHDA_MINIMUM = 8,
        OPCHDA_MAXIMUMACTUALTIME = 9,
        OPCHDA_MAXIMUM = 10,
        OPCHDA_START = 11,
        OPCHDA_END = 12,
        OPCHDA_DELTA = 13,
        OPCHDA_REGSLOPE = 14,
        OPCHDA_REGCONST = 15,
        OPCHDA_REGDEV = 16,
        OPCHDA_VARIANCE = 17,
        OPCHDA_RANGE = 18,
        OPCHDA_DURATIONGOOD = 19,
        OPCHDA_DURATIONBAD = 20,
        OPCHDA_PERCENTGOOD = 21,
        OPCHDA_PERCENTBAD = 22,
        OPCHDA_WORSTQUALITY = 23,
        OPCHDA_ANNOTATIONS = 24
    }

    public enum HDAEditType
    {
        OPCHDA_INSERT = 1,
        OPCHDA_REPLACE = 2,
        OPCHDA_INSERTREPLACE = 3,
        OPCHDA_DELETE = 4
    }

    /// <summary>
    /// DBAPlugin.ServerStatus starts as Up, and ServerStatusString holds its text form.
    /// </summary>
    public enum HDAServerStatus
    {
        Up = 1,
        Down = 2,
        Indeterminate = 3
    }

    /// <summary>
    /// The low byte holds the quality. Its top two bits give the major state: 0 is bad, 64 is
    /// uncertain and 192 is good. Multiples of 4, ORed in, give the substatus.
    /// </summary>
    public enum OPCHDAQuality
    {
        BAD = 0, // no data
        UNCERTAIN = 64, // value not certain
        GOOD = 192, // quality good

        // low bit 0-1
        CONFIG_ERROR = (BAD | 4),

        /// <summary>
        /// Because BAD is 0, each BAD substatus equals its bare number, so NOT_CONNECTED is 8.
        /// </summary>
        NOT_CONNECTED = (BAD | 8),

        DEVICE_FAILURE = (BAD | 12),

        SENSOR_FAILURE = (BAD | 16),

        LAST_KNOWN = (BAD | 20),

        COMM_FAILURE = (BAD | 24),

        // gap = used for filling gaps
        OUT_OF_SERVICE = (BAD | 28),

        // value of time is good, value is guilty
        LAST_USABLE = (UNCERTAIN | 4),

        // low bit 0-3
        // cal does not affect the main quality bits, but are super seted
        SENSOR_CAL = (UNCERTAIN | 16),

        /// <summary>
        /// UNCERTAIN | 20 gives 84, which keeps the uncertain bits and adds substatus 20.
        /// </summary>
        EGU_EXCEEDED = (UNCERTAIN | 20),

        SUB_NORMAL = (UNCERTAIN | 24),

        // faked by operator/engineer
        LOCAL_OVERRIDE = (0xD8),  // 11011000 

        /// <summary>
        /// These flags lie above the low 16 bits, so they can be ORed with a low-byte quality
        /// without overlap. DataRawDBA stores RAW | GOOD, which is 0x40000 + 192 = 262336.
        /// </summary>
        EXTRADATA = 0x10000,
        INTERPOLATED = 0x20000,
        RAW = 0x40000,
        CALCULATED = 0x80000,
        NOBOUND = 0x100000,
        NODATA = 0x200000,
        DATALOST = 0x400000,
        CONVERSION = 0x800000,
        PARTIALDATA = 0x1000000
    }    
}
