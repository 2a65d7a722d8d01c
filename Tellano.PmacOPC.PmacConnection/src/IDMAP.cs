/*
 * Hands out small integer handles for each distinct combination of site, channel and function, and
 * maps a handle back to its combination. IDMAP holds one combination plus its handle, and its
 * equality and hash ignore the handle, so a fresh IDMAP built from the same three values finds the
 * stored entry. HandleToSite keys its dictionary by those entries and numbers new ones in the
 * order they are first asked for.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Tellano.PmacOPC.PmacConnection
{
    public class IDMAP
    {
        int itemHandle;
        uint SiteID;
        int channel;
        int functionID;

        public IDMAP(uint SiteID, int channel, int functionID, int itemHandle = 0)
        {
            this.SiteID = SiteID;
            this.channel = channel;
            this.functionID = functionID;
            this.itemHandle = itemHandle;
        }

        public void SetHandle(int itemHandle)
        {
            this.itemHandle = itemHandle;
        }

        public int GetHandle()
        {
            return itemHandle;
        }

        public uint GetSiteID()
        {
            return SiteID;
        }

        public int getChannel()
        {
            return this.channel;
        }

        public int GetFunction()
        {
            return this.functionID;
        }

        /// <summary>
        /// Two maps are equal when site, channel and function all match; the handle plays no part.
        /// </summary>
        public override bool Equals(object obj)
        {
            IDMAP id = obj as IDMAP;

            if (id == null)
            {
                return false;
            }

            return SiteID.Equals(id.SiteID) && channel.Equals(id.channel) && functionID.Equals(id.functionID);
        }

        public override int GetHashCode()
        {
            // Multiplying by 268435456 and 16777216 shifts function up 28 bits and channel up 24
            // bits before the XOR with the site; for function 1, channel 2, site 5 this gives
            // 268435456 + 33554432 = 301989888, XOR 5 = 301989893.
            return (int)(((functionID * 268435456) + (channel * 16777216)) ^ SiteID);
        }
    }

    public class HandleToSite
    {
        HashSet<IDMAP> mainmap = new HashSet<IDMAP>();
        Dictionary<IDMAP, IDMAP> maindict = new Dictionary<IDMAP,IDMAP>();

        public HandleToSite()
        {
            mainmap = new HashSet<IDMAP>();
            maindict = new Dictionary<IDMAP, IDMAP>();
        }

        /// <summary>
        /// A known combination returns its stored handle; a new one gets the dictionary count plus
        /// one, so the first is 1, the second 2, and 0 is never handed out.
        /// </summary>
        public int GetHandle(uint SiteID, int channel, int functionID)
        {
            int result = default(int);
            IDMAP inputVal = new IDMAP(SiteID, channel, functionID);
            IDMAP outputVal = new IDMAP(SiteID, channel, functionID);

            // Keyed by the IDMAP itself, so combinations whose hash codes meet stay apart.
            if (!maindict.TryGetValue(inputVal, out outputVal))
            {
                // new Site found
                inputVal.SetHandle(result = (maindict.Count()+1));
                // and store it
                try
                {
                    maindict.Add(inputVal, inputVal);
                }
                catch (ArgumentException ex)
                {
                    PmacLogManager.LogWriter.LogInfo("Failed to record Site Hash for " + SiteID + ":" + channel + ":" + functionID + "(" + ex.Message + ")");
                }
            }
            else
            {
                // existing Site found
                result = outputVal.GetHandle();
            }

            return result;
        }

        public IDMAP GetDetails(int Handle)
        {
            // Linear scan over every stored entry; null comes back when no entry has this handle,
            // such as 0 or a number above the count.
            foreach (KeyValuePair<IDMAP, IDMAP> kvp in maindict)
            {
                if (kvp.Value.GetHandle() == Handle)
                {
                    return kvp.Value;
                }
            }

            // return empty result
            return null;
        }
    }
}
