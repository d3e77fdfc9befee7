using System.Collections.Generic;

namespace CommonUsage.Protocols.VDA5050.Objects
{
    public class info
    {
        public string infoType { get; set; }
        public string infoDescription { get; set; }
        /// <summary>
        /// No StringEnumConverter is applied here, so infoLevel serializes as 0 for DEBUG and 1 for
        /// INFO.
        /// </summary>
        public infoLevelEnum infoLevel { get; set; }
        public List<infoReference> infoReferences { get; set; } = new List<infoReference>();

        public enum infoLevelEnum
        {
            DEBUG, // use case: debugging
            INFO // use case: operational purposes - "truck is waiting", "door of truck is open"
        }

        public class infoReference
        {
            /// <summary>
            /// PascalCase names become the JSON keys ReferenceKey and ReferenceValue, unlike
            /// errorReference's camelCase keys.
            /// </summary>
            public string ReferenceKey { get; set; }
            public string ReferenceValue { get; set; }
        }
    }
}
