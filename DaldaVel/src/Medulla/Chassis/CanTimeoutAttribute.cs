/*
 * Tags a public DateTime field of a ComponentAdapter subclass with a description and a staleness
 * limit in milliseconds (default 500), which ReadTimeOutDevices checks.
 */
using System;

namespace DaldaVel.Medulla.Chassis
{
    [AttributeUsage(AttributeTargets.Field)]
    public class CanTimeoutAttribute : Attribute
    {
        public int TimeoutMilliseconds { get; }

        public string Description { get; }
        
        public CanTimeoutAttribute(string description, int timeoutSeconds = 500)
        {
            this.Description = description;
            this.TimeoutMilliseconds = timeoutSeconds;
        }
    }
}
