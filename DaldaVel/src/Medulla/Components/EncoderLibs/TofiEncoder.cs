/*
 * Turns a 32-bit count at data's start into degrees, 4096 counts per turn.
 */
using System;
namespace DaldaVel.Medulla.Components.EncoderLibs
{
    public class TofiEncoder
    {
        public void ReadAngle(ref float angle, byte[] data)
        {
            angle = BitConverter.ToInt32(data, 0) / 4096f * 360 % 360;
        }
    }
}
