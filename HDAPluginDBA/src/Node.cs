/*
 * A named tree node with child branch nodes, plain string items and a link back to its parent.
 */
using System;
using System.Collections;

namespace HDAPluginDBA
{
    public class Node
    {
        public Node(string name)
        {
            Name = name;
            Branches = new ArrayList();
            Items = new ArrayList();
        }

        public string Name { get; private set; }
        public ArrayList Branches { get; private set; }
        public ArrayList Items { get; private set; }
        public Node Parent { get; set; }
        public string Tag { get; set; }

        /// <summary>
        /// Returns the first direct child whose name equals branchName exactly (case-sensitive), or
        /// null; items are not searched.
        /// </summary>
        public Node Find(string branchName)
        {
            foreach (Node branch in this.Branches)
            {
                if (branch.Name.Equals(branchName))
                {
                    return branch;
                }
            }

            return null;
        }

    }
}
