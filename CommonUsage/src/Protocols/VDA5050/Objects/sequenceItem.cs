namespace CommonUsage.Protocols.VDA5050.Objects
{
    public class sequenceItem
    {
        /// <summary>
        /// Base of node, edge and their state types. sequenceId is unsigned and cannot go negative.
        /// </summary>
        public uint sequenceId;
        public bool released; // false for states are in the horizon sent from AGV and for future actions in instantActions
    }
}
