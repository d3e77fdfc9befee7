/*
 * One alarm entry: number, severity, display text and raising condition.
 */
using System;

namespace DaldaVel.Medulla.Chassis
{
    public class AlarmInfo
    {
        public int Number;
        public int Level;
        public string Info;
        public Func<bool> Trigger;
    }
}
