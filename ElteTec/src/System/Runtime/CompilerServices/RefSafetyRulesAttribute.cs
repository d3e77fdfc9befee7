/*
 * Module-level attribute that records one integer as Version, set by its constructor and read-only
 * afterward.
 */
namespace System.Runtime.CompilerServices //polyfills for newer C# syntax
{
    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    sealed partial class RefSafetyRulesAttribute : Attribute
    {
        public int Version { get; }

        public RefSafetyRulesAttribute(int g)
        {
            Version = g;
        }
    }
}
