// Stands in for the host's exception extensions (FundamentalLib: FormatEx, GetExact).
using System;
using System.Linq;

namespace FundamentalLib
{
    public static class ExceptionFormat
    {
        /// <summary>Type, message and stack trace of the exception and of each inner one.</summary>
        public static string FormatEx(this Exception e) => e.ToString();

        /// <summary>The first exception inside the aggregate that is not itself an aggregate.</summary>
        public static Exception GetExact(this AggregateException e) => e.Flatten().InnerExceptions.FirstOrDefault() ?? e;
    }
}

namespace FundamentalLib.Utilities { public static class HostNamespace { } }
