/*
 * Vehicle pose on a map, with localization quality; used by state and visualization messages.
 */
namespace CommonUsage.Protocols.VDA5050.Objects
{
    public class agvPosition
    {
        public string mapId = "";
        public string mapDescription = "";
        public bool positionInitialized;
        public double x;
        public double y;
        public double theta;
        public double localizationScore;
        public double deviationRange;
    }
}
