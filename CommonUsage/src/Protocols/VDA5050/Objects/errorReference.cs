/*
 * Key and value pair listed in errorReferences.
 */
namespace CommonUsage.Protocols.VDA5050.Objects
{
    public class errorReference
    {
        public string referenceKey { get; set; }
        public string referenceValue { get; set; }
    }
}
