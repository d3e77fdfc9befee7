/*
 * Vehicle type data for the factsheet. The JSON key is written with the agvKinemantic spelling as
 * it stands.
 */
namespace CommonUsage.Protocols.VDA5050.Objects
{
    public class typeSpecification
    {
        public string agvKinemantic = "";
        public string agvClass = "";
        public double maxLoadMass;
        public string[] localizationTypes;
        public string[] navigationTypes;
    }
}
