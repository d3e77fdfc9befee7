/*
 * Marker attribute that holds one free-form string in its spell field.
 */
namespace GardaTix.MagicAttributes
{
    public class MagicCastAttribute : System.Attribute
    {
        public string spell;
    }
}
