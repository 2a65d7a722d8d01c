using System;

namespace HDAPluginDBA
{
    /// <summary>
    /// Defines constants for some commonly used COM result codes.
    /// </summary>
    public class HRESULTS
    {
        /// <summary>
        /// Values are signed 32-bit forms of the COM HRESULTs. Negative codes are failures and
        /// non-negative codes are successes, so False (1) still counts as success.
        /// </summary>
        public const int OpcInvalidPID = -1073479165;
        public const int OpcInvalidHandle = -1073479679;
        public const int OpcBadType = -1073479676;
        public const int OpcPublic = -1073479675;
        public const int OpcBadRights = -1073479674;
        public const int OpcUnknownItemId = -1073479673;
        public const int OpcInvalidItemId = -1073479672;
        public const int OpcInvalidFilter = -1073479671;
        public const int OpcUnknownPath = -1073479670;
        public const int OpcUnknownAttribute = -1073475576;
        public const int OpcNotAvailable = -1073475575;
        public const int OpcInvalidAggregate = -1073475580;
        public const int OpcInvalidDataType = -1073475574;
        public const int OpcDataExists = -1073475573;
        public const int OpcInvalidAttributeId = -1073475572;
        public const int OpcNoDataExists = -1073475571;
        public const int OpcInvalidConfigFile = -1073479664;

        public const int OpcRange = -1073479669;
        public const int OpcDuplicateName = -1073479668;
        public const int OpcUnsupportedRate = 262157;
        public const int OpcClamp = 262158;
        public const int OpcInUse = 262159;
        public const int OpcNotFound = -1073479663;



        public const int OpcNotImplemented = -2147467263;

        public const int NoInterface = -2147467262;
        public const int Abort = -2147467260;
        public const int Fail = -2147467259;
        public const int OutOfMemory = -2147024882;
        public const int InvalidArgument = -2147024809;
        public const int Exception = -2147417851;
        public const int NoConnection = -2147220992;
        public const int AdviseLimit = -2147220991;
        public const int NoData = 1074008066;
        public const int Inserted = 1074008078;
        public const int Replaced = 1074008079;
        public const int NoFilter = -2147217401;
        public const int MaximumExceeded = -1073475583;
        public const int Ok = 0;
        public const int False = 1;

        /// literally means that more data is available but it could not be returned because
        /// a maximum value or time was reached. The client may call the function again with
        /// adjusted input parameters to continue reading.
        public const int OpcMoreData = 1074008067;

        /// used for basic and interpolated data 
        public const int OpcCurrentValue = 1074008069;

        /// used for aggregates 
        public const int OpcExtraData = 1074008070;


        /// <summary>A function to determine whether an HRESULT is a failure.</summary>
        public static bool Failed(int hresultcode)
        {
            // Only the sign bit decides; for example Fail (-2147467259) fails while NoData
            // (1074008066) succeeds.
            return hresultcode < 0;
        }

        /// <summary>A function to determine whether an HRESULT is a success.</summary>
        public static bool Succeeded(int hresultcode)
        {
            return hresultcode >= 0;
        }
    }
}
