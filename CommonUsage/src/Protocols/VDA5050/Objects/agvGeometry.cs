/*
 * Vehicle geometry for the factsheet: wheel definitions plus 2D and 3D envelopes. The three lists
 * start empty, so a geometry with nothing added serializes as three empty arrays rather than
 * nulls.
 */
using System.Collections.Generic;

namespace CommonUsage.Protocols.VDA5050.Objects
{
    public class agvGeometry
    {
        public List<wheelDefinition> wheelDefinitions { get; set; } = new List<wheelDefinition>();
        public List<envelope2D> envelopes2D { get; set; } = new List<envelope2D>();
        public List<envelope3D> envelopes3D { get; set; } = new List<envelope3D>();

        public class wheelDefinition
        {
            /// <summary>
            /// No string converter is attached, so under default Newtonsoft settings the wheel type
            /// is written as a number, e.g. MECANUM as 3.
            /// </summary>
            public enum WheelType
            {
                DRIVE,
                CASTER,
                FIXED,
                MECANUM
            }
            public WheelType type { get; set; }
            public bool isActiveDriven { get; set; }
            public bool isActiveSteered { get; set; }
            public double positionX { get; set; }
            public double positionY { get; set; }
            public double positionTheta { get; set; }
            public double diameter { get; set; }
            public double width { get; set; }
            public double centerDisplacement { get; set; }
            public string constraints { get; set; }
        }

        public class envelope2D
        {
            public List<polygonPoint> polygonPoints { get; set; } = new List<polygonPoint>();
            public string set { get; set; }
            public string description { get; set; }

            /// <summary>
            /// Nested point type; a polygon's points keep their list order.
            /// </summary>
            public class polygonPoint
            {
                public double x { get; set; }
                public double y { get; set; }
            }

            public envelope2D()
            {
            }
        }

        public class envelope3D
        {
            public string set { get; set; }
            public string format { get; set; }
            /// <summary>
            /// Typed as object, so any JSON value is accepted. Newtonsoft reads it as a JSON token,
            /// not a typed model.
            /// </summary>
            public object data { get; set; }
            public string url { get; set; }
            public string description { get; set; }

            public envelope3D()
            {
            }
        }
    }
}
