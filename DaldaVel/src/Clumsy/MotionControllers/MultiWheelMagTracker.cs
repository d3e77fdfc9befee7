/*
 * Drives a multi-wheel chassis along a queue of tracks by turning front and rear geometric control
 * points from magnetic-strip bias readings. Callers queue tracks with AddTrack and then advance
 * the Track iterator once per control tick. Each tick reads a MagInfo through FillMagInfoFunc and
 * locates the car on the current track. It then sets the speed from remaining distance, bias and
 * steering angle, and feeds corrected front and rear biases into two PID controllers whose outputs
 * become control-point angles. AddTrack and the remaining-distance sum share the track lists under
 * a lock on the instance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Numerics;
using System.Threading;
using CommonUsage.Chassis;
using CommonUsage.Mathematics;
using ClumsyCore;
using ClumsyCore.DTools;
using ClumsyCore.Utilities;
using ClumsyCore.Actions;
using DaldaVel.Clumsy.Movements;
using DaldaVel.Clumsy.Tracks;
using DaldaVel.Commons.Controllers;
using Chronicle = Foundation.Chronicle;

namespace DaldaVel.Clumsy.MotionControllers
{
	public class MultiWheelMagTracker
    {
        /// <summary>
        /// Scales the extra gain applied to a PID output once its corrected bias exceeds 8 (see the
        /// output scaling in Track).
        /// </summary>
        public float BiasControlGainFac = 1f;
		/// <summary>
		/// Sigma of the gaussmf speed factor on the larger raw magnetic bias; the next two do the
		/// same for the larger steer-wheel angle on straight and on curved tracks.
		/// </summary>
		public float BiasSlowSigma = 50;
		public float LineBiasAngleSlowSigma = 20;
		public float CurveBiasThSlowSigma = 50;
		/// <summary>
		/// Upper limit on the magnitude of the angle written to each geometric control point.
		/// </summary>
		public float GcpThetaThreshold = 45;
		/// <summary>
		/// Within this total remaining distance SlowDown blends the speed toward FinishSpeed;
		/// FinishDistance ends a segment, or the whole run when the total remaining is below it.
		/// </summary>
		public float SlowDistance = 1000;
		public float SlowingPow = .5f;
		public float FinishDistance = 20;


		/// <summary>
		/// Straight-track PID gains; the Curve gains replace them each tick when the track
		/// direction is not within 5 degrees of its Round90 value.
		/// </summary>
		public float LineFKp = .1f;
		public float LineFKd = .1f;
		public float CurveFKp = .4f;
		public float CurveFKd = .1f;
        public float FMaxI = 10;
        public float FDeadZone = 1;
        public float LineFThresh = 35;
        public float CurveFThresh = 65;

		public PIDController FrontPid;
		public PIDController RearPid;
		public AbstractChassis Chassis;

		public bool DebugMode = false;
		/// <summary>
		/// Parallel lists indexed by segment; AddTrack appends to them under a lock on this
		/// instance, and _nSeg counts the entries.
		/// </summary>
		private List<AbstractTrack> _paths = new List<AbstractTrack>();
		private List<string> _trackIds = new List<string>();
		private List<int> _magSelects = new List<int>();
		private List<int> _magStartIds = new List<int>();
		private List<int> _magSlowIds = new List<int>();
		private List<int> _magEndIds = new List<int>();
		private List<float> _magSlowDist = new List<float>();
		/// <summary>
		/// Polled every tick; while it returns true the chassis is stopped and no tracking is done.
		/// </summary>
		public Func<bool> PauseSend = () => false;
		public float BaseSpeed;
		public float FinishSpeed;
		public float LineFKi;
		public float CurveFKi;
		public Action<float, float, DateTime> GetBiasAction;
		public Action<float> GetRdAction;
		public Action<float, float, DateTime> GetPdAction;
		/// <summary>
		/// FillMagInfoFunc returns pose and raw biases for a mag selection; the two angle functions
		/// give front and rear sensor angles in degrees.
		/// </summary>
		public Func<int, MagInfo> FillMagInfoFunc;
		public Func<float> FillFrontMagAngle;
		public Func<float> FillRearMagAngle;
		public Func<TagInCarInfo> FillTagFunc;
		public Action<bool> IsLoseMag;
		public Action<bool> IsInQrTrack;
        public Action<bool> IsInMagTrack;
        public Action<float, float, float> UpdateLoacation;
		private MagInfo _magInfo = null;
		/// <summary>
		/// Corrected biases, written each tick before the PIDs run; the PID closures read these
		/// fields, so that order matters.
		/// </summary>
		float realFrontBias;
		float realRearBias;
		/// <summary>
		/// Set once the total remaining distance drops below 30, after which AddTrack returns
		/// false.
		/// </summary>
		private bool _ended;
		private int _nSeg;
		protected ClumsyCore.DTools.Painter painter;

		/// <summary>
		/// A running Track loop picks up the appended track because its segment loop rereads _nSeg.
		/// </summary>
		public bool AddTrack(AbstractTrack track, string trackId = null, int magSelect = 0)
		{
			lock (this)
			{
				if (this._ended)
					return false;
				_paths.Add(track);
				_trackIds.Add(trackId);
				_magSelects.Add(magSelect);
				_nSeg++;
				return true;
			}
		}
		/// <summary>
		/// Yields true once per tick. With dynamicPath it idles until a first track is queued;
		/// otherwise it ends without driving when none is queued.
		/// </summary>
		public IEnumerable<bool> Track(bool dynamicPath = false, CoordinateSystem coordinateSystem = CoordinateSystem.CarX)
		{
			if (coordinateSystem == CoordinateSystem.Null)
			{
				throw new Exception("this shit doesn't make sense!");
			}

			if (dynamicPath)
			{
				while (this._nSeg == 0)
				{
					yield return true;
				}
			}

			painter = ClumsyCore.UI.GetPainter("GeometricController-painter", coordinateSystem == CoordinateSystem.CarX,null,ClumsyWindowType.Normal,null);
            var magPainter = ClumsyCore.UI.GetPainter("mag", false, null, ClumsyWindowType.Normal, null);
            
            var lastTime = DateTime.Now;

			// Both PIDs take their measurement from realFrontBias and realRearBias through
			// closures, and are retuned every tick.
			FrontPid = new PIDController(() =>
				{
					return realFrontBias;
				}, LineFKp, LineFKi, LineFKd, FMaxI, FDeadZone, LineFThresh) { 
                SpeedAccPerSec = 1000, SigI = 500, IntegrateClearThreshold = 500, SegmentMaxI = "0,0,2,5,10,8,20,12,40,30,60,65,200" 
            };
			RearPid = new PIDController(() =>
				{
					return realRearBias;
				}, LineFKp, LineFKi, LineFKd, FMaxI, FDeadZone, LineFThresh) { 
                SpeedAccPerSec = 1000, SigI = 500, IntegrateClearThreshold = 500, SegmentMaxI = "0,0,2,5,10,8,20,12,40,30,60,65,200" 
            };

			for (var seg = 0; seg < this._nSeg; seg++)
			{
				this.IsInQrTrack?.Invoke(false);
				this.IsInMagTrack?.Invoke(true);
				Chronicle.Log($"AbstractGeometricController enters track {_trackIds[seg]}");
				AbstractTrack path = _paths[seg];
				path.Start?.Invoke();
				int curMagSelect = _magSelects[seg];
				// Counts consecutive invalid readings; a valid one resets it.
				int cnt = 0;

				while (true)
				{
					if (PauseSend())
					{
						Chassis.DriveStop();
						yield return true;
						continue;
					}

					DateTime now = DateTime.Now;
					double dt = (now - lastTime).TotalSeconds;
					lastTime = now;

					painter.Clear();
				    magPainter.Clear();
					_magInfo = null;
					_magInfo = this.FillMagInfoFunc(curMagSelect);
					Chronicle.Toast($"track_id:{_trackIds[seg]} thread_id:{Environment.CurrentManagedThreadId}", "mag-id-debug");
					if (_magInfo == null || !_magInfo.Valid)
					{
						PrintAndLog($"磁导航数据无效,c:{++cnt},magNull?{_magInfo == null},magValid:{_magInfo?.Valid}");
						// From the seventh consecutive invalid reading on, the magnet is reported
						// as lost.
						if (cnt > 6)
						{
							IsLoseMag?.Invoke(true);
						}
						Thread.Sleep(50);
					}
					else
					{
						cnt = 0;
						IsLoseMag?.Invoke(false);
						Vector2 carXy = new Vector2((float)_magInfo.CarX, (float)_magInfo.CarY);
						float carTh = CommonMath.RoundTh((float)_magInfo.CarTh + path.CarDirectionBias);
						var followInfo = new TrackFollowingInfo();
						followInfo.speed = this.BaseSpeed;
						followInfo.speed = Math.Min(followInfo.speed, this.Chassis.MaxSpeed);

						(Vector2 tangentPoint, float th, float bias, float projectedDst) = path.QueryTangentPoint(carXy);
						var dTh = CommonMath.ThDiff(th, carTh);
						var now2 = DateTime.Now;
						this.GetBiasAction?.Invoke(bias, dTh, now2);
						this.GetPdAction?.Invoke(path.Length(), projectedDst, now2);

						Chronicle.Log($"geo debug error: pathId:{_trackIds[seg]} bias:{bias:f2} dTh:{dTh:f2} pathLength:{path.Length():f2} pd:{projectedDst:f2} ");
						// remain1 is what is left of this segment; remain2 below adds the full
						// lengths of all later queued segments.
						var remain1 = path.Length() - projectedDst;
						bool finished = remain1 < this.FinishDistance;
						float remain2 = 0;

						// Holding the lock stops AddTrack from changing the lists while the total
						// is summed and activePaths is copied; both branches release it before
						// stopping or driving.
						Monitor.Enter(this);
						for (int i = seg; i < this._nSeg; i++)
						{
							// A projection past the end would make remain1 negative, so it is
							// clamped to 0. Example: remain1 120 with later tracks of 500 and 300
							// gives remain2 920.
							if (i == seg) remain2 += Math.Max(0, remain1);
							else remain2 += _paths[i].Length();
						}
						if (remain2 < 30) _ended = true;
						// Whole run done: stop, then call Finish on this and every later segment,
						// since none of them will be visited.
						if (remain2 < this.FinishDistance)
						{
							Monitor.Exit(this);
							Chassis.DriveStop();
							if(seg != this._nSeg-1) Chronicle.Log("suspicious paths. too short?");
							for (int i = seg; i <= this._nSeg-1; i++)
							{
								PrintAndLog("MultiWheelMagTracker leaves track " + _trackIds[i] + ", call Finish()");
								_paths[i].Finish?.Invoke();
								PrintAndLog("MultiWheelMagTracker called Finish() after leaving track " + _trackIds[i]);
							}
							yield break;
						}
						var activePaths = _paths.Where((p, i) => i >= seg).ToList();
						Monitor.Exit(this);
						if (remain2 < this.SlowDistance)
						{
							SlowDown(remain2, this.FinishSpeed, ref followInfo);
						}

                        GetRdAction?.Invoke(remain2);

						// Segment done: report its destination pose and move to the next segment
						// without driving this tick.
						if (finished)
						{
							PrintAndLog("MultiWheelMagTracker leaves track " + _trackIds[seg] + ", call Finish()");
							path.Finish?.Invoke();
							this.UpdateLoacation?.Invoke(path.Dst.X, path.Dst.Y, path.TangentDst - path.CarDirectionBias);
							PrintAndLog("MultiWheelMagTracker called Finish() after leaving track " + _trackIds[seg]);
							break;
						}

						// A non-positive path speed means no per-track limit.
						float sendSpeed = Math.Min(path.Speed > 0 ? path.Speed : 9999999, followInfo.speed);
						Console.WriteLine($"sendSpeed1:{sendSpeed}");
						sendSpeed *= CommonMath.gaussmf(Math.Max(Math.Abs(_magInfo.FrontMagBias), Math.Abs(_magInfo.RearMagBias)), this.BiasSlowSigma, 0);

						float frontSteerDegree = ((MultiWheelChassis)this.Chassis).GetSteerWheels()[0].ReadAngle();
						float rearSteerDegree = ((MultiWheelChassis)this.Chassis).GetSteerWheels()[1].ReadAngle();
						// Track direction from Src to Dst in degrees. Within 5 degrees of its
						// Round90 value it counts as straight and picks the Line sigma and gains,
						// otherwise the Curve ones.
						var pathTh_ = Math.Atan2(path.Dst.Y - path.Src.Y, path.Dst.X - path.Src.X) * 180 / Math.PI;
						var pathDeltaTh_ = Math.Abs(QrCorrection.Round90((float)pathTh_) - pathTh_);
                        if (pathDeltaTh_ < 5)
                        {
                            sendSpeed *= CommonMath.gaussmf(Math.Max(Math.Abs(frontSteerDegree), Math.Abs(rearSteerDegree)), LineBiasAngleSlowSigma, 0);

                            FrontPid.ChangeParameters(LineFKp, LineFKi, LineFKd, FMaxI, FDeadZone, LineFThresh, 0);
                            RearPid.ChangeParameters(LineFKp, LineFKi, LineFKd, FMaxI, FDeadZone, LineFThresh, 0);
                        }
                        else
                        {
                            sendSpeed *= CommonMath.gaussmf(Math.Max(Math.Abs(frontSteerDegree), Math.Abs(rearSteerDegree)), CurveBiasThSlowSigma, 0);
                            FrontPid.ChangeParameters(CurveFKp, CurveFKi, CurveFKd, FMaxI, FDeadZone, CurveFThresh,0);
                            RearPid.ChangeParameters(CurveFKp, CurveFKi, CurveFKd, FMaxI, FDeadZone, CurveFThresh,0);
                        }
						
						Console.WriteLine($"dpa:{pathDeltaTh_},f:{frontSteerDegree},b:{rearSteerDegree},sendSpeed3:{sendSpeed}");

						// -1 when CarDirectionBias is more than 90 degrees from 0, meaning the car
						// runs rear-first.
						var direction = Math.Abs(CommonMath.ThDiff(path.CarDirectionBias, 0)) > 90 ? -1 : 1;
						if (projectedDst < 0) projectedDst = 0;
						if (projectedDst > path.Length()) projectedDst = path.Length();
						var firstElemPath = activePaths[0];
						this.Chassis.DirectionAngle = firstElemPath.CarDirectionBias;
         
					    // Sensor geometry for correcting raw bias by sensor angle: a0 ≈ 207.9,
					    // phi0 ≈ -25.6 degrees. At angle 0, a0·sin(phi0) equals x0 (-90), so the
					    // correction is 0 and the corrected bias equals the raw one.
					    float x0 = -90;
					    float y0 = 187.4f;

					    var a0 = (float)Math.Sqrt(x0 * x0 + y0 * y0);
					    var phi0 = Math.Atan2(x0, y0);

					    realFrontBias = _magInfo.FrontMagBias - (a0 * (float)Math.Sin(FillFrontMagAngle() / 180 * Math.PI + phi0) - x0);
					    realRearBias = _magInfo.RearMagBias - (a0 * (float)Math.Sin(FillRearMagAngle() / 180 * Math.PI + phi0) - x0);
                        magPainter.DrawDot(Color.AliceBlue, new Vector2(1500,-realFrontBias),4);
					    magPainter.DrawDot(Color.AliceBlue, new Vector2(-1500, -realRearBias), 4);

                        // Driving reversed, the biases swap ends and change sign before the PIDs
                        // read them.
                        if (direction == -1)
					    {
					        (realFrontBias, realRearBias) = (-realRearBias, -realFrontBias);
					    }


						// PID Control
						float frontControlOutput = FrontPid.GetResponse(0);
						float rearControlOutput = RearPid.GetResponse(0);

						// Beyond 8 units of corrected bias the output is boosted linearly: bias 50
						// with factor 1 gives 1 + 42/85 ≈ 1.49 times the PID output.
						frontControlOutput *= 1 + Math.Max(0, Math.Abs(realFrontBias) - 8) / 85 * BiasControlGainFac;
						rearControlOutput *= 1 + Math.Max(0, Math.Abs(realRearBias) - 8) / 85 * BiasControlGainFac;

						// Keeps the output's sign but limits its size to GcpThetaThreshold; with
						// 45, an output of -60 becomes -45.
						this.Chassis.GetGeometricControlPoints()[0].Theta = (float)(Math.Sign(frontControlOutput) *
												   Math.Min(Math.Abs(frontControlOutput), GcpThetaThreshold));
						this.Chassis.GetGeometricControlPoints()[1].Theta = (float)(Math.Sign(rearControlOutput) *
												   Math.Min(Math.Abs(rearControlOutput), GcpThetaThreshold));
                        

						Chassis.ComputeWheelsGeometrically(sendSpeed);

						if (this.DebugMode)
						{
							Chronicle.Toast($"s:{sendSpeed:0.00},dir:{direction},rd:{remain2:0.0},biasF:{_magInfo.FrontMagBias:0.0}|{realFrontBias:0.0},biasR:{_magInfo.RearMagBias:0.0}|{realRearBias:0.0}", "mag");
							Chronicle.Toast($"f:{frontControlOutput:f1} r:{rearControlOutput:f1}", "mag-gcp");
							Chronicle.Toast(FrontPid.ShowPid(), "mag-front-pid");
							Chronicle.Toast(RearPid.ShowPid(), "mag-rear-pid");
						}

						path.Draw(painter);
					}

					yield return true;
				}
			}
		}

		public void PrintAndLog(string s)
		{
			Chronicle.Log(s);
			Console.WriteLine(s);
		}

		/// <summary>
		/// Blends from info.speed at SlowDistance toward the target at distance 0 with exponent
		/// SlowingPow. Example: remaining 250, SlowDistance 1000, power 0.5, speed 1000, target 100
		/// gives 0.5·900 + 100 = 550.
		/// </summary>
		private void SlowDown(float remainDistance, float slowDownTargetSpeed, ref TrackFollowingInfo info)
		{
			float slowedSpeed = (float)Math.Pow(Math.Max(0, remainDistance) / SlowDistance, SlowingPow) *
								(info.speed - slowDownTargetSpeed) + slowDownTargetSpeed;
			// A result larger in magnitude than the incoming speed, as when the target exceeds it,
			// is logged and replaced by the incoming speed.
			if (Math.Abs(slowedSpeed) > Math.Abs(info.speed))
			{
				Chronicle.Log($"slowDownBug: remainDistance:{remainDistance} SlowDistance:{SlowDistance} speed:{info.speed} slowedSpeed:{slowedSpeed}");
				slowedSpeed = info.speed;
			}
			info.speed = slowedSpeed;
		}

		/// <summary>
		/// Speed carried through one tick, passed by ref to SlowDown.
		/// </summary>
		private struct TrackFollowingInfo
		{
			public float speed;
		}
	}

	/// <summary>
	/// One sensor reading: pose for finding the tangent point and raw front and rear biases. A null
	/// reading or Valid false skips the tick.
	/// </summary>
	public class MagInfo
	{
		public bool Valid;
		public float FrontMagBias;
		public float RearMagBias;
		public float CarX;
		public float CarY;
		public float CarTh;
	};
}
