/*
 * Edge entry in the state message; sequence fields come from sequenceItem.
 */
namespace CommonUsage.Protocols.VDA5050.Objects
{
    public class edgeState : sequenceItem
    {
        public string edgeId;
        public string edgeDescription;
        public trajectory trajectory;
    }
}
