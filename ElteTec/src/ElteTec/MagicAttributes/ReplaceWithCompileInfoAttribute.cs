/*
 * Parameterless marker attribute that declares no members and carries no data.
 */
namespace ElteTec.MagicAttributes
{
    public class ReplaceWithCompileInfoAttribute : System.Attribute
    {
    }
}
