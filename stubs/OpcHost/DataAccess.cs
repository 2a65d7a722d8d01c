// Stand-in for the OPC DA host program, which is not rebuilt here: the base class, callbacks and
// value type that the plug-in names. The host (here the example or a test) sets the callbacks.
using System;

namespace QuaveTo
{
    /// <summary>
    /// Adds an item to the server's address space; 0 when it was added.
    /// </summary>
    public delegate int AddItem(int handle, string name, short accessRights, object value, short quality, DateTime timestamp, int scanRate);

    public delegate int SetItemValue(int handle, object value, short quality, DateTime timestamp);

    public class DeviceItemValue
    {
        public int Handle;
        public object Value;
    }

    public class GenericServer
    {
        public AddItem cbAddItem;
        public SetItemValue cbSetItemValue;

        public static class DAServerDef
        {
            /// <summary>
            /// The CLSID the host registers the DA server under.
            /// </summary>
            public static string ClsidServer = "3a1a9c4e-7d2b-4f57-9c1e-5b6d8e2f4a10";
        }
    }
}

namespace ConfigBuilder
{
    public enum OPCQuality : short
    {
        GOOD = 192,
    }

    public enum OPCAccess : short
    {
        READABLE = 1,
        READWRITEABLE = 3,
    }

    public enum SignalType
    {
        INTERN,
    }

    /// <summary>
    /// The configured definition of an item; each "Specified" flag says that its value is set.
    /// </summary>
    public class ConfigDefs
    {
        public OPCQuality quality;
        public bool qualitySpecified;
        public bool activeDef;
        public OPCAccess accRight;
        public bool accRightSpecified;
        public System.Xml.XmlQualifiedName dataType;
        public bool dataTypeSpecified;
        public string deviceAddr;
        public bool deviceAddrSpecified;
        public string deviceID;
        public bool deviceIDSpecified;
        public int scanRate;
        public bool scanRateSpecified;
        public SignalType signalType;
        public bool signalTypeSpecified;
    }

    public class ItemData
    {
        public string name;
        public int handle;
        public ConfigDefs itemDefs;
        public object Value;
        public OPCQuality Quality;
        public DateTime Timestamp;
        public int Error;
        public QuaveTo.EventSource AESource;
    }
}
