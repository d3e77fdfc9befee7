/*
 * Same PID simulation as GhostPIDUpdater, except that it calls GetResponse with true and passes
 * each new value through CommonMath.RoundTh, so the result stays in the range RoundTh produces.
 */
using CommonUsage.Mathematics;

namespace DaldaVel.Medulla.Chassis
{
    /// <summary>
    /// 期望值控制类， 可动态更新PID参数
    /// </summary>
    public class GhostCircularPIDUpdater : GhostPIDUpdater
    {
        public override void Update()
        {
            counter = (counter + 1) % 100;
            if (counter == 0)
                this.UpdatePidParams();
            float _v = (float)this.ComponentFieldInfo.GetValue(CartDefinition);
            this.ComponentFieldInfo.SetValue(CartDefinition, CommonMath.RoundTh(_v + pidController.GetResponse((float)UpperIOFieldInfo.GetValue(CartDefinition), true)));
        }
    }
}
