/*
 * Order node. Its actions default to an empty array, and its sequence fields come from
 * sequenceItem.
 */
using System;

namespace CommonUsage.Protocols.VDA5050.Objects
{
    public class node : sequenceItem
    {
        public string nodeId;
        public string nodeDescription;
        public nodePosition nodePosition;
        public action[] actions = Array.Empty<action>();
    }
}
