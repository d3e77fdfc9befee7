namespace Microsoft.CodeAnalysis //this namespace is a polyfill dedicated for referencing csproj, however csc has build-in handling for this namespace
{
	/// <summary>
	/// The compiler treats this namespace specially, so its name must stay as is.
	/// </summary>
	internal sealed class EmbeddedAttribute : System.Attribute {}
}
