/*
 * Keeps the last windowSize floats and returns their mean, or 0 when empty. In circular mode it
 * averages the offsets of all values from the newest one, adds them back to it and wraps the
 * result, so 350 and 10 average to 0 instead of 180.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClumsyCore.Utilities;

namespace DaldaVel.Clumsy.Movements
{
    public class MovingAverage
    {
        private List<float> m_Average = new List<float>();

        public int windowSize = 5;

        public float Get(bool circular = false)
        {
            if (m_Average.Count == 0)
                return 0;

            var lastAngle = m_Average[m_Average.Count-1];
            if (circular) {
                return rangeAngle(lastAngle + m_Average.Average(h => LessMath.ThDiff(h, lastAngle))); }
            else {
                return m_Average.Average();
            }
        }

        public void addNum(float n)
        {
            m_Average.Add(n);
            // Uses a loop, so after windowSize is lowered the next add trims every extra value.
            while (m_Average.Count > windowSize)
            {
                m_Average.RemoveAt(0);
            }
        }

        private float rangeAngle(float theta)
        {
            return (float)(theta - Math.Round(theta / 360) * 360);
        }

        public void Clear()
        {
            m_Average.Clear();
        }
    }
}
