using System.Collections.Generic;

namespace CommonUsage.Protocols.VDA5050.Objects
{
    /// <summary>
    /// errorLevel is a plain string, so no allowed value is enforced. errorReferences starts empty.
    /// </summary>
    public class errorState
    {
        public string errorType { get; set; }
        public string errorDescription { get; set; }
        public string errorHint { get; set; }
        public List<errorReference> errorReferences { get; set; } = new List<errorReference>();
        public string errorLevel { get; set; } // Info showing error, warning
        /*
         * This value is used to classify errors into error levels.
         * e.g.,  if the error level is a warning, the AGV may continue driving the order. For error level “fatal”
         * the driving order has to be cancelled. For ErrorLevel “Critical” the AGV needs an eStop pressed.
         * In further versions of the protocol (starting from VDA5050 2.0) the Error level “Critical” will be removed and “Fatal”
         * will be renamed to “Critical”.
         * Allowed values: "WARNING"|"FATAL"
         */
    }
}
