namespace CommonUsage.Protocols.VDA5050.Objects
{
    public class safetyState
    {
        public enum eStopEnum
        {
            AUTOACK,
            MANUAL,
            REMOTE,
            NONE
        }

        /// <summary>
        /// No converter is applied here, so eStop serializes as a number, e.g. NONE as 3.
        /// </summary>
        public eStopEnum eStop { get; set; }
        // true when agv stops because protective field is violated, else false.
        public bool fieldViolation { get; set; }
    }
}
