/*
 * Simulates a lower IO value chasing an upper IO command: each Update adds the PID response to the
 * component field, so the value moves toward the command instead of jumping. Gains come from
 * cart-definition fields named by GenParameterIdentifier, read at Init and again on every 100th
 * Update so they can be retuned at runtime.
 */
using DaldaVel.Commons.Controllers;
using System;
using System.Reflection;

namespace DaldaVel.Medulla.Chassis
{
    /// <summary>
    /// PID 控制类
    /// </summary>
    public class GhostPIDUpdater : GhostComponentUpdater
    {
        protected PIDController pidController;
        protected int counter = 0;

        public override void Init()
        {
            // The measurement delegate reads the component field only when the controller calls
            // it, so it can be built before ComponentFieldInfo is assigned below.
            this.pidController = new PIDController(() => (float)(ComponentFieldInfo.GetValue(CartDefinition)),0, 0, 0, 0, 0, -1f, -1f);
            this.UpdatePidParams();
            Type type = CartDefinition.GetType();
            this.UpperIOFieldInfo = type.GetField(UpperIOName);
            this.ComponentFieldInfo = type.GetField(ComponentName);
        }


        public override void Update()
        {
            // The counter cycles through 1..99 and then 0, so the first reload after Init happens
            // on the 100th call.
            counter = (counter + 1) % 100;
            if (counter == 0) 
            this.UpdatePidParams();
            float _v = (float)this.ComponentFieldInfo.GetValue(CartDefinition);
            this.ComponentFieldInfo.SetValue(CartDefinition, _v + pidController.GetResponse((float)(this.UpperIOFieldInfo.GetValue(CartDefinition))));
        }


        protected void UpdatePidParams()
        {
            Type type = CartDefinition.GetType();
            FieldInfo field = type.GetField(this.GenParameterIdentifier("kp"));
            // Each missing field gives 0. For ComponentName ActualSpeed this looks up
            // Ghost_ActualSpeed_GhostPIDUpdater_kp; a subclass puts its own type name in that
            // place.
            float kp = field == null ? 0f : (float)(field.GetValue(CartDefinition));
            FieldInfo ki = type.GetField(this.GenParameterIdentifier("ki"));
            float ki2 = (ki == null) ? 0f : (float)ki.GetValue(CartDefinition);
            FieldInfo kd = type.GetField(this.GenParameterIdentifier("kd"));
            float kd2 = (kd == null) ? 0f : (float)kd.GetValue(CartDefinition);
            FieldInfo maxi = type.GetField(this.GenParameterIdentifier("maxI"));
            float maxi2 = (maxi == null) ? 0f : (float)maxi.GetValue(CartDefinition);
            FieldInfo deZone = type.GetField(this.GenParameterIdentifier("deadZone"));
            float deZone2 = (deZone == null) ? 0f : (float)deZone.GetValue(CartDefinition);
            FieldInfo threshold = type.GetField(this.GenParameterIdentifier("threshold"));
            float threshold2 = (threshold == null) ? 0f : (float)threshold.GetValue(CartDefinition);
            this.pidController.ChangeParameters(kp, ki2, kd2, maxi2, deZone2, threshold2, 0f);
        }
    }
}
