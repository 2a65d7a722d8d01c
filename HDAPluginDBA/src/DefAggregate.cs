namespace HDAPluginDBA
{
    /// <summary>
    /// An class that stores the definition of an aggregate.
    /// </summary>
    public class DefAggregate
    {
        /// <summary>
        /// Plain holder; nothing here checks the id or the name.
        /// </summary>
        public DefAggregate(int id, string name, string description)
        {
            Id = id;
            Name = name;
            Description = description;
        }

        public int Id;
        public string Name;
        public string Description;
        
    }
}
