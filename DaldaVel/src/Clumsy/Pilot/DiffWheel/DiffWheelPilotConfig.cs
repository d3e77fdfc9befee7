/*
 * Holds tunable parameters for a differential-wheel chassis controller as public float fields,
 * each labelled through a FieldMember description, extending the basic pilot settings. The first
 * group weights an LQR-style lateral and heading tracker and sets lateral-error speed decay and
 * curvature feed-forward. The magnetic-guidance group holds PID gains, an integral cap, a pixel
 * dead zone and a grey-level detection threshold.
 */
using ClumsyCore;
using ClumsyCore.Pilot;
using ClumsyCore.Utilities;

namespace DaldaVel.Clumsy.Pilot.DiffWheel
{
  /// <summary>
  /// Adds only fields to BasicPilotConfig; any behaviour comes from whatever code reads them.
  /// </summary>
  public class DiffWheelPilotConfig : BasicPilotConfig
  {
    #region 底盘运控参数

    /// <summary>
    /// Defaults to 0, which gives the lateral-error-rate weight nothing to contribute until it is
    /// configured.
    /// </summary>
    [FieldMember(desc = "底盘运控：LQR横向误差变化率系数")] public float QEDelta = 0;
    [FieldMember(desc = "底盘运控：横向误差衰减速度最小系数")] public float SpeedDecayMinValueBias = 0.3f;
    /// <summary>
    /// Works together with SpeedDecayMinValueBias, which by its description is the lower floor of
    /// the decay factor.
    /// </summary>
    [FieldMember(desc = "底盘运控：横向误差衰减速度系数sigma")] public float SpeedDecaySigBias = 7000f;
    [FieldMember(desc = "底盘运控：LQR横向误差系数曲率乘数")] public float BiasEnhanceByCurvatureFac = 100;
    [FieldMember(desc = "底盘运控：LQR横向误差基础系数")] public float QE = 10;
    [FieldMember(desc = "底盘运控：LQR角度误差系数")] public float QTh = 3;
    [FieldMember(desc = "底盘运控：LQR角度误差变化率系数")] public float QThDelta = 1;
    [FieldMember(desc = "底盘运控：LQR转向角度系数")] public float RW = 1;
    /// <summary>
    /// The description says the theoretical value is 1, which the default already uses.
    /// </summary>
    [FieldMember(desc = "底盘运控：曲率前馈系数，理论为1")] public float FfFac = 1;

    #endregion

    #region 磁导航底盘运控参数

    /// <summary>
    /// 横向误差增益系数 米
    /// </summary>
    [FieldMember(desc = "磁导航底盘运控：")] public float BiasControlGainFac = 1;

    /// <summary>
    /// 横向误差减速系数 像素
    /// </summary>
    [FieldMember(desc = "磁导航底盘运控：")] public float BiasSlowSigma = 55;

    /// <summary>
    /// 磁导航底盘运控P系数 像素误差系数
    /// </summary>
    [FieldMember(desc = "磁导航底盘运控：")] public float MagKp = 0.5f;

    /// <summary>
    /// 磁导航底盘运控I系数
    /// </summary>
    [FieldMember(desc = "磁导航底盘运控：")] public float MagKi = 0.05f;

    /// <summary>
    /// 磁导航底盘运控D系数
    /// </summary>
    [FieldMember(desc = "磁导航底盘运控：")] public float MagKd = 0.2f;

    /// <summary>
    /// 磁导航底盘运控I系数最大值
    /// </summary>
    [FieldMember(desc = "磁导航底盘运控：")] public float MagMaxI = 10;

    /// <summary>
    /// 磁导航偏移死区 像素
    /// </summary>
    [FieldMember( desc = "磁导航底盘运控：" )] public float MagDeadZone = 1;

    /// <summary>
    /// 磁导航识别阈值 灰度
    /// </summary>
    [FieldMember( desc = "磁导航底盘运控：" )] public float MagThresh = 65;

    #endregion
  }
}
