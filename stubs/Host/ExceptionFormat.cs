// Stands in for the host's exception formatting extension (FundamentalLib.Utilities.FormatEx).
using System;

namespace FundamentalLib.Utilities
{
    public static class ExceptionFormat
    {
        /// <summary>Type, message and stack trace of the exception and of each inner one.</summary>
        public static string FormatEx(this Exception e) => e.ToString();
    }
}
