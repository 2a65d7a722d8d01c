using System.Collections.Generic;

namespace HDAPluginDBA
{
     public class DBAPlugin
     {
         // general plug-in definitions
         public static HDAServerStatus ServerStatus = HDAServerStatus.Up;
         public static string ServerStatusString = "running";

         /// <summary>
         /// These are static lists filled by the instance constructor, so each new DBAPlugin adds
         /// the aggregates again. The Add on the dictionary throws a duplicate key error on a
         /// second construction.
         /// </summary>
         public static List<DefAggregate> Aggregates = new List<DefAggregate>();
         public static Dictionary<int, DefItemAttribute> ItemAttributes = new Dictionary<int,DefItemAttribute>();

         public DBAPlugin()
         {
             // standard aggregates that must be supported
             Aggregates.Add(Definitions.AggregatesOPCbyID[3]);
             // Average (3) and count (5) are the only aggregates that ProcessDatapoint handles.
             Aggregates.Add(Definitions.AggregatesOPCbyID[5]);

             // supported item attributes
             foreach (DefItemAttribute attr in Definitions.ItemAttributesOPCdef)
             {
                 ItemAttributes.Add(attr.Id, attr);
             }
         }
     }
}
