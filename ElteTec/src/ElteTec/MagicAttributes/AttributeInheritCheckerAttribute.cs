namespace ElteTec.MagicAttributes
{
    /// <summary>
    /// ElteTec's built-in check --- check whether an attribute's derived type's usage within a specified type's children used.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Field)]
    public class AttributeInheritCheckerAttribute : System.Attribute
    {
        /// <summary>
        /// Type whose derived attributes are checked within the marked field's type's children.
        /// </summary>
        public System.Type inherits;
    }
}
