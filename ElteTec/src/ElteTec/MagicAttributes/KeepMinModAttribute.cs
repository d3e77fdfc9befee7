namespace ElteTec.MagicAttributes
{
    /// <summary>
    /// To gather the up-to-3 min value.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Struct)]
    public class KeepMinModAttribute : System.Attribute
    {
        /// <summary>
        /// Number of smallest values kept; defaults to three.
        /// </summary>
        public int keep = 3;
    }
}
