/*
 * Order edge between two nodes, with sequence fields from sequenceItem. Its action array starts
 * empty and is keyed action, not actions.
 */
using System;

namespace CommonUsage.Protocols.VDA5050.Objects
{
    public class edge : sequenceItem
    {
        public string edgeId;
        public string edgeDescription;
        public string startNodeId;
        public string endNodeId;
        public double maxSpeed;
        public double orientation;
        public trajectory trajectory;
        public float[] trackTypeInfo;
        public action[] action = Array.Empty<action>();
    }
}
