/*
 * Plain data classes shaped like the JSON from the service's getConf endpoint;
 * DiffWheelLidarCalibration deserializes that JSON into Root with Json.NET and reads the front
 * lidar's pose from it. Property names match the JSON keys, and most values are kept as strings.
 */
using System.Collections.Generic;

namespace DaldaVel.Clumsy.Calibration
{
    /// <summary>
    /// Vehicle outline; width, length and contour points stay as unparsed strings.
    /// </summary>
    public class Chassis
    {
        public string width { get; set; }
        public string length { get; set; }
        public List<string> contour { get; set; }
    }

    /// <summary>
    /// Settings of one layout component; only x, y and th are doubles, and those are the fields the
    /// lidar calibration reads as numbers.
    /// </summary>
    public class Options
    {
        public string viewfieldX { get; set; }
        public string viewfieldY { get; set; }
        public string flip { get; set; }
        /// <summary>
        /// Mesh coordinates as string lists under the keys CameraCalibration writes through the set
        /// endpoint, prefixed by the camera name.
        /// </summary>
        public List<string> meshX { get; set; }
        public List<string> meshY { get; set; }
        /// <summary>
        /// name is the key the lidar calibration uses to look up a component, as with "frontlidar".
        /// </summary>
        public string id { get; set; }
        public string name { get; set; }
        public string noMove { get; set; }
        public string timeBiasMs { get; set; }
        public string fitTCfactor { get; set; }
        public string xySigma { get; set; }
        public string thSigma { get; set; }
        public double x { get; set; }
        public double y { get; set; }
        public double th { get; set; }
        public string z { get; set; }
        public string alt { get; set; }
        public string roll { get; set; }
    }

    /// <summary>
    /// One entry of the layout's component list: a type tag plus its options.
    /// </summary>
    public class ComponentsItem
    {
        public string type { get; set; }
        public Options options { get; set; }
    }

    /// <summary>
    /// Holds the chassis description and every component.
    /// </summary>
    public class Layout
    {
        public Chassis chassis { get; set; }
        public List<ComponentsItem> components { get; set; }
    }

    /// <summary>
    /// Advanced tuning values, carried as strings; none of the calibration movements here read
    /// them.
    /// </summary>
    public class Guru
    {
        public string SpatialIndex2StageCache { get; set; }
        public string SpatialIndex1StageCache { get; set; }
        public string icpFastIterFac { get; set; }
        public string icpUseFastMode { get; set; }
        public string icp2DMaxIter { get; set; }
        public string RippleEnableEqualize { get; set; }
        public string Lidar2dMapMaxIter { get; set; }
        public string phaseLockLvl { get; set; }
        public string rotMapProjectionLength { get; set; }
        public string gicpP2Pfac { get; set; }
        public string extractPlaneThresE { get; set; }
        public string lo3dlineWeightScale { get; set; }
        public string inputScale { get; set; }
        public string Lidar2DRippleDistDecay { get; set; }
        public string Lidar2DRippleScale { get; set; }
        public string si2DRectSmall { get; set; }
        public string si2DRectBig { get; set; }
        public string tcVarMax { get; set; }
        public string tcMaxBadEdges { get; set; }
        public string tcKalmanUseCurrentFac { get; set; }
        public string debugReg2D { get; set; }
        public string icp2ddebugSource { get; set; }
        public string icp2dReflexWeightTranslateFac { get; set; }
        public string tcInterconnectType { get; set; }
        public string tcAutoCaliberation { get; set; }
        public string dumpCriticalData { get; set; }
        public string dumpLocation { get; set; }
        public string logKeepDays { get; set; }
        public string goAllowSo3 { get; set; }
        public string tcAllowSo3 { get; set; }
        public string maxTcIters { get; set; }
        public string goStopMvmt { get; set; }
        public string tcDiscardFactor { get; set; }
        public string tcCouplingSigmaVxy { get; set; }
        public string tcCouplingSigmaVTh { get; set; }
    }

    /// <summary>
    /// Top-level configuration object; layout is the only branch the calibration code reads.
    /// </summary>
    public class Root
    {
        public string overrideLanguage { get; set; }
        public string license { get; set; }
        public string initX { get; set; }
        public string initY { get; set; }
        public string initTh { get; set; }
        public string recordLastPos { get; set; }
        public Layout layout { get; set; }
        public string autoStart { get; set; }
        public string debug { get; set; }
        public string useGpu { get; set; }
        public string TCtimeWndSz { get; set; }
        public string TCtimeWndLimit { get; set; }
        public string useTc { get; set; }
        public Guru guru { get; set; }
        public string recordPosInterval { get; set; }
        public string minimized { get; set; }
    }

}
