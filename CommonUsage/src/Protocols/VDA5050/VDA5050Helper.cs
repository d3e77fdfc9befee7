/*
 * Declares VDA5050Helper, a class with no members.
 */
using FundamentalLib;
using Newtonsoft.Json;

namespace CommonUsage.Protocols.VDA5050
{
    public class VDA5050Helper
    {
    }
}
