/*
 * Binds a MultiWheelChassis to caller-supplied wheel callbacks by assigning lambdas to its motion
 * delegates. The callbacks are speed setters and angle getters and setters for four steered
 * wheels, plus eight per-side drive setters. All lambdas share captured locals: lastSteerTime, one
 * AckermannHelper, maxAngularSpeed and aimDirectionAngle. Each delegate that gets a null interval
 * measures it from the previous call of any delegate. SendMotion, SendRotateMotion and
 * TestSendMotion then steer each wheel toward a target angle by at most TurnSpeed times that
 * interval before setting drive speeds.
 */
using System;
using System.Linq;
using CartActivator;
using CommonUsage.Chassis;
using CommonUsage.DriverAddons;

namespace DaldaVel.Commons.ChassisInitializers
{
  class MultiWheelChassisInitializer
  {
    /// <summary>
    /// Nothing moves here; wheels are driven only when the assigned delegates are later invoked.
    /// </summary>
    public void Initialize(MultiWheelChassis chassis,
    Action<float> Speed_LeftFront, Func<float> GetSpeed_LeftFront, Action<float> Angle_LeftFront, Func<float> GetAngle_LeftFront,
    Action<float> Speed_LeftRear, Func<float> GetSpeed_LeftRear, Action<float> Angle_LeftRear, Func<float> GetAngle_LeftRear,
    Action<float> Speed_RightFront, Func<float> GetSpeed_RightFront, Action<float> Angle_RightFront, Func<float> GetAngle_RightFront,
    Action<float> Speed_RightRear, Func<float> GetSpeed_RightRear, Action<float> Angle_RightRear, Func<float> GetAngle_RightRear,
    Action<float> Speed_LeftFrontLeft, Action<float> Speed_LeftFrontRight,
    Action<float> Speed_RightFrontLeft, Action<float> Speed_RightFrontRight,
    Action<float> Speed_LeftRearLeft, Action<float> Speed_LeftRearRight,
    Action<float> Speed_RightRearLeft, Action<float> Speed_RightRearRight)
    {
      // Not reassigned below, so the divisor used for maxAngularSpeed is 0.1; vr 0.5 gives 5.
      float MaxSteerAngularSpeed = 0;
      // Shared by every delegate, so the first call with a null interval measures from Initialize.
      DateTime lastSteerTime = DateTime.Now;
      float maxAngularSpeed;
      float aimDirectionAngle;
      // Lambdas read the chassis values on each call, so later changes to MaxSpeed or MaxAngular
      // are seen.
      chassis.SendMotionParam.MaxSpeed = () => chassis.MaxSpeed;
      chassis.SendMotionParam.MaxAngular = () => chassis.MaxAngular;

      AckermannHelper ackermann = new AckermannHelper();

      chassis.SendMotion = (vx, vy, vr, interval, level1, level2, level3, level4) =>
      {
        var now = DateTime.Now;
        if (interval == null)
          interval = now - lastSteerTime;
        lastSteerTime = now;
        // Without a fixed DirectionAngle, the aim is the heading of (vx, vy) in degrees relative
        // to the left front wheel; vx 0, vy 1 with that wheel at 0 gives 90.
        if (chassis.DirectionAngle == null)
          aimDirectionAngle = (float)((Math.Atan2(vy, vx) * 180 / Math.PI - GetAngle_LeftFront()));
        else
          aimDirectionAngle = ((float)chassis.DirectionAngle);
        var vl = MathF.Sqrt(vx * vx + vy * vy);
        maxAngularSpeed = MathF.Abs(vr / Math.Max(MaxSteerAngularSpeed, 0.1f));
        float SignVl;
        // C# % keeps the sign, so only angles near 90 plus a multiple of 360 take the vy branch,
        // and -270 does not. Otherwise vx is softened to the 0.85 power with its sign kept; vx -16
        // gives about -10.56.
        if (Math.Abs(aimDirectionAngle % (360) - 90) < 1)
          SignVl = MathF.Sign(vy) * (MathF.Abs(vy) + 10);
        else
          SignVl = MathF.Sign(vx) * MathF.Pow(MathF.Abs(vx), 0.85f);
        // Every non-null level is summed into one offset, so the four levels are not tied to
        // separate wheels here.
        var aimSpeed = SignVl * chassis.MaxSpeed + new[] { level1, level2, level3, level4 }.Aggregate(0f, (x, y) => x + (y == null ? 0f : ((float)y)));
        ackermann.ComputeWheelAngle(maxAngularSpeed, aimDirectionAngle, aimSpeed, chassis.Wheelbase, chassis.Tread, out var a1, out var a2, out var a3, out var a4);
        var timeInterval = (float)((TimeSpan)interval).TotalMilliseconds;
        // Step limit in degrees for this call, from TurnSpeed per second and the elapsed
        // milliseconds.
        var maxDelta = chassis.TurnSpeed * timeInterval / 1000;
        // Moves each wheel toward its target by at most maxDelta; current 10, target 30, maxDelta
        // 1.8 gives 11.8.
        var nextTh1 = GetAngle_LeftFront() + Math.Max(Math.Min(a1 - GetAngle_LeftFront(), maxDelta), -maxDelta);
        var nextTh2 = GetAngle_LeftRear() + Math.Max(Math.Min(a2 - GetAngle_LeftRear(), maxDelta), -maxDelta);
        var nextTh3 = GetAngle_RightFront() + Math.Max(Math.Min(a3 - GetAngle_RightFront(), maxDelta), -maxDelta);
        var nextTh4 = GetAngle_RightRear() + Math.Max(Math.Min(a4 - GetAngle_RightRear(), maxDelta), -maxDelta);
        Angle_LeftFront(nextTh1); Angle_LeftRear(nextTh2); Angle_RightFront(nextTh3); Angle_RightRear(nextTh4);

        // All wheels share the forward part vl times cos(aim); vr is added on the left and
        // subtracted on the right to turn.
        Speed_LeftFront(vl * MathF.Cos(aimDirectionAngle * MathF.PI / 180) + vr);
        Speed_LeftRear(vl * MathF.Cos(aimDirectionAngle * MathF.PI / 180) + vr);
        Speed_RightFront(vl * MathF.Cos(aimDirectionAngle * MathF.PI / 180) - vr);
        Speed_RightRear(vl * MathF.Cos(aimDirectionAngle * MathF.PI / 180) - vr);
      };

      chassis.SendRotateMotion = (speed, interval, level1, level2, level3, level4) =>
      {
        var now = DateTime.Now;
        if (interval == null)
          interval = now - lastSteerTime;
        lastSteerTime = now;
        // The helper gets the current wheel angles and speed scaled by -3.
        ackermann.ComputeRotateWheelAngle(GetAngle_LeftFront(), GetAngle_LeftRear(), GetAngle_RightFront(), GetAngle_RightRear(), out var a1, out var a2, out var a3, out var a4, speed * -3, chassis.Wheelbase, chassis.Tread);
        var timeInterval = (float)((TimeSpan)interval).TotalMilliseconds;
        var maxDelta = chassis.TurnSpeed * timeInterval / 1000;
        // The target a1 and the measured angles are both in degrees, so the clamp works in
        // degrees.
        var nextTh1 = GetAngle_LeftFront() + Math.Max(Math.Min(a1 - GetAngle_LeftFront(), maxDelta), -maxDelta);
        var nextTh2 = GetAngle_LeftRear() + Math.Max(Math.Min(a2 - GetAngle_LeftRear(), maxDelta), -maxDelta);
        var nextTh3 = GetAngle_RightFront() + Math.Max(Math.Min(a3 - GetAngle_RightFront(), maxDelta), -maxDelta);
        var nextTh4 = GetAngle_RightRear() + Math.Max(Math.Min(a4 - GetAngle_RightRear(), maxDelta), -maxDelta);
        Angle_LeftFront((float)nextTh1); Angle_LeftRear((float)nextTh2); Angle_RightFront((float)nextTh3); Angle_RightRear((float)nextTh4);
        // A null level counts as 0, as in SendMotion.
        Speed_LeftFront(-chassis.MaxRotateSpeed * speed + (level1 ?? 0f));
        Speed_LeftRear(-chassis.MaxRotateSpeed * speed + (level2 ?? 0f));
        Speed_RightFront(-chassis.MaxRotateSpeed * speed + (level3 ?? 0f));
        Speed_RightRear(-chassis.MaxRotateSpeed * speed + (level4 ?? 0f));
      };

      chassis.TestSendMotion = (vx, vy, vr, ackermanRateA, ackermanRateR, vr2, interval, driftFlag, level1, level2, level3, level4, scale) =>
      {
        var driftDir = 1;
        var now = DateTime.Now;
        if (interval == null)
          interval = now - lastSteerTime;
        lastSteerTime = now;
        if (chassis.DirectionAngle == null)
          aimDirectionAngle = (float)((Math.Atan2(vy, vx) * 180 / Math.PI % 360 - GetAngle_LeftFront() % 360));
        else
          aimDirectionAngle = ((float)chassis.DirectionAngle);
        var vl = MathF.Sqrt(vx * vx + vy * vy);
        maxAngularSpeed = MathF.Abs(vr / Math.Max(MaxSteerAngularSpeed, 0.1f));
        float SignVl;
        // Uses % 180, so 270 also takes the vy branch, while -90 gives -180 and does not.
        if (Math.Abs(aimDirectionAngle % 180 - 90) < 1)
          SignVl = MathF.Sign(vy) * (MathF.Abs(vy) + 10);
        else
          SignVl = MathF.Sign(vx) * MathF.Pow(MathF.Abs(vx), 0.85f);
        var aimSpeed = SignVl * chassis.MaxSpeed + new[] { level1, level2, level3, level4 }.Aggregate(0f, (x, y) => x + (y == null ? 0f : ((float)y)));
        float LeftFrontAngle, RightFrontAngle, LeftRearAngle, RightRearAngle;
        float speedD;
        if (driftFlag)
        {
          // Throws before any wheel is touched when the drift turn rate is below TurnSpeed.
          if (MathF.Abs(vr2) < chassis.TurnSpeed) throw new ArgumentException("<drift turn speed too low.");
          ackermann.ComputeDriftWheelAngle(-driftDir, chassis.Tread / 2, chassis.Wheelbase / 2, chassis.PartialRadius.X, chassis.PartialRadius.Y,
            ackermanRateA, ackermanRateR, out LeftFrontAngle, out LeftRearAngle, out RightFrontAngle, out RightRearAngle);
          // Only the sign of vr2 is used; vr2 -5 with PartialRadius.X 2 gives -0.5.
          speedD = (vr2 > 0 ? 1 : -1) / chassis.PartialRadius.X;
          Console.WriteLine($"Drifting, mini turn radius: {chassis.Tread / MathF.Tan(ackermanRateA * MathF.PI / 180)}");
        }
        else
        {
          ackermann.ComputeWheelAngle(maxAngularSpeed, aimDirectionAngle, aimSpeed, chassis.Wheelbase, chassis.Tread,
            out LeftFrontAngle, out LeftRearAngle, out RightFrontAngle, out RightRearAngle);
          speedD = vr;
        }

        var timeInterval = (float)((TimeSpan)interval).TotalMilliseconds;
        // TurnSpeed is per second. TurnSpeed 90 over 20 ms gives a limit of 1.8.
        var maxDelta = chassis.TurnSpeed * timeInterval / 1000;

        var nextTh1 = GetAngle_LeftFront() + Math.Max(Math.Min(LeftFrontAngle - GetAngle_LeftFront(), maxDelta), -maxDelta);
        var nextTh2 = GetAngle_LeftRear() + Math.Max(Math.Min(LeftRearAngle - GetAngle_LeftRear(), maxDelta), -maxDelta);
        var nextTh3 = GetAngle_RightFront() + Math.Max(Math.Min(RightFrontAngle - GetAngle_RightFront(), maxDelta), -maxDelta);
        var nextTh4 = GetAngle_RightRear() + Math.Max(Math.Min(RightRearAngle - GetAngle_RightRear(), maxDelta), -maxDelta);

        // Combines vl and vr into one magnitude with the sign of vx; vx 0 gives speed 0 whatever
        // vl is.
        var speed = MathF.Sqrt(vl * vl + vr * vr) * MathF.Sign(vx);
        Console.WriteLine($"{nextTh1} {nextTh2} {nextTh3} {nextTh4}");
        Angle_LeftFront(nextTh1); Angle_LeftRear(nextTh2); Angle_RightFront(nextTh3); Angle_RightRear(nextTh4);
        // Blocks the calling thread for 15 ms after the angles are sent and before speeds are set.
        System.Threading.Thread.Sleep(15);
        // Each wheel gets half of speed, with speedD added on the left and subtracted on the
        // right.
        Speed_LeftFront(speed / 2 + speedD);
        Speed_LeftRear(speed / 2 + speedD);
        Speed_RightFront(speed / 2 - speedD);
        Speed_RightRear(speed / 2 - speedD);
      };
      // Drives the eight per-side setters instead of the four wheel speeds, and sets angles
      // directly without the TurnSpeed limit.
      chassis.PivotMotion = (vx, vy, vr, wheelId, mainWheelSpeed, modifiedAngle, interval, level1, level2, level3, level4) =>
      {
        var now = DateTime.Now;
        if (interval == null)
          interval = now - lastSteerTime;
        lastSteerTime = now;
        var vt = MathF.Sqrt(vx * vx + vy * vy);
        // Magnitude of mainWheelSpeed and vr, signed by mainWheelSpeed; 3 and 4 give 5, and 0
        // gives 0.
        var modSpeed = MathF.Sqrt(mainWheelSpeed * mainWheelSpeed + vr * vr) * MathF.Sign(mainWheelSpeed);
        // vx 3, vy 4 gives vt 5, so each side of a module is offset by 1.25.
        var pivotRearSpeed = vt / 4;
        var pivotFrontSpeed = vt / 4;
        float Angle_Front, Angle_Rear;
        // A negative main speed adds the pivot offset to each module's left side; zero falls
        // through to the else branch.
        if (mainWheelSpeed < 0)
        {
          Speed_LeftFrontLeft(modSpeed + pivotFrontSpeed);
          Speed_LeftFrontRight(modSpeed - pivotFrontSpeed);
          Speed_LeftRearLeft(modSpeed + pivotRearSpeed);
          Speed_LeftRearRight(modSpeed - pivotRearSpeed);
          Speed_RightFrontLeft(modSpeed + pivotFrontSpeed);
          Speed_RightFrontRight(modSpeed - pivotFrontSpeed);
          Speed_RightRearLeft(modSpeed + pivotRearSpeed);
          Speed_RightRearRight(modSpeed - pivotRearSpeed);
          Angle_Front = chassis.PivotSteerAngle;
          Angle_Rear = -chassis.PivotSteerAngle;
        }
        else
        {
          Speed_LeftFrontLeft(modSpeed - pivotFrontSpeed);
          Speed_LeftFrontRight(modSpeed + pivotFrontSpeed);
          Speed_LeftRearLeft(modSpeed - pivotRearSpeed);
          Speed_LeftRearRight(modSpeed + pivotRearSpeed);
          Speed_RightFrontLeft(modSpeed - pivotFrontSpeed);
          Speed_RightFrontRight(modSpeed + pivotFrontSpeed);
          Speed_RightRearLeft(modSpeed - pivotRearSpeed);
          Speed_RightRearRight(modSpeed + pivotRearSpeed);
          Angle_Rear = -chassis.PivotSteerAngle;
          Angle_Front = chassis.PivotSteerAngle;
        }
        // Replaces the front angle for positive main speed or the rear angle for negative; at zero
        // it is only printed.
        if (null != modifiedAngle)
        {
          if (mainWheelSpeed > 0)
            Angle_Front = ((float)modifiedAngle) % 20;
          else if (mainWheelSpeed < 0)
          {
            // -25 gives -5, then 175, then 15, so the rear angle becomes -165.
            Angle_Rear = ((float)modifiedAngle) % 20;
            if (Angle_Rear < 0) Angle_Rear += 180;
            Angle_Rear = Angle_Rear % 20 - 180;
          }
          Console.WriteLine($"{(float)modifiedAngle} {Angle_Front} {Angle_Rear}");
        }
        // wheelId 1 puts the front angle on the left front and right rear wheels; any other id
        // swaps the pairs.
        var rollAngle = (wheelId == 1 ? new[] { Angle_Front, Angle_Rear, Angle_Rear, Angle_Front } : new[] { Angle_Rear, Angle_Front, Angle_Front, Angle_Rear });
        Angle_LeftFront(rollAngle[0]); Angle_LeftRear(rollAngle[1]); Angle_RightFront(rollAngle[2]); Angle_RightRear(rollAngle[3]);
      };

    }
  }
}
