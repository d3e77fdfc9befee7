/*
 * Simulates a device that needs time to reach either end. While the upper IO holds the same
 * nonzero value across updates, a hidden position accumulates. The component reads 1 or -1 only
 * once that position reaches 1 or -1, and 0 otherwise.
 */
using System.Reflection;
using System;

namespace DaldaVel.Medulla.Chassis
{
    /// <summary>
    /// 三态控制 根据上层IO的值决定下层IO的状态
    /// </summary>
    public class GhostTriStateUpdater : GhostComponentUpdater
    {
        public float travelTime = 2000f;   // 装置走完行程的时间 ms
        private int lastHolding = 0;
        private DateTime lastUpdateTime = DateTime.Now;
        private float actualPos = 0f;
        public override void Init()
        {
            Type carDef = CartDefinition.GetType();
            // 寻找Response变量
            UpperIOFieldInfo = carDef.GetField(UpperIOName);
            this.ComponentFieldInfo = carDef.GetField(ComponentName);
            FieldInfo field = carDef.GetField(this.GenParameterIdentifier("travelTime"));
            this.travelTime = ((field == null) ? 2000f : ((float)field.GetValue(CartDefinition)));
        }

        public override void Update()
        {
            int _v = (int)(UpperIOFieldInfo.GetValue(CartDefinition));
            
            // travelTime ms moves the position by 2, from one end to the other: with 2000 ms, 100
            // ms at value 1 adds 0.1. The position is not clamped, and it is kept when the command
            // returns to 0.
            if(lastHolding == _v && _v!=0)
                this.actualPos += _v * (float)(DateTime.Now - this.lastUpdateTime).TotalMilliseconds / this.travelTime * 2f;
            
            int _F = 0;     // _F:响应
            if (this.actualPos >= 1f)
                _F = 1;
            else if (this.actualPos <= -1f)
                _F = -1;
            ComponentFieldInfo.SetValue(CartDefinition, _F);
            lastHolding = _v;
            if(_v!=0)
            this.lastUpdateTime = DateTime.Now;
        }
    }
}
