/*
 * Provides a generic base for pilots of multi-wheel steered chassis. Paired attributed fields
 * carry per-wheel speed and steering commands out and feedback in. DefineChassisLayout builds a
 * MultiWheelChassis whose wheels write and read those fields through lambdas, and it starts an
 * endless drawing loop. DefineGhostLogic averages body velocity estimates from every pair of
 * wheels and folds them into the pose. LoadParams copies values from the static config by
 * reflection. UpdateTagFunc turns camera tag readings into a car pose.
 */
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Pilot;
using ClumsyCore.Utilities;
using CommonUsage.Chassis;
using CommonUsage.Commons;
using DaldaVel.Clumsy.Movements;
using DaldaVel.Commons.ChassisInitializers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;

namespace DaldaVel.Clumsy.Pilot.MultiWheel
{
  /// <summary>
  /// R is the concrete subclass, so Self can be typed as that subclass and not as the base.
  /// </summary>
  public abstract class MultiWheelPilotDefinition<T,R> : BasicPilotBase where T:MultiWheelPilotConfig where R : MultiWheelPilotDefinition<T,R>
  {
    /// <summary>
    /// A static field on a generic type is shared by every instance of the same closed T,R pair.
    /// The shown code never assigns it, but Conf, GetConfig, LoadParams and UpdateTagFunc all read
    /// it.
    /// </summary>
    public static T conf;

    /// <summary>
    /// Set in the constructor, so every new instance replaces the previous one here.
    /// </summary>
    public static R Self;

    /// <summary>
    /// Each of the four corners (LF, LR, RF, RR) has four fields: a speed command, a speed
    /// feedback, a steering-angle command and a steering-angle feedback. The chassis writes the
    /// commands and reads back the feedback through the lambdas in DefineChassisLayout.
    /// </summary>
    [AsUpperIO(desc = "左前轮速度", timeOutReset = true)]
    public float SpeedLeftFront;

    [AsLowerIO(desc = "左前轮速度反馈", upload = true)]
    public float ActualSpeedLeftFront;

    [AsUpperIO(desc = "左前轮转向角度", timeOutReset = true)]
    public float ThLeftFront;

    [AsLowerIO(desc = "左前轮转向角度反馈")]
    public float ActualThLeftFront;

    [AsUpperIO(desc = "左后轮速度", timeOutReset = true)]
    public float SpeedLeftRear;

    [AsLowerIO(desc = "左后轮速度反馈", upload = true)]
    public float ActualSpeedLeftRear;

    [AsUpperIO(desc = "左后轮转向角度", timeOutReset = true)]
    public float ThLeftRear;

    [AsLowerIO(desc = "左后轮转向角度反馈")]
    public float ActualThLeftRear;

    [AsUpperIO(desc = "右前轮速度", timeOutReset = true)]
    public float SpeedRightFront;

    [AsLowerIO(desc = "右前轮速度反馈", upload = true)]
    public float ActualSpeedRightFront;

    [AsUpperIO(desc = "右前轮转向角度", timeOutReset = true)]
    public float ThRightFront;

    [AsLowerIO(desc = "右前轮转向角度反馈")]
    public float ActualThRightFront;

    [AsUpperIO(desc = "右后轮速度", timeOutReset = true)]
    public float SpeedRightRear;

    [AsLowerIO(desc = "右后轮速度反馈", upload = true)]
    public float ActualSpeedRightRear;

    [AsUpperIO(desc = "右后轮转向角度", timeOutReset = true)]
    public float ThRightRear;

    [AsLowerIO(desc = "右后轮转向角度反馈")]
    public float ActualThRightRear;

    /// <summary>
    /// Eight speed outputs, two per corner, with no matching feedback fields. The chassis only
    /// writes them.
    /// </summary>
    [AsUpperIO(desc = "左前左轮速度")]
    public float SpeedLeftFrontLeft;

    [AsUpperIO(desc = "左前右轮速度")]
    public float SpeedLeftFrontRight;

    [AsUpperIO(desc = "左后左轮速度")]
    public float SpeedLeftRearLeft;

    [AsUpperIO(desc = "左后右轮速度")]
    public float SpeedLeftRearRight;

    [AsUpperIO(desc = "右前左轮速度")]
    public float SpeedRightFrontLeft;

    [AsUpperIO(desc = "右前右轮速度")]
    public float SpeedRightFrontRight;

    [AsUpperIO(desc = "右后左轮速度")]
    public float SpeedRightRearLeft;

    [AsUpperIO(desc = "右后右轮速度")]
    public float SpeedRightRearRight;

    public static T Conf => conf;

    public override BasicPilotConfig GetConfig()
    {
      return Conf;
    }

    /// <summary>
    /// The timestamps start at construction, so the first DefineGhostLogic call measures its time
    /// step from object creation.
    /// </summary>
    DateTime _curTime = DateTime.Now;
    DateTime _lastTime = DateTime.Now;

    protected MultiWheelPilotDefinition() : base()
    {
      Self = (R)this;
    }

    public sealed override void DefineChassisLayout()
    {
      var painter = UI.GetPainter("showWheels");

      MultiWheelChassisInitializer multiWheelChassisInitializer = new MultiWheelChassisInitializer();

      MultiWheelChassis multiWheelChassis = new MultiWheelChassis();
      Chassis = multiWheelChassis;

      // Corners are passed in the order LF, LR, RF, RR, each as speed setter, speed getter, angle
      // setter, angle getter. The per-side setters follow in the order LF, RF, LR, RR, which
      // differs from the order the fields are declared. Any edit must follow the initializer's
      // parameter order.
      multiWheelChassisInitializer.Initialize(multiWheelChassis,
        (speed) => { SpeedLeftFront = speed; },
        () => ActualSpeedLeftFront,
        (angle) => { ThLeftFront = angle; },
        () => ActualThLeftFront,
        (speed) => { SpeedLeftRear = speed; },
        () => ActualSpeedLeftRear,
        (angle) => { ThLeftRear = angle; },
        () => ActualThLeftRear,
        (speed) => { SpeedRightFront = speed; },
        () => ActualSpeedRightFront,
        (angle) => { ThRightFront = angle; },
        () => ActualThRightFront,
        (speed) => { SpeedRightRear = speed; },
        () => ActualSpeedRightRear,
        (angle) => { ThRightRear = angle; },
        () => ActualThRightRear,
        (speed) => { SpeedLeftFrontLeft = speed; },
        (speed) => { SpeedLeftFrontRight = speed; },
        (speed) => { SpeedRightFrontLeft = speed; },
        (speed) => { SpeedRightFrontRight = speed; },
        (speed) => { SpeedLeftRearLeft = speed; },
        (speed) => { SpeedLeftRearRight = speed; },
        (speed) => { SpeedRightRearLeft = speed; },
        (speed) => { SpeedRightRearRight = speed; }
        );

      // The loop never exits and redraws every 100 ms. The wheel list is fetched once, so it draws
      // only the wheels present when the thread starts.
      new Thread(new ThreadStart(
        () =>
        {
          var wheels = ((MultiWheelChassis) Chassis).GetSteerWheels();
          while (true)
          {
            painter.Clear();

            for (int i = 0; i < wheels.Count; i++)
            {
              var wheel = wheels[i];
              if (wheel is DiffSteerWheel dsw)
              {
                var endPoint = LessMath.Transform2D(dsw.Position, dsw.GetSendAngle(), new System.Numerics.Vector2(200, 0), 0);
                painter.DrawLine(System.Drawing.Color.Gray, dsw.Position, endPoint, false, false, 1);
                painter.DrawText(System.Drawing.Color.Gray, string.Format("{0:f2} {1:f2}", dsw.GetSendSpeed(), wheel.GetSendAngle()), endPoint);


                // The left and right sub-wheels are drawn offset by WheelDistance, at +90 and -90
                // degrees from the heading, each with its own sent speed.
                var lPoint = CommonUsage.Mathematics.CommonMath.Transform2D(dsw.Position, dsw.GetSendAngle() + 90, new System.Numerics.Vector2(dsw.WheelDistance, 0), 0);
                painter.DrawLine(System.Drawing.Color.GreenYellow, lPoint, CommonUsage.Mathematics.CommonMath.Transform2D(lPoint, dsw.GetSendAngle(), new System.Numerics.Vector2(200, 0), 0), false, true, 1);
                painter.DrawText(System.Drawing.Color.GreenYellow, string.Format("{0:0.00}", dsw.GetLeftSendSpeed()), lPoint);

                var rPoint = CommonUsage.Mathematics.CommonMath.Transform2D(dsw.Position, dsw.GetSendAngle() - 90, new System.Numerics.Vector2(dsw.WheelDistance, 0), 0);
                painter.DrawLine(System.Drawing.Color.DeepPink, rPoint, CommonUsage.Mathematics.CommonMath.Transform2D(rPoint, dsw.GetSendAngle(), new System.Numerics.Vector2(200, 0), 0), false, true, 1);
                painter.DrawText(System.Drawing.Color.DeepPink, string.Format("{0:0.00}", dsw.GetRightSendSpeed()), rPoint);
              }
              else
              {
                painter.DrawLine(Color.Green, wheel.Position, LessMath.Transform2D(wheel.Position, wheel.GetSendAngle(), new System.Numerics.Vector2(200, 0), 0), false, true, 1);
                painter.DrawText(Color.Chartreuse, string.Format("{0:f2} {1:f2}", wheel.GetSendSpeed(), wheel.GetSendAngle()), wheel.Position);
              }
            }
            Thread.Sleep(100);
          }
        })).Start();
    }

    /// <summary>
    /// Combines each unordered pair of wheels once. Four wheels give 6 body-velocity estimates, and
    /// their plain average is integrated over the elapsed time. With fewer than two wheels the
    /// lists stay empty, and Enumerable.Average throws InvalidOperationException.
    /// </summary>
    public sealed override (float dx, float dy , float dth) DefineGhostLogic(Painter painter, float x, float y, float th)
    {
      _curTime = DateTime.Now;
      float deltaT = (float) ( _curTime - _lastTime ).TotalSeconds;
      _lastTime = _curTime;

      var wheels = (Chassis as MultiWheelChassis)!.GetSteerWheels();
      var vxs = new List<float>();
      var vys = new List<float>();
      var wss = new List<float>();

      for ( int i = 0; i < wheels.Count; i++ )
      {
        var w1 = wheels[i];
        var pos1_ = w1.Position;
        // Positions are divided by 1000 here, and the displacement is multiplied back by 1000, so
        // the result is in the same units as the wheel positions.
        var pos1 = new System.Numerics.Vector2( pos1_.X / 1000, pos1_.Y / 1000 );

        // Converts degrees to radians, then splits the read speed into x and y components along
        // the wheel's angle.
        var th1_ = w1.ReadAngle() / 180f * 3.1415926f;
        var spd1_ = w1.ReadSpeed();
        var vel1 = new System.Numerics.Vector2( spd1_ * (float) Math.Cos( th1_ ), spd1_ * (float) Math.Sin( th1_ ) );
       
        for ( int j = i + 1; j < wheels.Count; j++ )
        {
          var w2 = wheels[j];
          var pos2_ = w2.Position;
          var pos2 = new System.Numerics.Vector2( pos2_.X / 1000, pos2_.Y / 1000 );

          var th2_ = w2.ReadAngle() / 180f * 3.1415926f;
          var spd2_ = w2.ReadSpeed();
          var vel2 = new System.Numerics.Vector2( spd2_ * (float) Math.Cos( th2_ ), spd2_ * (float) Math.Sin( th2_ ) );

          // Returns the body's vx, vy and angular rate implied by these two points' velocities.
          var res = CenterVelocityFromPoints( pos1, vel1, pos2, vel2 );

          var (vx, vy, w) = res;

          vxs.Add( vx );
          vys.Add( vy );
          wss.Add( w );
        }
      }

      // Example: an average vx of 0.5, vy of 0 and a deltaT of 0.1 s give a body-frame step of 50
      // forward. The angular rate in rad/s is turned into degrees for the step. Transform2D then
      // applies this step to the current pose.
      var tup = Tuple.Create<float, float, float>( vxs.Average() * deltaT * 1000, vys.Average() * deltaT * 1000, wss.Average() * deltaT / 3.1415926f * 180f );
      var res1 = LessMath.Transform2D( Tuple.Create<float, float, float>( x, y, th ), tup );
      
      var ret = (res1.Item1, res1.Item2, res1.Item3);

      return ret;
    }

    /// <summary>
    /// A second estimator that sorts wheel pairs by how far apart their angles are. Above 1 degree
    /// the axle lines meet at a rotation centre, and pairs above 89 degrees are skipped. At 1
    /// degree or less, the pair is either a translation or a pure spin about the origin.
    /// </summary>
    public (float dx, float dy, float dth) ODefineGhostLogic( Painter painter, float x, float y, float th )
    {

      var steerWheels = (Chassis as MultiWheelChassis)!.GetSteerWheels();
      var permu = LessMath.GetPermutations( steerWheels, 2 ).ToList();
      var allRots = new List<float>();
      List<System.Numerics.Vector2> values = new List<System.Numerics.Vector2>();
      var nicenVelos = new List<(System.Numerics.Vector2, float )>(); 

      foreach ( var data in permu )
      {
        var wheel1 = data[0];
        var wheel2 = data[1];

        var th1 = wheel1.ReadAngle();
        var th2 = wheel2.ReadAngle();
        // Speeds are scaled by 100 before being used as distances per step.
        var speed1 = wheel1.ReadSpeed() * 100;
        var speed2 = wheel2.ReadSpeed() * 100;

        // Treats the pair as a spin about the origin. It flips each speed's sign by which side of
        // the wheel heading the origin lies on, then averages v/r and converts the result to
        // degrees. It changes the captured speed1 and speed2.
        void AddRot()
        {
          if ( !LessMath.IsAtLeft( wheel1.Position, th1, System.Numerics.Vector2.Zero ) )
          {
            speed1 = speed1 * -1;
          }

          if ( !LessMath.IsAtLeft( wheel2.Position, th2, System.Numerics.Vector2.Zero ) )
          {
            speed2 = speed2 * -1;
          }

          var w = ( speed1 / wheel1.Position.Length() + speed2 / wheel2.Position.Length() ) / 2f / 3.1415926f * 180f;

          allRots.Add( w );
        }


        var thDiff = Math.Abs( LessMath.ThDiff( th1, th2 ) );
        // 如果差值与迭代角度相差在1x度以内，认为是直线矢量
        if ( thDiff > 1 )
        {
          if ( thDiff > 89 )
          {
            continue;
          }

          // Points 1000 units out along each wheel's perpendicular (th+90) define the axle lines
          // that are intersected.
          var p1 = LessMath.Transform2D( Tuple.Create( wheel1.Position.X, wheel1.Position.Y, th1 + 90 ), Tuple.Create( 1000f, 0f, 0f ) );
          var p2 = LessMath.Transform2D( Tuple.Create( wheel2.Position.X, wheel2.Position.Y, th2 + 90 ), Tuple.Create( 1000f, 0f, 0f ) );

          var lineCross = LessMath.TwoLinesIntersection( wheel1.Position, new System.Numerics.Vector2( p1.Item1, p1.Item2 ), wheel2.Position, new System.Numerics.Vector2( p2.Item1, p2.Item2 ) );

          if ( lineCross.Item1 )
          {
            // A rotation centre within 1 unit of the origin counts as pure rotation.
            if ( lineCross.Item2.Length() < 1 )
            {
              AddRot();
              continue;
            }


            // Only centres farther than 100 are recorded, and centres between 1 and 100 add
            // nothing. The speeds are negated for centres with negative Y. wc scales each wheel's
            // speed by l3/l, which is the origin's speed about that centre.
            if ( lineCross.Item2.Length() > 100 )
            {
              if ( lineCross.Item2.Y < 0 )
              {
                speed1 = -speed1;
                speed2 = -speed2;
              }

              var l1 = System.Numerics.Vector2.Distance( wheel1.Position, lineCross.Item2 );
              var l2 = System.Numerics.Vector2.Distance( wheel2.Position, lineCross.Item2 );

              var l3 = System.Numerics.Vector2.Distance( System.Numerics.Vector2.Zero, lineCross.Item2 );

              var wc = ( speed1 / l1 * l3 + speed2 / l2 * l3 ) / 2;

              nicenVelos.Add( (lineCross.Item2, wc ) );
            }
          }
          continue;
        }

        // For near-parallel wheels, steerTh is the direction from wheel1 to wheel2. Headings that
        // agree with consistent speed signs count as translation, and both velocity vectors are
        // added. If both wheels are perpendicular to the line joining them, the pair counts as a
        // spin.
        var steerTh = Math.Atan2( wheel2.Position.Y - wheel1.Position.Y, wheel2.Position.X - wheel1.Position.X ) / Math.PI * 180;
        var wthDiff = Math.Abs( LessMath.ThDiff( th1, th2 ) );
        if ( ( wthDiff < 90 && Math.Sign( speed1 ) == Math.Sign( speed2 ) ) || ( wthDiff > 90 && Math.Sign( speed1 ) == -Math.Sign( speed2 ) ) )
        {
          values.Add( new System.Numerics.Vector2( (float) Math.Cos( th1 *0.01745329251994 ) * speed1, (float) Math.Sin( th1 * 0.01745329251994 ) * speed1 ) );
          values.Add( new System.Numerics.Vector2( (float) Math.Cos( th2 * 0.01745329251994 ) * speed2, (float) Math.Sin( th2 * 0.01745329251994 ) * speed2 ) );
        }
        else if ( Math.Abs( LessMath.ThDiff( steerTh, th1 ) ) > 89.9 && Math.Abs( LessMath.ThDiff( steerTh, th2 ) ) > 89.9 )
        {
          AddRot();
        }
      }

      float dx = x;
      float dy = y;
      float dth = (float) LessMath.RoundTh( (double) th );

      bool isOk = true;

      // Rotation centres count only if every pair of them lies within 500 of each other. One
      // outlier discards all of them.
      for ( int i = 0; i < nicenVelos.Count; i++ )
      {
        for ( int j = 0; j < nicenVelos.Count; j++ )
        {
          if ( i != j )
          {
            if ( System.Numerics.Vector2.Distance( nicenVelos[i].Item1, nicenVelos[j].Item1 ) > 500 )
            {
              isOk = false;
            }
          }
        }
      }

      if ( isOk )
      {
        var ds = new List<Tuple<float, float, float>>();

        foreach ( var (velo, w) in nicenVelos )
        {
          // Places the centre in the world frame and takes the angle from it to the current
          // position. It then rotates by the swept angle w/norm in degrees and steps norm along
          // the new direction.
          var p = LessMath.Transform2D( Tuple.Create<float, float, float>( dx, dy, dth ), Tuple.Create<float, float, float>( velo.X, velo.Y, 0 ) );
          var oldth = (float) ( Math.Atan2( dy - p.Item2, dx - p.Item1 ) / Math.PI * 180 );

          var norm = velo.Length();
          var nth = w / norm / 3.1415926f * 180f;
          var r = Tuple.Create<float, float, float>( p.Item1, p.Item2, oldth + nth );

          var f = LessMath.Transform2D( r, Tuple.Create<float, float, float>( norm, 0, 0 ) );

          // Drops entries whose coordinates are NaN or exactly float.MaxValue or float.MinValue,
          // and writes a console message.
          if ( f.Item1 == float.MaxValue || f.Item1 == float.MinValue || float.IsNaN( f.Item1 ) ||
            f.Item2 == float.MaxValue || f.Item2 == float.MinValue || float.IsNaN( f.Item2 ) )
          {
            Console.WriteLine( "pos number problem" );
            continue;
          }

          ds.Add( Tuple.Create<float, float, float>( f.Item1, f.Item2, dth + nth ) );
        }

        if ( ds.Count > 0 )
        {
          dx = ds.Average( pp => pp.Item1 );
          dy = ds.Average( pp => pp.Item2 );

          // Averages heading offsets from the first entry's heading, not the raw angles, so
          // headings on both sides of the wrap point do not cancel.
          var v = ds[0].Item3;
          dth = (float) LessMath.RoundTh( (double) ( v + ds.Average( pp => LessMath.ThDiff( v, pp.Item3 ) ) ) );
        }
      }

      // The averaged spin rate is added to the heading before the translation, so the translation
      // uses the updated heading.
      if ( allRots.Any() )
      {
        var aw = allRots.Average();
        dth = (float) MathTools.RoundTh( dth + aw );
      }

      if ( values.Any() )
      {
        var aw = values.Average( tt => tt.X );
        var ai = values.Average( tt => tt.Y );

        var obj = LessMath.Transform2D( Tuple.Create( dx, dy, dth ), Tuple.Create( aw, ai, 0f ) );

        dx = obj.Item1;
        dy = obj.Item2;
      }

      return (dx, dy, dth);
    }

    public static TDrivePlan LoadParams<TDrivePlan>(params string[] postfixes) where TDrivePlan : new()
    {
      return LoadParams( new TDrivePlan(), postfixes );
    }

    /// <summary>
    /// For each public field of TDrivePlan, it tries the config field named field name plus each
    /// postfix, in the given order. It falls back to the bare name and leaves the field unchanged
    /// if nothing matches. Example: for field MagKp with postfixes "A","B" it tries MagKpA, then
    /// MagKpB, then MagKp. Values are read from the static Conf.
    /// </summary>
    public static TDrivePlan LoadParams<TDrivePlan>(TDrivePlan tobj, params string[] postfixes)
    {
      var obj = tobj;
      var ty = typeof( TDrivePlan );
      var tty = typeof( T );
      foreach ( var field in ty.GetFields() )
      {
        var tf = default( System.Reflection.FieldInfo );
        foreach ( var tfix in postfixes )
        {
          tf = tty.GetField( field.Name + tfix );
          if ( tf != default )
          {
            break;
          }
        }

        if ( tf == default )
        {
          tf = tty.GetField( field.Name );
        }

        if ( tf != default )
        {
          field.SetValue( obj, tf.GetValue( Conf ) );
        }
      }
      return obj;
    }

    /// <summary>
    /// When UseLessTag is set, it hands off to QrCorrection.GetQR with the top or down camera
    /// names. Otherwise it maps the tag pose from camera to car frame using the camera mount pose
    /// from Conf. The result counts as valid only when the tag id is not -1, and the failure value
    /// is (false, 0, 0, 0, -1).
    /// </summary>
    public override (bool IsValid, float X, float Y, float Th, int Tag) UpdateTagFunc(bool isUp, bool setCamCenter=false)
    {
      if (UseLessTag)
      {
        if (isUp)
        {
          return QrCorrection.GetQR(true, "topcam","topLesstag",1, setCamCenter);
        }
        else
        {
          return QrCorrection.GetQR(false, "downcam", "downLesstag",1, setCamCenter);
        }
      }

      if (isUp)
      {
        var topRes = QrCorrection.TransTag2Car(Tuple.Create(TopQrX, TopQrY, TopQrTh),
          Tuple.Create((float) Conf.UpCamPoseX, (float) Conf.UpCamPoseY, (float) Conf.UpCamPoseTh), true);
        if (TopQrTagLower != -1)
        {
          return (true, topRes.Item1, topRes.Item2, topRes.Item3, TopQrTagLower);
        }

        return (false, 0, 0, 0, -1);
      }
      else
      {
        var downRes = QrCorrection.TransTag2Car(Tuple.Create(DownQrX, DownQrY, DownQrTh),
          Tuple.Create((float)Conf.DownCamPoseX, (float)Conf.DownCamPoseY, (float)Conf.DownCamPoseTh), false);
        if (DownQrTagLower != -1)
        {
          return (true, downRes.Item1, downRes.Item2, downRes.Item3, DownQrTagLower);
        }
        return (false, 0, 0, 0, -1);
      }
    }
  }
}
