// Stand-in for the OPC AE host program, which is not rebuilt here: the event definitions, the
// area tree and the subscription types that AlarmEventServer names.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace QuaveTo
{
    public enum EventType
    {
        SimpleEvent = 1,
        TrackingEvent = 2,
        ConditionEvent = 4,
    }

    public static class NSGlobals
    {
        public const int S_OK = 0;
        public const int E_NOT_IMPL = unchecked((int)0x80004001);
    }

    public class EventAttributeDef
    {
        public EventAttributeDef(int id, string name, Type type)
        {
            ID = id;
        }

        public int ID { get; private set; }
    }

    public class SubConditionDef
    {
        public SubConditionDef(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class ConditionDef
    {
        public ConditionDef(string name, int severity, SubConditionDef[] subConditions = null)
        {
            Name = name;
            SubConditions = subConditions ?? new SubConditionDef[0];
        }

        public string Name { get; private set; }
        public SubConditionDef[] SubConditions { get; private set; }
    }

    public class EventCategoryDef
    {
        public EventCategoryDef(int id, string name, EventType type, EventAttributeDef[] attributes = null)
            : this(id, name, type, new ConditionDef[0], attributes)
        {
        }

        public EventCategoryDef(int id, string name, EventType type, ConditionDef[] conditions, EventAttributeDef[] attributes)
        {
            ID = id;
            Name = name;
            EType = type;
            Conditions = conditions;
            Attr = attributes;
        }

        public int ID { get; private set; }
        public string Name { get; private set; }
        public EventType EType { get; private set; }
        public ConditionDef[] Conditions { get; private set; }
        public EventAttributeDef[] Attr { get; private set; }

        /// <summary>
        /// The category's attribute with the id, or null.
        /// </summary>
        public EventAttributeDef GetAttributeDef(int id)
        {
            return Attr == null ? null : Array.Find(Attr, a => a.ID == id);
        }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// A node of the area tree; its full name joins the names below the root with '.'.
    /// </summary>
    public class EventArea
    {
        private readonly List<EventArea> areas = new List<EventArea>();
        private readonly List<EventSource> sources = new List<EventSource>();

        public EventArea(string name, EventArea parent = null)
        {
            Name = name;
            Parent = parent;
            if (parent != null)
            {
                parent.areas.Add(this);
            }
        }

        public string Name { get; private set; }
        public EventArea Parent { get; private set; }

        public string FullName
        {
            get { return Parent == null ? string.Empty : (Parent.FullName.Length == 0 ? Name : Parent.FullName + "." + Name); }
        }

        internal void Add(EventSource source)
        {
            sources.Add(source);
        }

        /// <summary>
        /// The source with the full name anywhere below this area, or null.
        /// </summary>
        public EventSource FindSource(string fullName)
        {
            EventSource found = sources.Find(s => s.FullName == fullName);
            for (int i = 0; found == null && i < areas.Count; i++)
            {
                found = areas[i].FindSource(fullName);
            }
            return found;
        }
    }

    /// <summary>
    /// A source of events in an area, tied to the DA item whose handle is DAItemIndex.
    /// </summary>
    public class EventSource
    {
        public EventSource(EventArea parent, string name, EventCategoryDef category, int daItemIndex, int severity = 500)
        {
            Parent = parent;
            Name = name;
            Category = category;
            DAItemIndex = daItemIndex;
            Severity = severity;
            parent.Add(this);
        }

        public EventArea Parent { get; private set; }
        public string Name { get; private set; }
        public EventCategoryDef Category { get; private set; }
        public int DAItemIndex { get; private set; }
        public int Severity { get; private set; }

        public string FullName
        {
            get { return Parent.FullName.Length == 0 ? Name : Parent.FullName + "." + Name; }
        }

        public EventType EType
        {
            get { return Category.EType; }
        }

        public ConditionDef[] Conditions
        {
            get { return Category.Conditions; }
        }
    }

    public class SubscriptionList : ArrayList
    {
        private readonly Mutex mutex = new Mutex();

        public void Lock()
        {
            mutex.WaitOne();
        }

        public void Unlock()
        {
            mutex.ReleaseMutex();
        }

        public EventSubscription[] GetAll()
        {
            Lock();
            try
            {
                return (EventSubscription[])ToArray(typeof(EventSubscription));
            }
            finally
            {
                Unlock();
            }
        }
    }

    /// <summary>
    /// A client's subscription, entered in its server's list.
    /// </summary>
    public class EventSubscription
    {
        private readonly SubscriptionList list;

        public EventSubscription(SubscriptionList list)
        {
            this.list = list;
            list.Add(this);
        }

        public void Remove()
        {
            list.Remove(this);
        }

        public virtual void onSendSimpleEvent(EventSource source, DateTime eventTime, string message, object[] attributes)
        {
        }

        public virtual void onSendTrackingEvent(EventSource source, DateTime eventTime, string message, string actorID, object[] attributes)
        {
        }
    }

    public class EventCondition
    {
        public ConditionDef Def;
        public EventSource Source;

        public virtual void onHandleStateChange(DateTime eventTime, ConditionDef activeCondition, string activeSubConditionName, object[] attributes)
        {
        }
    }

    public class AEConditionState
    {
    }

    public class EventAreaBrowser
    {
    }
}
