/*
 * Reference point and theta of a load's bounding box.
 */
namespace CommonUsage.Protocols.VDA5050.Objects
{
    public class boundingBoxReference
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public double Theta { get; set; }
    }
}
