/*
 * Node entry in the state message; sequence fields come from sequenceItem.
 */
namespace CommonUsage.Protocols.VDA5050.Objects
{
    public class nodeState : sequenceItem
    {
        public string nodeId;
        public string nodeDescription;
        public nodePosition nodePosition;
    }
}
