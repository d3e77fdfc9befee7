/*
 * Movement that waits a given number of seconds: a non-positive duration yields a single false;
 * otherwise it yields true roughly every 50 ms until the UTC deadline passes, then yields false.
 */
using System;
using System.Collections.Generic;
using ClumsyCore;
using ClumsyCore.Interfaces;
using ClumsyCore.Machine;
using ClumsyCore.Pilot;
using ClumsyCore.Utilities;

namespace MultiWheelC
{
    public class Sleep : ClumsyCore.Pilot.MovementDefinition
    {
        public float Second = 2;
        public override IEnumerable<bool> Get()
        {
            if (Second <= 0)
            {
                yield return false;
                yield break;
            }
            DateTime endTime = DateTime.UtcNow.AddSeconds(Second);
            while (DateTime.UtcNow < endTime)
            {
                System.Threading.Thread.Sleep(50);
                yield return true;
            }
            yield return false;
        }
    }
}
