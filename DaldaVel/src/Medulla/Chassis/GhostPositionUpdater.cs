/*
 * Integrates the upper IO field as a rate into the component field and clamps the result between a
 * lower limit of 0 and an upper limit. The upper limit is re-read from a parameter field on every
 * 100th Update.
 */
using System;
using System.Reflection;

namespace DaldaVel.Medulla.Chassis
{
    /// <summary>
    /// 位置仿真
    /// </summary>
    public class GhostPositionUpdater : GhostComponentUpdater
    {
        private DateTime _lastTime = DateTime.Now;
        private float _actualPos = 0f;
        private float _upLimit;
        private float _downLimit = 0f;
        private int count = 0;
        public override void Init()
        {
            Type type = CartDefinition.GetType();
            UpperIOFieldInfo = type.GetField(UpperIOName);
            ComponentFieldInfo = type.GetField(ComponentName);
        }

        public override void Update()
        {
            count = (count + 1) % 100;
            if (count == 0)
                UpdateThresholdParams();
            float a = (float)(ComponentFieldInfo.GetValue(CartDefinition));
            _actualPos = a + (float)(DateTime.Now - this._lastTime).TotalMilliseconds / 1000f * (float)(UpperIOFieldInfo.GetValue(CartDefinition));
            // Until the first reload, and whenever the upLimit field is missing, the upper limit
            // is 0, so the position is held at 0. With a limit of 500, 20 ms at a rate of 50 adds
            // 1.
            _actualPos = _actualPos > this._upLimit ? _upLimit : _actualPos < this._downLimit ? this._downLimit : _actualPos;
            ComponentFieldInfo.SetValue(CartDefinition, _actualPos);
            _lastTime = DateTime.Now;
        }

        private void UpdateThresholdParams()
        {
            Type type = CartDefinition.GetType();
            FieldInfo field = type.GetField(this.GenParameterIdentifier("upLimit"));
            this._upLimit = (field == null) ? 0f : ((float)field.GetValue(CartDefinition));
        }
    }
}
