/*
 * Produces simulated feedback values on a cart definition through reflection. Each updater looks
 * up an upper-IO field and a component field by name in Init, then on every Update reads the
 * command and writes a new component value. The tri-state updater integrates a held direction into
 * a -1/0/1 end code, the PID updaters step the component toward the command through a
 * PIDController, and the position updaters integrate the command as a rate per second, either
 * clamped or passed through RoundTh. Init must run before Update, because Update uses the
 * FieldInfo objects that Init sets.
 */
using System;

namespace DaldaVel.Medulla.Chassis
{
    public class GhostTriStateUpdater : GhostComponentUpdater
    {
        /// <summary>
        /// Milliseconds for a full sweep from -1 to 1. Init replaces it with the cart's parameter
        /// field when one exists.
        /// </summary>
        public float travelTime = 2000f;
        /// <summary>
        /// Refreshed only while a direction is held, so an idle gap is never integrated.
        /// </summary>
        private DateTime lastUpdateTime = DateTime.Now;
        private int lastHolding;
        /// <summary>
        /// Integrated position; reaching ±1 sets the output code.
        /// </summary>
        private float actualPos;
        public override void Init()
        {
            var t = CartDefinition.GetType();
            UpperIOFieldInfo = t.GetField(UpperIOName);
            ComponentFieldInfo = t.GetField(ComponentName);
            var travelTimeFieldInfo = t.GetField(GenParameterIdentifier("travelTime"));
            // A missing parameter field keeps the 2000 ms default. An existing field must hold a
            // boxed float, since the unboxing cast throws on any other type.
            travelTime = travelTimeFieldInfo == null ? 2000 : (float)travelTimeFieldInfo.GetValue(CartDefinition);
        }

        public override void Update()
        {
            var holding = (int)UpperIOFieldInfo.GetValue(CartDefinition);
            // Time accumulates only when the same nonzero direction was seen on the previous tick,
            // so the first tick after a change just restarts the clock. Example: travelTime 2000
            // and holding 1 for 500 ms adds 1 * 500 / 2000 * 2 = 0.5.
            if (lastHolding == holding && holding != 0)
            {
                actualPos += holding * (float)(System.DateTime.Now - lastUpdateTime).TotalMilliseconds / travelTime * 2;
            }

            var outPutCode = 0;
            // Strictly between -1 and 1 the code stays 0; at or beyond either end it takes that
            // end's sign.
            if (actualPos >= 1)
            {
                outPutCode = 1;
            }
            else if (actualPos <= -1)
            {
                outPutCode = -1;
            }
            ComponentFieldInfo.SetValue(CartDefinition, outPutCode);
            lastHolding = holding;
            
            if (holding != 0)
            {
                lastUpdateTime = System.DateTime.Now;
            }
        }
    }

    
    public class GhostPIDUpdater : GhostComponentUpdater
    {
        /// <summary>
        /// Reads the component field itself as its measured value, so each response is computed
        /// against the current simulated output.
        /// </summary>
        protected DaldaVel.Commons.Controllers.PIDController pidController;
        protected int counter = 0;

        public override void Init()
        {
            var t = CartDefinition.GetType();
            UpperIOFieldInfo = t.GetField(UpperIOName);
            ComponentFieldInfo = t.GetField(ComponentName);
            pidController = new DaldaVel.Commons.Controllers.PIDController(() => (float)ComponentFieldInfo.GetValue(CartDefinition), 0, 0, 0, 0, 0, -1f, -1f);
            UpdatePidParams();
        }

        public override void Update()
        {
            // counter runs 1..99 and then 0, so the gains are re-read from the cart every 100
            // updates and pick up edited parameters.
            counter = ++counter % 100;
            if (counter == 0)
            {
                UpdatePidParams();
            }

            float value = (float)ComponentFieldInfo.GetValue(CartDefinition);
            // The PID response is added to the current value, so it acts as a per-tick increment
            // rather than an absolute output.
            ComponentFieldInfo.SetValue(CartDefinition, value + pidController.GetResponse((float)UpperIOFieldInfo.GetValue(CartDefinition), false));
        }

        /// <summary>
        /// Each parameter field missing on the cart type falls back to 0, so with no fields the
        /// controller gets all-zero values.
        /// </summary>
        protected void UpdatePidParams()
        {
            var t = CartDefinition.GetType();
            var fieldInfo = t.GetField(GenParameterIdentifier("kp"));
            float kp = fieldInfo == null ? 0 : (float)fieldInfo.GetValue(CartDefinition);
            var fieldInfo2 = t.GetField(GenParameterIdentifier("ki"));
            float ki = fieldInfo2 == null ? 0 : (float)fieldInfo2.GetValue(CartDefinition);
            var fieldInfo3 = t.GetField(GenParameterIdentifier("kd"));
            float kd = fieldInfo3 == null ? 0 : (float)fieldInfo3.GetValue(CartDefinition);
            var fieldInfo4 = t.GetField(GenParameterIdentifier("maxI"));
            float maxI = fieldInfo4 == null ? 0 : (float)fieldInfo4.GetValue(CartDefinition);
            var fieldInfo5 = t.GetField(GenParameterIdentifier("deadZone"));
            float deadZone = fieldInfo5 == null ? 0 : (float)fieldInfo5.GetValue(CartDefinition);
            var fieldInfo6 = t.GetField(GenParameterIdentifier("threshold"));
            float threshold = fieldInfo6 == null ? 0 : (float)fieldInfo6.GetValue(CartDefinition);
            pidController.ChangeParameters(kp, ki, kd, maxI, deadZone, threshold);
        }
    }
    public class GhostCircularPIDUpdater : GhostPIDUpdater
    {
        /// <summary>
        /// Same as the base update, except GetResponse receives true and the sum passes through
        /// CommonMath.RoundTh before it is stored.
        /// </summary>
        public override void Update()
        {
            counter = ++counter % 100;
            if (counter == 0)
            {
                UpdatePidParams();
            }

            float value = (float)ComponentFieldInfo.GetValue(CartDefinition);
            ComponentFieldInfo.SetValue(CartDefinition, CommonUsage.Mathematics.CommonMath.RoundTh( value + pidController.GetResponse((float)UpperIOFieldInfo.GetValue(CartDefinition), true)));
        }
    }
    
    public class GhostPositionUpdater : GhostComponentUpdater
    {
        private float _actualPos;
        /// <summary>
        /// Set at construction, so the first Update integrates the time since the updater was
        /// created.
        /// </summary>
        DateTime _lastTime = DateTime.Now;
        private float _upLimit;
        private float _downLimit;

        public override void Init()
        {
            var t = CartDefinition.GetType();
            UpperIOFieldInfo = t.GetField(UpperIOName);
            ComponentFieldInfo = t.GetField(ComponentName);
            var upLimitFieldInfo = t.GetField(GenParameterIdentifier("upLimit"));
            var downLimitFieldInfo = t.GetField(GenParameterIdentifier("downLimit"));
            // With no limit fields both limits are 0, so the clamp holds the position at 0.
            _upLimit = upLimitFieldInfo == null ? 0 : (float)upLimitFieldInfo.GetValue(CartDefinition);
            _downLimit = downLimitFieldInfo == null ? 0 : (float)downLimitFieldInfo.GetValue(CartDefinition);
            Console.WriteLine($"upLimit: {_upLimit}, downLimit: {_downLimit}");
        }

        public override void Update()
        {
            var lastValue = (float)ComponentFieldInfo.GetValue(CartDefinition);
            // New position is the stored component value plus elapsed seconds times the commanded
            // rate. Example: 100 + 200 ms / 1000 * 50 = 110.
            _actualPos = lastValue + (float) (DateTime.Now - _lastTime).TotalMilliseconds / 1000 *
                        (float) UpperIOFieldInfo.GetValue(CartDefinition);
            // Clamped into [_downLimit, _upLimit], with the upper bound checked first.
            _actualPos = _actualPos > _upLimit ? _upLimit : _actualPos < _downLimit ? _downLimit : _actualPos;
            ComponentFieldInfo.SetValue(CartDefinition, _actualPos);
            // Resetting the timestamp every tick makes the next step integrate only the time since
            // this update.
            _lastTime = DateTime.Now;
        }
    }
    
    
    public class GhostCircularPositionUpdater : GhostComponentUpdater
    {
        float _actualPos;
        DateTime _lastTime = DateTime.Now;

        public override void Init()
        {
            var t = CartDefinition.GetType();
            UpperIOFieldInfo = t.GetField(UpperIOName);
            ComponentFieldInfo = t.GetField(ComponentName);
        }

        public override void Update()
        {
            var lastValue = (float) ComponentFieldInfo.GetValue(CartDefinition);
            _actualPos = lastValue + (float) (DateTime.Now - _lastTime).TotalMilliseconds / 1000 *
                        (float) UpperIOFieldInfo.GetValue(CartDefinition);
            // No limits here; the value goes through MathTools.RoundTh instead.
            _actualPos = (float) MathTools.RoundTh(_actualPos);
            ComponentFieldInfo.SetValue(CartDefinition, _actualPos);
            _lastTime = DateTime.Now;
        }
    }
    
    /// <summary>
    /// Placed on a component field to name the upper-IO field it follows and the
    /// GhostComponentUpdater subclass that simulates it, as on ActualSpeed with Speed and
    /// GhostPIDUpdater.
    /// </summary>
    public class GhostComponentAttribute : System.Attribute 
    {
        public string upperIOName;
        public System.Type updaterType;

        public GhostComponentAttribute(string upperIOName, System.Type updaterType)
        {
            this.upperIOName = upperIOName;
            this.updaterType = updaterType;
        }
    }
}
