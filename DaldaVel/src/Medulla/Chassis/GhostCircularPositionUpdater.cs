/*
 * Integrates the upper IO field as a rate into the component field, then wraps the sum with
 * CommonMath.RoundTh. Init must run first to resolve both fields.
 */
using CommonUsage.Mathematics;
using System;
using System.Reflection;

namespace DaldaVel.Medulla.Chassis
{
    /// <summary>
    /// 循环位置传感器，自动将位置值规范到（-180， 180）范围
    /// </summary>
    public class GhostCircularPositionUpdater : GhostComponentUpdater
    {
        private DateTime _lastTime = DateTime.Now;
        private float _actualPos = 0;
        public override void Init()
        {
            var type = CartDefinition.GetType();
            UpperIOFieldInfo = type.GetField(UpperIOName);
            ComponentFieldInfo = type.GetField(ComponentName);
        }

        public override void Update()
        {
            var pos = (float)(ComponentFieldInfo.GetValue(CartDefinition));
            // Adds elapsed seconds times the rate: 100 ms at a rate of 90 adds 9. The first call
            // also counts the time since construction.
            _actualPos = pos + (float)(DateTime.Now - this._lastTime).TotalMilliseconds / 1000f * (float)(UpperIOFieldInfo.GetValue(CartDefinition));
            _actualPos = (float)CommonMath.RoundTh(_actualPos);  // 加入循环
            ComponentFieldInfo.SetValue(CartDefinition, _actualPos);
            _lastTime = DateTime.Now;
        }
    }
}
