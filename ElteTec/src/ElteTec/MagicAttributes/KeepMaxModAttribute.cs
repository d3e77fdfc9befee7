namespace ElteTec.MagicAttributes
{
    /// <summary>
    /// To gather the up-to-3 max value.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Struct)]
    public class KeepMaxModAttribute : System.Attribute
    {
        /// <summary>
        /// Number of largest values kept; defaults to three.
        /// </summary>
        public int keep = 3;
    }
}
