/*
 * Presents a shared tree of sites, channels and channel lines, fetched from the pmac connection,
 * as a browsable hierarchy with a cursor for each instance. The tree lives in static fields:
 * CreateBrowser builds the root with its single "Sites" branch on first use, and every instance
 * then moves its own currentBranch through that one tree with ChangeBrowsePosition. Nodes are
 * filled lazily: GetEnum first calls PopulateCurrentBranch, which loads only the level under the
 * cursor, while a lone "*" filter makes CreateBrowser load every site and channel up front.
 * GetItemID and GetBranchPosition turn cursor-relative names into dot-separated ids such as
 * "Sites.S1.C2.Data", and GetItemHandles stores those ids in a HandleList whose indices serve as
 * server handles. CreateBrowser must run before the other members, since they read currentBranch
 * and root.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;


using Tellano.PmacOPC.PmacConnection;
using Tellano.PmacOPC.PmacConnection.Interfaces;

namespace HDAPluginDBA
{
    public class Browser
    {
        /// <summary>
        /// One connection shared by every Browser instance; all site, channel and line lookups go
        /// through it.
        /// </summary>
        static IPmac pmac = PmacFactory.Create();
        /// <summary>
        /// Shared tree root, null until the first CreateBrowser call; every instance browses the
        /// same nodes, so anything one instance loads is visible to all the others.
        /// </summary>
        static Node root = null;

        public enum OperatorCodes
        {
            OPCHDA_EQUAL = 1,
            OPCHDA_LESS = 2,
            OPCHDA_LESSEQUAL = 3,
            OPCHDA_GREATER = 4,
            OPCHDA_GREATEREQUAL = 5,
            OPCHDA_NOTEQUAL = 6
        }
        /// <summary>
        /// ChangeBrowsePosition handles all three; any other value leaves the position unchanged
        /// and still returns Ok.
        /// </summary>
        public enum BrowseDirection
        {
            OPCHDA_BROWSE_UP = 1,
            OPCHDA_BROWSE_DOWN = 2,
            OPCHDA_BROWSE_DIRECT = 3
        }
        /// <summary>
        /// GetEnum treats LEAF and ITEMS alike, and FLAT lists every loaded item below the cursor
        /// with paths relative to it.
        /// </summary>
        public enum BrowseType
        {
            OPCHDA_BRANCH = 1,
            OPCHDA_LEAF = 2,
            OPCHDA_FLAT = 3,
            OPCHDA_ITEMS = 4
        }

        /// <summary>
        /// Joins node names into ids and positions and splits them back apart, so a node name that
        /// itself contains '.' cannot be reached by ChangeBrowsePosition or GetItemID.
        /// </summary>
        private const char Separator = '.';

        /// <summary>
        /// This instance's cursor into the shared tree; CreateBrowser sets it to root, and it is
        /// null before that.
        /// </summary>
        private Node currentBranch;

        /// <summary>
        /// attributeIDs and filters are saved by CreateBrowser and are index-aligned, so filters[i]
        /// belongs to attributeIDs[i].
        /// </summary>
        private int[] attributeIDs;
        private OperatorCodes[] operatorCodes;
        private object[] filters;

      
        /// <summary>
        /// Builds the shared tree if needed, puts the cursor at root and checks each attribute id
        /// against DBAPlugin.ItemAttributes. It returns 0 when all ids are valid, or 1 when any id
        /// is unknown or has a filter of the wrong type; in that case errors has one slot per
        /// attribute, and the valid slots stay 0 (Ok). filter must have at least as many entries as
        /// attrID.
        /// </summary>
        public int CreateBrowser(
            int[] attrID,
            OperatorCodes[] branchOperators,
            object[] filter,
            out int[] errors)
        {
            LogWriter.LogDebug("Browser.CreateBrowser");

            try
            {
                errors = null;

                Int32 rtc = 0;

                // Only the first CreateBrowser call builds the tree; later calls reuse it with
                // everything already loaded into it.
                if (root == null)
                {
                    rtc = CreateRootNode();
                }
               

                // CreateRootNode always returns 0, so this puts the cursor at root on every call,
                // before any validation.
                if (rtc == 0)
                {
                    // create a browser object.
                    currentBranch = root;
                }

            
                // Example: attrID {13, 99}, where 13 is defined and 99 is not, gives errors {0,
                // OpcUnknownAttribute} and rtc 1.
                for (int ii = 0; ii < attrID.Length; ii++)
                {
                    DefItemAttribute attrDef;
                    if (!DBAPlugin.ItemAttributes.TryGetValue(attrID[ii], out attrDef))
                    {
                        if (errors == null)
                        {
                            errors = new int[attrID.Length];
                        }

                        errors[ii] = HRESULTS.OpcUnknownAttribute;
                        rtc = 1;
                    }

                    else //attrDef existiert
                    {

                        // A null filter means no filter for this attribute. A non-null one must
                        // have exactly the declared type, with no conversion, so an Int32 filter
                        // on an Int16 attribute is rejected.
                        if (filter[ii] != null)
                        {
                            if (filter[ii].GetType() != attrDef.DataType)
                            {
                                if (errors == null)
                                {
                                    errors = new int[attrID.Length];
                                }

                                errors[ii] = HRESULTS.OpcInvalidDataType;
                                rtc = 1;
                                // The caller's filter array is changed in place, so the rejected
                                // value is not among the criteria saved below.
                                filter[ii] = null;
                            }
                        }
                    }
                }

                // A single "*" filter loads every site and channel at once in place of the lazy
                // fill; a null filter[0] means no filter.
                if (1 == filter.Length)
                {
                    if ("*".Equals(filter[0]))
                    {
                        // The |= keeps any earlier validation error; LoadItemTree itself always
                        // returns 0.
                        rtc |= LoadItemTree();
                    }
                }

                // no errors, initialize browser.
                if (rtc == 0)
                {
                    // create a browser object.
                    currentBranch = root;
                }

                // save filter criteria for later.
                attributeIDs = attrID;
                // The criteria are saved even when rtc is 1, with the rejected filters already set
                // to null.
                operatorCodes = branchOperators;
                filters = filter;

                LogWriter.LogDebug("Browser.CreateBrowser: attrID= " + (attrID == null ? "null" : attrID.Length.ToString())
                    + " bOperator=" + (branchOperators == null ? "null" : branchOperators.Length.ToString())
                     + " filter=" + (filter == null ? "null" : (filter.Length.ToString() + (filter.Length == 0 ? string.Empty : " filter1:" + filter[0])))
                     + " errors= " + (errors == null ? "null" : errors.Length.ToString()) + " = " + rtc);


                // for debugging.
                
                string nodes = "Nodes:"; ;
                // Walks and logs the whole shared tree on every call, so the cost grows with the
                // number of loaded nodes.
                nodes = DebugNodeTree(root, nodes, 1);
                LogWriter.LogDebug(nodes);

                return rtc;
            }
            catch (Exception e)
            {
                LogWriter.LogException("Browser.CreateBrowser failed:" + e.Message, e);
                throw;
            }
        }

        /// <summary>
        /// Returns a list component names that meet the filter criteria.
        /// </summary>
        public int GetEnum(BrowseType brwType, out int count, out String[] nodes)
        {
            // Before listing, the level under the cursor is loaded from the connection if it is
            // still empty. Deeper levels are not loaded, so FLAT lists only what earlier browsing
            // or LoadItemTree has already brought in.
            try
            {

                // build tree from current branch only.
                PopulateCurrentBranch();

                nodes = null;
                count = 0;

                Int32 rtc = HRESULTS.Ok;

                // get the list of items/branches that meet the filter criteria.
                switch (brwType)
                {
                    case BrowseType.OPCHDA_BRANCH:
                        {
                            // Names come back in insertion order, which is the order the
                            // connection returned them in.
                            count = currentBranch.Branches.Count;
                            nodes = new String[count];

                            for (int ii = 0; ii < count; ii++)
                            {
                                Node branch = (Node)currentBranch.Branches[ii];
                                nodes[ii] = branch.Name;
                            }

                            break;
                        }

                    case BrowseType.OPCHDA_LEAF:
                    case BrowseType.OPCHDA_ITEMS:
                        {
                            // Items are plain strings: channel line names, or "Data" for channels
                            // added by LoadItemTree.
                            nodes = (String[])currentBranch.Items.ToArray(typeof(String));
                            count = nodes.Length;
                            break;
                        }

                    case BrowseType.OPCHDA_FLAT:
                        {
                            // Paths are relative to the cursor: at site S1 with channel C2 holding
                            // line L1, the entry is "C2.L1".
                            nodes = GetSubBranchItems(currentBranch, String.Empty);
                            count = nodes.Length;
                            break;
                        }

                    default:
                        {
                            LogWriter.LogWarning("Browser.GetEnum - fail");
                            rtc = HRESULTS.Fail;
                            break;
                        }
                } // switch

                if (rtc == HRESULTS.Ok)
                {
                    // An empty result is still a success, but it returns False (1) so the caller
                    // can tell that nothing matched.
                    if (count == 0)
                    {
                        rtc = HRESULTS.False;
                    }
                }

                string nodenames = String.Empty;

                if (nodes != null)
                {
                    foreach (string s in nodes)
                    {
                        nodenames += nodenames.Length == 0 ? " Nodes: " : ",";
                        nodenames += s;
                    }
                }

                LogWriter.LogDebug("Browser.GetEnum BrowseType:" + brwType.ToString()
                         + " count:" + count.ToString()
                         + nodenames
                         + " returns " + rtc.ToString());

                return rtc;
            }
            catch (Exception e)
            {
                LogWriter.LogException("Browser.GetEnum failed:" + e.Message, e);
                throw;
            }
        }

        /// <summary>
        /// Changes the current position in the browse tree.
        /// </summary>
        public int ChangeBrowsePosition(
            BrowseDirection browseDirection,
            string branchPos)
        {
            try
            {
                switch (browseDirection)
                {
                    // Direct paths start below root, so the first name must be "Sites":
                    // "Sites.S1.C2" walks root → Sites → S1 → C2. Nothing is loaded here, so each
                    // name must already exist from earlier GetEnum calls or from LoadItemTree.
                    case BrowseDirection.OPCHDA_BROWSE_DIRECT:
                        {
                            if ((branchPos == null) || (branchPos == String.Empty))
                            {
                                currentBranch = root;
                            }
                            else
                            {
                                string[] branchnames = branchPos.Split(Separator);
                                Node node = root;

                                // search tree for specified name.
                                for (int ii = 0; ii < branchnames.Length; ii++)
                                {
                                    Node subnode = node.Find(branchnames[ii]);

                                    if (subnode == null)
                                    {
                                        LogWriter.LogWarning("Browser.ChangeBrowsePosition - direct browse failed");
                                        // On failure the cursor stays where it was, because
                                        // currentBranch is assigned only after the whole path has
                                        // matched.
                                        return HRESULTS.Fail;
                                    }

                                    node = subnode;
                                }

                                currentBranch = node;
                            }

                            break;
                        }

                    case BrowseDirection.OPCHDA_BROWSE_DOWN:
                        {
                            // Here branchPos is a single child name, not a dotted path; a null or
                            // missing name fails without moving the cursor.
                            Node down = currentBranch.Find(branchPos);

                            if (down == null)
                            {
                                LogWriter.LogWarning("Browser.ChangeBrowsePosition - browse down failed");
                                return HRESULTS.Fail;
                            }

                            currentBranch = down;
                            break;
                        }

                    case BrowseDirection.OPCHDA_BROWSE_UP:
                        {
                            // Moving up from root does nothing and still returns Ok; root is the
                            // only node in the tree with a null Parent.
                            if (currentBranch != root)
                            {
                                currentBranch = currentBranch.Parent;
                            }
                            break;
                        }
                } // switch


                // Every direction that reaches this point returns Ok, including values the switch
                // does not handle.
                int rtc = HRESULTS.Ok;

                LogWriter.LogDebug("Browser.ChangeBrowsePosition BranchPosition:" + branchPos
                    + " Browse direction: " + browseDirection.ToString()
                    + " returns:" + rtc.ToString());

                return rtc;
            }
            catch (Exception e)
            {
                LogWriter.LogException("Browser.ChangeBrowsePosition failed:" + e.Message, e);
                throw;
            }
        }

        /// <summary>
        /// Gets the ItemID for the specified item.
        /// </summary>
        public int GetItemID(
            string node,
            out string itemID)
        {
            try
            {
                itemID = null;
                Int32 rtc = HRESULTS.Ok;

                // An empty name maps to an empty id and returns Ok; a null node throws, and the
                // exception is logged and rethrown.
                if (node.Equals(string.Empty))
                {
                    itemID = String.Empty;
                    return rtc;
                }

                // All names but the last are walked as branches from the cursor; the last name may
                // be either an item or a branch.
                char[] delimiter = new char[] { Separator };
                string[] branchnames = node.Split(delimiter);

                // apply filters to find branch matching target.
                Node branch = currentBranch;
                string branchPos;
                // The id is absolute: it starts from the cursor's own position and then appends
                // each walked branch. Example: with the cursor at "Sites.S1", node "C2.Data" gives
                // "Sites.S1.C2.Data".
                GetBranchPosition(out branchPos);

                for (int ii = 0; ii < branchnames.Length - 1; ii++)
                {
                    // Like ChangeBrowsePosition, this only sees nodes that are already loaded.
                    branch = GetSubBranch(branch, branchnames[ii]);
                    if (branch == null)
                    {
                        LogWriter.LogWarning("Browser.GetItemID - GetSubBranch did not return a branch");
                        return HRESULTS.Fail;
                    }

                    if (branchPos == String.Empty)
                    {
                        branchPos = branch.Name;
                    }
                    else
                    {
                        branchPos += Separator + branch.Name;
                    }
                }

                // check that target is contained in branch.

                // test if node is an item.
                string[] items = (string[])branch.Items.ToArray(typeof(string));

                bool found = false;

                foreach (string item in items)
                {
                    if (item.Equals(branchnames[branchnames.Length - 1]))
                    {
                        found = true;
                        break;
                    }
                }

                // test if node is a branch.
                if (!found)
                {
                    // A branch name also counts, so ids can point at sites or channels as well as
                    // at lines.
                    foreach (Node subBranch in branch.Branches)
                    {
                        if (subBranch.Name.Equals(branchnames[branchnames.Length - 1]))
                        {
                            found = true;
                            break;
                        }
                    }

                    // endpoint not found.
                    if (!found)
                    {
                        LogWriter.LogWarning("Browser.GetItemID - node not found in branch.Branches");
                        // On failure itemID stays null and Fail is returned.
                        rtc = HRESULTS.Fail;
                    }
                }

                if (found)
                {
                    // branchPos is empty only when the cursor is at root and node holds a single
                    // name.
                    if (branchPos == String.Empty)
                    {
                        itemID = branchnames[branchnames.Length - 1];
                    }
                    else
                    {
                        itemID = branchPos + Separator + branchnames[branchnames.Length - 1];
                    }
                }


                LogWriter.LogDebug("Browser.GetItemID Node:" + node + " ItemID:" + itemID
                     + " returns " + rtc.ToString());


                return rtc;
            }
            catch (Exception e)
            {
                LogWriter.LogException("Browser.GetItemID failed:" + e.Message, e);
                throw;
            }
        }

        /// <summary>
        /// Gets the branch position for the current branch.
        /// </summary>
        public int GetBranchPosition(
            out string branchPosition)
        {
            // Walks up the Parent chain, putting each name in front, and stops at the nameless
            // root, which is never included. Example: the cursor at channel C2 under site S1 gives
            // "Sites.S1.C2"; at root the result is an empty string.
            try
            {
                // traverse tree from current branch until root is found.
                branchPosition = currentBranch.Name;

                Node parent = currentBranch.Parent;

                while ((parent != null) && (parent.Name != string.Empty))
                {
                    branchPosition = parent.Name + Separator + branchPosition;
                    parent = parent.Parent;
                }

                int rtc = HRESULTS.Ok;
                LogWriter.LogDebug("Browser.GetBranchPosition BranchPosition:" + branchPosition
                     + " returns " + rtc.ToString());

                return rtc;

            }
            catch (Exception e)
            {
                LogWriter.LogException("Browser.GetBranchPosition failed:" + e.Message, e);
                throw;
            }
        }

        /// <summary>
        /// Finds the handles for the items that match the specifed item ids.
        /// </summary>
        public int GetItemHandles(
            HandleList itemHandles,
            String[] itemID,
            int[] clientHnd,
            out int[] serverHnd,
            out int[] errors)
        {
            try
            {
                int rtc = HRESULTS.Ok;
                // Server handles are the indices returned by HandleList.Add, one per id. Ids are
                // not checked against the tree, and each call appends new entries even for ids
                // that are already registered. clientHnd must be at least as long as itemID.
                serverHnd = new int[itemID.Length];
                errors = null;

                // add ids into the list.
                for (int ii = 0; ii < itemID.Length; ii++)
                {
                    ItemInfo item = new ItemInfo();

                    item.Name = itemID[ii];
                    item.ClientHandle = clientHnd[ii];
                    // FileName holds the item id; DataModifiedDBA passes it on as the file to
                    // read, and ReleaseItemHandles clears it.
                    item.FileName = itemID[ii];

                    serverHnd[ii] = itemHandles.Add(item);
                }


                // dump out OPCChannel list.
                string hl = "Browser.GetItemHandles HandleList:";

                bool first = true;

                foreach (object obj in itemHandles)
                {
                    ItemInfo info = (ItemInfo)obj;
                    hl += ((first) ? String.Empty : ";") + info.Name + "," + info.Tag + "," + info.ClientHandle.ToString();
                    first = false;
                }

                hl += " ItemId:";
                first = true;

                foreach (string item in itemID)
                {
                    hl += ((first) ? String.Empty : ";") + item;
                    first = false;
                }

                hl += " ClientHandles:";
                first = true;

                foreach (int item in clientHnd)
                {
                    hl += ((first) ? String.Empty : ";") + item.ToString();
                    first = false;
                }

                hl += " ServerHandles:";
                first = true;

                foreach (int item in serverHnd)
                {
                    hl += ((first) ? String.Empty : ";") + item.ToString();
                    first = false;
                }

                hl += " Errors:";
                first = true;

                // errors is never assigned in this method, so enumerating the null array throws;
                // the empty catch lets the log line go on with an empty Errors section.
                try
                {
                    foreach (int item in errors)
                    {
                        hl += ((first) ? String.Empty : ";") + item.ToString();
                        first = false;
                    }
                }

                catch { }

                hl += " returns " + rtc.ToString();

                LogWriter.LogDebug(hl);



                return rtc;
            }
            catch (Exception e)
            {
                LogWriter.LogException("Browser.GetItemHandles failed:" + e.Message, e);
                throw;
            }
        }


        /// <summary>
        /// Releases the specified item handles.
        /// </summary>
        public int ReleaseItemHandles(
            HandleList itemHandles,
            int[] serverHnd,
            out int[] errors)
        {
            try
            {
                Int32 rtc = HRESULTS.Ok;
                errors = null;

                // Entries are never removed from the list, so indices handed out earlier stay
                // valid; releasing only clears FileName, and releasing the same handle twice
                // changes nothing further.
                if ((serverHnd != null) && (itemHandles != null))
                {
                    for (int ii = 0; ii < serverHnd.Length; ii++)
                    {
                        // A handle at or past Count gets InvalidArgument and sets rtc to 1. A
                        // negative handle reaches the indexer below, which throws, and the outer
                        // catch logs and rethrows it.
                        if (serverHnd[ii] >= itemHandles.Count)
                        {
                            if (errors == null)
                            {
                                errors = new int[serverHnd.Length];
                            }

                            errors[ii] = HRESULTS.InvalidArgument;
                            rtc = 1;
                        }
                        else
                        {
                            // update item info.
                            ItemInfo item = (ItemInfo)itemHandles[serverHnd[ii]];

                            if (item.FileName != null)
                            {
                                item.FileName = null;
                            }
                        }
                    }
                }


                string hl = "Browser.ReleaseItemHandles HandleList:";

                bool first = true;

                if (itemHandles != null)
                {
                    foreach (object obj in itemHandles)
                    {
                        ItemInfo info = (ItemInfo)obj;
                        hl += ((first) ? String.Empty : ";") + info.Name + "," + info.Tag + "," + info.ClientHandle.ToString();
                        first = false;
                    }
                }

                hl += " ServerHandles:";
                first = true;

                if (serverHnd != null)
                {
                    foreach (int item in serverHnd)
                    {
                        hl += ((first) ? String.Empty : ";") + item.ToString();
                        first = false;
                    }
                }

                hl += " Errors:";
                first = true;

                if (errors != null)
                {
                    foreach (int item in errors)
                    {
                        hl += ((first) ? String.Empty : ";") + item.ToString();
                        first = false;
                    }
                }

                hl += " returns " + rtc.ToString();

                LogWriter.LogDebug(hl);


                return rtc;
            }
            catch (Exception e)
            {
                LogWriter.LogException("Browser.ReleaseItemHandles failed:" + e.Message, e);
                throw;
            }
        }

        /// <summary>
        /// Verifies that the item ids are valid.
        /// </summary>
        public int ValidateItemIDs(
            HandleList itemHandles,
            String[] itemID,
            out int[] errors)
        {
            try
            {
                // Returns Ok with errors null; the body writes one debug line listing the handle
                // list, each entry's ToString value and the ids.
                Int32 rtc = HRESULTS.Ok;
                errors = null;

                // dump out OPCChannel list.
                string hl = "Browser.ValidateItemIDs HandleList:";

                bool first = true;

                foreach (object obj in itemHandles)
                {
                    ItemInfo info = (ItemInfo)obj;
                    hl += ((first) ? String.Empty : ";") + info.Name + "," + info.Tag + "," + info.ClientHandle.ToString();
                    first = false;
                }

                hl += " ItemHandles:";
                first = true;

                
                foreach (object obj in itemHandles)
                {
                    hl += ((first) ? String.Empty : ";") + obj.ToString();
                    first = false;
                }

                hl += " ItemId:";
                first = true;

                foreach (string item in itemID)
                {
                    hl += ((first) ? String.Empty : ";") + item;
                    first = false;
                }

                hl += " Errors:";
                first = true;

                if (errors != null)
                {
                    foreach (int item in errors)
                    {
                        hl += ((first) ? String.Empty : ";") + item.ToString();
                        first = false;
                    }
                }

                hl += " returns " + rtc.ToString();

                LogWriter.LogDebug(hl);



                return rtc;
            }
            catch (Exception e)
            {
                LogWriter.LogException("Browser.ValidateItemIDs failed:" + e.Message, e);
                throw;
            }
        }

        /// <summary>
        /// Builds the whole tree of sites and channels.
        /// </summary>
        private static int LoadItemTree()
        {
            LogWriter.LogDebug("Browser.LoadItemTree");
            
            // The shared tree that CreateBrowser made is filled in place, so other browsers keep
            // their positions in it.
            Node branch = (Node)root.Branches[0];

            foreach (string s in pmac.GetSiteList())
            {
                // Existing sites are reused, so a second load, or sites already added by lazy
                // browsing, do not create duplicates.
                Node site = branch.Find(s) ?? new Node(s);
                site.Tag = s;
                foreach (var c in pmac.GetChannels(s))
                {
                    // Channels that are already present keep whatever lines were loaded into them;
                    // only new channels are added.
                    if (site.Find(c) != null)
                    {
                        continue;
                    }
                    Node channel = new Node(c);
                    channel.Tag = c;
                    channel.Parent = site;
                    // Because this item makes Items non-empty, PopulateCurrentBranch never fetches
                    // real lines for channels added here.
                    channel.Items.Add("Data");
                    site.Branches.Add(channel);
                }
                // A new site has no Parent yet, which is how reused sites are told apart and kept
                // from being added twice.
                if (site.Parent == null)
                {
                    branch.Branches.Add(site);
                }
                site.Parent = branch;
            }

            return 0;
        }

        /// <summary>
        /// Creates the root node with its sites branch.
        /// </summary>
        private int CreateRootNode()
        {
            LogWriter.LogDebug("Browser.CreateRootNode");
            
            // The empty name marks the root: GetBranchPosition stops at it, and it never appears
            // in paths. Calling this again would replace the whole shared tree, so CreateBrowser
            // calls it only while root is null.
            root = new Node(String.Empty);
            root.Tag = "PMAC";

            // Root has exactly this one child; PopulateCurrentBranch and LoadItemTree reach the
            // sites level through root.Branches[0].
            Node branch = new Node("Sites");
            branch.Tag = "Sites";
            root.Branches.Add(branch);
            branch.Parent = root;

            return 0;
        }

        /// <summary>
        /// For Debugging purposes
        /// </summary>
        /// <returns> a string with all nodes</returns>
        private string DebugNodeTree(Node node,
            string nodes,
            int level)
        {

            // Each node goes on its own line, indented three spaces per level, with its items
            // listed after it; its children then follow one level deeper.
            nodes += "\r\n        ";

            for (int ii = 0; ii < level; ii++)
            {
                nodes += "   ";
            }

            nodes += "Name [" + node.Name + "] Tag [" + node.Tag + "]";

            if ((node.Items != null) && (0 < node.Items.Count))
            {
                nodes += " Items: ";

                foreach (string s in node.Items)
                {
                    nodes += s + ";";
                }
            }

            if ((node.Branches != null) && (0 < node.Branches.Count))
            {
                foreach (Node subnode in node.Branches)
                {
                    nodes = DebugNodeTree(subnode, nodes, level + 1);
                }
            }


            return nodes;
        }

        /// <summary>
        /// Fills the current branch with its sites, channels or data lines.
        /// </summary>
        private void PopulateCurrentBranch()
        {
            //if its the root node
            if (currentBranch == root)
            {
                // Root's only child is fixed, so there is nothing to load at this level.
                return;
            }

            // sites level
            if ((currentBranch == root.Branches[0]) && (currentBranch.Branches.Count == 0))
            {
                // The sites level is loaded once; as soon as any site exists it is not fetched
                // again, so later changes to the site list are not picked up.
                string[] sites = pmac.GetSiteList().ToArray();
                
                foreach (string site in sites)
                {
                    Node newSite = new Node(site);
                    newSite.Tag = site;
                    currentBranch.Branches.Add(newSite);
                    newSite.Parent = currentBranch;
                }

             
            }

            else //Channels level
            
            if ((currentBranch.Parent != null) && (currentBranch.Parent == root.Branches[0]) && (currentBranch.Branches.Count == 0))
            {
                // The channels of one site: currentBranch.Name is the site name passed to the
                // connection.
                string[] channels = pmac.GetChannels(currentBranch.Name).ToArray();
                
                foreach (var ch in channels)
                {
                    var channel = new Node(ch);
                    channel.Tag = ch;
                    currentBranch.Branches.Add(channel);
                    channel.Parent = currentBranch;
                }
            }

            else
            {
                // At the channel level the lines come from GetChannelLines(site, channel), with
                // the site taken from the parent's name. Nodes below channels match no case and
                // are left as they are.
                if ((currentBranch.Parent != null)
                    && (currentBranch.Parent.Parent != null)

                    && (currentBranch.Parent.Parent == root.Branches[0])
                    && (0 == currentBranch.Items.Count))
                {
                    foreach (var ln in pmac.GetChannelLines(currentBranch.Parent.Name, currentBranch.Name))
                    {
                        currentBranch.Items.Add(ln);
                    }
                }
            }


        }

        /// <summary>
        /// Returns the items of the branch and all its sub branches with their paths.
        /// </summary>
        private String[] GetSubBranchItems(Node branch, string basePath)
        {

            // Adds its own items first, then each sub branch recursively with that branch's name
            // and '.' added to the prefix; from the Sites node, for example, a line comes out as
            // "S1.C2.L1".
            ArrayList list = new ArrayList();

            for (int ii = 0; ii < branch.Items.Count; ii++)
            {
                list.Add(basePath + (string)branch.Items[ii]);
            }

            foreach (Node subBranch in branch.Branches)
            {
                list.AddRange(GetSubBranchItems(subBranch, basePath + subBranch.Name + Separator));
            }

            return (String[])list.ToArray(typeof(String));
        }

        /// <summary>
        /// Finds the sub branch with the specified name.
        /// </summary>
        private Node GetSubBranch(Node branch, string name)
        {
            // The same exact, case-sensitive, first-match search as Node.Find.
            foreach (Node subBranch in branch.Branches)
            {
                if (subBranch.Name.Equals(name))
                {
                    return subBranch;
                }
            }

            return null;
        }

    }
}
