using System.Collections.Generic;

namespace HDAPluginDBA
{
     public class DBAPlugin
     {
         // general plug-in definitions
         public static HDAServerStatus ServerStatus = HDAServerStatus.Up;
         public static string ServerStatusString = "running";

         /// <summary>
         /// These are static lists filled by the instance constructor; each new DBAPlugin fills
         /// them again from the start.
         /// </summary>
         public static List<DefAggregate> Aggregates = new List<DefAggregate>();
         public static Dictionary<int, DefItemAttribute> ItemAttributes = new Dictionary<int,DefItemAttribute>();

         public DBAPlugin()
         {
             Aggregates.Clear();
             ItemAttributes.Clear();

             // standard aggregates that must be supported
             Aggregates.Add(Definitions.AggregatesOPCbyID[(int)AggregateType.OPCHDA_AVERAGE]);
             // Average (3) and count (5) are the only aggregates that ProcessDatapoint handles.
             Aggregates.Add(Definitions.AggregatesOPCbyID[(int)AggregateType.OPCHDA_COUNT]);

             // supported item attributes
             foreach (DefItemAttribute attr in Definitions.ItemAttributesOPCdef)
             {
                 ItemAttributes.Add(attr.Id, attr);
             }
         }
     }
}
