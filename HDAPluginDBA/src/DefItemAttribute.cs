using System;

namespace HDAPluginDBA
{
    /// <summary>
    /// An class that stores the definition of a item attribute.
    /// </summary>
    public class DefItemAttribute
    {
        public int Id;
        public string Name;
        public string Description;
        /// <summary>
        /// CreateBrowser compares a filter's exact runtime type with this type, so subclasses and
        /// boxed conversions do not match.
        /// </summary>
        public Type DataType;

        public DefItemAttribute(
            int id,
            string name,
            string description,
            Type dataType)
        {
            Id = id;
            Name = name;
            Description = description;
            DataType = dataType;
        }
    }
}
