/*
 * Load on the vehicle. The bounding box and dimensions are created up front, so they serialize as
 * zero-valued objects, not null.
 */
namespace CommonUsage.Protocols.VDA5050.Objects
{
    public class load
    {
        public string loadId { get; set; }
        public string loadType { get; set; }
        public string loadPosition { get; set; }
        public boundingBoxReference boundingBoxReference { get; set; } = new boundingBoxReference();
        public loadDimensions loadDimensions { get; set; } = new loadDimensions();
        public double weight { get; set; }
    }
}
