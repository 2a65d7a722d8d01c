using System;

namespace HDAPluginDBA
{
    public class DataPoint
    {
        public object val;
        public int quality;
        public DateTime timestamp;
    }

    /// <summary>
    /// A value with its edit details: modification time, edit type and user.
    /// </summary>
    public class DataPointModified
    {
        public object val;
        public int quality;
        public DateTime timestamp;
        public DateTime modificationTime;
        public string user;
        public int editType;
    }

    /// <summary> SUPPORTED ANNOTATON ATTRIBUTES
    /// • Timestamp - DateTime field.
    /// • Annotation - String: The annotation text.
    /// • AnnotationTime - DateTime field.
    /// • User - String: The user that annotated the data.
    /// </summary>
    public class DataPointAnnotation
    {
        public DateTime timestamp;
        public string Text;
        public DateTime AnnotationTime;
        public string User;

    }
    
    /// <summary>
    /// The val and timestamp lists are filled together, so the same index gives one attribute
    /// sample.
    /// </summary>
    public class DataPointAttr
    {
        public DataPointAttr()
        {
           val =  new System.Collections.Generic.List<object>();
           timestamp = new System.Collections.Generic.List<DateTime>();

        }
        public Int32 attributeID;
        public System.Collections.Generic.List<object> val;
        public System.Collections.Generic.List<DateTime> timestamp;

    }
}
