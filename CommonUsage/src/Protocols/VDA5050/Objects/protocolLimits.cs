/*
 * Has no members, so a factsheet serializes this part as an empty object.
 */
namespace CommonUsage.Protocols.VDA5050.Objects
{
    public class protocolLimits
    {
    }
}
