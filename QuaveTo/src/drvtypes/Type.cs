using System.Xml;

namespace drvtypes
{
    /// <summary>
    /// XML schema names of the item data types, and the .NET type each one is held in.
    /// </summary>
    public class Type
    {
        public static readonly XmlQualifiedName BOOLEAN = new XmlQualifiedName("boolean", Namespace.XML_SCHEMA);
        public static readonly XmlQualifiedName LONG = new XmlQualifiedName("long", Namespace.XML_SCHEMA);
        public static readonly XmlQualifiedName FLOAT = new XmlQualifiedName("float", Namespace.XML_SCHEMA);
        public static readonly XmlQualifiedName STRING = new XmlQualifiedName("string", Namespace.XML_SCHEMA);

        /// <summary>
        /// The .NET type of a data type name above; null for any other name.
        /// </summary>
        public static System.Type GetSystemType(XmlQualifiedName dataType)
        {
            if (dataType == BOOLEAN)
                return typeof(bool);
            if (dataType == LONG)
                return typeof(long);
            if (dataType == FLOAT)
                return typeof(float);
            if (dataType == STRING)
                return typeof(string);
            return null;
        }
    }
}
